using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using GladBackupLib;
using Newtonsoft.Json;
using PelleNex.Tests.Remote;
using Xunit;

namespace PelleNex.Tests.Backup
{
    /// <summary>
    /// Binds a BackupMgrBase as the core's backup manager once, against the cloud stand-in, and
    /// builds the requests the DesktopAgent posts to it.
    /// </summary>
    public static class BackupTestKit
    {
        static readonly object mLock = new object();
        static bool mBound = false;

        public static void Bind(CloudServerFixture F)
        {
            lock (mLock)
            {
                if (mBound)
                    return;
                CSSettings.Initialize();
                ScheduledTasks.Initialize(true);
                BackupMgrBase mgr = new BackupMgrBase();
                mgr.BaseInitalize();
                CoreBinding.Env.BackupManager = mgr;
                mBound = true;
            }
        }

        /// <summary>
        /// A folder with the given files ("a.txt", "sub/b.txt"), each holding its own name.
        /// </summary>
        public static string Folder(params string[] Files)
        {
            string f = CoreBinding.NewFolder();
            foreach (string n in Files)
                Write(Path.Combine(f, n), n);
            return f;
        }

        public static void Write(string File, string Text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, Text);
        }

        /// <summary>
        /// Adds a set backing up Folder without the Excluded sub-folders, as addbackupset does. It
        /// is scheduled every 1000 hours, so only the tests run it.
        /// </summary>
        public static string AddSet(string Name, string Folder, params string[] Excluded)
        {
            BackupSet bs = new BackupSet();
            bs.SetId = Guid.NewGuid();
            bs.SetName = Name;
            TargetFolder tf = new TargetFolder(Folder, bs);
            foreach (string e in Excluded)
                tf.AddExcludeFolder(Path.Combine(Folder, e));
            BackupScheduleSettings ss = new BackupScheduleSettings(bs) { ScheduleType = 3, BackupInterval = 1000, IntervalType = 1 };
            string lines = bs.GetString() + "\r\n" + ss.GetString() + "\r\n" + tf.GetString() + "\r\n";
            user.Result r = ClientBackupMgr.AddNewBackupSet(Convert.ToBase64String(Encoding.UTF8.GetBytes(lines)));
            Assert.True(r.Success, r.Reason);
            return bs.SetId.ToString();
        }

        public static BackupSetStatus Status(string SetId)
        {
            user.Result r = ClientBackupMgr.GetBackupSetStatus(SetId);
            Assert.True(r.Success, r.Reason);
            return JsonConvert.DeserializeObject<BackupSetStatus>(r.Reason);
        }

        public static long Count(string SetId, string Status)
        {
            return long.Parse(ClientBackupMgr.GetSubTaskCountByStatus(SetId + "\n" + Status).Reason);
        }

        /// <summary>
        /// Starts the set now and waits until its run is over.
        /// </summary>
        public static void RunNow(string SetId)
        {
            int runs = Runs(SetId).Count;
            Assert.True(ClientBackupMgr.ForceStartBackupSet(SetId).Success);
            WaitFor(() => Runs(SetId).Count > runs && Status(SetId).BackupTaskStatus == user.GladBackupTaskStatus.off);
        }

        public static List<BackupTaskRun> Runs(string SetId)
        {
            return JsonConvert.DeserializeObject<List<BackupTaskRun>>(ClientBackupMgr.GetPastBackupRuns(SetId).Reason);
        }

        /// <summary>
        /// The path of a set's file in the stand-in's live tree or in one of its snapshots.
        /// </summary>
        public static string CloudFile(CloudServerFixture F, string SetId, string Key, string SnapshotId = null)
        {
            return F.Server.Local(CloudServerFixture.User, "/Backup/" + ClientOSEnv.InstanceId + "/" + SetId + "/" + Key, SnapshotId);
        }

        public static string Snapshot(string SetId, string Name, bool Full)
        {
            user.Result r = ClientBackupMgr.AddSnapshot(SetId + "\n" + Name + "\n" + Full);
            Assert.True(r.Success, r.Reason);
            return r.Context;
        }

        /// <summary>
        /// Adds a restore task as addrestoretask posts it; items are "snapshot path|original
        /// path|excluded...". Returns the task's id.
        /// </summary>
        public static string AddRestore(string SetId, string SnapshotId, RestoreLocationType Loc, RestoreExistFileOption Opt, string Other, params string[] Items)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(ClientOSEnv.InstanceId);
            sb.AppendLine(SetId + "|set");
            sb.AppendLine(SnapshotId + "|snap");
            sb.AppendLine((int)Loc + "|" + (int)Opt + "|" + Other);
            foreach (string i in Items)
                sb.AppendLine(i);
            user.Result r = ClientBackupMgr.AddRestoreTask(Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString())));
            Assert.True(r.Success, r.Reason);
            return r.Context;
        }

        public static RestoreTask Restore(string TaskId)
        {
            user.Result r = ClientBackupMgr.GetRestoreTask(TaskId);
            Assert.True(r.Success, r.Reason);
            return JsonConvert.DeserializeObject<RestoreTask>(r.Reason);
        }

        /// <summary>
        /// Waits until the restore is over (not pending, listing or restoring).
        /// </summary>
        public static RestoreTask WaitRestore(string TaskId)
        {
            RestoreTask rt = null;
            WaitFor(() =>
            {
                rt = Restore(TaskId);
                return rt.TaskStatus == RestoreTaskStaus.Completed || rt.TaskStatus == RestoreTaskStaus.RestoreFailed || rt.TaskStatus == RestoreTaskStaus.StartProcessFailed;
            });
            return rt;
        }

        public static void WaitFor(Func<bool> Done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!Done())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
