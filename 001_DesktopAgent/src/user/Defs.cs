namespace user
{
    public static class Defs
    {
        /// <summary>
        /// States of a task as the client reports it; the failed state has the value of
        /// PelleNex.SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED.
        /// </summary>
        public enum SubTaskStatus
        {
            SubTaskStatusFailed = PelleNex.SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED
        }
    }
}
