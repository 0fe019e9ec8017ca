// Stand-in: the cloud server's backup snapshots. A device's backup set keeps its files under
// /Backup/<device>/<set id> of the user's tree (GladBackupLib.BackupClientAPI's layout). A snapshot
// freezes a copy of that folder, at the same path, under <data>/<user>/snapshots/<id>/, where
// n.svc/dir and download.dn read it through x-glad-snapshotid; what each snapshot is
// (name, set, device, counts) is listed in <data>/<user>/snapshots.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using user;

namespace CloudServer
{
    public partial class CloudServer
    {
        public class SnapshotRecord
        {
            public string SnapshotId { get; set; }
            public string SnapshotName { get; set; }
            public DateTime CreateTime { get; set; }
            public string CreatorId { get; set; }
            public string InstanceId { get; set; }
            public string SetId { get; set; }
            public long StorageUsed { get; set; }
            public long DirCount { get; set; }
            public long FileCount { get; set; }
        }

        partial void AddSnapshotVerbs()
        {
            // Freezes the set's folder as it is now; the new id comes back in Context.
            AddVerb(NS + "xacreatebackupsnapshot", "XACreateBackupSnapshot", c =>
            {
                if (string.IsNullOrEmpty(c["InstanceId"]) || string.IsNullOrEmpty(c["SetId"]))
                    return new Result { Reason = "INVALID_SESSION" };
                string folder = "/Backup/" + c["InstanceId"] + "/" + c["SetId"];
                string src = Local(c.User, folder);
                string id = NewId();
                string dst = Local(c.User, folder, id);
                if (Directory.Exists(src))
                    CopyTree(src, dst);
                else
                    Directory.CreateDirectory(dst);

                SnapshotRecord s = new SnapshotRecord
                {
                    SnapshotId = id, SnapshotName = c["SnapshotName"], CreateTime = DateTime.UtcNow, CreatorId = c.User,
                    InstanceId = c["InstanceId"], SetId = c["SetId"]
                };
                DirectoryInfo di = new DirectoryInfo(dst);
                s.FileCount = di.GetFiles("*", SearchOption.AllDirectories).LongLength;
                s.StorageUsed = di.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                s.DirCount = di.GetDirectories("*", SearchOption.AllDirectories).LongLength;
                List<SnapshotRecord> all = Snapshots(c.User);
                all.Add(s);
                File.WriteAllText(SnapshotList(c.User), JsonSerializer.Serialize(all));
                return new Result { Success = true, Context = id };
            });

            // The snapshots of one set of a device, or of all its sets when SetId is empty.
            AddVerb(NS + "xaenumbackupsnapshots", "XAEnumBackupSnapshots", c =>
                new EnumSnapshotResult
                {
                    Success = true,
                    Snapshots = Snapshots(c.User)
                        .Where(s => string.Equals(s.InstanceId, c["InstanceId"], StringComparison.OrdinalIgnoreCase)
                            && (string.IsNullOrEmpty(c["SetId"]) || string.Equals(s.SetId, c["SetId"], StringComparison.OrdinalIgnoreCase)))
                        .Select(s => new Snapshot
                        {
                            SnapshotId = s.SnapshotId, SnapshotName = s.SnapshotName, CreateTime = s.CreateTime, CreatorId = s.CreatorId,
                            StorageUsed = s.StorageUsed, DirCount = s.DirCount, FileCount = s.FileCount
                        }).ToList()
                });
        }

        string SnapshotList(string User)
        {
            return Path.Combine(DataFolder, User, "snapshots.json");
        }

        /// <summary>The user's snapshots, oldest first. Call under mLock.</summary>
        List<SnapshotRecord> Snapshots(string User)
        {
            string f = SnapshotList(User);
            return File.Exists(f) ? JsonSerializer.Deserialize<List<SnapshotRecord>>(File.ReadAllText(f)) : new List<SnapshotRecord>();
        }
    }
}
