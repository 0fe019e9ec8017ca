/*
 * Exercises local tables directly: the recent-change log, the cache of cloud items, path
 * splitting, and reading of audit and lock rows. Test data goes under Uniq prefixes so that rows
 * left by other tests in the shared databases do not match. The cache tests build their own
 * FileSysDBTable and initialize its schema first. Audit and lock rows are written with raw SQL
 * through Insert, so only the read side of those tables is tested.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using PelleNex;
using user;
using Xunit;
using static PelleNex.Tests.CoreBinding;

namespace PelleNex.Tests.Local
{
    /// <summary>
    /// Recently changed files (RecentItemsTable), the local cache of cloud items
    /// (FileSysDBTable, CloudFileInfo, CloudPath), audit records and file locks (AuditTraceTable,
    /// FileLocksTable). GetRecentFiles reads across all files, so the recent-file tests stay here.
    /// </summary>
    public class CacheTests
    {
        public CacheTests()
        {
            // Fails early if the shared CoreBinding environment is not available.
            Assert.NotNull(Env);
        }

        [Fact]
        public void RecentChangeKeepsOneRowPerFile()
        {
            string file = Uniq("/docs/") + "/Report.docx";
            Assert.True(RecentItemsTable.AddChange(file, "upload", "alice"));
            // The second change uses the lower-cased path and still replaces the first row, so
            // paths match regardless of case, and the stored FileName is lower-cased.
            Assert.True(RecentItemsTable.AddChange(file.ToLower(), "modify", "bob"));

            RecentChangeItem last = Assert.Single(RecentItemsTable.GetFileRecentChange(file, 0));
            Assert.Equal(("modify", "bob"), (last.Operation, last.Operator));
            Assert.Equal("report.docx", RecentItemsTable.GetFileLastChange(file, 0).FileName);
            // With 0 the last change is returned, while passing that row's own ChangeId gives
            // null.
            Assert.Null(RecentItemsTable.GetFileLastChange(file, last.ChangeId));

            RecentItemsTable.DeleteChange(file);
            Assert.Null(RecentItemsTable.GetFileLastChange(file, 0));
        }

        [Fact]
        public void RecentFilesAreTheTenNewestAndPurgeKeepsFifteenDays()
        {
            string dir = Uniq("/r/");
            // Timestamps a day ahead put these eleven in front of any other recent row; only the
            // ten newest, f10 down to f1, come back, newest first.
            long future = DateTime.Now.AddDays(1).Ticks;
            for (int i = 0; i < 11; i++)
                RecentItemsTable.AddChange(dir + "/f" + i, "upload", "u", future + i);
            // Purge drops the entry 16 days old and keeps the one 14 days old.
            RecentItemsTable.AddChange(dir + "/old", "upload", "u", DateTime.Now.AddDays(-16).Ticks);
            RecentItemsTable.AddChange(dir + "/kept", "upload", "u", DateTime.Now.AddDays(-14).Ticks);

            Assert.Equal(Enumerable.Range(1, 10).Reverse().Select(i => "f" + i), RecentItemsTable.GetRecentFiles().Select(i => i.FileName));

            RecentItemsTable.Purge();
            Assert.Null(RecentItemsTable.GetFileLastChange(dir + "/old", 0));
            Assert.NotNull(RecentItemsTable.GetFileLastChange(dir + "/kept", 0));
            // The rows sit in a shared table with future times, so they are removed here.
            for (int i = 0; i < 11; i++)
                RecentItemsTable.DeleteChange(dir + "/f" + i);
        }

        static FileSysDBTable NewCache()
        {
            // Each test gets its own table, and InitializeSchema runs before first use.
            FileSysDBTable t = new FileSysDBTable(1);
            t.InitializeSchema();
            return t;
        }

        static CloudFileInfo FromServer(string Key, bool Folder, long Size, string ETag, CloudInfoOps Op)
        {
            // Builds an item as the server would report it, with permission 7 and fixed times; Op
            // tells ApplyDirChanges whether to add, update or delete.
            return new CloudFileInfo(new FileNode { Key = Key, IsFolder = Folder, Size = Size, Perm = 7, ETag = ETag, LastModified = "2026-01-02T03:04:05Z", CreateTime = new DateTime(2025, 1, 1) }) { Operation = Op };
        }

        [Fact]
        public void CloudItemsAreCachedUpdatedAndDeleted()
        {
            FileSysDBTable t = NewCache();
            string dir = Uniq("/Drive/") + "/";
            // Items are added under dir, which ends in a slash, and come back with their bare
            // names as RecordName.
            t.ApplyDirChanges(dir, new List<CloudFileInfo> { FromServer("a.txt", false, 10, "$$42", CloudInfoOps.add), FromServer("sub", true, 0, "ab", CloudInfoOps.add) });

            List<CloudFileInfo> listed = t.ListDir(dir).OrderBy(c => c.RecordName).ToList();
            Assert.Equal(new[] { "a.txt", "sub" }, listed.Select(c => c.RecordName));
            // Size and CloudSize both take the node's size, the ETag "$$42" is stored as the
            // number 42, and Perm becomes Perms.
            Assert.Equal((false, 10UL, 10UL, 42UL, 7u), (listed[0].IsFolder, listed[0].Size, listed[0].CloudSize, listed[0].ETag, listed[0].Perms));
            Assert.Equal((ulong)new DateTime(2025, 1, 1).ToFileTime(), listed[0].CreationTime);
            Assert.True(listed[1].IsFolder);
            // An ETag without the $$ prefix is hashed instead: for "ab" that is 97 * 33 + 98 =
            // 3299, from the character codes of a and b.
            Assert.Equal(97UL * 33 + 98, listed[1].ETag);

            // Marks a.txt as being deleted; the update that follows resets the flag to 0 while
            // taking size 20 and ETag 43.
            Assert.True(t.UpdateItemDeleting(dir + "a.txt", 1));
            t.ApplyDirChanges(dir, new List<CloudFileInfo> { FromServer("a.txt", false, 20, "$$43", CloudInfoOps.update) });
            CloudFileInfo a = t.GetCloudFileInfo(dir + "a.txt");
            Assert.Equal((20UL, 43UL, 0u), (a.Size, a.ETag, a.Deleting));

            // Setting the offline flag on sub puts its full path in GetOfflineFolders.
            Assert.True(t.UpdateItemOfflineflag(dir + "sub", 1));
            Assert.Contains(dir + "sub", t.GetOfflineFolders());

            // A delete op removes the row, leaving only sub.
            t.ApplyDirChanges(dir, new List<CloudFileInfo> { FromServer("a.txt", false, 0, null, CloudInfoOps.delete) });
            Assert.Null(t.GetCloudFileInfo(dir + "a.txt"));
            Assert.Single(t.ListDir(dir));
        }

        [Fact]
        public void SyncOnCloseKeepsTheCacheTimeWhenZero()
        {
            FileSysDBTable t = NewCache();
            string file = Uniq("/Drive/") + "/f.bin";
            Assert.True(t.InsertFileItem(file, 0, 0, 0, CloudFileInfoFileAttributes.FILE_ATTRIBUTE_NORMAL, 5));
            Assert.True(t.UpdateItemCacheTime(file, 77));

            // A cache time of 0 keeps the stored 77, while size 30, synced offset 3, dirty 1 and
            // state 2 are written.
            Assert.True(t.SyncOnClose(file, 3, 1, 2, 0, 30, 0));
            CloudFileInfo c = t.GetCloudFileInfo(file);
            Assert.Equal((30UL, 3UL, 1u, 2u, 77UL), (c.Size, c.SyncedOffset, c.Dirty, c.State, c.CacheTime));

            // A nonzero cache time, 99, replaces the stored one.
            Assert.True(t.SyncOnClose(file, 4, 0, 0, 0, 40, 99));
            Assert.Equal(99UL, t.GetCloudFileInfo(file).CacheTime);
        }

        [Fact]
        public void CloudPathSplitsAtTheLastSlash()
        {
            CloudPath p = new CloudPath("/a/b/x.tar.gz");
            // Container is everything before the last slash and Ext runs from the last dot, so
            // x.tar.gz has extension .gz.
            Assert.Equal(("/a/b", "x.tar.gz", ".gz", "/a/b/"), (p.Container, p.RelName, p.Ext, p.ContainerWithEndSlash));
            CloudPath top = new CloudPath("/x.txt");
            // A file at the top has container "/", and an empty path also yields "/".
            Assert.Equal(("/", "x.txt", "/"), (top.Container, top.RelName, top.ContainerWithEndSlash));
            Assert.Equal("/", CloudPath.GetContainer(""));
        }

        static void Insert(CSDatabaseInterface db, string Sql, params (string, object)[] Values)
        {
            // Named parameters are added in the order given and the command is disposed after the
            // insert.
            using (DbCommand cmd = db.CreateDBCmd(Sql))
            {
                foreach (var v in Values)
                    db.AddParameter(cmd, v.Item1, v.Item2);
                db.ExecuteNonQuery(cmd);
            }
        }

        [Fact]
        public void AuditRecordsAndFileLocksAreRead()
        {
            string trace = Uniq("trace");
            for (int i = 0; i < 3; i++)
                Insert(DBManager.GetAuditTraceDB(), "INSERT INTO AuditTrace (Type, Trace, DT) VALUES (@Type, @Trace, @DT)", ("Type", 2), ("Trace", trace), ("DT", "2026-12-14 10:00:00"));
            // Three rows were inserted, yet GetRecords(2) returns two, so the argument caps the
            // count; 1000 is used to reach the row by its unique trace.
            Assert.Equal(2, new AuditTraceTable().GetRecords(2).Count);
            AuditTrace at = new AuditTraceTable().GetRecords(1000).First(r => r.Trace == trace);
            Assert.Equal((2, "2026-12-14 10:00:00"), (at.Type, at.Dt));

            string uri = Uniq("/Drive/lock");
            // Opened 15 is read back as LockedMinutesAgo and HasLock as LockMode.
            Insert(DBManager.GetFileLockDB(), "INSERT INTO Locks (Uri, ProcessId, HasLock, Opened) VALUES (@Uri, @P, @H, @O)", ("Uri", uri), ("P", 4242L), ("H", 1), ("O", 15));
            FileLock l = new FileLocksTable().GetAllRecords().Single(r => r.FileUri == uri);
            Assert.Equal((4242L, 1, 15), (l.ProcessId, l.LockMode, l.LockedMinutesAgo));
        }
    }
}
