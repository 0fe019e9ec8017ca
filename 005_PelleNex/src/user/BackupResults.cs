using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// A frozen copy of a backup set's cloud folder, as the server lists it.
    /// </summary>
    public class Snapshot
    {
        public string SnapshotId { get; set; }
        public string SnapshotName { get; set; }
        public DateTime CreateTime { get; set; }
        public string CreatorId { get; set; }
        public long StorageUsed { get; set; }
        public long DirCount { get; set; }
        public long FileCount { get; set; }
        public string CreateTimeDisplay { get; set; }
    }

    public class EnumSnapshotResult : Result
    {
        public List<Snapshot> Snapshots { get; set; }
    }

    /// <summary>
    /// Whether a backup set's run is going on. ClientShell names the running state @on, the
    /// DesktopAgent TaskRunning: one member.
    /// </summary>
    public enum GladBackupTaskStatus
    {
        off = 0,
        @on = 1,
        TaskRunning = @on
    }
}
