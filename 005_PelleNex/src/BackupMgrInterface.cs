/*
 * Defines the backup and restore operations that a platform layer supplies through
 * OSEnvInterface.BackupManager, and ClientBackupMgr forwards one static method to each member.
 * Apart from MigrateLegacySettings, every member returns a Result, so callers read success or
 * failure from that object. Most members take a single string, which is either a set or task id or
 * a Para string whose layout the implementation defines.
 */
using user;
using Newtonsoft.Json.Linq;

namespace PelleNex
{
    public interface BackupMgrInterface 
    {
        /// <summary>
        /// The only member without a Result; it takes a GSettingRecord rather than a string.
        /// </summary>
        void MigrateLegacySettings(GSettingRecord gsr);
        Result PauseBackupSet(string SetId);
        Result ResumeBackupSet(string SetId);
        Result AddSnapshot(string Para);
        Result GetSnapshots(string SetId);
        Result ForceStartBackupSet(string SetId);
        Result DeleteBackupSet(string SetId);
        Result SetBackupSetName(string SetId, string Name);
        Result PollBackupSetRun(string SetId);
        Result AddNewBackupSet(string Para);
        Result AddTargetFolder(string Para);
        Result EditTargetFolder(string Para);
        Result DeleteTargetFolder(string Para);
        Result EditBackupSet(string Para);
        Result AddRestoreTask(string Para);
        Result PollRestoreTaskStatus(string TaskId);
        Result GetRestoreAudit(string RestoreTaskId);
        Result GetRestoreAuditEx(string Para);
        Result DeleteRestoreTask(string TaskId);
        /// <summary>
        /// Reached through ClientBackupMgr.GetAllBackupSets, which drops the String suffix.
        /// </summary>
        Result GetAllBackupSetsString();
        Result GetBackupSetStatus(string SetId);
        Result GetBackupSetTargetFolders(string SetId);
        Result GetBackupSetScheduleSettings(string SetId);
        Result SaveBackupSetScheduleSettings(string Para);
        Result ListSnapshotDir(string Para);
        Result GetPastBackupRuns(string SetId);
        Result GetDisplayPendingSubTasks(string Para);
        Result GetSubTaskCountByStatus(string Para);
        Result GetRestoreTasks();
        Result RetryRestoreTask(string Para);
        Result GetDeviceSnapshots(string Para);
        Result ListDeviceSnapshotDir(string Para);
        Result GetRestorePendingSubTasks(string Para);
        Result GetRestoreSubTaskCountByStatus(string Para);

        Result GetRestoreTask(string Para);
        Result GetRestoreTaskItems(string Para);
        Result GetRestoreRunningTasks(string Para);
    }
}
