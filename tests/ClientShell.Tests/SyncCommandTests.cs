using System;
using System.Collections.Generic;
using System.Threading;
using ClientShell;
using PelleNex;
using Xunit;

namespace ClientShell.Tests
{
    /// <summary>
    /// The tray panel's and sync dashboard's commands (ClientSDK.AsyncExecuteClientCmd) on the
    /// failed subtasks of a sync task.
    /// </summary>
    public class SyncCommandTests
    {
        static SubtaskTable FailedTask(out string TaskId)
        {
            StartAndLoginTests.Bind();
            TaskId = "{cs-" + Guid.NewGuid().ToString("N") + "}";
            SubtaskTable t = new SubtaskTable(TaskId);
            Assert.True(t.InitializeSchema());
            Assert.True(t.AddSyncTasks(new List<SubTask>
            {
                new SubTask { Index = 1, TaskName = "PUT", Para1 = "/c/1", Para2 = "l1", TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED },
                new SubTask { Index = 2, TaskName = "PUT", Para1 = "/c/2", Para2 = "l2", TaskState = (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED },
            }));
            return t;
        }

        // Job: delete a failed sync subtask ("TaskId\nIndex"). A command other than delete must
        // not delete a subtask, even with a "TaskId\nIndex" parameter.
        [Fact]
        public void OtherCommandsLeaveTheSubtasks()
        {
            string id;
            SubtaskTable t = FailedTask(out id);
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CMD_ENABLE_TRACE, id + "\n1");
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CMD_DELETE_SUBTASK, id + "\n2");
            Assert.True(SpinWait.SpinUntil(() => t.GetFailedTasks().Count == 1, TimeSpan.FromSeconds(20)));
            Assert.Equal(1, t.GetFailedTasks()[0].Index);
        }
    }
}
