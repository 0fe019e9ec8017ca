/*
 * Checks three per-task stores: SubtaskTable with numeric subtask states, BackupSyncSubTaskTable
 * with string statuses, and TaskProcessAudit. Each test builds its store under a fresh task id, so
 * each one gets an empty database. The tests add rows, change their states, and then check which
 * rows each query returns, including the counts and the min/max statistics. Finished rows drop out
 * of the stores, and restart and reset move the remaining rows back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PelleNex;
using Xunit;
using static PelleNex.Tests.CoreBinding;

namespace PelleNex.Tests.Local
{
    /// <summary>
    /// A task's subtasks with numeric states (SubtaskTable), backup/sync subtasks with
    /// string statuses (BackupSyncSubTaskTable) and the per-task audit (TaskProcessAudit). Each
    /// test uses a TaskId of its own, so a database of its own.
    /// </summary>
    public class SubtaskTests
    {
        /// <summary>
        /// Creates a schema and adds one PUT subtask per (Index, State) pair. The paths and size
        /// come from the index, so index 2 gets Para1 "/l/2", Para2 "/c/2" and TotalSize 20.
        /// </summary>
        static SubtaskTable NewSubtaskTable(params (long Index, int State)[] rows)
        {
            Assert.NotNull(Env);
            SubtaskTable t = new SubtaskTable(Uniq("{task-") + "}");
            Assert.True(t.InitializeSchema());
            Assert.True(t.AddSyncTasks(rows.Select(r => new SubTask { Index = r.Index, TaskState = r.State, TaskName = "PUT", Para1 = "/l/" + r.Index, Para2 = "/c/" + r.Index, TotalSize = r.Index * 10 }).ToList()));
            return t;
        }

        static List<long> Indexes(List<SubTask> l)
        {
            return l.Select(s => s.Index).ToList();
        }

        [Fact]
        public void SubtasksMoveBetweenStates()
        {
            SubtaskTable t = NewSubtaskTable((1, 0), (2, 0), (3, 0));
            // Pending subtasks come back in index order.
            Assert.Equal(new long[] { 1, 2, 3 }, Indexes(t.GetPendingTasks()));
            Assert.Equal(("/l/2", "/c/2", 20L), (t.GetPendingTasks()[1].Para1, t.GetPendingTasks()[1].Para2, t.GetPendingTasks()[1].TotalSize));

            t.UpdateSubtaskStatus(new List<SubTask>
            {
                new SubTask { Index = 1, TaskState = 1 },
                new SubTask { Index = 2, TaskState = 3, Reason = "denied" },
                new SubTask { Index = 3, TaskState = 5 },
            });
            Assert.Equal(new long[] { 1 }, Indexes(t.GetRunningTasks()));
            Assert.Equal("denied", Assert.Single(t.GetFailedTasks()).Reason);
            // State 5 removed subtask 3, so two rows remain and the highest index is 2.
            Assert.Equal(2, t.GetSubTaskCount());
            Assert.Equal(2, t.GetMaxTaskIndex());
            Assert.Equal(1, t.GetTaskCountByState(SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED));
            // Covers the non-pending rows, indexes 1 (running) and 2 (failed): min 1, max 2, count
            // 2.
            t.GetNonPeningTaskStat(out long min, out long max, out long count);
            Assert.Equal((1L, 2L, 2L), (min, max, count));

            // Both the running and the failed subtask go back to pending.
            t.RestartTask();
            Assert.Equal(new long[] { 1, 2 }, Indexes(t.GetPendingTasks()));
            Assert.True(t.DeleteSubTask(1));
            Assert.Equal(1, t.GetSubTaskCount());
            Assert.True(t.Close());
            // After Close the table returns null instead of a list.
            Assert.Null(t.GetPendingTasks());
        }

        [Fact]
        public void RangeIsHalfOpenAndListsStopAtAHundred()
        {
            SubtaskTable t = NewSubtaskTable(Enumerable.Range(1, 105).Select(i => ((long)i, 0)).ToArray());
            // Asking for indexes 10 to 12 returns 10 and 11: the lower bound is included and the
            // upper bound is not.
            Assert.Equal(new long[] { 10, 11 }, Indexes(t.GetSubTasks(0, 10, 12)));
            // Only the first 100 of the 105 pending rows are returned.
            Assert.Equal(100, t.GetPendingTasks().Count);
            // GetTaskStat for state 0 covers all 105 pending rows: min 1, max 105, count 105.
            t.GetTaskStat(0, out long min, out long max, out long count);
            Assert.Equal((1L, 105L, 105L), (min, max, count));
        }

        [Fact]
        public void SetTaskStateKeepsStatesSevenAndEight()
        {
            SubtaskTable t = NewSubtaskTable((1, 0), (2, 7), (3, 8));
            // Pausing moves row 1 from 0 to 2; the rows in states 7 and 8 keep their states.
            Assert.True(t.SetTaskState(SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED));
            Assert.Equal(new[] { 2, 7, 8 }, t.GetSubTasks(2, 0, 10).Concat(t.GetSubTasks(7, 0, 10)).Concat(t.GetSubTasks(8, 0, 10)).Select(s => s.TaskState));

            // SetTaskStateEx moves the rows in states 2 and 8 to pending but leaves the row in
            // state 7, so rows 1 and 3 are pending.
            Assert.True(t.SetTaskStateEx(SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING));
            Assert.Equal(new long[] { 1, 3 }, Indexes(t.GetPendingTasks()));
        }

        /// <summary>
        /// Builds a subtask whose paths come from its id, so id 1 gets "/l/1" and "/c/1". The
        /// status defaults to "pending".
        /// </summary>
        static BackupSyncSubTask Bss(long Id, string Name, string Para3, string Status = "pending")
        {
            return new BackupSyncSubTask { SubtaskId = Id, TaskName = Name, TaskPara1 = "/l/" + Id, TaskPara2 = "/c/" + Id, TaskPara3 = Para3, Status = Status };
        }

        static BackupSyncSubTaskTable NewBss()
        {
            Assert.NotNull(Env);
            BackupSyncSubTaskTable t = new BackupSyncSubTaskTable(Uniq("{bss-") + "}");
            Assert.True(t.Initialize());
            return t;
        }

        [Fact]
        public void BackupSyncSubtasksChangeStatus()
        {
            BackupSyncSubTaskTable t = NewBss();
            t.AddSubTasks(new List<BackupSyncSubTask> { Bss(1, "uploadfile", "a"), Bss(2, "uploadfile", "b"), Bss(3, "uploadfile", "c") });
            Assert.Equal(3, t.GetSubTaskCount());
            // Ids 1 to 3 are asked for in the range 0 to 2 and only id 1 comes back, so the range
            // excludes its upper bound.
            BackupSyncSubTask first = t.GetSubTasks("pending", 0, 2).Single();
            Assert.Equal(("/l/1", "/c/1", "a"), (first.TaskPara1, first.TaskPara2, first.TaskPara3));
            // CreateTime is stamped in local time when the subtask is added.
            Assert.InRange(first.CreateTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));

            t.UpdateSubtaskStatus(new List<BackupSyncSubTask> { Bss(1, null, null, "finished"), Bss(2, null, null, "failed"), Bss(3, null, null, "running") });
            t.UpdateSubtaskStatus(new List<BackupSyncSubTask> { new BackupSyncSubTask { SubtaskId = 2, Status = "failed", Note = "quota" } });
            t.UpdateSubtaskStatus(new List<BackupSyncSubTask> { new BackupSyncSubTask { SubtaskId = 2, Status = "failed", Note = "" } });
            // The "finished" subtask was removed, leaving 3 rows minus 1 = 2. The update with an
            // empty note did not overwrite "quota".
            Assert.Equal(2, t.GetSubTaskCount());
            Assert.Equal("quota", t.GetSubTasks("failed", 10).Single().Note);
            // The display form shows the stored note as its Reason.
            Assert.Equal("quota", t.GetDisplaySubTasksByStaus("failed", 10).Single().Reason);
            t.GetNonPeningTaskStat(out long min, out long max, out long count);
            // Non-pending rows are the failed 2 and the running 3.
            Assert.Equal((2L, 3L, 2L), (min, max, count));

            // The reset removes failed subtask 2, and RestartTask then returns the running subtask
            // 3 to pending.
            t.ResetFailedSubtasks();
            Assert.Equal(1, t.GetSubTaskCount());
            t.RestartTask();
            Assert.Equal(1, t.GetSubTaskCountByStatus("pending"));
            Assert.True(t.DeleteSubTask(3));
            Assert.Equal(0, t.GetSubTaskCount());
        }

        [Fact]
        public void ANewUpdateOrDeleteOfAFileReplacesTheEarlierOne()
        {
            BackupSyncSubTaskTable t = NewBss();
            // The later deletefile for "/f" removes the earlier backupupdatedfile 1 for the same
            // file. The rename 2 of "/f" and the update 3 of "/g" stay.
            t.AddSubTasks(new List<BackupSyncSubTask> { Bss(1, "backupupdatedfile", "/f"), Bss(2, "rename", "/f"), Bss(3, "backupupdatedfile", "/g") });
            t.AddSubTasks(new List<BackupSyncSubTask> { Bss(4, "deletefile", "/f") });

            Assert.Equal(new long[] { 2, 3, 4 }, t.GetSubTasks("pending", 0, 10).Select(s => s.SubtaskId).OrderBy(i => i));
        }

        [Fact]
        public void AuditIsReadNewestFirstFromATime()
        {
            Assert.NotNull(Env);
            TaskProcessAudit a = new TaskProcessAudit(Uniq("{audit-") + "}");
            Assert.True(a.Initialize());
            a.AuditI("s1", "info");
            a.AuditW("s2", "warn");
            // The pause keeps mark strictly after the ticks of the first two entries.
            Thread.Sleep(5);
            long mark = DateTime.Now.Ticks;
            a.AuditE("s3", "error");

            var all = a.GetAuditTrace(0, 10);
            // Entries come newest first, and each Audit method records its own type.
            Assert.Equal(new[] { TaskProcessAuditType.error, TaskProcessAuditType.warning, TaskProcessAuditType.info }, all.Select(e => e.AuditType));
            Assert.Equal(("s3", "error"), (all[0].Subject, all[0].Trace));
            Assert.Equal(2, a.GetAuditTrace(0, 2).Count);
            // Only entries written at or after mark are returned.
            Assert.Equal("s3", Assert.Single(a.GetAuditTrace(mark, 10)).Subject);
        }
    }
}
