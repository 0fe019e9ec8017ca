using System;
using System.Collections.Generic;
using user;

namespace PelleNex
{
    /// <summary>
    /// Keeps one running ScheduledTask for each row of the Scheduler table, and answers the
    /// programs' questions about their state. Start loads and starts them; AddTask registers a
    /// new one and starts it. The task of an attached folder is handed the folder's changes
    /// (AttachedFolders.Watch) until it is deleted or its sync is stopped.
    /// </summary>
    public static class TaskScheduler
    {
        static readonly Dictionary<string, ScheduledTask> mTasks = new Dictionary<string, ScheduledTask>(StringComparer.OrdinalIgnoreCase);

        public static void Start()
        {
            List<CYNOTIACheduledTask> rows = ScheduledTasks.GetScheduleTasks();
            if (rows == null)
                return;
            foreach (CYNOTIACheduledTask row in rows)
                StartTask(row);
        }

        public static void Stop()
        {
            List<ScheduledTask> tasks;
            lock (mTasks)
            {
                tasks = new List<ScheduledTask>(mTasks.Values);
                mTasks.Clear();
            }
            foreach (ScheduledTask t in tasks)
                t.StopProcess();
        }

        /// <summary>
        /// Adds the row to the Scheduler table and starts its task.
        /// </summary>
        public static ScheduledTask AddTask(CYNOTIACheduledTask row)
        {
            if (!ScheduledTasks.AddScheduledTask(row))
                return null;
            return StartTask(row);
        }

        public static ScheduledTask GetTask(string TaskId)
        {
            lock (mTasks)
            {
                ScheduledTask t;
                return TaskId != null && mTasks.TryGetValue(TaskId, out t) ? t : null;
            }
        }

        private static ScheduledTask StartTask(CYNOTIACheduledTask row)
        {
            ScheduledTask t = new ScheduledTask(row);
            lock (mTasks)
            {
                if (mTasks.ContainsKey(row.TaskId))
                    return mTasks[row.TaskId];
                mTasks[row.TaskId] = t;
            }
            t.StartProcess();
            ClientShell.AttachedFolders.Watch(row);
            return t;
        }

        public static void OnSubTaskCompleted(string TaskId, SubTask st)
        {
            GTrace.TraceI("[TaskScheduler][done]" + TaskId + "," + st.TaskName + "," + st.Para1);
            ClientOSEnv.OnScheduleTaskChanged();
        }

        public static void OnSubTaskFailed(string TaskId, SubTask st)
        {
            GTrace.TraceW("[TaskScheduler][failed]" + TaskId + "," + st.TaskName + "," + st.Para1 + "," + st.Reason);
            ClientOSEnv.OnScheduleTaskChanged();
        }

        /// <summary>
        /// The Scheduler table's rows, with the live state and subtask counts of their tasks.
        /// </summary>
        public static List<CYNOTIACheduledTask> GetScheduleTasks()
        {
            List<CYNOTIACheduledTask> rows = ScheduledTasks.GetScheduleTasks();
            if (rows == null)
                return null;
            foreach (CYNOTIACheduledTask row in rows)
            {
                int State = 0, TotalSub = 0, Pending = 0, Processed = 0, Running = 0, Ignored = 0, Failed = 0;
                if (GetTaskStateEx(row.TaskId, ref State, ref TotalSub, ref Pending, ref Processed, ref Running, ref Ignored, ref Failed))
                {
                    row.TaskState = State;
                    row.Total = TotalSub;
                    row.Pending = Pending;
                    row.Running = Running;
                    row.Failed = Failed;
                }
            }
            return rows;
        }

        /// <summary>
        /// One task's state and counts: TotalSub all subtasks, Pending those not yet done.
        /// A null TaskId sums over every task, with the state of the busiest one. False when the
        /// task is unknown.
        /// </summary>
        public static bool GetTaskStateEx(string TaskId, ref int State, ref int TotalSub, ref int Pending, ref int Processed, ref int Running, ref int Ignored, ref int Failed)
        {
            List<ScheduledTask> tasks = new List<ScheduledTask>();
            lock (mTasks)
            {
                if (TaskId == null)
                    tasks.AddRange(mTasks.Values);
                else if (mTasks.ContainsKey(TaskId))
                    tasks.Add(mTasks[TaskId]);
            }
            if (tasks.Count == 0)
                return false;

            State = (int)CombineState(tasks);
            TotalSub = Pending = Processed = Running = Ignored = Failed = 0;
            foreach (ScheduledTask t in tasks)
            {
                SubtaskTable table = new SubtaskTable(t.TaskId);
                TotalSub += (int)t.TotalTaskCount;
                Pending += (int)t.PendingTaskCount;
                Processed += (int)t.ProcessedCount;
                Ignored += (int)t.SkipCount;
                Running += table.GetTaskCountByState(SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING);
                Failed += table.GetTaskCountByState(SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED);
            }
            return true;
        }

        /// <summary>
        /// The state of all sync tasks together, as a SyncTaskStatus value.
        /// </summary>
        public static void GetCombinedTaskStateEx(ref int State, ref int TotalSub, ref int Progress, ref int ECount, ref int Failed)
        {
            int Pending = 0, Running = 0;
            // Progress is what the dashboards show as done: the processed subtasks.
            if (!GetTaskStateEx(null, ref State, ref TotalSub, ref Pending, ref Progress, ref Running, ref ECount, ref Failed))
                State = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_NOT_EXIST;
        }

        private static SyncTaskStatus CombineState(List<ScheduledTask> tasks)
        {
            SyncTaskStatus[] order = { SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED, SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING,
                SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING, SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED };
            // A task whose pass ended with failed subtasks left counts as failed until they are
            // retried or deleted.
            foreach (SyncTaskStatus s in order)
                foreach (ScheduledTask t in tasks)
                    if (t.TaskState == s || (s == SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED && SubTaskMgr.GetFailedTaskCount(t.TaskId) > 0))
                        return s;
            return SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED;
        }

        public static WOSRESULT PauseTask(string TaskId)
        {
            ScheduledTask t = GetTask(TaskId);
            if (t == null)
                return NoTask(TaskId);
            t.Pause();
            return WOSRESULT.WR_SUCCESS;
        }

        public static WOSRESULT ResumeTask(string TaskId)
        {
            ScheduledTask t = GetTask(TaskId);
            if (t == null)
                return NoTask(TaskId);
            if (t.Paused)
                t.Resume();
            return WOSRESULT.WR_SUCCESS;
        }

        /// <summary>
        /// The failed subtasks of every task are queued again and their tasks run now.
        /// </summary>
        public static void RetryFailedSubTasks()
        {
            foreach (CYNOTIACheduledTask t in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
            {
                SubtaskTable table = new SubtaskTable(t.TaskId);
                List<SubTask> failed = table.GetFailedTasks();
                if (failed == null || failed.Count == 0)
                    continue;
                foreach (SubTask st in failed)
                    st.TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING;
                table.UpdateSubtaskStatus(failed);
                StartTaskNow(t.TaskId);
            }
            ClientOSEnv.OnScheduleTaskChanged();
        }

        public static WOSRESULT StartTaskNow(string TaskId)
        {
            ScheduledTask t = GetTask(TaskId);
            if (t == null)
                return NoTask(TaskId);
            ScheduledTasks.StartTaskNow(TaskId);
            if (t.Paused)
                t.Resume();
            return WOSRESULT.WR_SUCCESS;
        }

        public static WOSRESULT DeleteTask(string TaskId)
        {
            ClientShell.AttachedFolders.Unwatch(TaskId);
            ScheduledTask t = GetTask(TaskId);
            if (t != null)
            {
                lock (mTasks)
                    mTasks.Remove(TaskId);
                t.StopProcess();
            }
            ScheduledTasks.DeleteTask(TaskId);
            new SubtaskTable(TaskId).Close();
            return WOSRESULT.WR_SUCCESS;
        }

        private static WOSRESULT NoTask(string TaskId)
        {
            return new WOSRESULT(4294901896u, "no such task: " + TaskId);
        }
    }

    /// <summary>
    /// The ITaskSchedulerInterface that the programs reach through ClientOSEnv.DeviceTaskScheduler:
    /// every call goes to TaskScheduler.
    /// </summary>
    public class DeviceTaskScheduler : ITaskSchedulerInterface
    {
        public void PauseSyncTask()
        {
            foreach (CYNOTIACheduledTask t in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
                TaskScheduler.PauseTask(t.TaskId);
        }

        public void ResumeSyncTask()
        {
            foreach (CYNOTIACheduledTask t in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
                TaskScheduler.ResumeTask(t.TaskId);
        }

        public void StartNowSyncTask()
        {
            foreach (CYNOTIACheduledTask t in ScheduledTasks.GetScheduleTasks() ?? new List<CYNOTIACheduledTask>())
                TaskScheduler.StartTaskNow(t.TaskId);
        }

        public WOSRESULT PauseScheduledTask(string TaskId) { return TaskScheduler.PauseTask(TaskId); }

        public WOSRESULT ResumeScheduledTask(string TaskId) { return TaskScheduler.ResumeTask(TaskId); }

        public WOSRESULT StartNowScheduledTask(string TaskId) { return TaskScheduler.StartTaskNow(TaskId); }

        public WOSRESULT DeleteScheduledTask(string TaskId) { return TaskScheduler.DeleteTask(TaskId); }

        public void DeleteSubTask(string TaskId, int Index)
        {
            new SubtaskTable(TaskId).DeleteSubTask(Index);
        }
    }

    /// <summary>
    /// The local cache of cloud items (FileSysDBTable, part 0) as the sync tasks and pages use it.
    /// </summary>
    public static class FileSysDB
    {
        static FileSysDBTable mTable;

        static FileSysDBTable Table
        {
            get
            {
                if (mTable == null)
                {
                    FileSysDBTable t = new FileSysDBTable(0);
                    t.InitializeSchema();
                    mTable = t;
                }
                return mTable;
            }
        }

        public static bool UpdateItemUploading(string FileName, uint Uploading)
        {
            return Table.UpdateItemUploading(FileName, Uploading);
        }

        public static bool UpdateItemDeleting(string FileName, uint Deleting)
        {
            return Table.UpdateItemDeleting(FileName, Deleting);
        }

        /// <summary>
        /// The folders marked offline, each as Name = the folder, Value = its cloud path.
        /// </summary>
        public static List<NamedValue> GetOfflineFolders()
        {
            List<string> folders = Table.GetOfflineFolders();
            if (folders == null)
                return null;
            List<NamedValue> ret = new List<NamedValue>();
            foreach (string f in folders)
                ret.Add(new NamedValue(f, f));
            return ret;
        }

        public static bool UpdateItemOfflineflag(string FileName, uint Flag)
        {
            return Table.UpdateItemOfflineflag(FileName, Flag);
        }

        public static bool InsertFolder(string FolderName)
        {
            if (Table.GetCloudFileInfo(FolderName) != null)
                return true;
            return Table.InsertFileItem(FolderName, 0, 0, 0, 0x10, 0);
        }
    }

    /// <summary>
    /// What the sync tasks tell the client's file system about changes they made.
    /// </summary>
    public static class ClientFileSystem
    {
        /// <summary>
        /// A folder now exists in the cloud: it is entered into the local cache.
        /// </summary>
        public static void OnDirectoryCreated(string FolderName)
        {
            FileSysDB.InsertFolder(FolderName);
        }
    }
}
