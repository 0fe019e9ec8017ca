/*
 * Checks the scheduled-task registry end to end through the static ScheduledTasks calls. Each test
 * first adds its own task through NewTask, with a unique id and description, so tests never touch
 * each other's rows. The first test then reads the task back, changes its state, starts it and
 * deletes it. The second test checks that starting a running task changes nothing.
 */
using System;
using System.Globalization;
using PelleNex;
using Xunit;
using static PelleNex.Tests.CoreBinding;

namespace PelleNex.Tests.Local
{
    /// <summary>
    /// The registry of scheduled tasks (ScheduledTasks over the Scheduler table).
    /// </summary>
    public class ScheduledTasksTests
    {
        /// <summary>
        /// Adds a task in the given state, asserts that the add succeeded and returns it. The start
        /// time lies far in the future, so a later StartTaskNow visibly rewrites it, and SubState 4
        /// can be checked when the task is read back.
        /// </summary>
        static CYNOTIACheduledTask NewTask(SyncTaskStatus State)
        {
            // Reading Env first makes sure the core is bound before any ScheduledTasks call.
            Assert.NotNull(Env);
            CYNOTIACheduledTask t = new CYNOTIACheduledTask
            {
                TaskId = Uniq("{id-") + "}",
                TaskName = "sync",
                TaskDesc = Uniq("desc"),
                TaskCmdLine = "/local;/cloud",
                StartTime = "2030-01-01 00:00:00",
                TaskState = (int)State,
                SubState = 4,
            };
            Assert.True(ScheduledTasks.AddScheduledTask(t));
            return t;
        }

        [Fact]
        public void TaskIsAddedFoundSetStartedAndDeleted()
        {
            CYNOTIACheduledTask t = NewTask(SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED);

            CYNOTIACheduledTask byId = ScheduledTasks.GetTaskByTaskId(t.TaskId);
            // The 3 is the FAILED state NewTask was given, and Total reads back as 0 because the
            // task never set it.
            Assert.Equal((t.TaskDesc, t.TaskCmdLine, t.StartTime, 3, 4, 0), (byId.TaskDesc, byId.TaskCmdLine, byId.StartTime, byId.TaskState, byId.SubState, byId.Total));
            Assert.Equal(t.TaskId, ScheduledTasks.GetTaskByDesc(t.TaskDesc).TaskId);
            Assert.Contains(ScheduledTasks.GetScheduleTasks(), x => x.TaskId == t.TaskId);

            Assert.True(ScheduledTasks.SetTaskState(t.TaskId, SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED));
            // PAUSED reads back as state 2.
            Assert.Equal(2, ScheduledTasks.GetTaskByTaskId(t.TaskId).TaskState);

            Assert.True(ScheduledTasks.StartTaskNow(t.TaskId));
            CYNOTIACheduledTask started = ScheduledTasks.GetTaskByTaskId(t.TaskId);
            Assert.Equal(0, started.TaskState);
            DateTime due = DateTime.ParseExact(started.StartTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // StartTaskNow sets the state to 0 and moves StartTime to between two minutes and
            // fifty seconds before now, so the task is already due.
            Assert.InRange(due, DateTime.Now.AddMinutes(-2), DateTime.Now.AddSeconds(-50));

            Assert.True(ScheduledTasks.DeleteTask(t.TaskId));
            Assert.Null(ScheduledTasks.GetTaskByTaskId(t.TaskId));
            Assert.Null(ScheduledTasks.GetTaskByDesc(t.TaskDesc));
        }

        [Fact]
        public void StartNowLeavesARunningTaskAlone()
        {
            CYNOTIACheduledTask t = NewTask(SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING);

            Assert.True(ScheduledTasks.StartTaskNow(t.TaskId));

            CYNOTIACheduledTask after = ScheduledTasks.GetTaskByTaskId(t.TaskId);
            // A task in state 1 (running) keeps its state and its 2030 start time, even though
            // StartTaskNow still returns true.
            Assert.Equal((1, "2030-01-01 00:00:00"), (after.TaskState, after.StartTime));
            // Removes the task so it does not stay in the shared table.
            ScheduledTasks.DeleteTask(t.TaskId);
        }
    }
}
