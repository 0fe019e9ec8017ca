/*
 * Runs whole backup and restore jobs end to end through ClientBackupMgr against the cloud fixture
 * shared by the "cloud" collection. Each test builds a local folder with the BackupTestKit
 * helpers, adds a set, and runs, snapshots or restores it. It then checks both the copies the
 * fixture holds and what the manager reports back, where a result's Reason carries JSON, a count
 * or a list. Requests go in as strings with fields joined by newlines or pipes, so the order of
 * fields in them matters. Tests in one xUnit collection never run in parallel, so the shared
 * fixture and manager state are not touched by two tests at once.
 */
using System;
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
    /// The backup and restore jobs, through ClientBackupMgr against the cloud stand-in.
    /// </summary>
    [Collection("cloud")]
    public class BackupJobTests
    {
        /// <summary>
        /// Kept so CloudFile can find the copies the fixture stored for a set.
        /// </summary>
        readonly CloudServerFixture F;

        public BackupJobTests(CloudServerFixture f)
        {
            F = f;
            // Hands the fixture to the static BackupTestKit helpers before any test uses them.
            Bind(f);
        }

        [Fact]
        public void AddRenameRescheduleAndDeleteASet()
        {
            string folder = Folder("a.txt", "tmp/b.txt");
            // The third argument excludes "tmp", so the set's single target folder is expected to
            // report folder/tmp as excluded.
            string id = AddSet("Docs", folder, "tmp");

            // The Reason holds the target folders as JSON, and DecodeParameter is called on the
            // first one before its root and exclusions are checked.
            List<TargetFolder> tfs = JsonConvert.DeserializeObject<List<TargetFolder>>(ClientBackupMgr.GetBackupSetTargetFolders(id).Reason);
            tfs[0].DecodeParameter();
            Assert.Equal(folder, tfs[0].TargetFolderRoot);
            Assert.True(tfs[0].IsExcludedFolder(Path.Combine(folder, "tmp")));

            Assert.True(ClientBackupMgr.SetBackupSetName(id, "Papers").Success);
            BackupScheduleSettings ss = JsonConvert.DeserializeObject<BackupScheduleSettings>(ClientBackupMgr.GetBackupSetScheduleSettings(id).Reason);
            // ScheduleType 1 with WeekDay 3 and StartTime 5 is expected to give a next run on a
            // Wednesday at hour 5, as asserted below; the settings are sent back as their
            // GetString form.
            ss.ScheduleType = 1;
            ss.WeekDay = 3;
            ss.StartTime = 5;
            Assert.True(ClientBackupMgr.SaveBackupSetScheduleSettings(ss.GetString()).Success);

            // A fresh BackupMgrBase loads the sets again through BaseInitalize, so the checks show
            // the rename and schedule were stored and not only held in the running manager.
            BackupMgrBase reloaded = new BackupMgrBase();
            BackupSet bs = reloaded.BaseInitalize().Find(o => o.SetId.ToString() == id);
            Assert.Equal("Papers", bs.SetName);
            Assert.Equal(3, bs.ScheduleSettings.WeekDay);
            DateTime next = DateTime.Parse(Status(id).NextBackupTime);
            Assert.Equal(DayOfWeek.Wednesday, next.DayOfWeek);
            Assert.Equal(5, next.Hour);

            // Deletion is checked in the manager's list and again in a newly loaded BackupMgrBase.
            Assert.True(ClientBackupMgr.DeleteBackupSet(id).Success);
            Assert.DoesNotContain(id, ClientBackupMgr.GetAllBackupSets().Reason);
            Assert.DoesNotContain(new BackupMgrBase().BaseInitalize(), o => o.SetId.ToString() == id);
        }

        [Fact]
        public void RunPauseResumeAndCountSubtasks()
        {
            // skip/c.txt is excluded, so only a.txt and sub/b.txt become subtasks.
            string folder = Folder("a.txt", "sub/b.txt", "skip/c.txt");
            string id = AddSet("Run", folder, "skip");
            string top = Path.GetFileName(folder);

            // Pausing before RunNow lets the run queue its subtasks without uploading: two
            // PendingStart entries and no cloud copy of a.txt yet.
            Assert.True(ClientBackupMgr.PauseBackupSet(id).Success);
            RunNow(id);
            Assert.Equal(2, Count(id, "PendingStart"));
            Assert.False(File.Exists(CloudFile(F, id, top + "/a.txt")));

            // Deleting sub/b.txt while paused makes its queued subtask fail after the resume,
            // which the Failed count of 1 and the run's FailedCount both record.
            File.Delete(Path.Combine(folder, "sub", "b.txt"));
            Assert.True(ClientBackupMgr.ResumeBackupSet(id).Success);
            // Waits until nothing is Pending and the set's task status is off, meaning the resumed
            // run has ended.
            WaitFor(() => Count(id, "Pending") == 0 && Status(id).BackupTaskStatus == user.GladBackupTaskStatus.off);

            Assert.Equal("a.txt", File.ReadAllText(CloudFile(F, id, top + "/a.txt")));
            Assert.False(File.Exists(CloudFile(F, id, top + "/skip/c.txt")));
            Assert.Equal(1, Count(id, "Failed"));
            // Index 0 is taken as the latest run; it counts one uploaded file and one failure, and
            // the status gives the file count as the string "1".
            BackupTaskRun last = Runs(id)[0];
            Assert.Equal(1, last.FileCount);
            Assert.Equal(1, last.FailedCount);
            Assert.Equal("1", Status(id).FileCount);
        }

        [Fact]
        public void TakeSnapshotsAndListThemPerSetAndPerDevice()
        {
            string folder = Folder("a.txt");
            string id = AddSet("Snap", folder);
            RunNow(id);
            // new.txt is written between the two snapshots, so it shows up only in the second,
            // while a.txt is in both.
            string first = Snapshot(id, "first", false);
            Write(Path.Combine(folder, "new.txt"), "new");
            string second = Snapshot(id, "second", true);

            string top = Path.GetFileName(folder);
            Assert.True(File.Exists(CloudFile(F, id, top + "/a.txt", first)));
            Assert.False(File.Exists(CloudFile(F, id, top + "/new.txt", first)));
            Assert.True(File.Exists(CloudFile(F, id, top + "/new.txt", second)));

            // The set's snapshots come back in the order taken, and the second holds two files,
            // a.txt and new.txt.
            List<user.Snapshot> ofSet = JsonConvert.DeserializeObject<List<user.Snapshot>>(ClientBackupMgr.GetSnapshots(id).Reason);
            Assert.Equal(new[] { "first", "second" }, ofSet.ConvertAll(s => s.SnapshotName));
            Assert.Equal(2, ofSet[1].FileCount);

            string other = AddSet("Other", Folder("x.txt"));
            Snapshot(other, "third", true);
            // The device listing takes the InstanceId followed by two empty newline-separated
            // fields and returns snapshots of every set on the device, so both sets' snapshots
            // appear.
            List<user.Snapshot> ofDevice = JsonConvert.DeserializeObject<List<user.Snapshot>>(ClientBackupMgr.GetDeviceSnapshots(ClientOSEnv.InstanceId + "\n\n").Reason);
            Assert.Contains(ofDevice, s => s.SnapshotId == first);
            Assert.Contains(ofDevice, s => s.SnapshotName == "third");
        }

        [Fact]
        public void BrowseASnapshotAndDownloadOneFile()
        {
            string folder = Folder("Work/a.txt");
            string id = AddSet("Browse", folder);
            string snap = Snapshot(id, "s", true);
            // The file is changed and backed up again after the snapshot, so the restore below
            // must still yield the snapshot's content "Work/a.txt".
            Write(Path.Combine(folder, "Work", "a.txt"), "changed later");
            RunNow(id);

            string top = Path.GetFileName(folder);
            // Six newline-separated fields: set id, path, snapshot id, an empty field, 0 and
            // False; cloud paths start with the target folder's last segment, as in every
            // CloudFile call.
            user.DirResult root = JsonConvert.DeserializeObject<user.DirResult>(ClientBackupMgr.ListSnapshotDir(id + "\n" + top + "\n" + snap + "\n\n0\nFalse").Reason);
            Assert.True(root.Contents.Exists(n => n.Key == "Work" && n.IsFolder));
            user.DirResult work = JsonConvert.DeserializeObject<user.DirResult>(ClientBackupMgr.ListSnapshotDir(id + "\n" + top + "/Work\n" + snap + "\n\n0\nFalse").Reason);
            Assert.Equal("a.txt", work.Contents[0].Key);
            // The device-wide listing puts the InstanceId and the set name in front of the path
            // and snapshot id.
            Assert.Contains("a.txt", ClientBackupMgr.ListDeviceSnapshotDir(ClientOSEnv.InstanceId + "\n" + id + "\nBrowse\n" + top + "/Work\n" + snap).Reason);

            string dest = CoreBinding.NewFolder();
            // The item is given as source|destination; with OtherLocation the file lands straight
            // in dest as a.txt, not under Work.
            string task = AddRestore(id, snap, RestoreLocationType.OtherLocation, RestoreExistFileOption.AskToReplace, dest, top + "/Work/a.txt|" + top + "/Work/a.txt");
            Assert.Equal(RestoreTaskStaus.Completed, WaitRestore(task).TaskStatus);
            Assert.Equal("Work/a.txt", File.ReadAllText(Path.Combine(dest, "a.txt")));
        }

        [Fact]
        public void RestoreToOriginalAndOtherPlacesThenRetryPauseResumeDelete()
        {
            string folder = Folder("x.txt", "sub/y.txt");
            string id = AddSet("Restore", folder);
            string snap = Snapshot(id, "s", true);
            string top = Path.GetFileName(folder);

            Write(Path.Combine(folder, "x.txt"), "edited");
            // RenameExist restores x.txt under its own name and keeps the edited local file aside
            // as "x (1).txt".
            string back = AddRestore(id, snap, RestoreLocationType.OriginalLocation, RestoreExistFileOption.RenameExist, "", top + "|" + top);
            Assert.Equal(RestoreTaskStaus.Completed, WaitRestore(back).TaskStatus);
            Assert.Equal("x.txt", File.ReadAllText(Path.Combine(folder, "x.txt")));
            Assert.Equal("edited", File.ReadAllText(Path.Combine(folder, "x (1).txt")));

            string other = CoreBinding.NewFolder();
            // At the other place x.txt already exists and a directory sits on the path sub/y.txt,
            // so with Skip the first is skipped (SkipCount 1) and the second cannot be written,
            // leaving the task RestoreFailed.
            Write(Path.Combine(other, top, "x.txt"), "keep");
            Directory.CreateDirectory(Path.Combine(other, top, "sub", "y.txt"));
            string task = AddRestore(id, snap, RestoreLocationType.OtherLocation, RestoreExistFileOption.Skip, other, top + "|" + top);
            RestoreTask rt = WaitRestore(task);
            Assert.Equal(RestoreTaskStaus.RestoreFailed, rt.TaskStatus);
            Assert.Equal(1, rt.SkipCount);
            Assert.Equal("keep", File.ReadAllText(Path.Combine(other, top, "x.txt")));

            // Pausing first lets the retry requeue the failed item without running it, so exactly
            // one subtask is NOT_START once the blocking directory is gone.
            RestoreManager.GetRestoreTask(task).PauseRestore();
            Directory.Delete(Path.Combine(other, top, "sub", "y.txt"));
            Assert.True(ClientBackupMgr.RetryRestoreTask(task).Success);
            Assert.Equal(1, long.Parse(ClientBackupMgr.GetRestoreSubTaskCountByStatus(task + "\nNOT_START").Reason));
            // Resuming runs the requeued item, which can now write sub/y.txt.
            RestoreManager.GetRestoreTask(task).PesumeRestore();
            Assert.Equal(RestoreTaskStaus.Completed, WaitRestore(task).TaskStatus);
            Assert.Equal("sub/y.txt", File.ReadAllText(Path.Combine(other, top, "sub", "y.txt")));

            // After deletion the task is missing from the list and GetRestoreTask reports failure.
            Assert.True(ClientBackupMgr.DeleteRestoreTask(task).Success);
            Assert.DoesNotContain(task, ClientBackupMgr.GetRestoreTasks().Reason);
            Assert.False(ClientBackupMgr.GetRestoreTask(task).Success);
        }
    }
}
