using System;

namespace PelleNex
{
    /// <summary>
    /// One row of the Scheduler table (ScheduledTasks). Pending, Failed and Running are the live
    /// subtask counts that the programs show beside it.
    /// </summary>
    public class CYNOTIACheduledTask
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDesc { get; set; }
        public string TaskCmdLine { get; set; }
        public string StartTime { get; set; }
        public string LastRunTime { get; set; }
        public int TaskState { get; set; }
        public int SubState { get; set; }
        public int Total { get; set; }
        public int Pending { get; set; }
        public int Failed { get; set; }
        public int Running { get; set; }
    }

    /// <summary>
    /// One row of the Locks table (FileLocksTable).
    /// </summary>
    public class FileLock
    {
        public string FileUri { get; set; }
        public long ProcessId { get; set; }
        public int LockMode { get; set; }
        public int LockedMinutesAgo { get; set; }
        /// <summary>
        /// Shown in the lock list; the page puts the extension's icon glyph here.
        /// </summary>
        public string FileExt { get; set; }
    }

    /// <summary>
    /// One row of the bsstable backup/sync subtask queue (BackupSyncSubTaskTable).
    /// </summary>
    public class BackupSyncSubTask
    {
        public long SubtaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskPara1 { get; set; }
        public string TaskPara2 { get; set; }
        public string TaskPara3 { get; set; }
        public string Status { get; set; }
        public string Note { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// A backup subtask handed to an AsyncTaskHandlerInterface, or one a backup or restore run is
    /// working on; the transfer reports its progress into it.
    /// </summary>
    public class GladBackupSubRunningTask : TaskProcessTrackInterface
    {
        public long SubtaskId { get; set; }
        public string TaskName { get; set; }
        public string Para { get; set; }
        public string Status { get; set; }
        public long ProgressSize { get; set; }
        public long TotalSize { get; set; }

        public void IncreaseProgressSize(long delta)
        {
            ProgressSize += delta;
        }

        public void SetTotalSize(long Total)
        {
            TotalSize = Total;
        }
    }

    /// <summary>
    /// The result of a platform call: a code, 0 on success, and its reason.
    /// </summary>
    public class WOSRESULT
    {
        public static readonly WOSRESULT WR_SUCCESS = new WOSRESULT(0, "");

        public WOSRESULT(uint code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public uint Code { get; private set; }
        public string Reason { get; private set; }
        public bool Success { get { return Code == 0; } }
    }

    /// <summary>
    /// A storage (a local folder synced with a cloud folder) as AddStorage sends it.
    /// </summary>
    public class TallanorStorageDescriptor
    {
        public string LocalFolder { get; set; }
        public string CloudFolder { get; set; }
        public string HostId { get; set; }

        public string toXml()
        {
            System.Xml.Linq.XElement x = new System.Xml.Linq.XElement("Storage",
                new System.Xml.Linq.XElement("LocalFolder", LocalFolder ?? ""),
                new System.Xml.Linq.XElement("CloudFolder", CloudFolder ?? ""),
                new System.Xml.Linq.XElement("HostId", HostId ?? ""));
            return x.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }
    }
}
