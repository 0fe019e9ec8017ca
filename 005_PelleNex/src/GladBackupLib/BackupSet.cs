using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PelleNex;
using user;

namespace GladBackupLib
{
    /// <summary>
    /// A backup set: a name, the folders it copies to the cloud and when. It is kept as a cloud
    /// user setting of the tag "cloud_backup_sets", named by its id, whose value is its string
    /// form (its target folders inside); its schedule is its Scheduler row; a run's subtasks are
    /// the set's BackupSyncSubTaskTable and its past runs a user setting of "cloud_backup_runs".
    /// The programs derive their display sets from it and override the members they fetch from
    /// elsewhere.
    /// </summary>
    public class BackupSet : GladBackupSetBase
    {
        public const string SettingTag = "cloud_backup_sets";
        public const string RunsTag = "cloud_backup_runs";

        List<TargetFolder> mTargetFolders = new List<TargetFolder>();
        BackupScheduleSettings mScheduleSettings = null;
        BackupTaskProcessor mTaskProcessor = null;
        List<GladBackupSubRunningTask> mRunningTasks = new List<GladBackupSubRunningTask>();

        public BackupSet()
        {
        }

        public Guid SetId { get; set; }
        public string SetName { get; set; }
        public string DeviceId { get; set; }
        public bool DefaultBackupSet { get; set; }
        public bool Paused { get; set; }

        /// <summary>
        /// The target folders' string forms, as stored; LoadTargetFolder reads them.
        /// </summary>
        public List<string> TargetFolderList { get; set; }

        #region folders
        [JsonIgnore]
        public virtual List<TargetFolder> TargetFolders
        {
            get { return mTargetFolders; }
            set
            {
                mTargetFolders = value ?? new List<TargetFolder>();
                foreach (TargetFolder tf in mTargetFolders)
                    tf.BackupSet = this;
            }
        }

        public void LoadTargetFolder()
        {
            List<TargetFolder> l = new List<TargetFolder>();
            if (TargetFolderList != null)
            {
                foreach (string s in TargetFolderList)
                {
                    TargetFolder tf = FromString<TargetFolder>(s);
                    if (tf == null)
                        continue;
                    tf.DecodeParameter();
                    l.Add(tf);
                }
            }
            TargetFolders = l;
        }

        /// <summary>
        /// A path that is a target folder or lies below one.
        /// </summary>
        public bool IsIncludedAsTargetFolder(string Path)
        {
            foreach (TargetFolder tf in mTargetFolders)
            {
                if (TargetFolder.IsSameOrUnder(Path, tf.TargetFolderRoot))
                    return true;
            }
            return false;
        }

        public void AddIncludePath(string Path)
        {
            if (IsIncludedAsTargetFolder(TargetFolder.ResolveRoot(Path)))
                return;
            mTargetFolders.Add(new TargetFolder(Path, this));
        }

        public virtual void AddTargetFolders(List<TargetFolder> tfs, bool ForceSync = false)
        {
            foreach (TargetFolder tf in tfs)
            {
                tf.BackupSet = this;
                mTargetFolders.RemoveAll(o => string.Compare(o.OriginalTargetFolderRoot, tf.OriginalTargetFolderRoot, true) == 0);
                mTargetFolders.Add(tf);
            }
            Save(ForceSync);
        }

        public virtual void DeleteTargetFolder(TargetFolder tf)
        {
            mTargetFolders.RemoveAll(o => string.Compare(o.OriginalTargetFolderRoot, tf.OriginalTargetFolderRoot, true) == 0);
            Save(false);
        }
        #endregion

        #region keep
        /// <summary>
        /// Stores the set, and its schedule when it has no Scheduler row yet.
        /// </summary>
        public bool Save(bool ForceSync)
        {
            if (string.IsNullOrEmpty(DeviceId))
                DeviceId = ClientOSEnv.InstanceId;
            bool ok = CSSettings.AddOrUpdateCloudUserSetting(SetId.ToString(), GetString(), SettingTag, ForceSync);
            if (ok && ScheduledTasks.GetTaskByTaskId(SetId.ToString()) == null)
                ScheduleSettings.Save(ForceSync);
            return ok;
        }

        /// <summary>
        /// Removes the set, its schedule, its subtasks and its past runs. What it backed up stays
        /// in the cloud with its snapshots.
        /// </summary>
        public void Delete()
        {
            CSSettings.DeleteCloudUserSetting(SetId.ToString(), SettingTag);
            CSSettings.DeleteUserSetting(SetId.ToString(), RunsTag);
            ScheduledTasks.DeleteTask(SetId.ToString());
            SubTaskTable.ResetSubtasks();
            TaskProcessor.DeleteManifest();
        }

        /// <summary>
        /// Only the stored fields: the programs' derived sets add display members.
        /// </summary>
        public override string GetString()
        {
            BackupSet s = new BackupSet();
            s.SetId = SetId;
            s.SetName = SetName;
            s.DeviceId = DeviceId;
            s.DefaultBackupSet = DefaultBackupSet;
            s.Paused = Paused;
            s.TargetFolderList = new List<string>();
            foreach (TargetFolder tf in mTargetFolders)
                s.TargetFolderList.Add(tf.GetString());
            return JsonConvert.SerializeObject(s);
        }

        public virtual Result SetSetName(string NewName)
        {
            Result r = new Result();
            string old = SetName;
            SetName = NewName;
            r.Success = Save(false);
            if (!r.Success)
            {
                SetName = old;
                r.Reason = "failed to save the backup set";
            }
            return r;
        }
        #endregion

        #region schedule
        [JsonIgnore]
        public virtual BackupScheduleSettings ScheduleSettings
        {
            get
            {
                if (mScheduleSettings == null)
                {
                    CYNOTIACheduledTask t = ScheduledTasks.GetTaskByTaskId(SetId.ToString());
                    if (t != null && !string.IsNullOrEmpty(t.TaskCmdLine))
                        mScheduleSettings = FromString<BackupScheduleSettings>(t.TaskCmdLine);
                    if (mScheduleSettings == null)
                        mScheduleSettings = new BackupScheduleSettings(this);
                    mScheduleSettings.BackupSet = this;
                }
                return mScheduleSettings;
            }
            set
            {
                mScheduleSettings = value;
                if (value != null)
                    value.BackupSet = this;
            }
        }

        /// <summary>
        /// The set's Scheduler row: schedule in TaskCmdLine, next run in StartTime, paused or not
        /// in State (a row keeps its state; Pause and Resume set it).
        /// </summary>
        internal void SaveSchedule(BackupScheduleSettings ss, DateTime NextRun)
        {
            mScheduleSettings = ss;
            CYNOTIACheduledTask old = ScheduledTasks.GetTaskByTaskId(SetId.ToString());
            ScheduledTasks.DeleteTask(SetId.ToString());
            CYNOTIACheduledTask t = new CYNOTIACheduledTask();
            t.TaskId = SetId.ToString();
            t.TaskName = SetName;
            t.TaskDesc = "backup:" + SetName;
            t.TaskCmdLine = ss.GetString();
            t.StartTime = NextRun.ToString("yyyy-MM-dd HH:mm:ss");
            t.TaskState = old != null ? old.TaskState : (int)(Paused ? SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED : SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING);
            ScheduledTasks.AddScheduledTask(t);
        }

        /// <summary>
        /// The next run from the Scheduler row; MinValue when the set has none.
        /// </summary>
        [JsonIgnore]
        public DateTime NextRun
        {
            get
            {
                CYNOTIACheduledTask t = ScheduledTasks.GetTaskByTaskId(SetId.ToString());
                DateTime d;
                if (t != null && DateTime.TryParse(t.StartTime, out d))
                    return d;
                return DateTime.MinValue;
            }
        }
        #endregion

        #region run
        [JsonIgnore]
        public BackupTaskProcessor TaskProcessor
        {
            get
            {
                if (mTaskProcessor == null)
                    mTaskProcessor = new BackupTaskProcessor(this);
                return mTaskProcessor;
            }
        }

        [JsonIgnore]
        internal BackupSyncSubTaskTable SubTaskTable
        {
            get
            {
                BackupSyncSubTaskTable t = new BackupSyncSubTaskTable(SetId.ToString());
                t.Initialize();
                return t;
            }
        }

        /// <summary>
        /// Runs the set now; its next scheduled run follows from the end of this one. A paused
        /// set's run only finds what is to be done.
        /// </summary>
        public virtual void ForceStart()
        {
            TaskProcessor.Start();
        }

        /// <summary>
        /// A paused set finishes the file it is on and leaves the rest pending.
        /// </summary>
        public virtual void Pause(bool ForceSyncCloud = false)
        {
            Paused = true;
            Save(ForceSyncCloud);
            ScheduledTasks.SetTaskState(SetId.ToString(), SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED);
        }

        /// <summary>
        /// Goes on with what is pending.
        /// </summary>
        public virtual void Resume(bool ForceSyncCloud = false)
        {
            Paused = false;
            Save(ForceSyncCloud);
            ScheduledTasks.SetTaskState(SetId.ToString(), SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING);
            if (GetSubTaskCountByStatus(SubtaskStatus.pending.ToString()) > 0)
                TaskProcessor.Start();
        }

        public virtual void TakeSnapshot(string SnapshotName, bool FullSnapshot)
        {
            TaskProcessor.TakeSnapshot(SnapshotName, FullSnapshot);
        }

        public virtual void AddRunningTask(GladBackupSubRunningTask st)
        {
            lock (mRunningTasks)
                mRunningTasks.Add(st);
        }

        public virtual void RemoveRunningTask(GladBackupSubRunningTask st)
        {
            lock (mRunningTasks)
                mRunningTasks.Remove(st);
        }

        public List<GladBackupSubRunningTask> GetRunningTasks()
        {
            lock (mRunningTasks)
                return new List<GladBackupSubRunningTask>(mRunningTasks);
        }

        public virtual void DeleteSubTask(long SubtaskId)
        {
            SubTaskTable.DeleteSubTask(SubtaskId);
        }

        public virtual List<SubTask> GetDisplayPendingSubTasks(string Status, long MaxCount)
        {
            return SubTaskTable.GetDisplaySubTasksByStaus(StoredStatus(Status), MaxCount);
        }

        public virtual long GetSubTaskCountByStatus(string Status)
        {
            return SubTaskTable.GetSubTaskCountByStatus(StoredStatus(Status));
        }

        /// <summary>
        /// The pages' names for the pending and failed rows ("Pending", "PendingStart",
        /// "NOT_START"; "Failed", "PendingRetryStart", "RETRY") are stored as pending and failed.
        /// </summary>
        public static string StoredStatus(string Status)
        {
            switch (Status)
            {
                case "Pending":
                case "PendingStart":
                case "NOT_START":
                    return SubtaskStatus.pending.ToString();
                case "Failed":
                case "PendingRetryStart":
                case "RETRY":
                    return SubtaskStatus.failed.ToString();
            }
            return Status;
        }

        public virtual List<BackupTaskRun> GetPastBackupRuns()
        {
            List<BackupTaskRun> l = null;
            try
            {
                l = JsonConvert.DeserializeObject<List<BackupTaskRun>>(CSSettings.GetSingleUserSetting(SetId.ToString(), RunsTag) ?? "");
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BackupSet][runs]", ex);
            }
            return l ?? new List<BackupTaskRun>();
        }

        /// <summary>
        /// Newest first, at most 100 kept.
        /// </summary>
        internal void AddPastBackupRun(BackupTaskRun run)
        {
            List<BackupTaskRun> l = GetPastBackupRuns();
            l.Insert(0, run);
            if (l.Count > 100)
                l.RemoveRange(100, l.Count - 100);
            CSSettings.AddOrUpdateUserSetting(SetId.ToString(), JsonConvert.SerializeObject(l), RunsTag);
        }
        #endregion

        #region snapshots
        public virtual DirResult ListSnapshotDir(string path, string snapshotid = null, string marker = null, int maxkey = 0, bool folderOnly = false)
        {
            return TaskProcessor.Client.ListSnapshotDir(path, snapshotid, marker, maxkey, folderOnly);
        }
        #endregion

        #region status
        [JsonIgnore]
        public virtual string IconColor { get { return ClientOSEnv.IconColor; } }
        [JsonIgnore]
        public virtual string BtnColor { get { return ClientOSEnv.BtnColor; } }
        [JsonIgnore]
        public virtual string HightLightBorderColor { get { return ClientOSEnv.BtnColor; } }

        [JsonIgnore]
        public virtual string LastBackupTime { get { return Status.LastBackupTime; } }
        [JsonIgnore]
        public virtual string NextBackupTime { get { return Status.NextBackupTime; } }
        [JsonIgnore]
        public virtual string LastBackupDuration { get { return Status.LastBackupDuration; } }
        [JsonIgnore]
        public virtual string FileCount { get { return Status.FileCount; } }
        [JsonIgnore]
        public virtual string BackupSize { get { return Status.BackupSize; } }
        [JsonIgnore]
        public virtual string DeletdCount { get { return Status.DeletdCount; } }
        [JsonIgnore]
        public virtual long TaskProgress { get { return Status.TaskProgress; } set { } }
        [JsonIgnore]
        public virtual int TotalTaskCount { get { return Status.TotalTaskCount; } }
        [JsonIgnore]
        public virtual long ProcessedCount { get { return Status.ProcessedCount; } }
        [JsonIgnore]
        public virtual long FailedTaskCount { get { return Status.FailedTaskCount; } }

        /// <summary>
        /// Where the set stands: its last run, its next one and the run going on.
        /// </summary>
        [JsonIgnore]
        public BackupSetStatus Status
        {
            get
            {
                BackupSetStatus s = new BackupSetStatus();
                List<BackupTaskRun> runs = GetPastBackupRuns();
                if (runs.Count > 0)
                {
                    s.LastBackupTime = runs[0].StartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    s.LastBackupDuration = (runs[0].EndTime - runs[0].StartTime).ToString(@"hh\:mm\:ss");
                    s.DeletdCount = runs[0].DeletedCount.ToString();
                }
                DateTime next = NextRun;
                s.NextBackupTime = Paused || next == DateTime.MinValue ? "" : next.ToString("yyyy-MM-dd HH:mm:ss");
                long files, size;
                TaskProcessor.GetBackedUp(out files, out size);
                s.FileCount = files.ToString();
                s.BackupSize = size.ToString();
                BackupTaskProcessor p = TaskProcessor;
                s.BackupTaskStatus = p.BackupTaskStatus;
                s.TotalTaskCount = p.TotalTaskCount;
                s.ProcessedCount = p.ProcessedCount;
                s.FailedTaskCount = p.FailedCount;
                s.TaskProgress = p.TotalTaskCount == 0 ? 0 : Math.Min(100, 100 * p.ProcessedCount / p.TotalTaskCount);
                s.Paused = Paused;
                s.RunningTasks = GetRunningTasks();
                return s;
            }
        }
        #endregion
    }

    /// <summary>
    /// A backup set's state as the DesktopAgent reads it from getbackupsetstatus.
    /// </summary>
    public class BackupSetStatus
    {
        public string LastBackupTime { get; set; }
        public string NextBackupTime { get; set; }
        public string LastBackupDuration { get; set; }
        public string FileCount { get; set; }
        public string BackupSize { get; set; }
        public string DeletdCount { get; set; }
        public long TaskProgress { get; set; }
        public int TotalTaskCount { get; set; }
        public long ProcessedCount { get; set; }
        public long FailedTaskCount { get; set; }
        public GladBackupTaskStatus BackupTaskStatus { get; set; }
        public bool Paused { get; set; }
        public List<GladBackupSubRunningTask> RunningTasks { get; set; }
    }

    /// <summary>
    /// One past run of a backup set.
    /// </summary>
    public class BackupTaskRun
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public long FileCount { get; set; }
        public long TotalSize { get; set; }
        public long DeletedCount { get; set; }
        public long FailedCount { get; set; }
        public bool Success { get; set; }
        public string Reason { get; set; }
    }
}
