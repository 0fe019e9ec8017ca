/*
 * Keeps a folder-backup set in step with its cloud folder. Run claims the set's shared RunState
 * and opens a BackupClientAPI session. Scan then compares every file under the target folders with
 * the manifest and queues upload and delete subtasks in the set's subtask table. Unless the
 * Scheduler row says paused, Process works through the pending subtasks in batches, and ProcessOne
 * records each outcome in the table, the audit and an in-memory manifest that Process writes back
 * to disk at the end. TakeSnapshot can run a backup before freezing the cloud folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using PelleNex;
using user;

namespace GladBackupLib
{
    /// <summary>
    /// Runs a backup set: a scan queues one subtask for each file that is new or changed since
    /// it was last backed up ("backupupdatedfile") and one for each backed-up file that is gone
    /// ("deletefile"); then the pending subtasks are carried out against the set's cloud folder
    /// until none is left or the set is paused. What is in the cloud is remembered in the set's
    /// manifest (key, size, time) under the profile folder. Only one run of a set goes at a time:
    /// the run's state is kept once a set id, whichever copy of the set (the programs load their
    /// own) starts it; whether the set is paused is its Scheduler row's state.
    /// </summary>
    public class BackupTaskProcessor
    {
        /// <summary>
        /// Progress and the running flag of one set, shared by every BackupTaskProcessor built for
        /// the same SetId, so the status properties read the same numbers whichever instance is
        /// asked.
        /// </summary>
        class RunState
        {
            /// <summary>
            /// Guards the check-and-set of Running, so of two callers only the first starts a run.
            /// </summary>
            public readonly object Lock = new object();
            public bool Running;
            public GladBackupTaskStatus Status;
            public int Total;
            public long Processed, Failed;
        }

        /// <summary>
        /// Last id handed out by NextSubtaskId, which restore subtasks use as well; it is changed
        /// only through Interlocked.
        /// </summary>
        static long mLastSubtaskId = 0;
        /// <summary>
        /// One RunState per set id for the life of the process; entries are added and never
        /// removed.
        /// </summary>
        static readonly Dictionary<Guid, RunState> mRunStates = new Dictionary<Guid, RunState>();

        readonly BackupSet mSet;
        readonly RunState mState;
        /// <summary>
        /// Created on first use by the Audit property.
        /// </summary>
        TaskProcessAudit mAudit = null;

        public BackupTaskProcessor(BackupSet bs)
        {
            mSet = bs;
            lock (mRunStates)
            {
                // The dictionary is locked so that two processors built at once for a new set end
                // up with the same RunState rather than one each.
                if (!mRunStates.TryGetValue(bs.SetId, out mState))
                    mRunStates[bs.SetId] = mState = new RunState();
            }
        }

        public GladBackupTaskStatus BackupTaskStatus { get { return mState.Status; } }
        public int TotalTaskCount { get { return mState.Total; } }
        public long ProcessedCount { get { return mState.Processed; } }
        public long FailedCount { get { return mState.Failed; } }

        /// <summary>
        /// The Scheduler row, looked up by the set id as text, wins; the set's own Paused flag is
        /// used only when no row exists. It is read again at every check, so a pause set elsewhere
        /// stops the loops between files.
        /// </summary>
        bool Paused
        {
            get
            {
                CYNOTIACheduledTask t = ScheduledTasks.GetTaskByTaskId(mSet.SetId.ToString());
                return t == null ? mSet.Paused : t.TaskState == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED;
            }
        }

        /// <summary>
        /// The set's cloud folder on its own device.
        /// </summary>
        public BackupClientAPI Client
        {
            // A new API object on each call, built from the current session token; Run keeps one
            // for the whole run.
            get { return new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, mSet.DeviceId, mSet.SetId.ToString(), mSet.SetName); }
        }

        TaskProcessAudit Audit
        {
            get
            {
                // Initialize runs once per processor, on first use.
                if (mAudit == null)
                {
                    mAudit = new TaskProcessAudit(mSet.SetId.ToString());
                    mAudit.Initialize();
                }
                return mAudit;
            }
        }

        /// <summary>
        /// Runs on a worker thread and returns at once.
        /// </summary>
        public void Start()
        {
            // The result of Run is dropped; a refused start writes no audit and leaves the status
            // unchanged.
            ThreadPool.QueueUserWorkItem(_ => Run());
        }

        /// <summary>
        /// Returns false when a run is already going or the set's session cannot be opened.
        /// </summary>
        public bool Run()
        {
            // Because Running is checked and set under the set's lock, a second Run for the same
            // set, even from another processor instance, returns false here without touching the
            // counters.
            lock (mState.Lock)
            {
                if (mState.Running)
                    return false;
                mState.Running = true;
                mState.Status = GladBackupTaskStatus.@on;
                mState.Total = 0;
                mState.Processed = 0;
                mState.Failed = 0;
            }

            // Filled in as the run goes, then added to the set's past runs in the finally block
            // however the run ends.
            BackupTaskRun run = new BackupTaskRun();
            run.StartTime = DateTime.Now;
            try
            {
                BackupClientAPI api = Client;
                Result r = api.Initialize();
                if (r == null || !r.Success)
                {
                    // A Reason also marks the run unsuccessful in the finally block.
                    run.Reason = r == null ? "no backup session" : r.Reason;
                    Audit.AuditE("backup session", run.Reason);
                    return false;
                }

                BackupSyncSubTaskTable tbl = mSet.SubTaskTable;
                // The scan runs even when the set is paused, so the queue reflects current
                // changes; only processing waits, and pending subtasks stay in the table for the
                // next run.
                Scan(tbl);
                if (!Paused)
                    Process(api, tbl, run);
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BackupTaskProcessor][run]" + mSet.SetId, ex);
                run.Reason = ex.Message;
                return false;
            }
            finally
            {
                run.EndTime = DateTime.Now;
                // Success needs both no run-level reason and no failed subtask; a paused run with
                // nothing failed counts as successful.
                run.Success = run.Reason == null && run.FailedCount == 0;
                mSet.AddPastBackupRun(run);
                Audit.AuditI("backup run", run.FileCount + " files, " + run.DeletedCount + " deleted, " + run.FailedCount + " failed");
                // Saves the schedule with its next run time worked out from the moment this run
                // ends, on every exit path, including a session that could not be opened.
                mSet.SaveSchedule(mSet.ScheduleSettings, mSet.ScheduleSettings.NextRunTime(DateTime.Now));
                lock (mState.Lock)
                {
                    // Released last, after the run record is saved, so a new Run cannot begin
                    // before this one's record is written.
                    mState.Running = false;
                    mState.Status = GladBackupTaskStatus.off;
                }
            }
        }

        #region scan
        void Scan(BackupSyncSubTaskTable tbl)
        {
            // A missing or unreadable manifest gives an empty dictionary, and every file is then
            // queued as new.
            Dictionary<string, ManifestEntry> manifest = LoadManifest();
            HashSet<string> seen = new HashSet<string>();
            HashSet<string> roots = new HashSet<string>();
            List<BackupSyncSubTask> tasks = new List<BackupSyncSubTask>();

            foreach (TargetFolder tf in mSet.TargetFolders)
            {
                // A target folder that is not there is skipped and its name is left out of roots,
                // so its backed-up files are not queued for deletion.
                if (string.IsNullOrEmpty(tf.TargetFolderRoot) || !Directory.Exists(tf.TargetFolderRoot))
                {
                    Audit.AuditW("target folder", "missing:" + tf.TargetFolderRoot);
                    continue;
                }
                roots.Add(tf.DisplayName);
                ScanFolder(tf, tf.TargetFolderRoot, tf.DisplayName, manifest, seen, tasks);
            }

            // A key is queued for deletion only when this scan did not see it and its first
            // segment is a root scanned now. "Data/old.txt" with "Data" scanned and no such file
            // becomes a deletefile subtask; a key with no slash, or one that starts with a slash
            // (i of 0 or less), is left alone.
            foreach (string key in manifest.Keys)
            {
                int i = key.IndexOf('/');
                if (!seen.Contains(key) && i > 0 && roots.Contains(key.Substring(0, i)))
                    tasks.Add(NewSubTask("deletefile", "", key));
            }
            // All subtasks of a scan are added in one call; pending subtasks left from earlier
            // runs stay in the table and are processed along with these.
            tbl.AddSubTasks(tasks);
        }

        void ScanFolder(TargetFolder tf, string dir, string key, Dictionary<string, ManifestEntry> manifest, HashSet<string> seen, List<BackupSyncSubTask> tasks)
        {
            // Files directly in dir come first, then each subfolder the target folder does not
            // exclude, depth first; seen collects every key found.
            foreach (string f in Directory.GetFiles(dir))
            {
                FileInfo fi = new FileInfo(f);
                string k = key + "/" + fi.Name;
                seen.Add(k);
                ManifestEntry e;
                // A file is queued when it has no manifest entry, or when either its length or its
                // UTC last-write ticks differ from the entry.
                if (!manifest.TryGetValue(k, out e) || e.Size != fi.Length || e.Modified != fi.LastWriteTimeUtc.Ticks)
                    tasks.Add(NewSubTask("backupupdatedfile", f, k));
            }
            foreach (string d in Directory.GetDirectories(dir))
            {
                if (!tf.IsExcludedFolder(d))
                    ScanFolder(tf, d, key + "/" + Path.GetFileName(d), manifest, seen, tasks);
            }
        }

        /// <summary>
        /// TaskPara1 holds the local path (empty for a delete), TaskPara2 the cloud key that
        /// ProcessOne acts on, and TaskPara3 the same key.
        /// </summary>
        static BackupSyncSubTask NewSubTask(string TaskName, string LocalPath, string Key)
        {
            BackupSyncSubTask c = new BackupSyncSubTask();
            c.SubtaskId = NextSubtaskId();
            c.TaskName = TaskName;
            c.TaskPara1 = LocalPath;
            c.TaskPara2 = Key;
            c.TaskPara3 = Key;
            c.Status = SubtaskStatus.pending.ToString();
            return c;
        }

        /// <summary>
        /// Increasing ids, so the newest subtask has the highest.
        /// </summary>
        internal static long NextSubtaskId()
        {
            // Ticks divided by 1000 count in units of 100 microseconds, so ids follow the clock
            // when calls are far apart.
            long now = DateTime.UtcNow.Ticks / 1000;
            while (true)
            {
                long last = Interlocked.Read(ref mLastSubtaskId);
                // Ids never go backwards: with last at 500 and now at 400 the id is 501; with now
                // at 900 it jumps to 900.
                long id = Math.Max(last + 1, now);
                // If another thread changed the value after it was read, the exchange fails and
                // the loop tries again with the new value.
                if (Interlocked.CompareExchange(ref mLastSubtaskId, id, last) == last)
                    return id;
            }
        }
        #endregion

        #region process
        void Process(BackupClientAPI api, BackupSyncSubTaskTable tbl, BackupTaskRun run)
        {
            // Loaded again rather than taken from Scan, and saved in the finally block, so entries
            // for files handled before a pause or an exception are kept.
            Dictionary<string, ManifestEntry> manifest = LoadManifest();
            HashSet<string> folders = new HashSet<string>();
            // Total counts everything pending, including subtasks left by earlier runs.
            mState.Total = (int)Math.Max(0, tbl.GetSubTaskCountByStatus(SubtaskStatus.pending.ToString()));
            try
            {
                while (!Paused)
                {
                    // Each processed subtask leaves the pending state, so asking again for 50
                    // pending ones moves through the queue; the loop ends when none are returned.
                    List<BackupSyncSubTask> l = tbl.GetSubTasks(SubtaskStatus.pending.ToString(), 50);
                    if (l == null || l.Count == 0)
                        break;
                    foreach (BackupSyncSubTask c in l)
                    {
                        if (Paused)
                            break;
                        ProcessOne(api, tbl, c, manifest, folders, run);
                    }
                }
            }
            finally
            {
                SaveManifest(manifest);
            }
        }

        void ProcessOne(BackupClientAPI api, BackupSyncSubTaskTable tbl, BackupSyncSubTask c, Dictionary<string, ManifestEntry> manifest, HashSet<string> folders, BackupTaskRun run)
        {
            GladBackupSubRunningTask rt = new GladBackupSubRunningTask();
            rt.SubtaskId = c.SubtaskId;
            rt.TaskName = c.TaskName;
            rt.Para = c.TaskPara2;
            rt.Status = SubtaskStatus.running.ToString();
            // Listed in the set's running tasks while it works, and taken off in the finally block
            // even when it throws.
            mSet.AddRunningTask(rt);

            Result r;
            ManifestEntry e = null;
            try
            {
                // Deletefile subtasks use only the key in TaskPara2; every other task name is
                // treated as an upload of the file in TaskPara1.
                if (c.TaskName == "deletefile")
                {
                    // A file the cloud no longer has is as deleted as it gets.
                    r = api.DeleteFile(c.TaskPara2);
                    if (r != null && r.Reason == FAILED_REASON.FILE_NOT_FOUND.ToString())
                        r.Success = true;
                }
                else
                {
                    FileInfo fi = new FileInfo(c.TaskPara1);
                    // Size and time are read before the upload, and that entry is what the next
                    // scan compares with, so a file written during the upload is queued again.
                    e = new ManifestEntry();
                    e.Size = fi.Length;
                    e.Modified = fi.LastWriteTimeUtc.Ticks;
                    // Parent folders must exist in the cloud before the upload; a failure here
                    // skips the upload and fails the subtask.
                    r = CreateParents(api, c.TaskPara2, folders);
                    if (r.Success)
                    {
                        // FileShare.Read lets other readers keep the file open, but a process
                        // holding it open for writing makes this open throw, which fails the
                        // subtask.
                        using (FileStream fs = new FileStream(c.TaskPara1, FileMode.Open, FileAccess.Read, FileShare.Read))
                            r = api.UploadFileToCloud(rt, c.TaskPara2, fs, fs.Length, fi.LastWriteTimeUtc.ToString("u"), null);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception becomes a failed result carrying its message, so it is recorded
                // like any other failure instead of ending the run.
                r = new Result();
                r.Reason = ex.Message;
            }
            finally
            {
                mSet.RemoveRunningTask(rt);
            }
            // A null result from the API is turned into a failure with a reason, so the steps
            // below always have one.
            if (r == null)
            {
                r = new Result();
                r.Reason = "no result";
            }

            c.Status = r.Success ? SubtaskStatus.finished.ToString() : SubtaskStatus.failed.ToString();
            c.Note = r.Reason ?? "";
            // Written back one subtask at a time, so the status survives a stop in the middle of a
            // batch.
            tbl.UpdateSubtaskStatus(new List<BackupSyncSubTask>() { c });

            mState.Processed++;
            if (!r.Success)
            {
                mState.Failed++;
                run.FailedCount++;
                Audit.AuditE(c.TaskPara2, c.TaskName + " failed:" + r.Reason);
            }
            else if (c.TaskName == "deletefile")
            {
                // The manifest changes only on success; a failed upload or delete leaves the old
                // entry, so the next scan decides again.
                manifest.Remove(c.TaskPara2);
                run.DeletedCount++;
            }
            else
            {
                manifest[c.TaskPara2] = e;
                run.FileCount++;
                run.TotalSize += e.Size;
            }
        }

        /// <summary>
        /// Creates the folders above Key in the set's cloud folder, once a run each.
        /// </summary>
        static Result CreateParents(BackupClientAPI api, string Key, HashSet<string> folders)
        {
            // Every segment but the last, the file name, is a folder: "Data/sub/x.txt" creates
            // "Data" and then "Data/sub".
            string[] parts = Key.Split('/');
            string p = "";
            for (int i = 0; i < parts.Length - 1; i++)
            {
                p = p.Length == 0 ? parts[i] : p + "/" + parts[i];
                if (folders.Contains(p))
                    continue;
                Result r = api.CreateFolder(p);
                // A folder that already exists counts as created; any other failure stops the loop
                // at once and is returned.
                if (r == null || (!r.Success && r.Reason != FAILED_REASON.FILE_DIR_EXISTS.ToString()))
                    return r ?? new Result() { Reason = "no result" };
                // Remembered for the rest of the run, so later files in the same folder make no
                // call.
                folders.Add(p);
            }
            return new Result() { Success = true };
        }
        #endregion

        #region snapshots
        /// <summary>
        /// A full snapshot backs up what changed first; either way the set's cloud folder is then
        /// frozen under the new snapshot's id (in Context).
        /// </summary>
        public Result TakeSnapshot(string SnapshotName, bool FullSnapshot)
        {
            // Run's result is not checked: if a run is already going or returns false, the
            // snapshot is still taken of whatever the cloud folder holds.
            if (FullSnapshot)
                Run();
            BackupClientAPI api = Client;
            // A fresh session, separate from the one Run used.
            Result r = api.Initialize();
            if (r == null || !r.Success)
                return r ?? new Result() { Reason = "no backup session" };
            r = api.CreateSnapshot(SnapshotName);
            if (r != null && r.Success)
                Audit.AuditI("snapshot", SnapshotName + ":" + r.Context);
            return r;
        }

        /// <summary>
        /// Null when the server cannot list them.
        /// </summary>
        public List<Snapshot> EnumerateSnapshots()
        {
            EnumSnapshotResult r = Client.EnumerateSnapshots();
            if (r == null || !r.Success)
                return null;
            // An empty list, not null, when the server answers but returns no snapshots.
            return r.Snapshots ?? new List<Snapshot>();
        }
        #endregion

        #region manifest
        public class ManifestEntry
        {
            public long Size { get; set; }
            public long Modified { get; set; }
        }

        string ManifestFile
        {
            // One file per set, <profile>/backup/<set id>.manifest, holding a JSON object from key
            // to size and time.
            get { return Path.Combine(ClientOSEnv.ProfilePathRoot, "backup", mSet.SetId.ToString() + ".manifest"); }
        }

        Dictionary<string, ManifestEntry> LoadManifest()
        {
            try
            {
                // Any read or parse error is traced and gives an empty manifest rather than an
                // exception.
                if (File.Exists(ManifestFile))
                    return JsonConvert.DeserializeObject<Dictionary<string, ManifestEntry>>(File.ReadAllText(ManifestFile)) ?? new Dictionary<string, ManifestEntry>();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BackupTaskProcessor][manifest]", ex);
            }
            return new Dictionary<string, ManifestEntry>();
        }

        void SaveManifest(Dictionary<string, ManifestEntry> m)
        {
            // Creates the backup folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestFile));
            File.WriteAllText(ManifestFile, JsonConvert.SerializeObject(m));
        }

        public void DeleteManifest()
        {
            // With the file gone, the next scan queues every file as new.
            if (File.Exists(ManifestFile))
                File.Delete(ManifestFile);
        }

        /// <summary>
        /// How many files and bytes the cloud folder holds from this set.
        /// </summary>
        public void GetBackedUp(out long Files, out long Size)
        {
            Files = 0;
            Size = 0;
            // The counts come from the manifest file on disk, not from the cloud, so they show
            // what the last saved run recorded.
            foreach (ManifestEntry e in LoadManifest().Values)
            {
                Files++;
                Size += e.Size;
            }
        }
        #endregion
    }
}
