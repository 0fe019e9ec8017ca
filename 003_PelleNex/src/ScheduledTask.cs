/*
 * Runs one scheduled job on a background thread by working through a persisted table of subtasks,
 * each naming a command and up to three parameters. StartProcess registers the command handlers
 * and starts the worker. The worker wakes every ten seconds or when signalled, reads subtasks from
 * SubtaskTable in index order, marks them running, and dispatches each by name, either to a queued
 * asynchronous handler (uploads and downloads) or inline. Handlers record the outcome on the
 * subtask, and finished subtasks are written back in batches of ten. AddSubTask and AddSyncTasks
 * append rows with increasing indices.
 */
#define DOLOG
#define CHECKED
#define MIDETO

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PelleNex;
using System.Threading.Tasks;
using PelleNex;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using user;

namespace PelleNex
{
    /// <summary>
    /// Holds a job's identity, state and counters, and implements the interface through which an
    /// asynchronous handler runs subtasks back on this object.
    /// </summary>
    public class ScheduledTask : AsyncScheduleTaskHandlerInterface
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDesc { get; set; }

        /// <summary>
        /// TaskState drives Paused, and the processing loop reads it to stop early; SubTaskState is
        /// only copied in from the constructor argument.
        /// </summary>
        public SyncTaskStatus TaskState { get; set; }
        public SubTaskStatus SubTaskState { get; set; }

        public DateTime LastRunTime { get; set; }
        public DateTime NextRunTime { get; set; }

        long mFailedCount = 0;
        protected long mProcessedCount = 0;
        /// <summary>
        /// Derived rather than stored, so any assignment of TaskState (Pause, Resume, OnTaskFinish,
        /// ProcessSubtasks) changes it at once.
        /// </summary>
        public bool Paused { get { return TaskState == SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED; }}
        long mTotalTaskCount = 0;
        public long TotalTaskCount { get { return mTotalTaskCount; } set { mTotalTaskCount = value; } }
        public long FailedCount { get { return mFailedCount; } set { mFailedCount = value; } }
        public long ProcessedCount { get { return mProcessedCount; } set { mProcessedCount = value; } }
        /// <summary>
        /// Either count set to -1 is treated as unknown and gives 0. For example, total 50 and
        /// processed 20 gives 30 pending, while total -1 gives 0.
        /// </summary>
        public long PendingTaskCount { get { if (mTotalTaskCount == -1L || mProcessedCount == -1L) return 0; else return mTotalTaskCount - mProcessedCount; } }
        long mSkipCount = 0;
        public long SkipCount { get { return mSkipCount; } set { mSkipCount = value; } }

        /// <summary>
        /// Stays null with the parameterless constructor, so StartProcess, the worker and
        /// AddSubTask need an instance built from a CYNOTIACheduledTask.
        /// </summary>
        SubtaskTable mSubtaskTable = null;
        /// <summary>
        /// Highest index handed out so far. It is seeded from the table in StartProcess and read
        /// and advanced only under a lock on mSubtaskTable in AddSubTask and AddSyncTasks.
        /// </summary>
        long mNextTaskIndex = 0;

        Thread mThread = null;
        /// <summary>
        /// Auto-reset, so one Set releases one wait of the worker and then closes again.
        /// StopProcess uses it to cut the ten-second sleep short.
        /// </summary>
        System.Threading.EventWaitHandle mScheduleEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Command name to handler. Keys compare without regard to case, so a subtask named "put"
        /// reaches HandlePUT.
        /// </summary>
        Dictionary<string, ScheduledSubTaskHandler> mCmdMap = new Dictionary<string, ScheduledSubTaskHandler>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only PUT and DOWNLOAD map to true and go to the asynchronous handler. A name missing
        /// from this map makes the lookup in HandleSingleTask throw, and that subtask then runs
        /// inline.
        /// </summary>
        Dictionary<string, bool> mAsyncCmdMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        protected List<SubTask> mSubTasks = new List<SubTask>();
        /// <summary>
        /// Finished subtasks waiting to be written to the table. The list is swapped for a fresh
        /// one under mSubtaskLock whenever it is flushed, so a writer never shares a list that is
        /// being saved.
        /// </summary>
        protected List<SubTask> mFinishSubTasks = new List<SubTask>();
        protected Object mSubtaskLock = new Object();

        /// <summary>
        /// Created lazily on the first asynchronous subtask, under lock(this), and kept for later
        /// passes.
        /// </summary>
        AsyncScheduleTaskHandler mAsyncHandler = null;

        /// <summary>
        /// Limit on FailedCount beyond which a pass stops fetching further subtasks.
        /// </summary>
        long mMaxFailedTask = 1000;
        /// <summary>
        /// Stop flag for the worker. StartTaskWorker clears it and StopProcess sets it; every loop
        /// in the processing path checks it between steps.
        /// </summary>
        bool mEnd = false;

        /// <summary>
        /// Fresh job with a new GUID as its id, in the pending state, with the next run one day
        /// ahead. No subtask table is attached.
        /// </summary>
        public ScheduledTask() 
        {
            TaskId = Guid.NewGuid().ToString();
            TaskDesc = "";
            TaskName = "";
            TaskState = SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING;
            LastRunTime = DateTime.Now;
            NextRunTime = DateTime.Now.AddDays(1);
        }

        /// <summary>
        /// Copies identity and states from the persisted record and attaches the subtask table
        /// keyed by TaskId. Both times default to now and now plus one day, and each is replaced
        /// only when its string parses; a parse failure is swallowed and keeps the default.
        /// </summary>
        public ScheduledTask(CYNOTIACheduledTask ws)
        {
            TaskId = ws.TaskId;
            TaskName = ws.TaskName;
            TaskDesc = ws.TaskDesc;
            TaskState = (SyncTaskStatus)ws.TaskState;
            SubTaskState = (SubTaskStatus)ws.SubState;
            mSubtaskTable = new SubtaskTable(TaskId);
            LastRunTime = DateTime.Now;
            NextRunTime = DateTime.Now.AddDays(1);

            try
            {
                DateTime lastRun = DateTime.Parse(ws.LastRunTime);
                LastRunTime = lastRun;
            }
            catch (Exception)
            {
            }

            try
            {
                DateTime startTime = DateTime.Parse(ws.StartTime);
                NextRunTime = startTime;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Must run once per instance: mCmdMap.Add throws on a key that is already present, so a
        /// second call fails before starting anything. The next index starts at the table's current
        /// maximum, so new rows continue after the stored ones.
        /// </summary>
        public void StartProcess() 
        {
            mSubtaskTable.InitializeSchema();
            mNextTaskIndex = mSubtaskTable.GetMaxTaskIndex();

            mCmdMap.Add("PUT", HandlePUT);
            mCmdMap.Add("DOWNLOAD", HandleDownLoad);
            mCmdMap.Add("DELETEFOLDER", HandleDeleteFolder);
            mCmdMap.Add("DELETEFILE", HandleDeleteFile);
            mCmdMap.Add("MOVEFOLDER", HandleMoveFolder);
            mCmdMap.Add("MOVEFILE", HandleMoveFile);
            mCmdMap.Add("MKDIR", HandleMkDir);

            mCmdMap.Add("LOCALDELETE", HandleLocalDelete);
            mCmdMap.Add("LOCALDELETEFOLDER", HandleLocalDeleteFolder);
            mCmdMap.Add("LOCALCREATEFOLDER", HandleLocalCreateFolder);
            mCmdMap.Add("LOCALRENAMEFOLDER", HandleLocalRenameFolder);
            mCmdMap.Add("LOCALRENAMEFILE", HandleLocalRenameFile);
            mCmdMap.Add("LOCALMOVEFOLDERFILES", HandleLocalMoveFolderFiles);
            mCmdMap.Add("LOCALCOPYFOLDERFILES", HandleLocalCopyFolderFiles);
            
            mAsyncCmdMap.Add("PUT", true);
            mAsyncCmdMap.Add("DOWNLOAD", true);

            mAsyncCmdMap.Add("LOCALDELETE", false);
            mAsyncCmdMap.Add("DELETEFOLDER", false);
            mAsyncCmdMap.Add("DELETEFILE", false);
            mAsyncCmdMap.Add("MOVEFOLDER", false);
            mAsyncCmdMap.Add("MOVEFILE", false);
            mAsyncCmdMap.Add("MKDIR", false);
            mAsyncCmdMap.Add("LOCALDELETEFOLDER", false);
            mAsyncCmdMap.Add("LOCALCREATEFOLDER", false);
            mAsyncCmdMap.Add("LOCALRENAMEFOLDER", false);
            mAsyncCmdMap.Add("LOCALRENAMEFILE", false);
            mAsyncCmdMap.Add("LOCALMOVEFOLDERFILES", false);
            mAsyncCmdMap.Add("LOCALCOPYFOLDERFILES", false);

            // A job stored as paused keeps its handlers registered but gets no worker. Resume
            // later starts one.
            if (Paused)
            {
                GTrace.TraceW("[ScheduleTask][Start]" + this.TaskDesc + ",paused");
                return;
            }

            GTrace.TraceV("[ScheduleTask][Start]" + this.TaskDesc);
            StartTaskWorker();
        }

        /// <summary>
        /// Clearing mEnd first matters after StopProcess or Pause, which left it set; otherwise the
        /// new thread would exit straight away.
        /// </summary>
        public void StartTaskWorker() 
        {
            mEnd = false;
            ThreadStart ts = new ThreadStart(WorkerFunc);
            mThread = new Thread(ts);
            mThread.Start();
        }

        /// <summary>
        /// mEnd is set before the event is signalled, so the woken worker sees the flag and leaves
        /// its loop. Join blocks until the current pass returns, and every loop there checks mEnd
        /// between subtasks.
        /// </summary>
        public void StopProcess() 
        {
            mEnd = true;

            if (mThread != null) 
            {
                mScheduleEvent.Set();
                mThread.Join();
                mThread = null;
            }

            GTrace.TraceV("[ScheduleTask][stop]" + this.TaskDesc);
        }

        /// <summary>
        /// Stops the worker before saving the paused state, so no pass is running once the state is
        /// persisted.
        /// </summary>
        public bool Pause() 
        {
            StopProcess();

            TaskState = SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED;
            ScheduledTasks.SetTaskState(TaskId, TaskState);

            GTrace.AuditW("[ScheduleTask][pause]" + this.TaskDesc);

            return true;
        }

        /// <summary>
        /// Any state other than paused makes Paused false, which the processing loop checks. The
        /// completed state is written here and saved before the new worker starts.
        /// </summary>
        public bool Resume()
        {
            TaskState = SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
            ScheduledTasks.SetTaskState(TaskId, TaskState);

            StartTaskWorker();

            GTrace.AuditI("[ScheduleTask][resume]" + this.TaskDesc);

            return true;
        }

        /// <summary>
        /// Calls RestartTask on the table before the first pass, the same call
        /// InternalProcessSubTasks makes for a round that left only failed rows. Each turn waits up
        /// to GetNextStartTimer milliseconds, runs a full ProcessSubTasks pass, and records the
        /// outcome. OnTaskFinish returns true, so in practice the loop ends only through mEnd.
        /// </summary>
        private void WorkerFunc() 
        {
            mSubtaskTable.RestartTask();

            while (!mEnd) 
            {
                // WaitOne returns true only when signalled and false on timeout. Both paths go on
                // to a pass unless the signal came with mEnd set.
                if (mScheduleEvent.WaitOne(GetNextStartTimer())) 
                {
                    GTrace.TraceI("[ScheduleTask][notified]" + this.TaskDesc);
                    if (mEnd) 
                    {
                        GTrace.TraceI("[ScheduleTask][notified][exit]" + this.TaskDesc);
                        break;
                    }
                }

                LastRunTime = DateTime.Now;

                bool success = ProcessSubTasks();
                if (!OnTaskFinish(success)) {
                    GTrace.TraceV("[ScheduleTask][TaskFinish][exit]" + this.TaskDesc+","+this.TaskState);
                    break;
                }
            }
        }

        /// <summary>
        /// Repeats processing rounds until the table reports no rows left undone, or until mEnd is
        /// set. Each round refreshes the public counters from the table before and after, waits for
        /// queued asynchronous work, and flushes leftover finished subtasks (fewer than ten) that
        /// AddFinishedTask did not yet save. The pass succeeds when FailedCount is zero at the end.
        /// </summary>
        bool ProcessSubTasks() 
        {
            long NonPedingCount = 0;
            long NonPedingDone = 0;
            FailedCount = 0;
            {
                while (!mEnd) 
                {
                    long TaskCount = mSubtaskTable.GetSubTaskCount();
                    mSubtaskTable.GetNonPeningTaskStat(out NonPedingCount, out NonPedingCount, out NonPedingDone);
                    SyncWithDB(TaskCount, NonPedingDone);

                    bool bOK = InternalProcessSubTasks();

                    // Must come before the flush below. Asynchronous subtasks still running would
                    // otherwise land in mFinishSubTasks after it had been saved and replaced.
                    if (mAsyncHandler != null)
                        mAsyncHandler.WaitAllDone();

                    lock (mSubtaskLock)
                    {
                        if (mFinishSubTasks != null && mFinishSubTasks.Count > 0)
                            mSubtaskTable.UpdateSubtaskStatus(mFinishSubTasks);

                        mFinishSubTasks = new List<SubTask>();
                    }

                    TaskCount = (int)mSubtaskTable.GetSubTaskCount();
                    mSubtaskTable.GetNonPeningTaskStat(out NonPedingCount, out NonPedingCount, out NonPedingDone);
                    SyncWithDB(TaskCount, NonPedingDone);

                    //all done 
                    if (TaskCount <= NonPedingDone)
                        break;
                }
            }

            if (FailedCount != 0) 
                return false;

            return true;
        }

        /// <summary>
        /// Reads the table statistics, and if nothing is pending it either returns success or
        /// restarts the failed rows once. It then handles the rows from PendingCount up to CurTotal
        /// as one batch, and walks further indices in windows of adaptive size up to RunningCount.
        /// A false result means paused, stopped, a failed query, too many failures, or any failure
        /// at all.
        /// </summary>
        protected bool InternalProcessSubTasks() 
        {
            long PendingCount = 0;
            long RunningCount = 0;
            long TotalCount = 0;
            long SuccessCount = 0;

            long CurTotal = 0;
            long NonPedingFailed = 0;

            mSubtaskTable.GetTaskStat(0, out PendingCount, out RunningCount, out TotalCount);
            mSubtaskTable.GetNonPeningTaskStat(out CurTotal, out CurTotal, out NonPedingFailed);
            FailedCount = 0;
            SkipCount = 0;

            long lastIndex = PendingCount;
            // With no rows counted, a clean previous run means there is nothing to do. Otherwise
            // RestartTask is called and the statistics are read again, and FailedCount is seeded
            // with the earlier failure count, so this round can only return true if that count was
            // zero.
            if (TotalCount == 0) 
            {
                //all tasks done in last
                if (NonPedingFailed == 0)
                    return true;

                //all tasks done last time
                mSubtaskTable.RestartTask();

                mSubtaskTable.GetTaskStat(0, out PendingCount, out RunningCount, out TotalCount);
                mSubtaskTable.GetNonPeningTaskStat(out CurTotal, out CurTotal, out NonPedingFailed);
                SyncWithDB(TotalCount + NonPedingFailed, NonPedingFailed);

                SkipCount = 0;
                FailedCount = (int)NonPedingFailed;

                GTrace.TraceI("[ScheduleTask][InternalProcess][afterretsrt]" + this.TaskDesc + "," + PendingCount + ", " + RunningCount + "," + TotalCount + "," + SuccessCount + "," + CurTotal + "," + NonPedingFailed);

                if (TotalCount == 0)
                    return false;
            }

            GTrace.TraceI("[ScheduleTask][InternalProcess]" + this.TaskDesc + "," + PendingCount + ", " + RunningCount + "," + TotalCount + "," + SuccessCount + "," + CurTotal + "," + NonPedingFailed);

            List<SubTask> subtasks = null;

            // The first range, from PendingCount to CurTotal, is fetched in one query. After it,
            // lastIndex jumps to CurTotal so the windowed loop starts after that range.
            if (lastIndex < CurTotal) 
            {
                subtasks = mSubtaskTable.GetSubTasks(0, lastIndex, CurTotal);
                if (subtasks == null) 
                {
                    GTrace.TraceE("[ScheduleTask][Process]" + this.TaskDesc + "failed to enumerate subtasks:" + lastIndex + "," + CurTotal);
                    return false;
                }

                ProcessSubtasks(subtasks);

                if (this.FailedCount > this.mMaxFailedTask) 
                {
                    GTrace.TraceE("[ScheduleTask][Process]" + TaskDesc + ", too many failed task:" + FailedCount + "," + this.mMaxFailedTask);

                    return false;
                }

                lastIndex = CurTotal;
            }

            // The window grows or shrinks with how many rows come back. Starting at step 10 from
            // index 0, an empty result for 0–10 doubles the step to 20, and the next query is
            // 10–30. Three rows (fewer than 10/2) halve the step to 5, which is raised back to 10.
            // The loop advances to queryIndex, computed before the step changed.
            int step = 10;
            long queryIndex;
            for (; lastIndex < RunningCount + 1; lastIndex = queryIndex)
            {
                // Checked once per window, so Pause or StopProcess takes effect at the next window
                // boundary.
                if (Paused || mEnd)
                {
                    GTrace.TraceW("[ScheduleTask][Process]" + TaskDesc + ",task paused:" + lastIndex);
                    return false;
                }
                queryIndex = lastIndex + step;
                GTrace.TraceI("[ScheduleTask][Process]" + TaskDesc + ", query:" + lastIndex + " - " + queryIndex);
                subtasks = mSubtaskTable.GetSubTasks(0, lastIndex, queryIndex);
                if (subtasks == null)
                {
                    GTrace.TraceE("[ScheduleTask][Process]" + TaskDesc + ",failed to enumerate subtasks:" + lastIndex + "," + queryIndex);
                    return false;
                }

                if (subtasks.Count == 0)
                {
                    step *= 2;
                    continue;
                }
                else if (subtasks.Count < step / 2)
                    step = step / 2;
                if (step < 10)
                    step = 10;

                ProcessSubtasks(subtasks);

                if (this.FailedCount > this.mMaxFailedTask)
                    return false;
            }

            if (FailedCount != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Marks every row in the batch as running and saves that before running any of them, so
        /// the table shows the whole batch as taken. If mEnd is set partway, the loop stops and the
        /// remaining rows keep the running state in the table.
        /// </summary>
        void ProcessSubtasks(List<SubTask> subtasks) 
        {
            GTrace.TraceI("[ScheduleTask][Process]" + TaskDesc + ",Batch size:" + subtasks.Count);
            if (subtasks.Count != 0)
            {
                TaskState = SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING;
                foreach (SubTask st in subtasks)
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING;
                this.mSubtaskTable.UpdateSubtaskStatus(subtasks);
            }

            foreach (SubTask st in subtasks)
            {
                if (this.mEnd)
                    break;

                HandleSingleTask(st);
            }
        }

        /// <summary>
        /// Sends PUT and DOWNLOAD subtasks to the asynchronous handler, creating it on first use,
        /// and returns at once. The catch covers the lookup of a name absent from mAsyncCmdMap,
        /// which then runs inline like the other commands. Inline, an unknown command is marked
        /// completed with a reason, and a handler exception marks it failed with the message. Every
        /// inline path ends in AddFinishedTask.
        /// </summary>
        public void HandleSingleTask(SubTask gt) 
        {
            gt.ProgressSize = 0;

            GTrace.TraceI("[ScheduleTask][task]" + this.TaskDesc + "," + gt.TaskName + "," + gt.Para1 + "," + gt.Para2);
            
            //select async handler
            try {
                // lock(this) keeps two threads from each creating a handler. The value 5 is simply
                // passed to the handler's constructor.
                if (mAsyncCmdMap[gt.TaskName]) 
                {
                    lock (this) 
                    {
                        if (mAsyncHandler == null)
                            mAsyncHandler = new AsyncScheduleTaskHandler(this, 5);
                        mAsyncHandler.ScheduleTask(gt);
                        return;
                    }                        
                }
            }
            catch (Exception) 
            {
            }

            //do it synchronously
            AddRunningTask(gt);
            // Waits for all queued asynchronous subtasks first, so an inline command runs only
            // after uploads and downloads queued earlier in the batch have finished.
            if (mAsyncHandler != null)
                mAsyncHandler.WaitAllDone();
            try
            {
                if (mCmdMap.ContainsKey(gt.TaskName))
                {
                    var cmd = mCmdMap[gt.TaskName];
                    cmd(gt);
                }
                else
                {
                    gt.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    gt.Reason = "No task handler";
                }
            }
            catch (Exception ex) 
            {
                gt.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                gt.Reason = ex.Message;
            }

            RemoveRunningTask(gt);
            AddFinishedTask(gt);
        }

        void AddRunningTask(SubTask gt) 
        {
        }

        void RemoveRunningTask(SubTask gt)
        {
        }

        /// <summary>
        /// Logs the outcome, queues the subtask for saving, and writes a batch once ten have
        /// collected. The table write runs outside mSubtaskLock with the detached list, so other
        /// finishing threads are not held up by it. ProcessedCount is raised under lock(this), the
        /// same lock SyncWithDB uses when it overwrites the count with the table's figure.
        /// </summary>
        void AddFinishedTask(SubTask gt) 
        {
            if (gt.TaskState == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED)
                GTrace.AuditI("[ScheduleTask][prcoessed]" + gt.TaskName + "," + gt.Para1 + "," + gt.Para2);
            else
                GTrace.TraceE("[ScheduleTask][failed]" + gt.TaskName + "," + gt.Para1 + "," + gt.Para2 + "," + gt.TaskState + "," + gt.Reason);

            List<SubTask> UpdateList = null;

            lock (mSubtaskLock) 
            {
                this.mFinishSubTasks.Add(gt);
                if (this.mFinishSubTasks.Count >= 10) 
                {
                    UpdateList = mFinishSubTasks;
                    mFinishSubTasks = new List<SubTask>();
                }
            }

            if (UpdateList != null) 
            {
                this.mSubtaskTable.UpdateSubtaskStatus(UpdateList);
            }

            lock (this) 
            {
                this.mProcessedCount++;
            }
        }

        /// <summary>
        /// Replaces both counters with figures read from the table, discarding any increments
        /// AddFinishedTask made since the last sync.
        /// </summary>
        public void SyncWithDB(long CurrentTotal, long CurrentDone)
        {
            lock (this)
            {
                this.TotalTaskCount = CurrentTotal;
                this.ProcessedCount = CurrentDone;
            }
        }

        /// <summary>
        /// Fixed interval: always 10,000 ms, with NextRunTime set ten seconds ahead to match.
        /// </summary>
        int GetNextStartTimer()
        {
            NextRunTime = DateTime.Now.AddSeconds(10);
            return 10 * 1000;
        }

        /// <summary>
        /// Maps the pass result to completed or failed. The true it returns keeps WorkerFunc
        /// looping.
        /// </summary>
        bool OnTaskFinish(bool success) 
        {
            if (success)
                this.TaskState = SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
            else
                this.TaskState = SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
            return true;
        }

        /// <summary>
        /// Runs a subtask's handler directly, with no choice between inline and asynchronous
        /// execution, and records the result through AddFinishedTask. Unlike the inline path in
        /// HandleSingleTask, an unknown command here is marked failed.
        /// </summary>
        public void HandleScheduledSingleTask(SubTask gt)
        {
            AddRunningTask(gt);
            try
            {
                if (mCmdMap.ContainsKey(gt.TaskName))
                {
                    var cmd = mCmdMap[gt.TaskName];
                    cmd(gt);
                }
                else
                {
                    gt.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                    gt.Reason = "No task handler";
                }
            }
            catch (Exception ex)
            {
                gt.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                gt.Reason = ex.Message;
            }

            RemoveRunningTask(gt);
            AddFinishedTask(gt);
        }

        /// <summary>
        /// Para1 is the local folder. It is renamed to a unique sibling name carrying the current
        /// ticks and then deleted recursively, so the original path disappears in one step even if
        /// the recursive delete fails partway. A folder that does not exist counts as completed.
        /// </summary>
        void HandleLocalDeleteFolder(SubTask st)
        {
            string tempfolder = st.Para1 + ".gcdmid" + DateTime.Now.Ticks;
            try
            {
                if (!System.IO.Directory.Exists(st.Para1))
                {
                    //OK
                }
                else
                {
                    System.IO.Directory.Move(st.Para1, tempfolder);
                    System.IO.Directory.Delete(tempfolder, true);
                }

                GTrace.TraceI("[ScheduleTask][localdelfolder]" + st.Para1 + ", done");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                return;
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localdelfolder]" + st.Para1 + ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Builds the folder under a unique temporary name and then moves it to Para1, so Para1
        /// only appears once it exists in full. An existing Para1 is completed without changes.
        /// </summary>
        void HandleLocalCreateFolder(SubTask st)
        {
            string tempfolder = st.Para1 + ".gcdmid" + DateTime.Now.Ticks;
            try
            {
                if (System.IO.Directory.Exists(st.Para1))
                {
                    GTrace.TraceI("[ScheduleTask][localcreatefolder]" + st.Para1 + ", already exists");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }

                System.IO.Directory.CreateDirectory(tempfolder);
                System.IO.Directory.Move(tempfolder, st.Para1);

                GTrace.TraceI("[ScheduleTask][localcreatefolder]" + st.Para1 + ", done");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                return;
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localcreatefolder]" + st.Para1 + ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Moves the files directly inside Para2 into Para1, skipping subfolders, with each file
        /// keeping its name. A listing that cannot be read, an empty source, or a file move that
        /// returns null or fails ends the subtask as completed, and the remaining files are not
        /// tried. Only an exception marks it failed.
        /// </summary>
        void HandleLocalMoveFolderFiles(SubTask st)
        {
            try
            {
                var dir = PelleNex.LocalOSFileSys.LocalListDir(st.Para2, null);
                if (dir == null)
                {
                    GTrace.TraceE("[ScheduleTask][localmovefolder]" + st.Para2 + "===>" + st.Para1 + ", failed, list src failed");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }
                if (!dir.Success)
                {
                    GTrace.TraceE("[ScheduleTask][localmovefolder]" + st.Para2 + "===>" + st.Para1 + ", failed, list src failed:" + dir.Reason);
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }

                if (dir.Contents == null || dir.Contents.Count == 0)
                {
                    GTrace.TraceW("[ScheduleTask][localmovefolder]" + st.Para2 + "===>" + st.Para1 + ", src folder doesnt have file");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }

                foreach (var f in dir.Contents)
                {
                    if (f.IsFolder)
                        continue;

                    // Paths are joined with LocalOSFileSys.PathSeperator. For example, source "A",
                    // destination "B" and key "x.txt" give "A" + separator + "x.txt" moved to "B"
                    // + separator + "x.txt".
                    string srcfile = st.Para2 + LocalOSFileSys.PathSeperator + f.Key;
                    string destfile = st.Para1 + LocalOSFileSys.PathSeperator + f.Key;

                    user.Result r = LocalOSFileSys.SyncSafeMoveFile(srcfile, destfile);
                    if (r == null)
                    {
                        GTrace.TraceE("[ScheduleTask][localmovefolder]" + srcfile + "===>" + destfile + ", move file fialed");
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                        return;
                    }
                    if (!r.Success)
                    {
                        GTrace.TraceE("[ScheduleTask][localmovefolder]" + srcfile + "===>" + destfile + ", move file failed:" + r.Reason);
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                        return;
                    }
                }

                //OK
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                return;
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localmovefolder]" + st.Para2 + "===>" + st.Para1 + ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Same flow as HandleLocalMoveFolderFiles, except that files are copied with
        /// SyncSafeCopyFile, so the source files stay in place.
        /// </summary>
        void HandleLocalCopyFolderFiles(SubTask st)
        {
            try
            {
                var dir = PelleNex.LocalOSFileSys.LocalListDir(st.Para2, null);
                if (dir == null)
                {
                    GTrace.TraceE("[ScheduleTask][localcopyfolder]" + st.Para2 + "===>" + st.Para1 + ", failed, list src failed");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }
                if (!dir.Success)
                {
                    GTrace.TraceE("[ScheduleTask][localcopyfolder]" + st.Para2 + "===>" + st.Para1 + ", failed, list src failed:" + dir.Reason);
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }

                if (dir.Contents == null || dir.Contents.Count == 0)
                {
                    GTrace.TraceW("[ScheduleTask][localcopyfolder]" + st.Para2 + "===>" + st.Para1 + ", src folder doesnt have file");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }

                foreach (var f in dir.Contents)
                {
                    if (f.IsFolder)
                        continue;

                    string srcfile = st.Para2 + LocalOSFileSys.PathSeperator + f.Key;
                    string destfile = st.Para1 + LocalOSFileSys.PathSeperator + f.Key;

                    user.Result r = LocalOSFileSys.SyncSafeCopyFile(srcfile, destfile);
                    if (r == null)
                    {
                        GTrace.TraceE("[ScheduleTask][localcopyfolder]" + srcfile + "===>" + destfile + ", move file fialed");
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                        return;
                    }
                    if (!r.Success)
                    {
                        GTrace.TraceE("[ScheduleTask][localcopyfolder]" + srcfile + "===>" + destfile + ", move file failed:" + r.Reason);
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                        return;
                    }
                }

                //OK
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                return;
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localcopyfolder]" + st.Para2 + "===>" + st.Para1 + ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Para2 is the source file and Para1 the new name. The file passes through a temporary
        /// name derived from Para1, so it goes to the destination's folder before taking its final
        /// name. A missing source is completed with no change.
        /// </summary>
        void HandleLocalRenameFile(SubTask st)
        {
            string tempfolder = st.Para1 + ".gcdmid" + DateTime.Now.Ticks;
            try
            {
                if (System.IO.File.Exists(st.Para2))
                {
                    System.IO.File.Move(st.Para2, tempfolder);
                    System.IO.File.Move(tempfolder, st.Para1);
                    GTrace.TraceI("[ScheduleTask][localrenamefile]" + st.Para2 + "===>" + st.Para1 + ", done");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }
                else
                {
                    GTrace.TraceI("[ScheduleTask][localrenamefile]" + st.Para2 + "===>" + st.Para1 + ", src not exists");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localrenamefile]" + st.Para2 + "===>" + st.Para1 + ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Same two-step move as HandleLocalRenameFile, applied to a folder.
        /// </summary>
        void HandleLocalRenameFolder(SubTask st)
        {
            string tempfolder = st.Para1 + ".gcdmid" + DateTime.Now.Ticks;
            try
            {
                if (System.IO.Directory.Exists(st.Para2))
                {
                    System.IO.Directory.Move(st.Para2, tempfolder);
                    System.IO.Directory.Move(tempfolder, st.Para1);
                    GTrace.TraceI("[ScheduleTask][localrenamefolder]" + st.Para2 + "===>" + st.Para1 + ", done");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }
                else
                {
                    GTrace.TraceI("[ScheduleTask][localrenamefolder]" + st.Para2 + "===>" + st.Para1 + ", src not exists");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    return;
                }
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localrenamefolder]" + st.Para2 + "===>" + st.Para1 + ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Renames Para1 to a unique temporary name first, and only then deletes that name. Para1
        /// is therefore gone as soon as the rename succeeds. If the rename fails, the subtask is
        /// failed and nothing is deleted. A file that does not exist counts as completed.
        /// </summary>
        void HandleLocalDelete(SubTask st)
        {
            string tempfile = st.Para1 + ".gcdmid" + DateTime.Now.Ticks;
            try
            {
                if (System.IO.File.Exists(st.Para1))
                {
                    if (!LocalOSFileSys.MoveFile(st.Para1, tempfile))
                    {
                        GTrace.TraceE("[ScheduleTask][localdel]" + st.Para1 + "==>" + tempfile + ", failed rename dest file");
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                        st.Reason = "failed to rename dest file";
                        return;
                    }
                    LocalOSFileSys.DeleteFile(tempfile);
                }

                GTrace.TraceI("[ScheduleTask][localdel]" + st.Para1 + ", done");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localdel]" + st.Para1 + ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Para1 is the cloud path and Para2 the local target. The data first goes to a temporary
        /// file next to the target. An existing target is moved aside, the temporary file is moved
        /// into place, and the moved-aside copy is deleted. A cloud file reported missing, either
        /// as a successful lookup without the file or as a FILE_NOT_FOUND failure, completes with
        /// nothing downloaded. A null info result skips both checks and goes straight to the
        /// download.
        /// </summary>
        void HandleDownLoad(SubTask st)
        {
            string tempfile = st.Para2 + ".gcdtemp" + DateTime.Now.Ticks;

            StorageClient c = new StorageClient();
            try
            {
                user.BasicFileInfo cloudfinfo = c.GetFileInfo(st.Para1);
                if (cloudfinfo != null)
                {
                    if (cloudfinfo.Success && !cloudfinfo.FileExist)
                    {
                        GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + ", failed to get file info, not found:" + cloudfinfo.Reason);
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                        return;
                    }
                    if (!cloudfinfo.Success && cloudfinfo.Reason == user.FAILED_REASON.FILE_NOT_FOUND.ToString())
                    {
                        GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + ", failed to get file info, not found-1:" + cloudfinfo.Reason);
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                        return;
                    }
                }

                user.Result r = c.DownloadFileFromCloud(st, st.Para1, tempfile, null);
                if (r == null)
                {
                    GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + "===>" + st.Para2 + ", failed:null result");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                    st.Reason = "Null result";
                    return;
                }
                if (!r.Success)
                {
                    GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + "==>" + st.Para2 + ", failed:" + r.Reason);
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                    st.Reason = r.Reason;
                    return;
                }

                //ok, copy from temp to the final location
                string lastfile = null;
                // The existing target is moved aside rather than overwritten, so the move of the
                // new file cannot collide with it. If moving it aside fails, the downloaded
                // temporary file is removed.
                if (System.IO.File.Exists(st.Para2))
                {
                    lastfile = st.Para2 + ".gcdmid" + DateTime.Now.Ticks;
                    if (!LocalOSFileSys.MoveFile(st.Para2, lastfile))
                    {
                        GTrace.TraceE("[ScheduleTask][download]" + st.Para2 + "==>" + lastfile + ", failed rename dest file");
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                        st.Reason = "failed to rename dest file";
                        LocalOSFileSys.DeleteFile(tempfile);
                        return;
                    }
                }

                if (!LocalOSFileSys.MoveFile(tempfile, st.Para2))
                {
                    GTrace.TraceE("[ScheduleTask][download]" + tempfile + "==>" + st.Para2 + ", rename to dest file");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                    st.Reason = "rename to dest file";
                    LocalOSFileSys.DeleteFile(tempfile);
                    return;
                }

                if (!string.IsNullOrEmpty(lastfile))
                {
                    LocalOSFileSys.DeleteFile(lastfile);
                }

                GTrace.TraceI("[ScheduleTask][download]" + st.Para1 + "==>" + st.Para2 + ", done");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + "===>" + st.Para2 + ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Returns a default BasicFileInfo when the lookup throws, so an exception yields an empty
        /// info object rather than propagating. A null returned by GetFileInfo itself passes
        /// through.
        /// </summary>
        BasicFileInfo GetCloudFileInfo(string CloudPath)
        {
            BasicFileInfo fi = new BasicFileInfo();

            StorageClient c = new StorageClient();
            try
            {
                fi = c.GetFileInfo(CloudPath);
            }
            catch (System.Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][Fileinfo]" + CloudPath + "," + ex.ToString());
            }

            return fi;
        }

        /// <summary>
        /// Para1 is the cloud path, Para2 the local source, and Para3 goes to the upload call.
        /// After a successful upload, Para3 is overwritten with the source's last-write time in
        /// UTC, "u" format. A missing file or folder clears the uploading flag and counts as
        /// completed. Any other exception, including a sharing violation from opening with
        /// FileShare.None, marks the subtask failed.
        /// </summary>
        void HandlePUT(SubTask st)
        {
            StorageClient c = new StorageClient();
            try
            {
                GTrace.AuditW("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize);

                // An empty source path is completed, not failed, and is reported to TaskScheduler
                // as completed, so it is never retried.
                if (string.IsNullOrEmpty(st.Para2))
                {
                    GTrace.AuditW("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize + ", failed to open source, empty path");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
                    return;
                }

                System.IO.FileStream fsSource = new System.IO.FileStream(st.Para2, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
                if (fsSource == null)
                {
                    GTrace.TraceE("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize + ", failed to open source");
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                    return;
                }

                // The write time is read before the upload, so Para3 reflects the file as it was
                // when uploaded.
                DateTime dt = File.GetLastWriteTime(st.Para2);

                // Zero means the size is unknown, so the file's length is used.
                if (st.TotalSize == 0)
                    st.TotalSize = fsSource.Length;

                using (fsSource)
                {
                    user.Result r = c.UploadFileToCloud(st, st.Para1, fsSource, fsSource.Length, st.Para3, null);

                    fsSource.Close();

                    if (r == null)
                    {
                        GTrace.TraceE("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize + ", failed:null result");
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                        st.Reason = "Null result";
                    }
                    else if (!r.Success)
                    {
                        GTrace.TraceE("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize + ", failed:" + r.Reason);
                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                        st.Reason = r.Reason;
                    }
                    else
                    {
                        GTrace.TraceI("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize + ", done");

                        //处理完成了，去掉上传中的
                        FileSysDB.UpdateItemUploading(st.Para1, 0);

                        RecentItemsTable.AddChange(st.Para1, "PUT", ClientCtrl.SessionUserId, 0);

                        st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                        st.Para3 = dt.ToUniversalTime().ToString("u");
                        TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
                        // Sources whose path contains that marker are deleted after a successful
                        // upload; other sources are kept.
                        if (st.Para2.Contains("_$gtu"))
                            LocalOSFileSys.DeleteFile(st.Para2);
                    }
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                FileSysDB.UpdateItemUploading(st.Para1, 0);
                GTrace.AuditI("[ScheduledTask][PUT]not found:" + st.Para2);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
            }
            catch (DirectoryNotFoundException)
            {
                FileSysDB.UpdateItemUploading(st.Para1, 0);
                GTrace.AuditI("[ScheduledTask][PUT]dir not found:" + st.Para2);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[ScheduledTask][put], ex:" + st.Para1, ex);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Para1 is the cloud folder. Only a non-null failed result is reported to TaskScheduler as
        /// failed; a null result is failed here but not reported.
        /// </summary>
        void HandleDeleteFolder(SubTask st)
        {
            StorageClient c = new StorageClient();

            user.Result r = c.DeleteFolder(st.Para1);
            if (r == null)
            {
                GTrace.TraceE("[ScheduleTask][rmdir]" + st.Para1 + ", failed: null result");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = "Null result";
            }
            else if (!r.Success)
            {
                GTrace.TraceE("[ScheduleTask][rmdir]" + st.Para1 + ", failed:" + r.Reason);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = r.Reason;
                TaskScheduler.OnSubTaskFailed(this.TaskId, st);
            }
            else
            {
                GTrace.TraceI("[ScheduleTask][rmdir]" + st.Para1 + ", done");
                RecentItemsTable.AddChange(st.Para1, "RMDIR", ClientCtrl.SessionUserId, 0);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
            }
        }

        /// <summary>
        /// Deletes the cloud file in Para1. Success or failure is recorded on the subtask only,
        /// with no TaskScheduler notification in either case.
        /// </summary>
        void HandleDeleteFile(SubTask st)
        {
            StorageClient c = new StorageClient();

            user.Result r = c.DeleteFile(st.Para1);
            if (r == null)
            {
                GTrace.TraceE("[ScheduleTask][deletefile]" + st.Para1 + ", failed: null result");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = "Null result";
            }
            else if (!r.Success)
            {
                GTrace.TraceE("[ScheduleTask][deletefile]" + st.Para1 + ", failed:" + r.Reason);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = r.Reason;
            }
            else
            {
                GTrace.TraceI("[ScheduleTask][deletefile]" + st.Para1 + ", done");
                RecentItemsTable.AddChange(st.Para1, "DELETEFILE", ClientCtrl.SessionUserId, 0);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
            }
        }

        /// <summary>
        /// Moves the cloud folder from Para2 to Para1. Both a null result and a failure are
        /// reported to TaskScheduler as failed. On success, the uploading flag of the destination
        /// is cleared and completion is reported.
        /// </summary>
        void HandleMoveFolder(SubTask st)
        {
            StorageClient c = new StorageClient();

            user.Result r = c.MoveFolder(st.Para2, st.Para1, false);
            if (r == null)
            {
                GTrace.TraceE("[ScheduleTask][movefolder]" + st.Para2 + "===>" + st.Para1 + ", failed: null result");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = "Null result";
                TaskScheduler.OnSubTaskFailed(this.TaskId, st);
            }
            else if (!r.Success)
            {
                GTrace.TraceE("[ScheduleTask][movefolder]" + st.Para2 + "===>" + st.Para1 + ", failed:" + r.Reason);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = r.Reason;
                TaskScheduler.OnSubTaskFailed(this.TaskId, st);
            }
            else
            {
                RecentItemsTable.AddChange(st.Para1, "MOVEFOLDER", ClientCtrl.SessionUserId, 0);
                GTrace.TraceI("[ScheduleTask][movefolder]" + st.Para2 + "===>" + st.Para1 + ", done");

                FileSysDB.UpdateItemUploading(st.Para1, 0);

                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
            }
        }

        /// <summary>
        /// Creates the cloud folder Para1. A FILE_DIR_EXISTS failure is treated as success, with
        /// the same recording and notifications as a real creation, so creating the same folder
        /// again is harmless.
        /// </summary>
        void HandleMkDir(SubTask st)
        {
            StorageClient c = new StorageClient();

            user.Result r = c.CreateFolder(st.Para1);
            if (r == null)
            {
                GTrace.TraceE("[ScheduleTask][mkdir]" + st.Para1 + ", failed: null result");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = "Null result";
            }
            else if (!r.Success)
            {
                if (r.Reason == user.FAILED_REASON.FILE_DIR_EXISTS.ToString())
                {
                    GTrace.TraceI("[ScheduleTask][mkdir]" + st.Para1 + ", done");
                    RecentItemsTable.AddChange(st.Para1, "MKDIR", ClientCtrl.SessionUserId, 0);
                    ClientFileSystem.OnDirectoryCreated(st.Para1);
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
                }
                else
                {
                    GTrace.TraceE("[ScheduleTask][mkdir]" + st.Para1 + ", failed:" + r.Reason);
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                    st.Reason = r.Reason;
                }
            }
            else
            {
                GTrace.TraceI("[ScheduleTask][mkdir]" + st.Para1 + ", done");
                RecentItemsTable.AddChange(st.Para1, "MKDIR", ClientCtrl.SessionUserId, 0);
                ClientFileSystem.OnDirectoryCreated(st.Para1);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
            }
        }

        /// <summary>
        /// Moves the cloud file from Para2 to Para1. A CROSS_BOUNDARY failure, matched without
        /// regard to case, is retried once with MoveFileStream, and the retry's result replaces the
        /// first. FILE_NOT_FOUND and DEST_EXISTS end as completed after their flags are updated;
        /// every other failure stays failed.
        /// </summary>
        void HandleMoveFile(SubTask st)
        {
            StorageClient c = new StorageClient();

            user.Result r = c.MoveFile(st.Para2, st.Para1, false);
            if (r != null && !r.Success && string.Compare(r.Reason, user.FAILED_REASON.CROSS_BOUNDARY.ToString(), true) == 0)
            {
                r = c.MoveFileStream(st, st.Para2, st.Para1, false);
            }

            if (r == null)
            {
                GTrace.TraceE("[ScheduleTask][movefile]" + st.Para2 + "===>" + st.Para1 + ", failed: null result");
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;
                st.Reason = "Null result";
            }
            else if (!r.Success)
            {
                GTrace.TraceE("[ScheduleTask][movefile]" + st.Para2 + "===>" + st.Para1 + ", failed:" + r.Reason);
                st.Reason = r.Reason;
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED;

                // With the source missing, the destination is marked as deleting and the source's
                // deleting flag is cleared, and the subtask is completed instead of failed.
                if (r.Reason == user.FAILED_REASON.FILE_NOT_FOUND.ToString())
                {
                    //移动前不存在
                    FileSysDB.UpdateItemDeleting(st.Para1, 1);
                    FileSysDB.UpdateItemDeleting(st.Para2, 0);

                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    GTrace.TraceE("[ScheduleTask][movefile]" + st.Para2 + "===>" + st.Para1 + ", reverted");
                }
                else if (r.Reason == user.FAILED_REASON.DEST_EXISTS.ToString())
                {
                    FileSysDB.UpdateItemDeleting(st.Para1, 0);
                    FileSysDB.UpdateItemDeleting(st.Para2, 0);
                    FileSysDB.UpdateItemUploading(st.Para1, 0);
                    FileSysDB.UpdateItemUploading(st.Para2, 0);

                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                    GTrace.AuditW("[ScheduleTask][movefile]" + st.Para2 + "===>" + st.Para1 + ", ignore, destine alreay exists");
                }
            }
            else
            {
                GTrace.TraceI("[ScheduleTask][movefile]" + st.Para2 + "===>" + st.Para1 + ", done");

                RecentItemsTable.AddChange(st.Para1, "MOVEFILEDST", ClientCtrl.SessionUserId, 0);
                RecentItemsTable.AddChange(st.Para2, "MOVEFILESRC", ClientCtrl.SessionUserId, 0);
                
                FileSysDB.UpdateItemUploading(st.Para1, 0);
                st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
                TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
            }
        }

        public bool AddSubTask(string TaskName, bool checkdup, string TaskPara1, string TaskPara2, string TaskPara3, long TaskSize)
        {
            // Indices are handed out under the table lock, so concurrent adds get distinct,
            // increasing values. The first new index is one above the maximum read in
            // StartProcess; when that read failed (-1), it is read again here, and nothing is
            // added while it can't be read.
            lock (mSubtaskTable)
            {
                if (mNextTaskIndex < 0 && (mNextTaskIndex = mSubtaskTable.GetMaxTaskIndex()) < 0)
                    return false;
                // Pre-increment, so the stored value is the new index. For example, a maximum of
                // 41 gives this row index 42 and leaves mNextTaskIndex at 42. The row starts with
                // state 0 and an empty reason.
                return mSubtaskTable.AddSubTask(TaskName, TaskPara1, TaskPara2, TaskPara3, (++mNextTaskIndex), 0, "", TaskSize);
            }
        }

        /// <summary>
        /// Gives the tasks consecutive indices in list order, under the same lock as AddSubTask,
        /// and inserts them with one table call. For example, with mNextTaskIndex at 7, three tasks
        /// get 8, 9 and 10. The counter is advanced before the insert, so it stays at 10 even if
        /// AddSyncTasks returns false.
        /// </summary>
        public bool AddSyncTasks(List<SubTask> tasks)
        {
            lock (mSubtaskTable)
            {
                if (mNextTaskIndex < 0 && (mNextTaskIndex = mSubtaskTable.GetMaxTaskIndex()) < 0)
                    return false;
                foreach (SubTask st in tasks)
                    st.Index = (++mNextTaskIndex);

                return mSubtaskTable.AddSyncTasks(tasks);
            }
        }
    }

}
