/*
 * Presents one backup set to the WPF UI. Every operation forwards to the local service through
 * ClientRequest, keyed by the SetId string. Target folders and schedule settings are fetched
 * lazily and cached, and the folder cache is dropped after folder edits so the next read
 * refetches. The latest BackupSetStatus is held in one field and feeds the read-only display
 * properties and the Visibility properties. Refresh swaps in a new status, syncs the running-task
 * collection in place and raises PropertyChanged only for values that changed. Control actions
 * instead reload the status and raise every display property.
 */
using GladBackupLib;
using PelleNex;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;

namespace DesktopAgent
{
    public class DisplayBackupSet : BackupSet , INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty status so the getters have an object before LoadStatus runs. It is
        /// replaced only when the service returns a non-null status.
        /// </summary>
        BackupSetStatus mStatus = new BackupSetStatus();
        /// <summary>
        /// Null means "fetch on the next TargetFolders read". AddTargetFolders and
        /// DeleteTargetFolder reset it to force that refetch.
        /// </summary>
        List<TargetFolder> mDisplayTargetFoders = null;
        /// <summary>
        /// Null means "fetch on the next ScheduleSettings read". SaveScheduleSetting posts whatever
        /// object is held here.
        /// </summary>
        BackupScheduleSettings mDisplayScheduleSettings = null;

        /// <summary>
        /// Stamps this machine's InstanceId, the value BackupMgr.GetDeviceBackupSets later compares
        /// against.
        /// </summary>
        public DisplayBackupSet() : base()
        {
            DeviceId = ClientOSEnv.InstanceId;
        }

        public DisplayBackupSet(string Name, Guid Id) : base()
        {
            SetName = Name;
            SetId = Id;
            DeviceId = ClientOSEnv.InstanceId;
        }

        /// <summary>
        /// Kept as one instance for the object's lifetime so bindings stay attached.
        /// RefreshRunningTasks edits it in place and also locks on it.
        /// </summary>
        private ObservableCollection<GladBackupSubRunningTask> mRunningTask = new ObservableCollection<GladBackupSubRunningTask>();

        /// <summary>
        /// A null reply keeps the previous status rather than clearing it.
        /// </summary>
        public void LoadStatus()
        {
            var status = ClientRequest.GetBackupSetStatus(SetId.ToString());
            if (status != null)
                mStatus = status;
        }

        public List<user.Snapshot> GetSnapshots()
        {
            return ClientRequest.GetBackupSetSnapshots(SetId.ToString());
        }

        /// <summary>
        /// A null snapshot id or marker is sent as an empty string. maxkey and folderOnly are
        /// passed through unchanged.
        /// </summary>
        public override user.DirResult ListSnapshotDir(string path, string snapshotid = null, string marker = null, int maxkey = 0, bool folderOnly = false)
        {
            if (snapshotid == null)
                snapshotid = "";
            if (marker == null)
                marker = "";
            return ClientRequest.ListSnapshotDir(SetId.ToString(), path, snapshotid, marker, maxkey, folderOnly);
        }

        public override List<BackupTaskRun> GetPastBackupRuns()
        {
            return ClientRequest.GetPastBackupRuns(SetId.ToString());
        }

        public override List<SubTask> GetDisplayPendingSubTasks(string Status, long MaxCount)
        {
            return ClientRequest.GetDisplayPendingSubTasks(SetId.ToString(), Status, MaxCount);
        }

        public override long GetSubTaskCountByStatus(string Status)
        {
            return ClientRequest.GetSubTaskCountByStatus(SetId.ToString(), Status);
        }

        /// <summary>
        /// The post's reply is not checked; the reloaded status is what the UI then shows. Every
        /// display property is raised because nothing is diffed here.
        /// </summary>
        public override void ForceStart()
        {
            ClientRequest.PostRequest("/clientctrl/forcestartbackupset", SetId.ToString());
            LoadStatus();
            ForceNotifyDisplayPropertyChange();
        }

        /// <summary>
        /// Same sequence as ForceStart: post, reload the status, raise every display property.
        /// </summary>
        public override void Pause(bool ForceSyncCloud = false)
        {
            ClientRequest.PostRequest("/clientctrl/pausebackupset", SetId.ToString());
            LoadStatus();
            ForceNotifyDisplayPropertyChange();
        }
        public override void Resume(bool ForceSyncCloud = false)
        {
            ClientRequest.PostRequest("/clientctrl/resumebackupset", SetId.ToString());
            LoadStatus();
            ForceNotifyDisplayPropertyChange();
        }

        /// <summary>
        /// The run's subtask is deleted in the engine, which keeps the set's subtasks.
        /// </summary>
        public override void DeleteSubTask(long SubtaskId)
        {
            // Payload is two lines: the set id, then the subtask id.
            ClientRequest.PostRequest("/clientctrl/deletebackupsubtask", SetId.ToString() + "\n" + SubtaskId);
        }

        public override void TakeSnapshot(string SnapshotName, bool FullSnapshot)
        {
            // Payload is three lines: the set id, the name, then "True" or "False" from
            // bool.ToString.
            ClientRequest.PostRequest("/clientctrl/addbackupsetsnapshot", SetId.ToString() + "\n" + SnapshotName + "\n" + FullSnapshot.ToString());
        }

        /// <summary>
        /// The local SetName changes only after SUCCESS. Otherwise the returned Result is left as
        /// newly constructed, with Success never set.
        /// </summary>
        public override user.Result SetSetName(string NewName)
        {
            user.Result ret = new user.Result();
            var res = ClientRequest.PostRequest("/clientctrl/setbackupsetname", SetId.ToString() + "\n" + NewName);
            if (res.ResultCode == WebResultCode.SUCCESS)
            {
                SetName = NewName;
                ret.Success = true;
            }
            return ret;
        }

        /// <summary>
        /// Applies the list to the folder object locally before posting. The payload is the set id
        /// line plus the folder's one-line form, sent without Base64 encoding.
        /// </summary>
        public void SetExcludeFolderList(TargetFolder tf, List<string> efs)
        {
            tf.ClientSetExcludeFolderList(efs);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(SetId.ToString());
            sb.AppendLine(tf.GetString().Replace("\n", "").Replace("\r", ""));
            ClientRequest.PostRequest("/clientctrl/edittargetfoder", sb.ToString());
        }

        /// <summary>
        /// Payload is the set id line followed by one line per folder, then Base64 encoded like
        /// BackupMgr.AddBackupSet. The folder cache is cleared so the next read shows the service's
        /// list.
        /// </summary>
        public override void AddTargetFolders(List<TargetFolder> tfs, bool ForceSync = false)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(SetId.ToString());
            foreach (var tf in tfs)
            {
                sb.AppendLine(tf.GetString().Replace("\n", "").Replace("\r", ""));
            }
            string base64str = Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
            ClientRequest.PostRequest("/clientctrl/addtargetfoders", base64str);
            mDisplayTargetFoders = null;
        }

        /// <summary>
        /// The folder to delete is identified by its OriginalTargetFolderRoot, on the line after
        /// the set id.
        /// </summary>
        public override void DeleteTargetFolder(TargetFolder tf1)
        {
            ClientRequest.PostRequest("/clientctrl/deletetargetfoder", SetId.ToString() +
                "\n" + tf1.OriginalTargetFolderRoot);
            mDisplayTargetFoders = null;
        }

        /// <summary>
        /// These colours come from the current branding style, not from the set.
        /// </summary>
        public override string IconColor { get { return BrandingMgr.StyleContext.IconColor; } }
        public override string BtnColor { get { return BrandingMgr.StyleContext.BtnColor; } }
        public override string HightLightBorderColor { get { return BrandingMgr.StyleContext.HightLightBorderColor; } }
        /// <summary>
        /// The setter only replaces the cached object and sends nothing; SaveScheduleSetting is
        /// what posts it. A null fetch result is retried on the next read.
        /// </summary>
        public override BackupScheduleSettings ScheduleSettings
        {
            get 
            {
                if (mDisplayScheduleSettings == null)
                {
                    mDisplayScheduleSettings = ClientRequest.GetBackupScheduleSetting(SetId.ToString());
                }
                return mDisplayScheduleSettings;
            }
            set
            {
                mDisplayScheduleSettings = value;
            }
        }
        /// <summary>
        /// Each freshly fetched folder has DecodeParameter run once per fetch. A null reply stays
        /// null and is fetched again on the next read.
        /// </summary>
        public override List<TargetFolder> TargetFolders
        {
            get 
            {
                if (mDisplayTargetFoders == null)
                {
                    mDisplayTargetFoders = ClientRequest.GetBackupSetTargetFolders(SetId.ToString());
                    if (mDisplayTargetFoders != null)
                    {
                        foreach (var tf in mDisplayTargetFoders)
                            tf.DecodeParameter();
                    }
                }
                return mDisplayTargetFoders;
            }
            set
            {
                mDisplayTargetFoders = value;
            }
        }

        /// <summary>
        /// These values all read from mStatus, so they change only when LoadStatus or Refresh
        /// replaces it.
        /// </summary>
        public override string LastBackupTime { get { return mStatus.LastBackupTime; } }
        public override string NextBackupTime { get { return mStatus.NextBackupTime; } }
        public override string LastBackupDuration { get { return mStatus.LastBackupDuration; } }
        public override string FileCount { get { return mStatus.FileCount; } }
        /// <summary>
        /// The setter discards its value, so progress comes only from the status.
        /// </summary>
        public override long TaskProgress { get { return mStatus.TaskProgress; } set { } }
        public override string BackupSize { get { return mStatus.BackupSize; } }
        public override string DeletdCount { get { return mStatus.DeletdCount; } }
        public override int TotalTaskCount { get { return mStatus.TotalTaskCount; } }
        public override long ProcessedCount { get { return mStatus.ProcessedCount; } }
        public override long FailedTaskCount { get { return mStatus.FailedTaskCount; } }

        /// <summary>
        /// Hidden while a task runs, and always hidden for the default backup set.
        /// </summary>
        public Visibility DeleteVisible
        {
            get 
            {
                if (mStatus.BackupTaskStatus == global::user.GladBackupTaskStatus.TaskRunning)
                    return Visibility.Collapsed;
                else if (DefaultBackupSet == true)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// PauseVisible and ResumeVisible are always opposite, so exactly one of the two buttons
        /// shows.
        /// </summary>
        public Visibility PauseVisible
        {
            get
            {
                if (mStatus.Paused == true)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility ResumeVisible
        {
            get                            
            {
                if (mStatus.Paused == false)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// InfoVisible and ProgressVisible are opposite: progress shows only while a task runs.
        /// </summary>
        public Visibility InfoVisible
        {
            get
            {
                if (mStatus.BackupTaskStatus == global::user.GladBackupTaskStatus.TaskRunning)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility ProgressVisible
        {
            get
            {
                if (mStatus.BackupTaskStatus == global::user.GladBackupTaskStatus.TaskRunning)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Needs the schedule to be loaded or assigned first, through ScheduleSettings; with the
        /// cache still null, the first line throws NullReferenceException. The set id is stamped on
        /// before posting.
        /// </summary>
        public void SaveScheduleSetting()
        {
            mDisplayScheduleSettings.BackupSetId = SetId.ToString();
            ClientRequest.PostRequest("/clientctrl/saveschedulesetting", mDisplayScheduleSettings.GetString());
        }

        /// <summary>
        /// A null status returns early, keeping both the old status and the running tasks. Running
        /// tasks are synced before the subscriber check, so the collection updates even with no
        /// listeners. Example: if only TaskProgress moves from 40 to 55, only "TaskProgress" is
        /// raised.
        /// </summary>
        public void Refresh()
        {
            var status = ClientRequest.GetBackupSetStatus(SetId.ToString());
            if (status == null)
                return;
            var orgstatus = mStatus;
            mStatus = status;
            RefreshRunningTasks();
            if (PropertyChanged == null)
                return;
            if (orgstatus.NextBackupTime != mStatus.NextBackupTime)
                PropertyChanged(this, new PropertyChangedEventArgs("NextBackupTime"));
            if (orgstatus.LastBackupTime != mStatus.LastBackupTime)
                PropertyChanged(this, new PropertyChangedEventArgs("LastBackupTime"));
            if (orgstatus.LastBackupDuration != mStatus.LastBackupDuration)
                PropertyChanged(this, new PropertyChangedEventArgs("LastBackupDuration"));
            if (orgstatus.BackupSize != mStatus.BackupSize)
                PropertyChanged(this, new PropertyChangedEventArgs("BackupSize"));
            if (orgstatus.DeletdCount != mStatus.DeletdCount)
                PropertyChanged(this, new PropertyChangedEventArgs("DeletdCount"));
            if (orgstatus.FileCount != mStatus.FileCount)
                PropertyChanged(this, new PropertyChangedEventArgs("FileCount"));
            if (orgstatus.TaskProgress != mStatus.TaskProgress)
                PropertyChanged(this, new PropertyChangedEventArgs("TaskProgress"));
            if (orgstatus.TotalTaskCount != mStatus.TotalTaskCount)
                PropertyChanged(this, new PropertyChangedEventArgs("TotalTaskCount"));
            if (orgstatus.ProcessedCount != mStatus.ProcessedCount)
                PropertyChanged(this, new PropertyChangedEventArgs("ProcessedCount"));
            if (orgstatus.FailedTaskCount != mStatus.FailedTaskCount)
                PropertyChanged(this, new PropertyChangedEventArgs("FailedTaskCount"));
            // These visibilities depend on BackupTaskStatus and Paused, so they are
            // raised together when either changes.
            if (orgstatus.BackupTaskStatus != mStatus.BackupTaskStatus ||
                orgstatus.Paused != mStatus.Paused)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("InfoVisible"));
                PropertyChanged(this, new PropertyChangedEventArgs("ProgressVisible"));
                PropertyChanged(this, new PropertyChangedEventArgs("ResumeVisible"));
                PropertyChanged(this, new PropertyChangedEventArgs("PauseVisible"));
                PropertyChanged(this, new PropertyChangedEventArgs("DeleteVisible"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when the argument is
        /// omitted.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises all fifteen display property names with no comparison, for use after actions that
        /// change the status.
        /// </summary>
        public void ForceNotifyDisplayPropertyChange()
        {
            if (PropertyChanged == null)
                return;
            PropertyChanged(this, new PropertyChangedEventArgs("NextBackupTime"));
            PropertyChanged(this, new PropertyChangedEventArgs("LastBackupTime"));
            PropertyChanged(this, new PropertyChangedEventArgs("LastBackupDuration"));
            PropertyChanged(this, new PropertyChangedEventArgs("BackupSize"));
            PropertyChanged(this, new PropertyChangedEventArgs("DeletdCount"));
            PropertyChanged(this, new PropertyChangedEventArgs("FileCount"));
            PropertyChanged(this, new PropertyChangedEventArgs("TaskProgress"));
            PropertyChanged(this, new PropertyChangedEventArgs("TotalTaskCount"));
            PropertyChanged(this, new PropertyChangedEventArgs("ProcessedCount"));
            PropertyChanged(this, new PropertyChangedEventArgs("FailedTaskCount"));
            PropertyChanged(this, new PropertyChangedEventArgs("InfoVisible"));
            PropertyChanged(this, new PropertyChangedEventArgs("ProgressVisible"));
            PropertyChanged(this, new PropertyChangedEventArgs("PauseVisible"));
            PropertyChanged(this, new PropertyChangedEventArgs("ResumeVisible"));
            PropertyChanged(this, new PropertyChangedEventArgs("DeleteVisible"));
        }

        /// <summary>
        /// Diffs the service's running tasks against the held collection by SubtaskId. Example:
        /// held {1,2} and reported {2,3} gives task 2 updated in place, 3 added and 1 removed.
        /// Existing entries keep their identity, so bound rows update rather than being replaced. A
        /// null or empty reported list removes every held task.
        /// </summary>
        private void RefreshRunningTasks()
        {
            Dictionary<Int64, GladBackupSubRunningTask> newtasks = new Dictionary<Int64, GladBackupSubRunningTask>();
            List<GladBackupSubRunningTask> todelete = new List<GladBackupSubRunningTask>();
            List<GladBackupSubRunningTask> toadd = new List<GladBackupSubRunningTask>();
            Dictionary<Int64, GladBackupSubRunningTask> old = new Dictionary<Int64, GladBackupSubRunningTask>();
            lock (mRunningTask)
            {
                foreach (var rt in mRunningTask)
                {
                    try
                    {
                        // A duplicate SubtaskId throws here. It is logged and the first entry is
                        // kept.
                        old.Add(rt.SubtaskId, rt);
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[RefreshRunning][olddict]", ex);
                    }
                }

                if (mStatus.RunningTasks != null && mStatus.RunningTasks.Count != 0)
                {
                    foreach (var rt in mStatus.RunningTasks)
                    {
                        try
                        {
                            if (old.ContainsKey(rt.SubtaskId) == false)
                            {
                                toadd.Add(rt);
                            }
                            else
                            {
                                // Only Status, ProgressSize and TotalSize are copied onto the held
                                // entry.
                                var orgtask = old[rt.SubtaskId];
                                orgtask.Status = rt.Status;
                                orgtask.ProgressSize = rt.ProgressSize;
                                orgtask.TotalSize = rt.TotalSize;
                            }
                            newtasks.Add(rt.SubtaskId, rt);
                        }
                        catch (Exception ex)
                        {
                            GAgentTrace.TraceException("[RefreshRunning][newdict]", ex);
                        }
                    }
                }
                // Removals are gathered before any change, since modifying mRunningTask during
                // this enumeration would throw.
                foreach (var rt in mRunningTask)
                {
                    try
                    {
                        if (newtasks.ContainsKey(rt.SubtaskId) == false)
                            todelete.Add(rt);
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[RefreshRunning][preparedelete]", ex);
                    }
                }

                foreach (var bs in toadd)
                {
                    try
                    {
                        mRunningTask.Add(bs);
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[RefreshRunning][add]", ex);
                    }
                }
                foreach (var bs in todelete)
                {
                    try
                    {
                        mRunningTask.Remove(bs);
                    }
                    catch (Exception ex)
                    {
                        GAgentTrace.TraceException("[RefreshRunning][delete]", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Always returns the same instance.
        /// </summary>
        public ObservableCollection<GladBackupSubRunningTask> RunningTasks
        {
            get { return mRunningTask;  }
        }

        /// <summary>
        /// Parses the set and, when the result is non-null, loads its target folders.
        /// BackupMgr.GetDeviceBackupSets uses it for the sets read from user settings.
        /// </summary>
        public static DisplayBackupSet GetFromString(string s)
        {
            var ret = FromString<DisplayBackupSet>(s);
            if (ret != null)
                ret.LoadTargetFolder();
            return ret;
        }
    }
}
