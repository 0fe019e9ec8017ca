/*
 * Runs DesktopAgent's ClientRequest calls against the local client service and checks the state
 * they leave. Each test builds local folders and cloud files through the shared fixture F, sends
 * requests, then reads the state back or polls with WaitFor until background work shows up. xUnit
 * gives every test in the "service" collection the same fixture and runs them one at a time, so
 * the signed-in session and the cloud files carry over between tests. Line, AddSet and RunNow
 * build raw backup-set payloads and run a set until a new run has ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GladBackupLib;
using PelleNex;
using user;
using Xunit;
using static DesktopAgent.Tests.ServiceFixture;

namespace DesktopAgent.Tests
{
    /// <summary>
    /// The jobs DesktopAgent runs against the local client service, each through the agent's own
    /// ClientRequest against the server agent stand-in, which does the work through the core.
    /// </summary>
    [Collection("service")]
    public class ServiceJobTests
    {
        readonly ServiceFixture F;

        public ServiceJobTests(ServiceFixture f)
        {
            F = f;
        }

        [Fact]
        public void SessionHandshakeAsksForALoginUntilTheRightPassword()
        {
            // Signing out first puts the session at native_login whatever an earlier test left, so
            // the failed login below starts from a known state.
            Assert.True(ClientRequest.Signout());
            Assert.Equal(ClientState.native_login, ClientRequest.GetClientStatus().ClientShellState);

            // A rejected login must leave the state alone; ServerAgentEnv.OnLoginDone returns
            // false before touching ClientCtrl when the result is null or unsuccessful.
            WebResult bad = F.SignIn("wrong");
            Assert.NotEqual(0, bad.ResultCode);
            Assert.Equal(ClientState.native_login, ClientRequest.GetClientStatus().ClientShellState);

            // The right password goes through OnLoginDone, which sets the token, the user and
            // system_online, so the status read next shows all of them.
            Assert.Equal(0, F.SignIn(Password).ResultCode);
            ClientCtrlStatus s = ClientRequest.GetClientStatus();
            Assert.Equal(ClientState.system_online, s.ClientShellState);
            Assert.Equal(F.Cloud.AccessPoint, s.AccessPoint);
            Assert.Equal(User, s.UserName);
            Assert.False(string.IsNullOrEmpty(s.SessionToken));
            Assert.False(string.IsNullOrEmpty(s.InstanceId));
            Assert.Equal(6, s.MainColorCode.Length);
        }

        [Fact]
        public void SyncTasksAreListedPausedResumedStartedAndDeleted()
        {
            // Attaching a folder makes its sync task: a folder and an upload a file. Its worker
            // waits 10 s before its first pass, so it is paused with all of them pending.
            string local = F.Folder("a.txt", "b.txt"), name = "sync" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.Equal(0, ClientRequest.AttachFolder(name, local).ResultCode);
            // The folder's sync task is found by its description, "System Sync " plus the name;
            // Single throws if no task, or more than one, has it.
            string id = ClientRequest.GetScheduleTasks().Single(x => x.TaskDesc == "System Sync " + name).TaskId;
            // Pausing right after the attach lands inside the worker's 10 s wait, so none of the
            // subtasks has run yet.
            Assert.Equal(0, ClientRequest.PauseScheduledTask(id).ResultCode);
            Assert.Equal(SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED, ClientRequest.GetTaskStatus(id).TaskStatus);
            // Three pending subtasks: one for the folder plus one upload each for a.txt and b.txt.
            Assert.Equal(3, ClientRequest.GetPendingTaskCount(id));
            Assert.Contains(ClientRequest.GetPendingTasks(id), s => s.Para1 == "/" + name + "/a.txt");

            // A cloud folder where a file is to go makes both uploads fail once the task runs again.
            foreach (string f in new[] { "a.txt", "b.txt" })
                Directory.CreateDirectory(F.Cloud.Local(User, "/" + name + "/" + f));
            // Directories now sit at the cloud paths of a.txt and b.txt, so resuming runs both
            // uploads into them.
            Assert.Equal(0, ClientRequest.ResumeScheduledTask(id).ResultCode);
            // Only the two uploads fail; the folder subtask is not among them, hence the count of
            // 2.
            WaitFor(() => ClientRequest.GetFailedTaskCount(id) == 2);
            // The system-wide failure list is filtered by TaskId before it is counted.
            Assert.Equal(2, ClientRequest.GetSystemFailedTasks().Count(s => s.TaskId == id));
            Assert.Empty(ClientRequest.GetRunningTasks(id));
            int total = 0, running = 0, failed = 0, processed = 0, verify = 0, speed = 0;
            long size = 0, processing = 0;
            // ServerAgentEnv.GetSTaskInfoEx1 forwards to GetRunningTaskInfo, which leaves verify,
            // size, processing and speed as they were passed, so only failed is asserted.
            Assert.True(ClientRequest.GetSTaskInfoEx1(id, ref total, ref running, ref failed, ref processed, ref verify, ref size, ref processing, ref speed));
            Assert.Equal(2, failed);
            // The dashboard shows the failure, and its Retry, while failed subtasks remain.
            ClientSyncStatus ss = ClientRequest.GetClientSyncStatus();
            Assert.Equal(SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED, ss.TaskStatus);
            Assert.True(ss.TotalSub >= 2);

            SubTask first = ClientRequest.GetFailedTasks(id)[0];
            // Deleting one of the two failed rows by its Index leaves one failure.
            Assert.Equal(0, ClientRequest.DeleteSubTask(id, (int)first.Index).ResultCode);
            Assert.Equal(1, ClientRequest.GetFailedTaskCount(id));
            // Retry, once the cloud folder is gone, uploads the file and clears the failure.
            string left = ClientRequest.GetFailedTasks(id).Single().Para1;
            // Removing the blocking directory lets the retried upload write the file at that cloud
            // path, for example /sync1a2b3c/b.txt.
            Directory.Delete(F.Cloud.Local(User, left));
            Assert.Equal(0, ClientRequest.ResyncFailedTask().ResultCode);
            WaitFor(() => File.Exists(F.Cloud.Local(User, left)));
            Assert.NotEqual(SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED, ClientRequest.GetClientSyncStatus().TaskStatus);
            Assert.Equal(0, ClientRequest.StartNowScheduledTask(id).ResultCode);
            Assert.Equal(0, ClientRequest.EnableQuickTaskTrack(true).ResultCode);

            ClientSystemStatus si = ClientRequest.GetClientSysIno();
            Assert.Equal(User, si.UserName);
            Assert.Equal(F.Cloud.AccessPoint, si.AccessPoint);

            // Deleting the task makes its id unknown: it leaves the list, and a later pause of
            // that id fails.
            Assert.Equal(0, ClientRequest.DeleteScheduledTask(id).ResultCode);
            Assert.DoesNotContain(ClientRequest.GetScheduleTasks(), x => x.TaskId == id);
            Assert.NotEqual(0, ClientRequest.PauseScheduledTask(id).ResultCode);
        }

        [Fact]
        public void FoldersAreAttachedExcludedAndKeptOffline()
        {
            string local = F.Folder("a.txt"), name = "att" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.Equal(0, ClientRequest.AttachFolder(name, local).ResultCode);
            // An attached folder's cloud folder is its name under the root, for example
            // /att1a2b3c.
            Assert.Contains(ClientRequest.GetAttachedFolders(), f => f.LocalFolder == local && f.CloudFolder == "/" + name);
            // Waiting for a.txt to reach the cloud proves that a sync pass ran before the folder
            // is stopped.
            WaitFor(() => File.Exists(F.Cloud.Local(User, "/" + name + "/a.txt")));
            // StopSync takes the attached name, while Detach below takes the local path.
            Assert.Equal(0, ClientRequest.StopSync(name).ResultCode);
            // A stopped folder stays attached, so it can still be detached from the list.
            Assert.Contains(ClientRequest.GetAttachedFolders(), f => f.LocalFolder == local);
            Assert.Equal(0, ClientRequest.Detach(local).ResultCode);
            Assert.DoesNotContain(ClientRequest.GetAttachedFolders(), f => f.LocalFolder == local);
            Assert.NotEqual(0, ClientRequest.Detach(local).ResultCode);

            string tmp = Path.Combine(local, "tmp");
            Assert.Equal(0, ClientRequest.AddExcludedFolder(tmp).ResultCode);
            Assert.Contains(tmp, ClientRequest.GetExcludedFolders());
            Assert.Equal(0, ClientRequest.RemoveExcludedFolder(tmp).ResultCode);
            Assert.DoesNotContain(tmp, ClientRequest.GetExcludedFolders());

            // An offline folder of the drive: marked, listed, downloaded, removed as the page
            // sends it ("m:" and backslashes).
            string off = "/off" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(F.Cloud.Local(User, off));
            File.WriteAllText(F.Cloud.Local(User, off + "/o.txt"), "offline");
            Assert.Equal(0, ClientRequest.EnableOfflineFolder(off).ResultCode);
            Assert.Contains(ClientRequest.GetOfflineFolders(), nv => nv.Name == off);
            Assert.Equal(0, ClientRequest.ForceSyncFolder(off).ResultCode);
            // The downloaded copy lands under the profile's cache/drive folder, named without
            // slashes: /offab12cd gives cache/drive/offab12cd/o.txt.
            WaitFor(() => File.Exists(Path.Combine(F.Profile, "cache", "drive", off.Trim('/'), "o.txt")));
            // The path is sent as the page sends it: /offab12cd becomes m:\offab12cd, and it must
            // still match the listed name /offab12cd.
            Assert.Equal(0, ClientRequest.DisableOfflineFolder(("m:" + off).Replace("/", "\\")).ResultCode);
            Assert.DoesNotContain(ClientRequest.GetOfflineFolders(), nv => nv.Name == off);
        }

        [Fact]
        public void DevicePolicySettingIsSavedAndReadBack()
        {
            // The settings page names a setting by its control's tag, with no type suffix.
            Result r = ClientRequest.SetPolicySetting("CacheSizeLimit", "250");
            Assert.True(r.Success, r.Reason);
            MetaResult m = ClientRequest.GetDevicePolicySettings();
            // The value is read back as the same string, under the same tag name.
            Assert.Contains(m.MetaList, nv => nv.Name == "CacheSizeLimit" && nv.Value == "250");
        }

        static string Line(string s)
        {
            // Strips every CR and LF from s and ends it with a single CR LF, so each record takes
            // exactly one line of a payload: "a\nb" gives "ab\r\n".
            return s.Replace("\n", "").Replace("\r", "") + "\r\n";
        }

        /// <summary>
        /// Adds a set backing up Folder as BackupMgr.AddBackupSet posts it; returns its id.
        /// </summary>
        static string AddSet(string Name, string Folder)
        {
            // A fresh SetId on each call keeps sets apart even when tests reuse a name; the
            // returned id string is what every later request for the set uses.
            BackupSet bs = new BackupSet { SetId = Guid.NewGuid(), SetName = Name };
            // The payload is three lines (the set, its schedule settings and one target folder),
            // Base64-encoded as a whole.
            Ok("addbackupset", Base64(Line(bs.GetString()) + Line(new BackupScheduleSettings(bs).GetString()) + Line(new TargetFolder(Folder, bs).GetString())));
            return bs.SetId.ToString();
        }

        static void RunNow(string Id)
        {
            // Counting the runs first lets the wait tell a new run from an earlier one: with 1
            // past run, it waits for a second run and for the status to be back at off.
            int runs = ClientRequest.GetPastBackupRuns(Id).Count;
            Ok("forcestartbackupset", Id);
            WaitFor(() => ClientRequest.GetPastBackupRuns(Id).Count > runs && ClientRequest.GetBackupSetStatus(Id).BackupTaskStatus == GladBackupTaskStatus.off);
        }

        [Fact]
        public void BackupSetIsConfiguredRunSnapshottedBrowsedRenamedAndDeleted()
        {
            string folder = F.Folder("a.txt", "sub/b.txt"), more = F.Folder("c.txt"), top = Path.GetFileName(folder);
            string id = AddSet("Docs", folder);
            Assert.Contains(ClientRequest.GetAllBackupSets(), s => s.SetId.ToString() == id && s.SetName == "Docs");
            Assert.NotNull(ClientRequest.GetBackupSetStatus(id).NextBackupTime);

            BackupScheduleSettings ss = ClientRequest.GetBackupScheduleSetting(id);
            ss.ScheduleType = 1;
            ss.WeekDay = 3;
            // The whole settings record is sent back as a plain string, not Base64, and WeekDay is
            // read back from it.
            Ok("saveschedulesetting", ss.GetString());
            Assert.Equal(3, ClientRequest.GetBackupScheduleSetting(id).WeekDay);

            // A BackupSet with only its SetId set is enough for the TargetFolder constructor to
            // tie the new folder to this set.
            BackupSet shape = new BackupSet { SetId = Guid.Parse(id) };
            TargetFolder added = new TargetFolder(more, shape);
            Ok("addtargetfoders", Base64(Line(id) + Line(added.GetString())));
            Assert.Equal(2, ClientRequest.GetBackupSetTargetFolders(id).Count);
            // Each folder is decoded before TargetFolderRoot is read, here and again for kept
            // below.
            TargetFolder tf = ClientRequest.GetBackupSetTargetFolders(id).Single(t => { t.DecodeParameter(); return t.TargetFolderRoot == folder; });
            tf.ClientSetExcludeFolderList(new List<string> { Path.Combine(folder, "sub") });
            Ok("edittargetfoder", Line(id) + Line(tf.GetString()));
            // A folder is deleted by the set id and the added folder's OriginalTargetFolderRoot,
            // separated by a newline.
            Ok("deletetargetfoder", id + "\n" + added.OriginalTargetFolderRoot);
            TargetFolder kept = ClientRequest.GetBackupSetTargetFolders(id).Single();
            kept.DecodeParameter();
            Assert.True(kept.IsExcludedFolder(Path.Combine(folder, "sub")));

            Ok("pausebackupset", id);
            Assert.True(ClientRequest.GetBackupSetStatus(id).Paused);
            // A paused set's run only queues its files; the run page deletes a pending row.
            RunNow(id);
            SubTask row = ClientRequest.GetDisplayPendingSubTasks(id, "PendingStart", 100).Single();
            Ok("deletebackupsubtask", id + "\n" + row.Index);
            Assert.Equal(0, ClientRequest.GetSubTaskCountByStatus(id, "PendingStart"));
            Ok("resumebackupset", id);
            Assert.False(ClientRequest.GetBackupSetStatus(id).Paused);
            RunNow(id);
            Assert.Equal(0, ClientRequest.GetSubTaskCountByStatus(id, "PendingStart"));

            Ok("addbackupsetsnapshot", id + "\nfirst\nTrue");
            Snapshot snap = ClientRequest.GetBackupSetSnapshots(id).Single();
            Assert.Equal("first", snap.SnapshotName);
            DirResult dr = ClientRequest.ListSnapshotDir(id, top, snap.SnapshotId, null, 0, false);
            // The snapshot of top holds only a.txt: sub is excluded, and c.txt's folder was
            // removed from the set.
            Assert.Equal(new[] { "a.txt" }, dr.Contents.Select(n => n.Key));

            Ok("setbackupsetname", id + "\nPapers");
            Assert.Contains(ClientRequest.GetAllBackupSets(), s => s.SetId.ToString() == id && s.SetName == "Papers");
            Ok("deletebackupset", id);
            Assert.DoesNotContain(ClientRequest.GetAllBackupSets(), s => s.SetId.ToString() == id);
        }

        [Fact]
        public void RestoreTaskIsAddedListedAuditedPausedRetriedAndDeleted()
        {
            string[] files = { "x.txt", "y.txt", "z.txt" };
            string folder = F.Folder(files), top = Path.GetFileName(folder), dest = F.Folder();
            string id = AddSet("Restore", folder);
            RunNow(id);
            Ok("addbackupsetsnapshot", id + "\ns\nTrue");
            Snapshot snap = ClientRequest.GetBackupSetSnapshots(id).Single();
            // A folder where a file is to go makes its restore fail.
            foreach (string f in files)
                Directory.CreateDirectory(Path.Combine(dest, top, f));

            // AddRestoreTask's lines: device, set, snapshot, location|option|other path, items.
            string lines = ClientRequest.GetClientStatus().InstanceId + "\r\n" + id + "|Restore\r\n" + snap.SnapshotId + "|s\r\n"
                + (int)RestoreLocationType.OtherLocation + "|" + (int)RestoreExistFileOption.Overwrite + "|" + dest + "\r\n" + top + "|" + top + "\r\n";
            // Five CR LF lines: the device instance id, set id|name, snapshot id|name,
            // location|option|dest, then the item top|top; the enum values are sent as numbers.
            Ok("addrestoretask", Base64(lines));
            RestoreTask rt = ClientRequest.GetRestoreTasks().Single(t => t.SnapshotId == snap.SnapshotId);
            string task = rt.TaskId.ToString();
            // Every file meets a directory in its place, so the task ends as RestoreFailed with
            // all three subtasks failed.
            WaitFor(() => ClientRequest.GetRestoreTask(task).TaskStatus == RestoreTaskStaus.RestoreFailed);
            Assert.Equal(3, ClientRequest.GetRestoreSubTaskCountByStatus(task, SubtaskStatus.failed.ToString()));

            // The details page's row Delete, Pause and Resume act on the task the service runs.
            SubTask row = ClientRequest.GetRestorePendingSubTasks(task, SubtaskStatus.failed.ToString(), 100)[0];
            Assert.Equal(0, ClientRequest.DeleteRestoreSubTask(task, row.Index).ResultCode);
            Assert.Equal(2, ClientRequest.GetRestoreSubTaskCountByStatus(task, SubtaskStatus.failed.ToString()));
            // The task is paused before the blockers go, so the retry below leaves the two rows
            // pending where they can be counted.
            Assert.Equal(0, ClientRequest.PauseRestoreTask(task).ResultCode);
            Assert.True(ClientRequest.GetRestoreTask(task).Paused);
            foreach (string f in files)
                Directory.Delete(Path.Combine(dest, top, f));
            Ok("retryrestoretask", task);
            Assert.Equal(2, ClientRequest.GetRestoreSubTaskCountByStatus(task, SubtaskStatus.pending.ToString()));
            Assert.Equal(0, ClientRequest.ResumeRestoreTask(task).ResultCode);
            WaitFor(() => ClientRequest.GetRestoreTask(task).TaskStatus == RestoreTaskStaus.Completed);
            rt = ClientRequest.GetRestoreTask(task);
            Assert.False(rt.Paused);
            // The first pass counted the three files; the two retried are counted again, not twice.
            Assert.Equal(3, rt.ProcessedCount);
            // Only two files exist in dest/top, because the deleted row's file was never restored.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(dest, top)).Length);

            Assert.Equal(top, ClientRequest.GetRestoreTaskItems(task).Single().ItemPath);
            Assert.Empty(ClientRequest.GetRestorePendingSubTasks(task, SubtaskStatus.pending.ToString(), 100));
            Assert.Equal(0, ClientRequest.GetRestoreSubTaskCountByStatus(task, SubtaskStatus.failed.ToString()));
            Assert.Empty(ClientRequest.GetRestoreRunningTasks(task));
            Assert.NotEmpty(ClientRequest.GetRestoreTaskAudits(task, 0, 1000));

            Ok("deleterestoretask", task);
            // A deleted restore task reads back as null.
            Assert.Null(ClientRequest.GetRestoreTask(task));
        }
    }
}
