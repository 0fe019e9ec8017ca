/*
 * Covers backup and restore rules beyond the plain jobs: mirroring local deletes to the cloud,
 * editing target folders, scheduler polling, continuous sync, restore options and migrating legacy
 * settings. Like the job tests it joins the "cloud" collection, binds the shared fixture in its
 * constructor, and checks results through the copies the fixture keeps and the manager's reports.
 */
using System.Collections.Generic;
using System.IO;
using GladBackupLib;
using Newtonsoft.Json;
using PelleNex.Tests.Remote;
using Xunit;
using static PelleNex.Tests.Backup.BackupTestKit;

namespace PelleNex.Tests.Backup
{
    /// <summary>
    /// Rules of backup runs and restores that the job tests do not reach.
    /// </summary>
    [Collection("cloud")]
    public class BackupRuleTests
    {
        readonly CloudServerFixture F;

        public BackupRuleTests(CloudServerFixture f)
        {
            F = f;
            Bind(f);
        }

        [Fact]
        public void ALocalFileDeletedIsDeletedFromTheCloudOnTheNextRun()
        {
            string folder = Folder("a.txt", "b.txt");
            string id = AddSet("Mirror", folder);
            RunNow(id);
            string b = CloudFile(F, id, Path.GetFileName(folder) + "/b.txt");
            Assert.True(File.Exists(b));

            File.Delete(Path.Combine(folder, "b.txt"));
            // The second run removes the cloud copy of b.txt; its run record counts one deletion
            // and no uploads, since a.txt is unchanged.
            RunNow(id);
            Assert.False(File.Exists(b));
            Assert.Equal(1, Runs(id)[0].DeletedCount);
            Assert.Equal(0, Runs(id)[0].FileCount);
        }

        [Fact]
        public void TargetFoldersAddedReExcludedAndDeletedAreWhatTheNextRunBacksUp()
        {
            string first = Folder("a.txt"), second = Folder("b.txt", "tmp/c.txt", "keep/d.txt");
            string id = AddSet("Folders", first);
            // A BackupSet carrying only the id is enough to build the TargetFolder whose GetString
            // is sent to the manager.
            BackupSet bs = new BackupSet() { SetId = System.Guid.Parse(id) };
            TargetFolder tf = new TargetFolder(second, bs);
            tf.AddExcludeFolder(Path.Combine(second, "keep"));
            // AddTargetFolder takes the id and folder string joined by CRLF with a trailing CRLF,
            // Base64-encoded from UTF-8; EditTargetFolder below takes the same pair unencoded and
            // without the trailing break.
            string add = id + "\r\n" + tf.GetString() + "\r\n";
            Assert.True(ClientBackupMgr.AddTargetFolder(System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(add))).Success);
            // Replaces the exclusion list, so keep is no longer excluded and tmp is: after the run
            // d.txt is in the cloud and c.txt is not.
            tf.ClientSetExcludeFolderList(new List<string>() { Path.Combine(second, "tmp") });
            Assert.True(ClientBackupMgr.EditTargetFolder(id + "\r\n" + tf.GetString()).Success);
            // With the first folder removed before any run, a.txt is never uploaded.
            Assert.True(ClientBackupMgr.DeleteTargetFolder(id + "\n" + first).Success);
            RunNow(id);

            string top = Path.GetFileName(second);
            Assert.False(File.Exists(CloudFile(F, id, Path.GetFileName(first) + "/a.txt")));
            Assert.True(File.Exists(CloudFile(F, id, top + "/keep/d.txt")));
            Assert.False(File.Exists(CloudFile(F, id, top + "/tmp/c.txt")));
        }

        [Fact]
        public void PollRunsADueSetButNotAPausedOneAndSchedulesTheNextRun()
        {
            string folder = Folder("a.txt");
            string id = AddSet("Due", folder);
            // StartTaskNow makes the set due; a poll while paused starts no run, and after the
            // resume one poll gives exactly one run and moves NextBackupTime into the future.
            ScheduledTasks.StartTaskNow(id);
            Assert.True(ClientBackupMgr.PauseBackupSet(id).Success);
            ClientBackupMgr.PollBackupSetRun(id);
            Assert.Empty(Runs(id));

            Assert.True(ClientBackupMgr.ResumeBackupSet(id).Success);
            ClientBackupMgr.PollBackupSetRun(id);
            Assert.Single(Runs(id));
            Assert.True(File.Exists(CloudFile(F, id, Path.GetFileName(folder) + "/a.txt")));
            Assert.True(System.DateTime.Parse(Status(id).NextBackupTime) > System.DateTime.Now);
        }

        [Fact]
        public void ASetBackingUpChangesContinuouslyIsRunByTheScheduler()
        {
            string folder = Folder("a.txt");
            string id = AddSet("Live", folder);
            BackupScheduleSettings ss = JsonConvert.DeserializeObject<BackupScheduleSettings>(ClientBackupMgr.GetBackupSetScheduleSettings(id).Reason);
            // RealTimeSync with SyncupInterval 1 leaves the upload of a.txt to the scheduler, with
            // no RunNow; the set is deleted at the end of the test.
            ss.RealTimeSync = true;
            ss.SyncupInterval = 1;
            Assert.True(ClientBackupMgr.SaveBackupSetScheduleSettings(ss.GetString()).Success);
            WaitFor(() => File.Exists(CloudFile(F, id, Path.GetFileName(folder) + "/a.txt")));
            ClientBackupMgr.DeleteBackupSet(id);
        }

        [Fact]
        public void RenameRestoreKeepsTheExistingFileAndLeavesExcludedItemsOut()
        {
            string folder = Folder("x.txt", "old/z.txt");
            string id = AddSet("Options", folder);
            string snap = Snapshot(id, "s", true);
            string top = Path.GetFileName(folder);

            string dest = CoreBinding.NewFolder();
            Write(Path.Combine(dest, top, "x.txt"), "mine");
            // The third item, top/old, is absent after the restore, so it acts as an exclusion;
            // RenameRestore keeps the existing x.txt and writes the restored copy as "x (1).txt".
            string task = AddRestore(id, snap, RestoreLocationType.OtherLocation, RestoreExistFileOption.RenameRestore, dest, top + "|" + top + "|" + top + "/old");
            Assert.Equal(RestoreTaskStaus.Completed, WaitRestore(task).TaskStatus);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(dest, top, "x.txt")));
            Assert.Equal("x.txt", File.ReadAllText(Path.Combine(dest, top, "x (1).txt")));
            Assert.False(Directory.Exists(Path.Combine(dest, top, "old")));
        }

        [Fact]
        public void RestoringToTheOriginalPlaceOfAnUnknownFolderFailsItsListing()
        {
            string id = AddSet("Unknown", Folder("a.txt"));
            string snap = Snapshot(id, "s", true);
            // "elsewhere" is not a folder of the set, so with OriginalLocation the restore cannot
            // start: status StartProcessFailed, TaskFailed set, and an audit entry naming the
            // path.
            string task = AddRestore(id, snap, RestoreLocationType.OriginalLocation, RestoreExistFileOption.Overwrite, "", "elsewhere|elsewhere");
            RestoreTask rt = WaitRestore(task);
            Assert.Equal(RestoreTaskStaus.StartProcessFailed, rt.TaskStatus);
            Assert.True(rt.TaskFailed);
            List<TaskProcessAuditEntrty> audit = JsonConvert.DeserializeObject<List<TaskProcessAuditEntrty>>(ClientBackupMgr.GetRestoreAudit(task).Reason);
            Assert.Contains(audit, a => a.Trace.Contains("elsewhere"));
        }

        [Fact]
        public void LegacyBackupSourcesBecomeTheDefaultSetAndAnEmptyValueDeletesIt()
        {
            string a = Folder("a.txt"), b = Folder("b.txt");
            // The legacy value lists folders split by line breaks, with a blank line, a leading
            // space and a trailing CR; the expected roots are just a and b, so these are dropped
            // or trimmed.
            ClientBackupMgr.MigrateLegacySettings(new GSettingRecord() { Name = "Default Backup Set", Value = a + "\n\n " + b + "\r" });
            BackupMgrBase mgr = (BackupMgrBase)CoreBinding.Env.BackupManager;
            BackupSet bs = mgr.GetDefaultBackupSet();
            Assert.Equal("Default Backup Set", bs.SetName);
            Assert.Equal(new[] { a, b }, bs.TargetFolders.ConvertAll(t => t.TargetFolderRoot));

            // An empty value removes the default set from the manager and from the list of all
            // sets.
            ClientBackupMgr.MigrateLegacySettings(new GSettingRecord() { Name = "Default Backup Set", Value = "" });
            Assert.Null(mgr.GetDefaultBackupSet());
            Assert.DoesNotContain(bs.SetId.ToString(), ClientBackupMgr.GetAllBackupSets().Reason);
        }
    }
}
