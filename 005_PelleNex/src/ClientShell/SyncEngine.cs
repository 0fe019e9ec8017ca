using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using PelleNex;
using user;

namespace PelleNex
{
    /// <summary>
    /// The subtasks of the sync tasks, as the pages list and delete them.
    /// </summary>
    public static class SubTaskMgr
    {
        public static List<SubTask> GetPendingTasks(string TaskId)
        {
            return new SubtaskTable(TaskId).GetPendingTasks() ?? new List<SubTask>();
        }

        public static List<SubTask> GetFailedTasks(string TaskId)
        {
            return new SubtaskTable(TaskId).GetFailedTasks() ?? new List<SubTask>();
        }

        /// <summary>
        /// The failed subtasks of every scheduled task.
        /// </summary>
        public static List<SubTask> GetSystemFailedTasks()
        {
            List<SubTask> ret = new List<SubTask>();
            foreach (CYNOTIACheduledTask t in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
                ret.AddRange(GetFailedTasks(t.TaskId));
            return ret;
        }

        public static int GetPendingTaskCount(string TaskId)
        {
            return new SubtaskTable(TaskId).GetTaskCountByState(SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING);
        }

        public static int GetFailedTaskCount(string TaskId)
        {
            return new SubtaskTable(TaskId).GetTaskCountByState(SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED);
        }

        public static void DeleteSubTask(string TaskId, long Index)
        {
            new SubtaskTable(TaskId).DeleteSubTask(Index);
            ClientOSEnv.OnScheduleTaskChanged();
        }
    }

    /// <summary>
    /// One running subtask of a sync task, as the task page lists it.
    /// </summary>
    public class CYNOTIATaskScoreBoardTask
    {
        public string TaskName { get; set; }
        public long Progress { get; set; }
        public long TotalProgress { get; set; }
        public int TaskNameCtrlWidth { get; set; }
    }

    /// <summary>
    /// The subtasks a sync task is working on now.
    /// </summary>
    public static class TaskScoreBoard
    {
        public static List<CYNOTIATaskScoreBoardTask> GetRunningTasks(string TaskId)
        {
            List<CYNOTIATaskScoreBoardTask> ret = new List<CYNOTIATaskScoreBoardTask>();
            foreach (SubTask st in new SubtaskTable(TaskId).GetRunningTasks() ?? new List<SubTask>())
                ret.Add(new CYNOTIATaskScoreBoardTask { TaskName = st.TaskName + " " + st.Para1, Progress = st.ProgressSize, TotalProgress = st.TotalSize });
            return ret;
        }
    }
}

namespace ClientShell
{
    /// <summary>
    /// Progress of the running sync tasks, for the tray icon and the task pages.
    /// </summary>
    public static class RunningScheduledTask
    {
        /// <summary>
        /// A task page asks for quick progress; the pages poll at their own pace, so nothing
        /// here acts on it.
        /// </summary>
        public static void EnableQuickTaskTrack(bool Enable)
        {
        }

        public static bool GetRunningTaskInfo(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify)
        {
            int State = 0, Pending = 0, Ignored = 0;
            if (!PelleNex.TaskScheduler.GetTaskStateEx(TaskId, ref State, ref TotalSub, ref Pending, ref Processed, ref Running, ref Ignored, ref Failed))
                return false;
            Verify = Ignored;
            return true;
        }

        /// <summary>
        /// As GetRunningTaskInfo, with the size of the subtasks in work: TotalSize their total,
        /// Processing what is done of it.
        /// </summary>
        public static bool GetSTaskInfoEx1(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify, ref long TotalSize, ref long Processing, ref int Speed)
        {
            if (!GetRunningTaskInfo(TaskId, ref TotalSub, ref Running, ref Failed, ref Processed, ref Verify))
                return false;
            TotalSize = 0;
            Processing = 0;
            if (TaskId != null)
            {
                foreach (SubTask st in new SubtaskTable(TaskId).GetRunningTasks() ?? new List<SubTask>())
                {
                    TotalSize += st.TotalSize;
                    Processing += st.ProgressSize;
                }
            }
            Speed = 0;
            return true;
        }
    }

    /// <summary>
    /// The local folders attached to cloud folders: each has a sync task (TaskCmdLine
    /// "local|cloud") and folders excluded from it.
    /// </summary>
    public static class AttachedFolders
    {
        public const string SyncTaskName = "FolderSync";
        static readonly string ExcludeTag = "excluded_folders";

        /// <summary>
        /// The server's list for this device; the local sync tasks when the server can't be
        /// asked.
        /// </summary>
        public static List<GladLinkedFolder> GetAttachedFolders()
        {
            AttachedFoldersResult r = NamespaceAPI.GetAttachedFolders();
            if (r != null && r.Success && r.Folders != null)
                return r.Folders;
            return GetLocalAttachedFolders();
        }

        static List<GladLinkedFolder> GetLocalAttachedFolders()
        {
            List<GladLinkedFolder> ret = new List<GladLinkedFolder>();
            foreach (CYNOTIACheduledTask t in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
            {
                string[] lc = SplitCmdLine(t);
                if (lc != null)
                    ret.Add(new GladLinkedFolder { LocalFolder = lc[0], CloudFolder = lc[1] });
            }
            return ret;
        }

        static string[] SplitCmdLine(CYNOTIACheduledTask t)
        {
            if (t == null || t.TaskName != SyncTaskName || string.IsNullOrEmpty(t.TaskCmdLine))
                return null;
            string[] lc = t.TaskCmdLine.Split('|');
            return lc.Length == 2 ? lc : null;
        }

        static CYNOTIACheduledTask FindTask(string LocalFolder)
        {
            foreach (CYNOTIACheduledTask t in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
            {
                string[] lc = SplitCmdLine(t);
                if (lc != null && string.Compare(lc[0].TrimEnd('\\', '/'), LocalFolder.TrimEnd('\\', '/'), true) == 0)
                    return t;
            }
            return null;
        }

        public static bool IsAttached(string LocalFolder)
        {
            return !string.IsNullOrEmpty(LocalFolder) && FindTask(LocalFolder) != null;
        }

        /// <summary>
        /// The cloud path of a local path inside an attached folder; null outside them.
        /// </summary>
        public static string GetCloudPath(string LocalPath)
        {
            if (string.IsNullOrEmpty(LocalPath))
                return null;
            foreach (GladLinkedFolder f in GetLocalAttachedFolders())
            {
                string root = f.LocalFolder.TrimEnd('\\', '/');
                if (string.Compare(LocalPath, root, true) == 0)
                    return f.CloudFolder;
                if (IsUnder(LocalPath, root))
                    return f.CloudFolder.TrimEnd('/') + "/" + LocalPath.Substring(root.Length + 1).Replace('\\', '/');
            }
            return null;
        }

        /// <summary>
        /// Attaches the local folder under the name: the server's storage entry (cloud folder
        /// "/Name"), then a sync task that creates the folders and uploads the files there.
        /// </summary>
        public static WOSRESULT Attach(string LocalFolder, string Name)
        {
            if (string.IsNullOrEmpty(LocalFolder) || !Directory.Exists(LocalFolder))
                return new WOSRESULT(1, "Local folder does not exist");
            if (string.IsNullOrEmpty(Name))
                return new WOSRESULT(1, "Missing cloud folder name");
            if (IsAttached(LocalFolder))
                return new WOSRESULT(1, "Folder is already attached");
            string name = Name.Trim('/');
            string CloudFolder = "/" + name;
            TallanorStorageDescriptor gsd = new TallanorStorageDescriptor { LocalFolder = LocalFolder, CloudFolder = CloudFolder, HostId = ClientCtrl.InstanceId };
            Result r = NamespaceAPI.AddStorage(name, gsd);
            if (r == null || !r.Success)
                return new WOSRESULT(1, r == null ? "No reply" : r.Reason);

            CYNOTIACheduledTask row = new CYNOTIACheduledTask
            {
                TaskId = Guid.NewGuid().ToString(),
                TaskName = SyncTaskName,
                TaskDesc = "System Sync " + name,
                TaskCmdLine = LocalFolder + "|" + CloudFolder,
                StartTime = DateTime.Now.ToString(),
                LastRunTime = DateTime.Now.ToString(),
                TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING
            };
            ScheduledTask task = PelleNex.TaskScheduler.AddTask(row);
            if (task == null)
                return new WOSRESULT(1, "Failed to add the sync task");
            QueueUpload(task, LocalFolder, CloudFolder.TrimEnd('/'), GetExcludedFolders(LocalFolder));
            ClientOSEnv.OnScheduleTaskChanged();
            return WOSRESULT.WR_SUCCESS;
        }

        internal static void QueueUpload(ScheduledTask task, string Local, string Cloud, List<string> Excluded)
        {
            task.AddSubTask("MKDIR", true, Cloud, null, null, 0);
            foreach (string f in Directory.GetFiles(Local))
                task.AddSubTask("PUT", true, Cloud + "/" + Path.GetFileName(f), f, null, new FileInfo(f).Length);
            foreach (string d in Directory.GetDirectories(Local))
            {
                if (Excluded.Exists(x => string.Compare(x.TrimEnd('\\', '/'), d, true) == 0))
                    continue;
                QueueUpload(task, d, Cloud + "/" + Path.GetFileName(d), Excluded);
            }
        }

        /// <summary>
        /// Removes the attachment (the server's entry and the sync task); the local files stay.
        /// </summary>
        public static IntPtr Detach(string LocalFolder)
        {
            CYNOTIACheduledTask t = FindTask(LocalFolder);
            if (t == null)
                return IntPtr.Zero;
            NamespaceAPI.RemoveStorage(SplitCmdLine(t)[1].Trim('/'));
            PelleNex.TaskScheduler.DeleteTask(t.TaskId);
            foreach (string x in GetExcludedFolders(LocalFolder))
                RemoveExcludedFolder(x);
            ClientOSEnv.OnScheduleTaskChanged();
            return new IntPtr(1);
        }

        /// <summary>
        /// Stops the two-way sync of the attached folder of the name (or its cloud folder
        /// "/Name"); the folder stays attached, its sync task is paused.
        /// </summary>
        public static IntPtr StopTwoWaySync(string Name)
        {
            Name = (Name ?? "").Trim('/');
            Result r = NamespaceAPI.StopSync(Name);
            foreach (GladLinkedFolder f in GetLocalAttachedFolders())
            {
                if (string.Compare(f.CloudFolder.Trim('/'), Name, true) == 0)
                {
                    CYNOTIACheduledTask t = FindTask(f.LocalFolder);
                    if (t != null)
                    {
                        Unwatch(t.TaskId);
                        PelleNex.TaskScheduler.PauseTask(t.TaskId);
                    }
                }
            }
            return new IntPtr(r != null && r.Success ? 1 : 0);
        }

        public static List<string> GetExcludedFolders(string LocalFolder)
        {
            List<string> ret = new List<string>();
            foreach (NamedValue nv in CSSettings.GetSettings(ExcludeTag) ?? new List<NamedValue>())
            {
                string root = (LocalFolder ?? "").TrimEnd('\\', '/');
                if (root.Length == 0 || IsUnder(nv.Name, root))
                    ret.Add(nv.Name);
            }
            return ret;
        }

        /// <summary>
        /// True for the folder itself and for a path under it, by either separator.
        /// </summary>
        internal static bool IsUnder(string LocalPath, string Folder)
        {
            return string.Compare(LocalPath, Folder, true) == 0
                || LocalPath.StartsWith(Folder + "\\", StringComparison.OrdinalIgnoreCase) || LocalPath.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        public static void AddExcludFolder(string Folder)
        {
            CSSettings.AddOrUpdateSetting(Folder, "1", ExcludeTag);
        }

        public static void RemoveExcludedFolder(string Folder)
        {
            CSSettings.DeleteSetting(Folder, ExcludeTag);
        }

        static readonly Dictionary<string, AttachedFolderSubscriber> mWatched = new Dictionary<string, AttachedFolderSubscriber>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Has the changes in the attached folder of the sync task queued on it; other tasks and
        /// a folder that is gone are left alone.
        /// </summary>
        public static void Watch(CYNOTIACheduledTask t)
        {
            string[] lc = SplitCmdLine(t);
            lock (mWatched)
            {
                if (lc == null || mWatched.ContainsKey(t.TaskId) || !Directory.Exists(lc[0]))
                    return;
                AttachedFolderSubscriber s = new AttachedFolderSubscriber(t.TaskId, lc[0], lc[1]);
                if (FolderChangeMonitorMgr.SubscribeToFolderChange(lc[0], s))
                    mWatched[t.TaskId] = s;
            }
        }

        public static void Unwatch(string TaskId)
        {
            lock (mWatched)
            {
                AttachedFolderSubscriber s;
                if (mWatched.TryGetValue(TaskId, out s))
                {
                    FolderChangeMonitorMgr.UnsubscribeFolderChange(s);
                    mWatched.Remove(TaskId);
                }
            }
        }
    }

    /// <summary>
    /// Queues each change in an attached folder on the folder's sync task: a new or changed file
    /// PUT, a new folder its MKDIR and uploads, a delete DELETEFILE/DELETEFOLDER and a rename
    /// MOVEFILE/MOVEFOLDER of what the cloud holds. Paths under the folder's excluded folders
    /// are left out.
    /// </summary>
    public class AttachedFolderSubscriber : FolderChangeSubscriberInterface
    {
        readonly string mTaskId, mCloudFolder;

        public AttachedFolderSubscriber(string TaskId, string LocalFolder, string CloudFolder)
        {
            mTaskId = TaskId;
            MonitorRootFolder = LocalFolder;
            mCloudFolder = CloudFolder.TrimEnd('/');
        }

        public string MonitorRootFolder { get; private set; }

        public void OnChange(WatcherChangeTypes type, string ChangeTarget, string OldTarget)
        {
            try
            {
                ScheduledTask t = PelleNex.TaskScheduler.GetTask(mTaskId);
                string cloud = CloudPath(ChangeTarget);
                if (t == null || cloud == null)
                    return;
                if (type == WatcherChangeTypes.Deleted || type == WatcherChangeTypes.Renamed)
                {
                    string old = type == WatcherChangeTypes.Deleted ? cloud : CloudPath(OldTarget);
                    BasicFileInfo fi = old == null ? null : StorageClient.Client.GetFileInfo(old);
                    if (fi != null && fi.FileExist)
                    {
                        if (type == WatcherChangeTypes.Deleted)
                            t.AddSubTask(fi.IsFolder ? "DELETEFOLDER" : "DELETEFILE", false, cloud, null, null, 0);
                        else
                            t.AddSubTask(fi.IsFolder ? "MOVEFOLDER" : "MOVEFILE", false, cloud, old, null, 0);
                        return;
                    }
                }
                // What the cloud doesn't hold yet (a rename from outside, a new item) is uploaded.
                if (File.Exists(ChangeTarget))
                    t.AddSubTask("PUT", false, cloud, ChangeTarget, null, new FileInfo(ChangeTarget).Length);
                else if (Directory.Exists(ChangeTarget) && type != WatcherChangeTypes.Changed)
                    AttachedFolders.QueueUpload(t, ChangeTarget, cloud, AttachedFolders.GetExcludedFolders(MonitorRootFolder));
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[AttachedFolderSubscriber]" + type + "," + ChangeTarget, ex);
            }
        }

        /// <summary>
        /// Null for a path outside the folder or under one of its excluded folders, as they are
        /// now.
        /// </summary>
        string CloudPath(string LocalPath)
        {
            string root = MonitorRootFolder.TrimEnd('\\', '/');
            if (LocalPath == null || !AttachedFolders.IsUnder(LocalPath, root) || string.Compare(LocalPath, root, true) == 0
                || AttachedFolders.GetExcludedFolders(root).Exists(x => AttachedFolders.IsUnder(LocalPath, x.TrimEnd('\\', '/'))))
                return null;
            return mCloudFolder + LocalPath.Substring(root.Length).Replace('\\', '/');
        }
    }

    /// <summary>
    /// The client's file server: the cloud drive's folders offline, check-out, attached
    /// folders, forced syncs, links and the local cache.
    /// </summary>
    public static class FileServer
    {
        public static WOSRESULT AttachLocalFolder(string Name, string LocalFolder)
        {
            return AttachedFolders.Attach(LocalFolder, Name);
        }

        /// <summary>
        /// Marks the cloud folder (a drive path or a cloud path) to be kept offline.
        /// </summary>
        public static IntPtr EnableOffline(string Folder)
        {
            return SetOffline(Folder, 1);
        }

        public static IntPtr DisableOffline(string Folder)
        {
            return SetOffline(Folder, 0);
        }

        static IntPtr SetOffline(string Folder, uint Flag)
        {
            string cloud = CommonUtilsShared.LocalPathToCloudPath(Folder);
            if (string.IsNullOrEmpty(cloud))
                return IntPtr.Zero;
            FileSysDB.InsertFolder(cloud);
            return new IntPtr(FileSysDB.UpdateItemOfflineflag(cloud, Flag) ? 1 : 0);
        }

        /// <summary>
        /// Marks the folder offline and downloads its files now.
        /// </summary>
        public static void EnableOfflineEx(string Folder)
        {
            EnableOffline(Folder);
            ForceSyncFolder(CommonUtilsShared.LocalPathToCloudPath(Folder));
        }

        /// <summary>
        /// 1 when this device holds the file's lock (checked out), else 0.
        /// </summary>
        public static IntPtr GetCheckoutFlag(string Path)
        {
            string cloud = CommonUtilsShared.LocalPathToCloudPath(Path);
            foreach (FileLock l in FileLockMgr.GetAllLockedFilesFromThisBox())
                if (string.Compare(l.FileUri, cloud, true) == 0)
                    return new IntPtr(1);
            return IntPtr.Zero;
        }

        public static IntPtr FolderAttached(string LocalFolder)
        {
            return new IntPtr(AttachedFolders.IsAttached(LocalFolder) ? 1 : 0);
        }

        /// <summary>
        /// Reloads the cloud folder's listing into the local cache.
        /// </summary>
        public static void ForceRefresh(string CloudFolder)
        {
            DirResult dr = NamespaceAPI.XADir(CloudFolder);
            if (dr == null || !dr.Success || dr.Contents == null)
                return;
            foreach (FileNode fn in dr.Contents)
            {
                if (fn.IsFolder)
                    FileSysDB.InsertFolder(fn.Key);
            }
            ClientOSEnv.OnScheduleTaskChanged();
        }

        /// <summary>
        /// Uploads the file of an attached folder now.
        /// </summary>
        public static void ForceSyncFile(string LocalFile)
        {
            string cloud = AttachedFolders.GetCloudPath(LocalFile);
            if (cloud == null || !File.Exists(LocalFile))
                return;
            ScheduledTask t = SyncTaskOf(LocalFile);
            if (t != null)
                t.AddSubTask("PUT", false, cloud, LocalFile, null, new FileInfo(LocalFile).Length);
        }

        /// <summary>
        /// Downloads the files of the cloud folder and of its subfolders into the local cache now.
        /// </summary>
        public static void ForceSyncFolder(string CloudFolder)
        {
            if (string.IsNullOrEmpty(CloudFolder))
                return;
            DirResult dr = NamespaceAPI.XADir(CloudFolder);
            if (dr == null || !dr.Success || dr.Contents == null)
                return;
            ScheduledTask t = SystemTask();
            string local = CachePath(CloudFolder);
            Directory.CreateDirectory(local);
            foreach (FileNode fn in dr.Contents)
            {
                string name = fn.Key.TrimEnd('/');
                name = name.Substring(name.LastIndexOf('/') + 1);
                if (fn.IsFolder)
                    ForceSyncFolder(CloudFolder.TrimEnd('/') + "/" + name);
                else if (t != null)
                    t.AddSubTask("DOWNLOAD", true, CloudFolder.TrimEnd('/') + "/" + name, Path.Combine(local, name), null, fn.Size);
            }
        }

        static ScheduledTask SyncTaskOf(string LocalFile)
        {
            foreach (CYNOTIACheduledTask row in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
            {
                if (row.TaskName != AttachedFolders.SyncTaskName || row.TaskCmdLine == null)
                    continue;
                string local = row.TaskCmdLine.Split('|')[0].TrimEnd('\\', '/');
                if (LocalFile.StartsWith(local, StringComparison.OrdinalIgnoreCase))
                    return PelleNex.TaskScheduler.GetTask(row.TaskId);
            }
            return null;
        }

        /// <summary>
        /// The task of the drive's own transfers ("System Sync"), made on first use.
        /// </summary>
        static ScheduledTask SystemTask()
        {
            CYNOTIACheduledTask row = ScheduledTasks.GetTaskByDesc("System Sync");
            if (row != null)
                return PelleNex.TaskScheduler.GetTask(row.TaskId);
            row = new CYNOTIACheduledTask
            {
                TaskId = Guid.NewGuid().ToString(),
                TaskName = "SystemSync",
                TaskDesc = "System Sync",
                StartTime = DateTime.Now.ToString(),
                LastRunTime = DateTime.Now.ToString(),
                TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING
            };
            return PelleNex.TaskScheduler.AddTask(row);
        }

        /// <summary>
        /// Where the drive keeps its copy of a cloud path.
        /// </summary>
        public static string CachePath(string CloudPath)
        {
            return Path.Combine(ClientOSEnv.ProfilePathRoot, "cache", "drive", CloudPath.Trim('/').Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// A link that opens the item on the access point's web portal.
        /// </summary>
        public static string GetPublicLink(string CloudPath)
        {
            if (string.IsNullOrEmpty(CloudPath) || string.IsNullOrEmpty(ClientCtrl.AccessPoint))
                return null;
            return ClientCtrl.AccessPoint.TrimEnd('/') + "/portal/WebAppPage.aspx?p=" + Uri.EscapeDataString(CloudPath);
        }

        /// <summary>
        /// Empties the local cache of the drive; offline folders are fetched again on their
        /// next sync.
        /// </summary>
        public static void PurgeCache()
        {
            string root = Path.Combine(ClientOSEnv.ProfilePathRoot, "cache", "drive");
            if (!Directory.Exists(root))
                return;
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(f);
                }
                catch (Exception ex)
                {
                    GTrace.TraceI("[FileServer][purge]" + f + "," + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the asked debug listing to the trace: "dumpfilehandle" the running subtasks,
        /// "dumplock" the locks of this device.
        /// </summary>
        public static void DebugCmd(string Cmd, object Para)
        {
            if (Cmd == "dumplock")
            {
                foreach (FileLock l in FileLockMgr.GetAllLockedFilesFromThisBox())
                    GTrace.TraceI("[dumplock]" + l.FileUri);
            }
            else if (Cmd == "dumpfilehandle")
            {
                foreach (CYNOTIACheduledTask t in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
                    foreach (SubTask st in new SubtaskTable(t.TaskId).GetRunningTasks() ?? new List<SubTask>())
                        GTrace.TraceI("[dumpfilehandle]" + t.TaskDesc + "," + st.Para1 + "," + st.Para2);
            }
        }
    }

    /// <summary>
    /// The icon glyph of a file type, from its extension (".docx").
    /// </summary>
    public class FileIcon
    {
        public FileIcon(string Extension)
        {
            IconCode = CommonUtilsShared.GetFileIcon("f" + Extension);
        }

        public string IconCode { get; private set; }
    }

    /// <summary>
    /// The device's command channel with the access point: while signed in it asks the server
    /// for the commands queued for this device (xanoderequest), hands each to the platform
    /// (ClientOSEnv.HandleCloudProxyCmd) and reports it done (xanoderesponse).
    /// </summary>
    public static class SysControlCore
    {
        static System.Threading.Thread mWorker = null;
        static readonly object mLock = new object();

        public static void StartCommandChannel()
        {
            lock (mLock)
            {
                if (mWorker != null && mWorker.IsAlive)
                    return;
                mWorker = new System.Threading.Thread(Pump);
                mWorker.IsBackground = true;
                mWorker.Start();
            }
        }

        static void Pump()
        {
            while (!string.IsNullOrEmpty(ClientCtrl.SessionToken))
            {
                try
                {
                    PollOnce();
                }
                catch (Exception ex)
                {
                    GTrace.TraceException("[SysControlCore]", ex);
                }
                System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// One round: each request is Name = command id, Value = "command|parameter".
        /// </summary>
        public static void PollOnce()
        {
            NodeRequestResult r = NamespaceAPIBase.XANodeRequest(true);
            if (r == null || !r.Success || r.Requests == null)
                return;
            foreach (NamedValue nv in r.Requests)
            {
                string cmd = nv.Value ?? "";
                string para = null;
                int i = cmd.IndexOf('|');
                if (i >= 0)
                {
                    para = cmd.Substring(i + 1);
                    cmd = cmd.Substring(0, i);
                }
                bool ok = true;
                try
                {
                    ClientOSEnv.HandleCloudProxyCmd(nv.Name, cmd, para);
                }
                catch (Exception ex)
                {
                    ok = false;
                    GTrace.TraceException("[SysControlCore][cmd]", ex);
                }
                NamespaceAPIBase.XANodeResponse(nv.Name, "", ok);
            }
        }
    }

    /// <summary>
    /// MD5 of a stream, for the installers' "already offered" keys.
    /// </summary>
    public class NativeMD5 : IDisposable
    {
        readonly MD5 mMD5 = MD5.Create();

        public byte[] ComputeHash(Stream s)
        {
            return mMD5.ComputeHash(s);
        }

        public void Dispose()
        {
            mMD5.Dispose();
        }
    }
}
