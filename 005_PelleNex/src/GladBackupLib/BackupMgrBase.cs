/*
 * Keeps this device's backup sets in a lock-guarded dictionary keyed by set id and answers the
 * BackupMgrInterface calls over them and over the restore tasks. BaseInitalize loads the sets from
 * the user settings and starts one process-wide timer that, every ten seconds, looks up the
 * running manager and starts any set that is due. Most interface calls split their parameter into
 * lines, find the set or restore task through WithSet or WithRestoreTask, run one action, and turn
 * any exception into a failed Result. Snapshot and restore calls for other devices build a
 * BackupClientAPI from the session's access point and token instead of using a kept set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using PelleNex;
using user;

namespace GladBackupLib
{
    /// <summary>
    /// The backup sets of this device and the core's BackupMgrInterface over them and over the
    /// restore tasks. The interface's calls take the forms the DesktopAgent posts (lines split by
    /// "\n"; sets, schedules and folders as their string forms, some as base64 of UTF-8 lines) and
    /// answer with the asked-for object as JSON in Reason. The programs derive their managers
    /// from it and make their own display sets through the virtual members.
    /// </summary>
    public class BackupMgrBase : BackupMgrInterface
    {
        /// <summary>
        /// Sets by SetId; every read and write of it happens under mLock, and GetBackupSets hands
        /// out a copy so callers can iterate while sets are added or removed.
        /// </summary>
        readonly Dictionary<Guid, BackupSet> mBackupSets = new Dictionary<Guid, BackupSet>();
        readonly object mLock = new object();
        /// <summary>
        /// Static, so one timer serves all instances; holding it in a field keeps the timer
        /// referenced so it keeps firing.
        /// </summary>
        static System.Threading.Timer mScheduler = null;

        public BackupMgrBase()
        {
        }

        #region sets
        /// <summary>
        /// Loads this device's sets from the user settings; a set that does not parse is left out.
        /// </summary>
        public List<BackupSet> BaseInitalize()
        {
            // Locking on the type makes creating the timer a one-time step even when two managers
            // initialize at once on different threads.
            lock (typeof(BackupMgrBase))
            {
                // The first tick comes 10000 ms after this call and then every 10000 ms; the
                // callback does not use this instance but finds the manager through ClientOSEnv.
                if (mScheduler == null)
                    mScheduler = new System.Threading.Timer(_ => RunDueSets(), null, 10000, 10000);
            }
            List<BackupSet> ret = new List<BackupSet>();
            List<NamedValue> l = CSSettings.GetUserSettings(BackupSet.SettingTag);
            lock (mLock)
            {
                // Cleared before reloading, so calling this again replaces the kept sets rather
                // than merging; with no settings the dictionary stays empty and an empty list
                // comes back.
                mBackupSets.Clear();
                if (l == null)
                    return ret;
                foreach (NamedValue nv in l)
                {
                    try
                    {
                        BackupSet bs = DeselizedBackupSetFromString(nv.Value);
                        if (bs == null)
                            continue;
                        // A set with no DeviceId is kept; one with a different DeviceId is
                        // skipped, compared ignoring case, so "ABC" and "abc" count as the same
                        // device.
                        if (!string.IsNullOrEmpty(bs.DeviceId) && string.Compare(bs.DeviceId, ClientOSEnv.InstanceId, true) != 0)
                            continue;
                        // A later entry with the same SetId replaces the earlier one in the
                        // dictionary.
                        mBackupSets[bs.SetId] = bs;
                        ret.Add(bs);
                    }
                    catch (Exception ex)
                    {
                        // A failing entry is traced and skipped; the remaining entries still load.
                        GTrace.TraceException("[BackupMgrBase][init]", ex);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Every 10 s: each set of the core's backup manager that is not paused starts a run when
        /// its Scheduler row is due, or, backing up changes continuously, when its last run ended
        /// SyncupInterval seconds ago.
        /// </summary>
        static void RunDueSets()
        {
            try
            {
                // Runs on a timer thread; it does nothing until an OS environment exists whose
                // BackupManager is a BackupMgrBase.
                BackupMgrBase mgr = ClientOSEnv.OSEnv == null ? null : ClientOSEnv.OSEnv.BackupManager as BackupMgrBase;
                if (mgr == null)
                    return;
                // Iterates a copy, so mLock is not held while runs are started.
                foreach (BackupSet bs in mgr.GetBackupSets())
                {
                    // A set with no scheduled task under its id string is never started by the
                    // timer.
                    CYNOTIACheduledTask t = ScheduledTasks.GetTaskByTaskId(bs.SetId.ToString());
                    DateTime next;
                    if (t == null || t.TaskState == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED)
                        continue;
                    // A StartTime that does not parse counts as not due; for example StartTime
                    // 09:00 checked at 09:00:05 is due.
                    bool due = DateTime.TryParse(t.StartTime, out next) && next <= DateTime.Now;
                    if (!due && bs.ScheduleSettings.RealTimeSync)
                    {
                        List<BackupTaskRun> runs = bs.GetPastBackupRuns();
                        // runs[0] is the run measured from; with no past runs the set is due at
                        // once. Example: ended 10:00:00 with SyncupInterval 300 gives due from
                        // 10:05:00, so the next tick, at most about 10 s later, starts it.
                        due = runs.Count == 0 || runs[0].EndTime.AddSeconds(bs.ScheduleSettings.SyncupInterval) <= DateTime.Now;
                    }
                    if (due)
                        bs.TaskProcessor.Start();
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception from escaping the timer callback on the thread
                // pool; the timer ticks again 10 s later.
                GTrace.TraceException("[BackupMgrBase][scheduler]", ex);
            }
        }

        /// <summary>
        /// Virtual so a derived manager can parse its own set type; LoadTargetFolder runs only when
        /// parsing gave a set.
        /// </summary>
        public virtual BackupSet DeselizedBackupSetFromString(string BSString)
        {
            BackupSet bs = GladBackupSetBase.FromString<BackupSet>(BSString);
            if (bs != null)
                bs.LoadTargetFolder();
            return bs;
        }

        /// <summary>
        /// The new set is stamped with this device's InstanceId but is neither stored nor saved
        /// until AddBackupSet.
        /// </summary>
        public virtual BackupSet CreateBackupSet(string Name, Guid Id, bool DefaultBs)
        {
            BackupSet bs = new BackupSet();
            bs.SetName = Name;
            bs.SetId = Id;
            bs.DefaultBackupSet = DefaultBs;
            bs.DeviceId = ClientOSEnv.InstanceId;
            return bs;
        }

        /// <summary>
        /// These hooks are empty here; the base class calls them after the change has been made.
        /// </summary>
        public virtual void OnBackupSetAdded(BackupSet bs) { }
        public virtual void OnBackupSetPaused(BackupSet bs) { }
        public virtual void OnBackupSetResumed(BackupSet bs) { }
        public virtual void OnBackupSetChanged(BackupSet bs) { }
        public virtual void OnBackupSetDeleted(BackupSet bs) { }

        public List<BackupSet> GetBackupSets()
        {
            lock (mLock)
                return new List<BackupSet>(mBackupSets.Values);
        }

        /// <summary>
        /// Surrounding spaces are trimmed; a null or non-GUID string gives null rather than an
        /// exception.
        /// </summary>
        public BackupSet GetBackupSet(string SetId)
        {
            Guid id;
            if (!Guid.TryParse((SetId ?? "").Trim(), out id))
                return null;
            BackupSet bs;
            lock (mLock)
                return mBackupSets.TryGetValue(id, out bs) ? bs : null;
        }

        /// <summary>
        /// Returns the first flagged set in dictionary order, so when more than one is flagged,
        /// which one comes back is not fixed; null when none is flagged.
        /// </summary>
        public BackupSet GetDefaultBackupSet()
        {
            lock (mLock)
            {
                foreach (BackupSet bs in mBackupSets.Values)
                {
                    if (bs.DefaultBackupSet)
                        return bs;
                }
            }
            return null;
        }

        /// <summary>
        /// Stores the set with its folders and schedule and keeps it.
        /// </summary>
        public void AddBackupSet(BackupSet bs)
        {
            // Stamping the device id lets the set pass BaseInitalize's device filter on the next
            // load.
            if (string.IsNullOrEmpty(bs.DeviceId))
                bs.DeviceId = ClientOSEnv.InstanceId;
            // A set with the same id replaces the kept one in memory before anything is saved.
            lock (mLock)
                mBackupSets[bs.SetId] = bs;
            bs.Save(false);
            // The schedule is saved as its own record, after the set.
            bs.ScheduleSettings.Save(false);
            OnBackupSetAdded(bs);
        }

        /// <summary>
        /// The legacy record's value holds the default set's folders, one a line; its name is the
        /// set's name. An empty value deletes the default set.
        /// </summary>
        public virtual void MigrateLegacySettings(GSettingRecord gsr)
        {
            // Example value "C:\\Docs\n\nD:\\Pics": the blank line is skipped and two trimmed
            // include paths are added.
            BackupSet bs = GetDefaultBackupSet();
            if (string.IsNullOrEmpty(gsr.Value))
            {
                if (bs != null)
                    DeleteBackupSet(bs.SetId.ToString());
                return;
            }
            // An existing default set keeps its name and gets the paths added and saved; otherwise
            // a new default set with a new Guid and the record's name is created and added.
            bool added = bs == null;
            if (added)
                bs = CreateBackupSet(gsr.Name, Guid.NewGuid(), true);
            foreach (string t in gsr.Value.Split('\n'))
            {
                if (t.Trim().Length != 0)
                    bs.AddIncludePath(t.Trim());
            }
            if (added)
                AddBackupSet(bs);
            else
                bs.Save(false);
        }
        #endregion

        #region helpers
        /// <summary>
        /// Removing CR lets CRLF and LF text split alike; null or "" yields one empty element, so
        /// l[0] always exists.
        /// </summary>
        static string[] Lines(string Para)
        {
            return (Para ?? "").Replace("\r", "").Split('\n');
        }

        /// <summary>
        /// Para.Trim throws on null and bad base64 throws, so callers run this inside a try; empty
        /// lines are dropped, so indexes count only non-empty lines.
        /// </summary>
        static string[] Base64Lines(string Para)
        {
            List<string> l = new List<string>();
            foreach (string s in Lines(Encoding.UTF8.GetString(Convert.FromBase64String(Para.Trim()))))
            {
                if (s.Length != 0)
                    l.Add(s);
            }
            return l.ToArray();
        }

        static Result Done(string Reason)
        {
            return new Result() { Success = true, Reason = Reason };
        }

        static Result Failed(string Reason)
        {
            return new Result() { Success = false, Reason = Reason };
        }

        static Result Json(object o)
        {
            // The object is serialized with Newtonsoft and carried in Reason of a successful
            // Result.
            return Done(JsonConvert.SerializeObject(o));
        }

        /// <summary>
        /// Joins the strings as they are, without quoting: ["{a}","{b}"] gives "[{a},{b}]", a JSON
        /// array only when each item is already JSON text.
        /// </summary>
        static string JsonArray(IEnumerable<string> items)
        {
            return "[" + string.Join(",", items) + "]";
        }

        /// <summary>
        /// Runs a call on a set, or fails when the id is not one of this device's sets.
        /// </summary>
        public Result WithSet(string SetId, Func<BackupSet, Result> f)
        {
            // Any exception from f, such as a missing line indexed inside it, is traced with the
            // set id and comes back as a failed Result.
            BackupSet bs = GetBackupSet(SetId);
            if (bs == null)
                return Failed("no such backup set:" + SetId);
            try
            {
                return f(bs);
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BackupMgrBase]" + SetId, ex);
                return Failed(ex.Message);
            }
        }

        public Result WithRestoreTask(string TaskId, Func<RestoreTask, Result> f)
        {
            // Restore tasks are looked up by trimmed id in RestoreManager, not in this manager's
            // dictionary.
            RestoreTask rt = RestoreManager.GetRestoreTask((TaskId ?? "").Trim());
            if (rt == null)
                return Failed("no such restore task:" + TaskId);
            try
            {
                return f(rt);
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BackupMgrBase][restore]" + TaskId, ex);
                return Failed(ex.Message);
            }
        }

        /// <summary>
        /// When the decoded folder has no TargetFolderRoot, it is resolved from
        /// OriginalTargetFolderRoot.
        /// </summary>
        static TargetFolder TargetFolderFromString(string s)
        {
            TargetFolder tf = GladBackupSetBase.FromString<TargetFolder>(s);
            tf.DecodeParameter();
            if (string.IsNullOrEmpty(tf.TargetFolderRoot))
                tf.TargetFolderRoot = TargetFolder.ResolveRoot(tf.OriginalTargetFolderRoot);
            return tf;
        }
        #endregion

        #region BackupMgrInterface: sets
        /// <summary>
        /// Para: base64 of the set's line, the schedule's line, then one line a target folder.
        /// </summary>
        public Result AddNewBackupSet(string Para)
        {
            try
            {
                string[] l = Base64Lines(Para);
                BackupSet bs = DeselizedBackupSetFromString(l[0]);
                // An existing id fails before anything is changed or saved.
                if (GetBackupSet(bs.SetId.ToString()) != null)
                    return Failed("backup set exists:" + bs.SetId);
                List<TargetFolder> tfs = new List<TargetFolder>();
                for (int i = 2; i < l.Length; i++)
                    tfs.Add(TargetFolderFromString(l[i]));
                // The posted folder lines replace whatever folders parsing the set's string form
                // loaded.
                bs.TargetFolders = tfs;
                bs.ScheduleSettings = l.Length > 1 ? GladBackupSetBase.FromString<BackupScheduleSettings>(l[1]) : null;
                AddBackupSet(bs);
                // The new set's id comes back in Reason.
                return Done(bs.SetId.ToString());
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BackupMgrBase][add]", ex);
                return Failed(ex.Message);
            }
        }

        /// <summary>
        /// Para: the set's string form; its name, and its folders when given, replace the kept ones.
        /// </summary>
        public Result EditBackupSet(string Para)
        {
            // Only the name always changes; the folders change only when the posted form has a
            // TargetFolderList, and the schedule is left as it is.
            BackupSet n = GladBackupSetBase.FromString<BackupSet>(Para);
            if (n == null)
                return Failed("no backup set");
            return WithSet(n.SetId.ToString(), bs =>
            {
                bs.SetName = n.SetName;
                if (n.TargetFolderList != null)
                {
                    n.LoadTargetFolder();
                    bs.TargetFolders = n.TargetFolders;
                }
                bs.Save(false);
                OnBackupSetChanged(bs);
                return Done("");
            });
        }

        /// <summary>
        /// The set is deleted from storage first, then dropped from memory, then the hook runs.
        /// </summary>
        public Result DeleteBackupSet(string SetId)
        {
            return WithSet(SetId, bs =>
            {
                bs.Delete();
                lock (mLock)
                    mBackupSets.Remove(bs.SetId);
                OnBackupSetDeleted(bs);
                return Done("");
            });
        }

        public Result SetBackupSetName(string SetId, string Name)
        {
            return WithSet(SetId, bs =>
            {
                // SetSetName's Result is passed back as is; the hook runs only on success.
                Result r = bs.SetSetName(Name);
                if (r.Success)
                    OnBackupSetChanged(bs);
                return r;
            });
        }

        public Result GetAllBackupSetsString()
        {
            List<string> l = new List<string>();
            foreach (BackupSet bs in GetBackupSets())
                l.Add(bs.GetString());
            // With no sets this answers "[]".
            return Done(JsonArray(l));
        }

        /// <summary>
        /// Para: base64 of the set id's line, then one line a target folder.
        /// </summary>
        public Result AddTargetFolder(string Para)
        {
            string[] l;
            try
            {
                // Decoded before WithSet because the set id itself is inside the base64; a
                // decoding failure answers failed without looking up a set.
                l = Base64Lines(Para);
            }
            catch (Exception ex)
            {
                return Failed(ex.Message);
            }
            return WithSet(l[0], bs =>
            {
                List<TargetFolder> tfs = new List<TargetFolder>();
                for (int i = 1; i < l.Length; i++)
                    tfs.Add(TargetFolderFromString(l[i]));
                bs.AddTargetFolders(tfs, false);
                OnBackupSetChanged(bs);
                return Done("");
            });
        }

        /// <summary>
        /// Para: the set id, then the folder's string form; its exclusions replace the kept ones.
        /// </summary>
        public Result EditTargetFolder(string Para)
        {
            // The folder is matched by OriginalTargetFolderRoot ignoring case; only the first
            // match's exclusions are replaced, and the posted folder's other fields are ignored.
            string[] l = Lines(Para);
            return WithSet(l[0], bs =>
            {
                TargetFolder n = TargetFolderFromString(l[1]);
                foreach (TargetFolder tf in bs.TargetFolders)
                {
                    if (string.Compare(tf.OriginalTargetFolderRoot, n.OriginalTargetFolderRoot, true) != 0)
                        continue;
                    tf.SetExcludeFolderList(n.ExcludeFolders);
                    OnBackupSetChanged(bs);
                    return Done("");
                }
                return Failed("no such target folder:" + n.OriginalTargetFolderRoot);
            });
        }

        /// <summary>
        /// Para: the set id, then the folder's OriginalTargetFolderRoot.
        /// </summary>
        public Result DeleteTargetFolder(string Para)
        {
            string[] l = Lines(Para);
            return WithSet(l[0], bs =>
            {
                // A folder carrying only OriginalTargetFolderRoot serves as the key for the
                // delete; a missing second line gives "".
                TargetFolder tf = new TargetFolder();
                tf.OriginalTargetFolderRoot = l.Length > 1 ? l[1] : "";
                bs.DeleteTargetFolder(tf);
                OnBackupSetChanged(bs);
                return Done("");
            });
        }

        public Result GetBackupSetTargetFolders(string SetId)
        {
            return WithSet(SetId, bs =>
            {
                List<string> l = new List<string>();
                foreach (TargetFolder tf in bs.TargetFolders)
                    l.Add(tf.GetString());
                return Done(JsonArray(l));
            });
        }

        public Result GetBackupSetScheduleSettings(string SetId)
        {
            return WithSet(SetId, bs => Done(bs.ScheduleSettings.GetString()));
        }

        /// <summary>
        /// Para: the schedule's string form, with the set's id in BackupSetId.
        /// </summary>
        public Result SaveBackupSetScheduleSettings(string Para)
        {
            // The set is found through the schedule's own BackupSetId, and the whole schedule
            // replaces the kept one.
            BackupScheduleSettings ss = GladBackupSetBase.FromString<BackupScheduleSettings>(Para);
            if (ss == null)
                return Failed("no schedule");
            return WithSet(ss.BackupSetId, bs =>
            {
                bs.ScheduleSettings = ss;
                ss.Save(false);
                OnBackupSetChanged(bs);
                return Done("");
            });
        }
        #endregion

        #region BackupMgrInterface: runs
        public Result PauseBackupSet(string SetId)
        {
            return WithSet(SetId, bs =>
            {
                bs.Pause(false);
                OnBackupSetPaused(bs);
                return Done("");
            });
        }

        public Result ResumeBackupSet(string SetId)
        {
            return WithSet(SetId, bs =>
            {
                bs.Resume(false);
                OnBackupSetResumed(bs);
                return Done("");
            });
        }

        public Result ForceStartBackupSet(string SetId)
        {
            return WithSet(SetId, bs =>
            {
                // Unlike pause and resume, no hook runs here.
                bs.ForceStart();
                return Done("");
            });
        }

        /// <summary>
        /// Runs the set here and now when it is due and not paused; answers its status.
        /// </summary>
        public Result PollBackupSetRun(string SetId)
        {
            return WithSet(SetId, bs =>
            {
                // Due is judged by the set's NextRun, not the task's StartTime as the timer does;
                // a set with no scheduled task is never run here but still answers its status.
                CYNOTIACheduledTask t = ScheduledTasks.GetTaskByTaskId(bs.SetId.ToString());
                DateTime next = bs.NextRun;
                if (t != null && t.TaskState != (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED && next <= DateTime.Now)
                    bs.TaskProcessor.Run();
                return Json(bs.Status);
            });
        }

        public Result GetBackupSetStatus(string SetId)
        {
            return WithSet(SetId, bs => Json(bs.Status));
        }

        public Result GetPastBackupRuns(string SetId)
        {
            return WithSet(SetId, bs => Json(bs.GetPastBackupRuns()));
        }

        /// <summary>
        /// Para: set id, status, most rows.
        /// </summary>
        public Result GetDisplayPendingSubTasks(string Para)
        {
            string[] l = Lines(Para);
            // A missing third line or a non-number throws inside WithSet and so answers failed.
            return WithSet(l[0], bs => Json(bs.GetDisplayPendingSubTasks(l[1], long.Parse(l[2]))));
        }

        /// <summary>
        /// Para: set id, status.
        /// </summary>
        public Result GetSubTaskCountByStatus(string Para)
        {
            string[] l = Lines(Para);
            return WithSet(l[0], bs => Done(bs.GetSubTaskCountByStatus(l[1]).ToString()));
        }
        #endregion

        #region BackupMgrInterface: snapshots
        /// <summary>
        /// Para: set id, snapshot name, "True" for a full snapshot. The snapshot's id comes back in
        /// Context.
        /// </summary>
        public Result AddSnapshot(string Para)
        {
            string[] l = Lines(Para);
            return WithSet(l[0], bs =>
            {
                // Only "True", in any case, asks for a full snapshot; a missing name becomes "",
                // and TakeSnapshot's Result is returned unchanged.
                bool full = l.Length > 2 && string.Compare(l[2], "True", true) == 0;
                return bs.TaskProcessor.TakeSnapshot(l.Length > 1 ? l[1] : "", full);
            });
        }

        public Result GetSnapshots(string SetId)
        {
            return WithSet(SetId, bs =>
            {
                List<Snapshot> l = bs.TaskProcessor.EnumerateSnapshots();
                // A null list answers failed; an empty one answers "[]".
                return l == null ? Failed("failed to list snapshots") : Json(l);
            });
        }

        /// <summary>
        /// Para: set id, path, snapshot id, marker, most keys, "True" for folders only.
        /// </summary>
        public Result ListSnapshotDir(string Para)
        {
            string[] l = Lines(Para);
            return WithSet(l[0], bs =>
            {
                // A missing or unparsable fifth line leaves maxkey 0. Example "id\nDocs\n\n\n100"
                // gives path Docs, snapshot "", marker "", 100 keys.
                int maxkey = 0;
                if (l.Length > 4)
                    int.TryParse(l[4], out maxkey);
                DirResult dr = bs.ListSnapshotDir(l.Length > 1 ? l[1] : "", l.Length > 2 ? l[2] : null,
                    l.Length > 3 ? l[3] : null, maxkey, l.Length > 5 && string.Compare(l[5], "True", true) == 0);
                // Success mirrors the listing's, and Reason carries the whole DirResult as JSON
                // even when it failed.
                return dr == null ? Failed("failed to list") : new Result() { Success = dr.Success, Reason = JsonConvert.SerializeObject(dr) };
            });
        }

        /// <summary>
        /// Para: device id, set id, set name. An empty set id lists every snapshot of the device.
        /// </summary>
        public Result GetDeviceSnapshots(string Para)
        {
            string[] l = Lines(Para);
            BackupClientAPI api = new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, l[0], l.Length > 1 ? l[1] : "", l.Length > 2 ? l[2] : "");
            EnumSnapshotResult r = api.EnumerateSnapshots();
            if (r == null || !r.Success)
                return Failed(r == null ? "failed to list snapshots" : r.Reason);
            // A reply with no snapshot list answers "[]".
            return Json(r.Snapshots ?? new List<Snapshot>());
        }

        /// <summary>
        /// Para: device id, set id, set name, path, snapshot id.
        /// </summary>
        public Result ListDeviceSnapshotDir(string Para)
        {
            string[] l = Lines(Para);
            // Fewer than five lines fails before any request is made.
            if (l.Length < 5)
                return Failed("bad parameter");
            BackupClientAPI api = new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, l[0], l[1], l[2]);
            DirResult dr = api.ListSnapshotDir(l[3], l[4]);
            return dr == null ? Failed("failed to list") : new Result() { Success = dr.Success, Reason = JsonConvert.SerializeObject(dr) };
        }
        #endregion

        #region BackupMgrInterface: restore
        /// <summary>
        /// Para: base64 of the lines: device id; set id|set name; snapshot id|snapshot name;
        /// location|existing-file option|other location (the enums as numbers); then one line an
        /// item: its snapshot path|its original path|excluded paths... Whether an item is a folder
        /// is read from the snapshot. The new task's id comes back in Context.
        /// </summary>
        public Result AddRestoreTask(string Para)
        {
            try
            {
                string[] l = Base64Lines(Para);
                RestoreTask rt = new RestoreTask();
                rt.DeviceId = l[0];
                string[] set = l[1].Split('|');
                rt.SetId = Guid.Parse(set[0]);
                rt.SetName = set.Length > 1 ? set[1] : "";
                string[] snap = l[2].Split('|');
                rt.SnapshotId = snap[0];
                rt.Snapshotname = snap.Length > 1 ? snap[1] : "";
                // Splitting into at most three parts lets the other location itself contain '|'.
                string[] loc = l[3].Split(new char[] { '|' }, 3);
                rt.LocationType = (RestoreLocationType)int.Parse(loc[0]);
                rt.RestoreOption = (RestoreExistFileOption)int.Parse(loc[1]);
                rt.OtherLocation = loc.Length > 2 ? loc[2] : "";

                // One client serves every item, and each item costs one listing of its parent
                // folder in the snapshot.
                BackupClientAPI api = new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, rt.DeviceId, rt.SetId.ToString(), rt.SetName);
                for (int i = 4; i < l.Length; i++)
                {
                    string[] f = l[i].Split('|');
                    RestoreItem ri = new RestoreItem(f[0], IsSnapshotFolder(api, rt.SnapshotId, f[0]), rt.TaskId.ToString());
                    // OriginalPath is null when the item line has no second field.
                    ri.OriginalPath = f.Length > 1 ? f[1] : null;
                    for (int j = 2; j < f.Length; j++)
                        ri.ExcludedItems.Add(new RestoreItem(f[j], false, rt.TaskId.ToString()));
                    rt.RestoreItemList.Add(ri);
                }
                // The task is added only after every line parsed, so a bad line leaves no task
                // behind.
                RestoreManager.AddRestoreTask(rt, false);
                // The task id is in Context; Reason is not set.
                return new Result() { Success = true, Context = rt.TaskId.ToString() };
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BackupMgrBase][addrestore]", ex);
                return Failed(ex.Message);
            }
        }

        static bool IsSnapshotFolder(BackupClientAPI api, string SnapshotId, string ItemPath)
        {
            // "Docs/Sub/a.txt" lists "Docs/Sub" in the snapshot and looks for key "a.txt";
            // top-level "Docs" lists "" and looks for "Docs".
            string p = ItemPath.Trim('/');
            int i = p.LastIndexOf('/');
            DirResult dr = api.ListSnapshotDir(i < 0 ? "" : p.Substring(0, i), SnapshotId);
            if (dr == null || !dr.Success || dr.Contents == null)
                return false;
            string name = p.Substring(i + 1);
            foreach (FileNode fn in dr.Contents)
            {
                // Names are compared case-sensitively, in one listing call with no marker.
                if (fn.Key == name)
                    return fn.IsFolder;
            }
            // A failed listing or a name not found makes the item a file.
            return false;
        }

        /// <summary>
        /// Runs the task here and now unless it is paused, running or done; answers the task.
        /// </summary>
        public Result PollRestoreTaskStatus(string TaskId)
        {
            return WithRestoreTask(TaskId, rt =>
            {
                rt.Run();
                return Json(rt);
            });
        }

        public Result GetRestoreTask(string Para)
        {
            return WithRestoreTask(Para, rt => Json(rt));
        }

        public Result GetRestoreTasks()
        {
            // This call does not go through WithRestoreTask, so an exception here is not turned
            // into a failed Result.
            return Json(RestoreManager.GetRestoreTasks());
        }

        public Result GetRestoreTaskItems(string Para)
        {
            return WithRestoreTask(Para, rt => Json(rt.RestoreItemList));
        }

        public Result GetRestoreRunningTasks(string Para)
        {
            return WithRestoreTask(Para, rt => Json(rt.GetRunningTasks()));
        }

        public Result GetRestoreAudit(string RestoreTaskId)
        {
            // Always the entries from tick 0, at most 1000 of them.
            return WithRestoreTask(RestoreTaskId, rt => Json(rt.GetAuditTrace(0, 1000)));
        }

        /// <summary>
        /// Para: task id, time tick to start from, most entries.
        /// </summary>
        public Result GetRestoreAuditEx(string Para)
        {
            string[] l = Lines(Para);
            // Missing lines or non-numbers throw inside WithRestoreTask and answer failed.
            return WithRestoreTask(l[0], rt => Json(rt.GetAuditTrace(long.Parse(l[1]), int.Parse(l[2]))));
        }

        public Result DeleteRestoreTask(string TaskId)
        {
            return WithRestoreTask(TaskId, rt =>
            {
                RestoreManager.DeleteRestoreTask(rt);
                return Done("");
            });
        }

        public Result RetryRestoreTask(string Para)
        {
            // Retry's own Result is returned unchanged.
            return WithRestoreTask(Para, rt => rt.Retry());
        }

        /// <summary>
        /// Para: task id, status, most rows.
        /// </summary>
        public Result GetRestorePendingSubTasks(string Para)
        {
            string[] l = Lines(Para);
            // Parsed as for a set's pending sub-tasks; a bad count line answers failed.
            return WithRestoreTask(l[0], rt => Json(rt.GetDisplayPendingSubTasks(l[1], long.Parse(l[2]))));
        }

        /// <summary>
        /// Para: task id, status.
        /// </summary>
        public Result GetRestoreSubTaskCountByStatus(string Para)
        {
            string[] l = Lines(Para);
            return WithRestoreTask(l[0], rt => Done(rt.GetSubTaskCountByStatus(l[1]).ToString()));
        }
        #endregion
    }
}
