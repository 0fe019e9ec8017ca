/*
 * Restores chosen items from one snapshot of a backup set onto this device as a task that can be
 * resumed. Run does the work. Under mRunLock it claims the task, then, when the status says
 * listing is due, lists the items through Discover and DiscoverFolder into a freshly cleared
 * subtask table. Process and RestoreOne then download each pending file and update the counters.
 * RestoreManager.SaveRestoreTask is called after each status change and after each file, so the
 * stored task follows the run. Retry, PauseRestore and PesumeRestore only change that state and,
 * except for the pause, call Start again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PelleNex;
using user;

namespace GladBackupLib
{
    /// <summary>
    /// Brings items of a backup set's snapshot back to this device. A run first lists what the
    /// items hold (StartProcess) and queues one "restorefile" subtask a file in the task's
    /// BackupSyncSubTaskTable (Para1 the snapshot path, Para2 the local path), then downloads
    /// them (Restoring) until none is pending or the task is paused. Audits go to the task's
    /// TaskProcessAudit. RestoreManager keeps the task.
    /// </summary>
    public class RestoreTask
    {
        /// <summary>
        /// Guards mRunning and the final status change, so Run's claim and Retry's running check
        /// see one another.
        /// </summary>
        readonly object mRunLock = new object();
        bool mRunning = false;
        /// <summary>
        /// Files being downloaded now; locked on itself because the worker changes it while
        /// GetRunningTasks may be reading it.
        /// </summary>
        List<GladBackupSubRunningTask> mRunningTasks = new List<GladBackupSubRunningTask>();

        public RestoreTask()
        {
            // Each new task gets its own id, which names its subtask table and its audit.
            TaskId = Guid.NewGuid();
            RestoreItemList = new List<RestoreItem>();
        }

        public Guid TaskId { get; set; }
        public Guid SetId { get; set; }
        public string SetName { get; set; }
        public string DeviceId { get; set; }
        public string SnapshotId { get; set; }
        public string Snapshotname { get; set; }
        public RestoreLocationType LocationType { get; set; }
        public string OtherLocation { get; set; }
        public RestoreExistFileOption RestoreOption { get; set; }
        public List<RestoreItem> RestoreItemList { get; set; }
        public bool Paused { get; set; }
        public bool TaskFailed { get; set; }
        public RestoreTaskStaus TaskStatus { get; set; }
        public int TotalTaskCount { get; set; }
        public long ProcessedCount { get; set; }
        public long FailedCount { get; set; }
        public long SkipCount { get; set; }
        public long FileCount { get; set; }
        public long TotalSize { get; set; }

        #region subtasks and audit
        BackupSyncSubTaskTable SubTaskTable
        {
            get
            {
                // A new table object on each access, opened with Initialize; callers that use it
                // several times keep one in a local.
                BackupSyncSubTaskTable t = new BackupSyncSubTaskTable(TaskId.ToString());
                t.Initialize();
                return t;
            }
        }

        TaskProcessAudit Audit
        {
            get
            {
                TaskProcessAudit a = new TaskProcessAudit(TaskId.ToString());
                a.Initialize();
                return a;
            }
        }

        public void DeleteSubTask(long SubtaskId)
        {
            SubTaskTable.DeleteSubTask(SubtaskId);
        }

        public List<SubTask> GetDisplayPendingSubTasks(string Status, long MaxCount)
        {
            // The status is passed through BackupSet.StoredStatus before querying, as in
            // GetSubTaskCountByStatus.
            return SubTaskTable.GetDisplaySubTasksByStaus(BackupSet.StoredStatus(Status), MaxCount);
        }

        public long GetSubTaskCountByStatus(string Status)
        {
            return SubTaskTable.GetSubTaskCountByStatus(BackupSet.StoredStatus(Status));
        }

        public List<TaskProcessAuditEntrty> GetAuditTrace(long TraceTimeTick, int MaxEntry)
        {
            return Audit.GetAuditTrace(TraceTimeTick, MaxEntry);
        }

        public List<GladBackupSubRunningTask> GetRunningTasks()
        {
            // A copy is returned so the caller can enumerate it while the worker adds and removes
            // entries.
            lock (mRunningTasks)
                return new List<GladBackupSubRunningTask>(mRunningTasks);
        }

        internal void ClearSubTasks()
        {
            SubTaskTable.ResetSubtasks();
        }
        #endregion

        #region control
        /// <summary>
        /// Failed files are queued again; a task whose listing failed is listed again.
        /// </summary>
        public Result Retry()
        {
            Result r = new Result();
            // A running task is refused before any subtask is touched.
            lock (mRunLock)
            {
                if (mRunning)
                {
                    r.Reason = "the restore task is running";
                    return r;
                }
            }
            BackupSyncSubTaskTable t = SubTaskTable;
            // long.MaxValue as the count fetches every failed subtask at once.
            List<BackupSyncSubTask> failed = t.GetSubTasks(SubtaskStatus.failed.ToString(), long.MaxValue);
            if (failed != null)
            {
                foreach (BackupSyncSubTask c in failed)
                    c.Status = SubtaskStatus.pending.ToString();
                // Example: after 10 processed with 3 failed, ProcessedCount drops to 7 and reaches
                // 10 again once the three are redone.
                t.UpdateSubtaskStatus(failed);
                // Each is counted again as it is restored again.
                ProcessedCount -= failed.Count;
            }
            // A task whose listing failed goes back to PendingProcess, so Run lists it again; one
            // whose downloads failed goes to Restoring, so Run skips listing and works through the
            // requeued subtasks.
            if (TaskStatus == RestoreTaskStaus.StartProcessFailed)
                TaskStatus = RestoreTaskStaus.PendingProcess;
            else if (TaskStatus == RestoreTaskStaus.RestoreFailed)
                TaskStatus = RestoreTaskStaus.Restoring;
            TaskFailed = false;
            FailedCount = 0;
            // Saved before Start, so the stored task no longer shows the failure even if the
            // process stops before the run begins.
            RestoreManager.SaveRestoreTask(this);
            Start();
            r.Success = true;
            return r;
        }

        public void PauseRestore()
        {
            // Only the flag changes: the worker sees it between files, so the file in progress
            // still finishes, and Run leaves the status as it was.
            Paused = true;
            RestoreManager.SaveRestoreTask(this);
        }

        public void PesumeRestore()
        {
            Paused = false;
            RestoreManager.SaveRestoreTask(this);
            // Start queues Run, which goes on from the stored status and lists again only if
            // listing had not finished.
            Start();
        }

        public void Start()
        {
            // Run's result is dropped; the outcome shows in TaskStatus and the audit.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Run());
        }

        /// <summary>
        /// Returns false when the task is already running, paused, or done.
        /// </summary>
        public bool Run()
        {
            lock (mRunLock)
            {
                // A paused or completed task is refused as well as a running one, and the claim is
                // made under the lock, so only one caller gets past it.
                if (mRunning || Paused || TaskStatus == RestoreTaskStaus.Completed)
                    return false;
                mRunning = true;
            }
            // The end state is set as the run lets go, so a task seen done can be retried at once.
            RestoreTaskStaus? end = null;
            try
            {
                // One API object for the whole run, for the task's device and set.
                BackupClientAPI api = new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, DeviceId, SetId.ToString(), SetName);
                // StartProcess as well as PendingProcess means a run stopped during listing lists
                // again from the start; any other status goes straight to downloading.
                if (TaskStatus == RestoreTaskStaus.PendingProcess || TaskStatus == RestoreTaskStaus.StartProcess)
                {
                    TaskStatus = RestoreTaskStaus.StartProcess;
                    RestoreManager.SaveRestoreTask(this);
                    // On failure the subtask table has already been cleared and nothing has been
                    // queued.
                    string reason = Discover(api);
                    if (reason != null)
                    {
                        Audit.AuditE("discover", reason);
                        end = RestoreTaskStaus.StartProcessFailed;
                        return false;
                    }
                }
                TaskStatus = RestoreTaskStaus.Restoring;
                RestoreManager.SaveRestoreTask(this);
                Process(api);
                // When paused, end stays null, so the status remains Restoring and the next run
                // carries on with what is still pending.
                if (!Paused)
                {
                    // Any failed subtask in the table, including ones from earlier runs, makes the
                    // end state RestoreFailed rather than Completed.
                    bool failed = GetSubTaskCountByStatus(SubtaskStatus.failed.ToString()) > 0;
                    Audit.AuditI("restore", (failed ? "failed: " : "done: ") + ProcessedCount + " done, " + SkipCount + " skipped, " + FailedCount + " failed");
                    end = failed ? RestoreTaskStaus.RestoreFailed : RestoreTaskStaus.Completed;
                }
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[RestoreTask][run]" + TaskId, ex);
                Audit.AuditE("restore", ex.Message);
                // An exception while listing leads to StartProcessFailed and one later to
                // RestoreFailed, which decides what Retry will redo.
                end = TaskStatus == RestoreTaskStaus.StartProcess ? RestoreTaskStaus.StartProcessFailed : RestoreTaskStaus.RestoreFailed;
                return false;
            }
            finally
            {
                lock (mRunLock)
                {
                    mRunning = false;
                    if (end.HasValue)
                    {
                        // TaskFailed is set only when an end state is reached; a pause keeps the
                        // earlier value.
                        TaskFailed = end != RestoreTaskStaus.Completed;
                        TaskStatus = end.Value;
                    }
                }
                // Saved on every exit path, after the run has let go.
                RestoreManager.SaveRestoreTask(this);
            }
        }
        #endregion

        #region discover
        /// <summary>
        /// Null when every item was listed; else why not.
        /// </summary>
        string Discover(BackupClientAPI api)
        {
            // Earlier subtasks are cleared first, so listing again after a failure does not queue
            // files twice.
            ClearSubTasks();
            List<BackupSyncSubTask> tasks = new List<BackupSyncSubTask>();
            // Filled by ItemDestination for the first item that needs the set's target folders,
            // then reused for the rest.
            List<TargetFolder> roots = null;
            TotalSize = 0;
            foreach (RestoreItem ri in RestoreItemList)
            {
                // Leading and trailing slashes are trimmed so paths match the keys built below,
                // such as "Docs/Work".
                string itemPath = (ri.ItemPath ?? "").Trim('/');
                string local = ItemDestination(ri, itemPath, ref roots);
                // One item with no destination fails the whole listing.
                if (local == null)
                    return "no local folder for " + itemPath;
                if (!ri.IsFolder)
                {
                    // A single file is queued directly with no listing, so its size is not added
                    // to TotalSize.
                    tasks.Add(NewSubTask(itemPath, local));
                    continue;
                }
                string reason = DiscoverFolder(api, ri, itemPath, local, tasks);
                if (reason != null)
                    return reason;
            }
            SubTaskTable.AddSubTasks(tasks);
            // FileCount and TotalTaskCount are both the number of queued files; the progress
            // counters start again from zero.
            TotalTaskCount = tasks.Count;
            FileCount = tasks.Count;
            ProcessedCount = 0;
            FailedCount = 0;
            SkipCount = 0;
            return null;
        }

        string DiscoverFolder(BackupClientAPI api, RestoreItem ri, string Folder, string Local, List<BackupSyncSubTask> tasks)
        {
            // Lists the folder as it is in the snapshot; a listing failure in any subfolder fails
            // the whole item.
            DirResult dr = api.ListSnapshotDir(Folder, SnapshotId, null, 0, false);
            if (dr == null || !dr.Success)
                return dr == null ? "failed to list " + Folder : dr.Reason;
            // A folder with no contents adds nothing and counts as listed.
            if (dr.Contents == null)
                return null;
            foreach (FileNode fn in dr.Contents)
            {
                // Snapshot keys use '/' while local paths use Path.Combine: "Docs/Work" with the
                // entry "a.txt" gives the key "Docs/Work/a.txt" and the local path Local\a.txt.
                string key = Folder + "/" + fn.Key;
                // An excluded folder is skipped with everything under it, since its contents are
                // never listed.
                if (IsExcluded(ri, key))
                    continue;
                string local = Path.Combine(Local, fn.Key);
                if (fn.IsFolder)
                {
                    string reason = DiscoverFolder(api, ri, key, local, tasks);
                    if (reason != null)
                        return reason;
                }
                else
                {
                    tasks.Add(NewSubTask(key, local));
                    TotalSize += fn.Size;
                }
            }
            return null;
        }

        static bool IsExcluded(RestoreItem ri, string Key)
        {
            foreach (RestoreItem e in ri.ExcludedItems)
            {
                string ep = (e.ItemPath ?? "").Trim('/');
                // Matching on ep plus '/' lets "Docs/a" exclude "Docs/a/b.txt" without also
                // excluding "Docs/ab.txt".
                if (Key == ep || Key.StartsWith(ep + "/"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Para1 is the snapshot key passed to DownloadFileFromCloud, and Para2 the local
        /// destination, also shown as the running task's parameter.
        /// </summary>
        static BackupSyncSubTask NewSubTask(string Key, string Local)
        {
            BackupSyncSubTask c = new BackupSyncSubTask();
            c.SubtaskId = BackupTaskProcessor.NextSubtaskId();
            c.TaskName = "restorefile";
            c.TaskPara1 = Key;
            c.TaskPara2 = Local;
            c.TaskPara3 = Key;
            c.Status = SubtaskStatus.pending.ToString();
            return c;
        }

        /// <summary>
        /// The local path of an item. Original location: the item's OriginalPath, or, when the
        /// page did not find one (it is empty or the snapshot path itself), the target folder of
        /// the set whose name is the item's first segment ("Docs/Work" under "C:\Users\Docs" is
        /// "C:\Users\Docs\Work"). Elsewhere: the chosen folder plus the item's own name.
        /// </summary>
        string ItemDestination(RestoreItem ri, string ItemPath, ref List<TargetFolder> roots)
        {
            // The last segment of the item: "Docs/Work" gives "Work", and a path with no slash
            // gives itself.
            string name = ItemPath.Substring(ItemPath.LastIndexOf('/') + 1);
            switch (LocationType)
            {
                case RestoreLocationType.Downloads:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name);
                case RestoreLocationType.Desktop:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);
                case RestoreLocationType.OtherLocation:
                    // An empty OtherLocation gives null, which makes Discover fail the task.
                    return string.IsNullOrEmpty(OtherLocation) ? null : Path.Combine(OtherLocation, name);
            }

            // OriginalPath is used only when it names somewhere other than the snapshot path
            // itself.
            if (!string.IsNullOrEmpty(ri.OriginalPath) && ri.OriginalPath.Trim('/') != ItemPath)
                return ri.OriginalPath;

            // Fetched once per listing and handed back through ref.
            if (roots == null)
                roots = RestoreManager.GetSetTargetFolders(DeviceId, SetId);
            string[] parts = ItemPath.Split('/');
            foreach (TargetFolder tf in roots)
            {
                // The set's display name is compared with the first segment ignoring case; the
                // first match wins, and the remaining segments are appended to its root.
                if (string.Compare(tf.DisplayName, parts[0], true) != 0)
                    continue;
                string p = tf.TargetFolderRoot;
                for (int i = 1; i < parts.Length; i++)
                    p = Path.Combine(p, parts[i]);
                return p;
            }
            // With no matching target folder, Discover fails.
            return null;
        }
        #endregion

        #region restore
        void Process(BackupClientAPI api)
        {
            // One table for the whole loop.
            BackupSyncSubTaskTable t = SubTaskTable;
            while (!Paused)
            {
                // Restored subtasks leave the pending state, so each query returns the next batch
                // of up to 50.
                List<BackupSyncSubTask> l = t.GetSubTasks(SubtaskStatus.pending.ToString(), 50);
                if (l == null || l.Count == 0)
                    break;
                foreach (BackupSyncSubTask c in l)
                {
                    if (Paused)
                        break;
                    RestoreOne(api, t, c);
                    // Saved after every file, so the counts survive a stop in the middle.
                    RestoreManager.SaveRestoreTask(this);
                }
            }
        }

        void RestoreOne(BackupClientAPI api, BackupSyncSubTaskTable t, BackupSyncSubTask c)
        {
            GladBackupSubRunningTask rt = new GladBackupSubRunningTask();
            rt.SubtaskId = c.SubtaskId;
            rt.TaskName = c.TaskName;
            rt.Para = c.TaskPara2;
            rt.Status = SubtaskStatus.running.ToString();
            lock (mRunningTasks)
                mRunningTasks.Add(rt);

            Result r = new Result();
            bool skipped = false;
            // Downloads go to a side file next to the destination and replace it only when
            // complete, so a failed download never touches an existing file.
            string tmp = c.TaskPara2 + ".restoring";
            try
            {
                string dest = c.TaskPara2;
                // With Skip, an existing file is left alone and the subtask counts as done without
                // a download.
                if (File.Exists(dest) && RestoreOption == RestoreExistFileOption.Skip)
                {
                    skipped = true;
                    r.Success = true;
                }
                else
                {
                    // Creates any missing folders on the way to the destination.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    r = api.DownloadFileFromCloud(rt, c.TaskPara1, tmp, SnapshotId);
                    if (r != null && r.Success)
                    {
                        if (File.Exists(dest))
                        {
                            // RenameExist moves the existing file to a free name and puts the
                            // download in its place; Overwrite replaces it through the move below;
                            // any other option keeps the existing file and gives the download a
                            // free name.
                            if (RestoreOption == RestoreExistFileOption.RenameExist)
                                File.Move(dest, FreeName(dest));
                            else if (RestoreOption != RestoreExistFileOption.Overwrite)
                                dest = FreeName(dest);
                        }
                        // The overwrite flag matters only for Overwrite, since in every other case
                        // dest is free by now.
                        File.Move(tmp, dest, true);
                    }
                }
            }
            catch (Exception ex)
            {
                r = new Result();
                r.Reason = ex.Message;
            }
            finally
            {
                lock (mRunningTasks)
                    mRunningTasks.Remove(rt);
                // The side file is removed whether the download failed or threw; after a
                // successful move it no longer exists.
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            if (r == null)
                r = new Result() { Reason = "no result" };

            c.Status = r.Success ? SubtaskStatus.finished.ToString() : SubtaskStatus.failed.ToString();
            c.Note = r.Reason ?? "";
            t.UpdateSubtaskStatus(new List<BackupSyncSubTask>() { c });
            // Skipped and failed files count as processed too.
            ProcessedCount++;
            if (skipped)
                SkipCount++;
            if (!r.Success)
            {
                FailedCount++;
                Audit.AuditE(c.TaskPara1, "restore failed:" + r.Reason);
            }
        }

        /// <summary>
        /// "a.txt" gives the first of "a (1).txt", "a (2).txt"... that does not exist.
        /// </summary>
        static string FreeName(string FilePath)
        {
            // The directory and extension are kept: "C:\x\README", with no extension, gives
            // "C:\x\README (1)".
            string dir = Path.GetDirectoryName(FilePath);
            string name = Path.GetFileNameWithoutExtension(FilePath);
            string ext = Path.GetExtension(FilePath);
            // There is no upper bound: the loop runs until a name is free.
            for (int i = 1; ; i++)
            {
                string p = Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(p))
                    return p;
            }
        }
        #endregion
    }
}
