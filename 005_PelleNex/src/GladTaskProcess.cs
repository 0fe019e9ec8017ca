using System;

namespace PelleNex
{
    public enum SyncTaskStatus
    {
        CYNOTIA_SCH_TASK_PENDING,
        CYNOTIA_SCH_TASK_RUNNING,
        CYNOTIA_SCH_TASK_PAUSED,
        CYNOTIA_SCH_TASK_FAILED,
        CYNOTIA_SCH_TASK_NOT_EXIST,
        CYNOTIA_SCH_TASK_COMPLETED,
        /// <summary>
        /// Value is explicit, so it stays 8 even if members are added above; values 6 and 7 are
        /// unassigned.
        /// </summary>
        CYNOTIA_SCH_FATAL_ERROR = 8,

        // The names the ClientShell pages give the same states (three pages, three sets);
        // Idle is "no sync task".
        Waiting = CYNOTIA_SCH_TASK_PENDING,
        Pending = CYNOTIA_SCH_TASK_PENDING,
        Ongoing = CYNOTIA_SCH_TASK_RUNNING,
        Started = CYNOTIA_SCH_TASK_RUNNING,
        Sync = CYNOTIA_SCH_TASK_RUNNING,
        Paused = CYNOTIA_SCH_TASK_PAUSED,
        Error = CYNOTIA_SCH_TASK_FAILED,
        SyncError = CYNOTIA_SCH_TASK_FAILED,
        Failed = CYNOTIA_SCH_TASK_FAILED,
        Complete = CYNOTIA_SCH_TASK_COMPLETED,
        Completed = CYNOTIA_SCH_TASK_COMPLETED,
        Idle = CYNOTIA_SCH_TASK_NOT_EXIST,
    };

    public enum TaskProcessAuditType
    {
        info,
        warning,
        error,
    };

    public interface TaskProcessTrackInterface
    {
        /// <summary>
        /// Delta is added to the running progress, paired with the total set below.
        /// </summary>
        void IncreaseProgressSize(Int64 delta);
        void SetTotalSize(Int64 Total);
    };
}
