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
        CYNOTIA_SCH_FATAL_ERROR = 8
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
