/*
 * Runs the core's background sync work against the fixture server and polls the disk until the
 * expected results appear. Put uploads text and asserts success so setup failures stop a test
 * early; every wait is bounded by a stopwatch, so a stalled task fails on the asserts instead of
 * hanging.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ClientShell;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Remote
{
    [Collection("cloud")]
    public class SyncTaskTests
    {
        readonly CloudServerFixture F;

        public SyncTaskTests(CloudServerFixture f)
        {
            F = f;
        }

        static void Put(string CloudPath, string Text)
        {
            byte[] b = Encoding.UTF8.GetBytes(Text);
            Assert.True(StorageClient.Client.UploadFileToCloud(new SubTask(), CloudPath, new MemoryStream(b), b.Length, null, null).Success);
        }

        [Fact]
        public void ScheduledSyncTaskRunsItsSubtasks()
        {
            string root = CloudServerFixture.NewCloudFolder(), local = CoreBinding.NewFolder();
            Put(root + "/down.txt", "from cloud");
            Put(root + "/old.txt", "old");
            File.WriteAllText(Path.Combine(local, "up.txt"), "from disk");

            // AddTask returns the ScheduledTask built from this descriptor, starting now; subtasks
            // added afterwards are run in the background.
            ScheduledTask t = PelleNex.TaskScheduler.AddTask(new CYNOTIACheduledTask
            {
                TaskId = Guid.NewGuid().ToString(), TaskName = "sync", TaskDesc = "sync " + root,
                StartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            });
            Assert.NotNull(t);
            // The four subtasks cover folder creation, upload, download and delete, and the PUT
            // targets the folder the MKDIR creates.
            t.AddSubTask("MKDIR", false, root + "/new", null, null, 0);
            t.AddSubTask("PUT", false, root + "/new/up.txt", Path.Combine(local, "up.txt"), null, 0);
            t.AddSubTask("DOWNLOAD", false, root + "/down.txt", Path.Combine(local, "down.txt"), null, 0);
            t.AddSubTask("DELETEFILE", false, root + "/old.txt", null, null, 0);

            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 200 ms for up to 40 s until old.txt is gone from the server and down.txt
            // exists locally; the upload is not part of the condition and is only checked after
            // StopProcess.
            while (sw.Elapsed.TotalSeconds < 40 && (File.Exists(F.CloudFile(root + "/old.txt")) || !File.Exists(Path.Combine(local, "down.txt"))))
                Thread.Sleep(200);
            t.StopProcess();

            Assert.Equal("from disk", File.ReadAllText(F.CloudFile(root + "/new/up.txt")));
            Assert.Equal("from cloud", File.ReadAllText(Path.Combine(local, "down.txt")));
            Assert.False(File.Exists(F.CloudFile(root + "/old.txt")));
        }

        // Job: forcing an offline folder's sync fetches the files of its subfolders too.
        [Fact]
        public void ForcedSyncOfAnOfflineFolderFetchesItsSubfolders()
        {
            string root = CloudServerFixture.NewCloudFolder();
            Put(root + "/chart.txt", "chart");
            Put(root + "/maps/coast.txt", "coast");

            // ForceSyncFolder fetches into the folder's cache path, and the wait of up to 60 s
            // ends once both the top-level file and the one inside maps are cached.
            FileServer.ForceSyncFolder(root);
            string chart = Path.Combine(FileServer.CachePath(root), "chart.txt"), coast = Path.Combine(FileServer.CachePath(root), "maps", "coast.txt");
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 60 && !(File.Exists(chart) && File.Exists(coast)))
                Thread.Sleep(200);
            Assert.Equal("chart", File.ReadAllText(chart));
            Assert.Equal("coast", File.ReadAllText(coast));
        }
    }
}
