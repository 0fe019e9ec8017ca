/*
 * Exposes the platform's backup manager as static calls, so callers need no instance. Each method
 * reads ClientOSEnv.OSEnv on every call and forwards its arguments unchanged to the
 * BackupMgrInterface method of the same name, returning that Result as is; GetAllBackupSets is the
 * exception and calls GetAllBackupSetsString. Nothing here validates or catches, so null arguments
 * and exceptions pass straight through to the implementation and back to the caller.
 * ClientOSEnv.SetOSEnvImpl must run before any call: until then OSEnv is null and the
 * BackupManager access throws a NullReferenceException.
 */
using user;
using Newtonsoft.Json.Linq;


namespace PelleNex
{
    public class ClientBackupMgr
    {
        /// <summary>
        /// Returns nothing, so this wrapper gives the caller no status to check.
        /// </summary>
        public static void MigrateLegacySettings(GSettingRecord gsr)
        {
            ClientOSEnv.OSEnv.BackupManager.MigrateLegacySettings(gsr);
        }

        /// <summary>
        /// SetId goes through as given; the implementation decides whether an unknown id yields a
        /// failed Result or an exception.
        /// </summary>
        public static Result PauseBackupSet(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.PauseBackupSet(SetId);
        }

        public static Result ResumeBackupSet(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.ResumeBackupSet(SetId);
        }

        /// <summary>
        /// AddSnapshot and the other Para methods pass one opaque string; its layout is set by the
        /// BackupMgrInterface implementation, not here.
        /// </summary>
        public static Result AddSnapshot(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.AddSnapshot(Para);
        }

        public static Result ForceStartBackupSet(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.ForceStartBackupSet(SetId);
        }

        public static Result DeleteBackupSet(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.DeleteBackupSet(SetId);
        }

        /// <summary>
        /// The only wrapper with two arguments; both are passed on in the same order.
        /// </summary>
        public static Result SetBackupSetName(string SetId, string Name)
        {
            return ClientOSEnv.OSEnv.BackupManager.SetBackupSetName(SetId, Name);
        }

        /// <summary>
        /// Each poll reads the current state again through OSEnv; nothing is cached in this class.
        /// </summary>
        public static Result PollBackupSetRun(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.PollBackupSetRun(SetId);
        }

        public static Result AddNewBackupSet(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.AddNewBackupSet(Para);
        }

        public static Result AddTargetFolder(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.AddTargetFolder(Para);
        }

        public static Result EditTargetFolder(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.EditTargetFolder(Para);
        }

        public static Result DeleteTargetFolder(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.DeleteTargetFolder(Para);
        }

        public static Result EditBackupSet(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.EditBackupSet(Para);
        }

        /// <summary>
        /// The parameter is named Para here but TaskId in BackupMgrInterface; the same string is
        /// passed.
        /// </summary>
        public static Result PollRestoreTaskStatus(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.PollRestoreTaskStatus(Para);
        }

        public static Result AddRestoreTask(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.AddRestoreTask(Para);
        }

        public static Result GetRestoreAudit(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetRestoreAudit(Para);
        }

        public static Result GetRestoreAuditEx(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetRestoreAuditEx(Para);
        }

        public static Result DeleteRestoreTask(string TaskId)
        {
            return ClientOSEnv.OSEnv.BackupManager.DeleteRestoreTask(TaskId);
        }

        /// <summary>
        /// The one wrapper whose name differs from its target: it calls GetAllBackupSetsString and
        /// takes no arguments.
        /// </summary>
        public static Result GetAllBackupSets()
        {
            return ClientOSEnv.OSEnv.BackupManager.GetAllBackupSetsString();
        }

        public static Result GetBackupSetStatus(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetBackupSetStatus(SetId);
        }

        public static Result GetBackupSetTargetFolders(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetBackupSetTargetFolders(SetId);
        }

        public static Result GetBackupSetScheduleSettings(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetBackupSetScheduleSettings(SetId);
        }

        public static Result SaveBackupSetScheduleSettings(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.SaveBackupSetScheduleSettings(Para);
        }

        /// <summary>
        /// Para here maps to the SetId parameter of BackupMgrInterface.GetSnapshots;
        /// GetPastBackupRuns does the same.
        /// </summary>
        public static Result GetSnapshots(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetSnapshots(Para);
        }

        public static Result ListSnapshotDir(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.ListSnapshotDir(Para);
        }

        public static Result GetPastBackupRuns(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetPastBackupRuns(Para);
        }

        public static Result GetDisplayPendingSubTasks(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetDisplayPendingSubTasks(Para);
        }

        public static Result GetSubTaskCountByStatus(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetSubTaskCountByStatus(Para);
        }

        /// <summary>
        /// Along with GetAllBackupSets, the only wrapper that takes no arguments.
        /// </summary>
        public static Result GetRestoreTasks()
        {
            return ClientOSEnv.OSEnv.BackupManager.GetRestoreTasks();
        }

        public static Result RetryRestoreTask(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.RetryRestoreTask(Para);
        }

        /// <summary>
        /// Device snapshot calls mirror GetSnapshots and ListSnapshotDir but go to separate
        /// interface members.
        /// </summary>
        public static Result GetDeviceSnapshots(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetDeviceSnapshots(Para);
        }

        public static Result ListDeviceSnapshotDir(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.ListDeviceSnapshotDir(Para);
        }

        /// <summary>
        /// Restore subtask queries parallel GetDisplayPendingSubTasks and GetSubTaskCountByStatus,
        /// using their own interface members.
        /// </summary>
        public static Result GetRestorePendingSubTasks(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetRestorePendingSubTasks(Para);
        }

        public static Result GetRestoreSubTaskCountByStatus(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetRestoreSubTaskCountByStatus(Para);
        }

        public static Result GetRestoreTask(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetRestoreTask(Para);
        }

        public static Result GetRestoreTaskItems(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetRestoreTaskItems(Para);
        }

        /// <summary>
        /// GetRestoreTask, GetRestoreTaskItems and GetRestoreRunningTasks each take a Para string,
        /// unlike GetRestoreTasks.
        /// </summary>
        public static Result GetRestoreRunningTasks(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.GetRestoreRunningTasks(Para);
        }
    }
}
