using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PelleNex;
using user;

namespace GladBackupLib
{
    /// <summary>
    /// Keeps the restore tasks of the signed-in user: each is a user setting of the tag
    /// "restore_tasks" named by its id, whose value is the task's JSON. One object a task lives
    /// while the program runs, so its runs and pauses meet.
    /// </summary>
    public static class RestoreManager
    {
        public const string SettingTag = "restore_tasks";

        static Dictionary<Guid, RestoreTask> mTasks = null;
        static readonly object mLock = new object();

        static Dictionary<Guid, RestoreTask> Tasks
        {
            get
            {
                if (mTasks == null)
                {
                    mTasks = new Dictionary<Guid, RestoreTask>();
                    List<NamedValue> l = CSSettings.GetUserSettings(SettingTag);
                    if (l != null)
                    {
                        foreach (NamedValue nv in l)
                        {
                            try
                            {
                                RestoreTask rt = JsonConvert.DeserializeObject<RestoreTask>(nv.Value);
                                if (rt != null)
                                    mTasks[rt.TaskId] = rt;
                            }
                            catch (Exception ex)
                            {
                                GTrace.TraceException("[RestoreManager][load]", ex);
                            }
                        }
                    }
                }
                return mTasks;
            }
        }

        /// <summary>
        /// Keeps the task and starts it: on the caller's thread when ForceSync is set, else on a
        /// worker thread.
        /// </summary>
        public static void AddRestoreTask(RestoreTask rt, bool ForceSync)
        {
            rt.TaskStatus = RestoreTaskStaus.PendingProcess;
            lock (mLock)
                Tasks[rt.TaskId] = rt;
            SaveRestoreTask(rt);
            if (ForceSync)
                rt.Run();
            else
                rt.Start();
        }

        public static void DeleteRestoreTask(RestoreTask rt)
        {
            lock (mLock)
                Tasks.Remove(rt.TaskId);
            rt.Paused = true;
            CSSettings.DeleteUserSetting(rt.TaskId.ToString(), SettingTag);
            rt.ClearSubTasks();
        }

        public static List<RestoreTask> GetRestoreTasks()
        {
            lock (mLock)
                return new List<RestoreTask>(Tasks.Values);
        }

        public static RestoreTask GetRestoreTask(string TaskId)
        {
            Guid id;
            if (!Guid.TryParse(TaskId, out id))
                return null;
            RestoreTask rt;
            lock (mLock)
                return Tasks.TryGetValue(id, out rt) ? rt : null;
        }

        internal static void SaveRestoreTask(RestoreTask rt)
        {
            lock (mLock)
            {
                if (!Tasks.ContainsKey(rt.TaskId))
                    return;
            }
            CSSettings.AddOrUpdateUserSetting(rt.TaskId.ToString(), JsonConvert.SerializeObject(rt), SettingTag);
        }

        /// <summary>
        /// The target folders of a set: this device's manager knows its own sets; another
        /// device's set is read from the cloud's "cloud_backup_sets".
        /// </summary>
        internal static List<TargetFolder> GetSetTargetFolders(string DeviceId, Guid SetId)
        {
            BackupMgrBase mgr = ClientOSEnv.OSEnv.BackupManager as BackupMgrBase;
            BackupSet bs = mgr == null ? null : mgr.GetBackupSet(SetId.ToString());
            if (bs == null)
            {
                MetaResult mr = NamespaceAPI.XAGetUserSettings(BackupSet.SettingTag);
                if (mr != null && mr.Success && mr.MetaList != null)
                {
                    foreach (NamedValue nv in mr.MetaList)
                    {
                        BackupSet s = GladBackupSetBase.FromString<BackupSet>(nv.Value);
                        if (s != null && s.SetId == SetId)
                        {
                            s.LoadTargetFolder();
                            bs = s;
                        }
                    }
                }
            }
            return bs == null ? new List<TargetFolder>() : bs.TargetFolders;
        }
    }
}
