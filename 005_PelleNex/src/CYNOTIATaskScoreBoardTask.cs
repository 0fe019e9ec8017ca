namespace PelleNex
{
    /// <summary>
    /// A running subtask of a scheduled task with its progress, as the task pages list it.
    /// </summary>
    public class CYNOTIATaskScoreBoardTask
    {
        public string TaskName { get; set; }
        public long Progress { get; set; }
        public long TotalProgress { get; set; }
        /// <summary>
        /// Width of the name column, set by the page that shows the row.
        /// </summary>
        public int TaskNameCtrlWidth { get; set; }
    }
}
