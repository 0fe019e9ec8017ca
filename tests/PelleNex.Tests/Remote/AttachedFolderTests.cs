/*
 * Drives the ClientShell attach-folder jobs through FileServer and AttachedFolders against a real
 * cloud server that CloudServerFixture provides. Each test attaches a fresh local folder under a
 * random cloud name. It then waits for files to appear in the server's storage, which F.CloudFile
 * maps from cloud paths, and checks exclusions, syncing after the attach, and detaching. Uploads
 * happen in the background, so every check on the server side polls with a timeout first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ClientShell;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Remote
{
    /// <summary>
    /// ClientShell's attach-folder job (AttachLocalFolderPage, AttachedFoldersPage) through the
    /// core's AttachedFolders / FileServer.
    /// </summary>
    [Collection("cloud")]
    public class AttachedFolderTests
    {
        /// <summary>
        /// The server fixture; CloudFile turns a cloud path into the file's location in the
        /// server's storage.
        /// </summary>
        readonly CloudServerFixture F;

        public AttachedFolderTests(CloudServerFixture f)
        {
            F = f;
        }

        [Fact]
        public void AttachUploadsTheFolderAndDetachRemovesIt()
        {
            string local = CoreBinding.NewFolder();
            // A random six-character suffix keeps cloud folders from different runs apart.
            string name = "att" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(Path.Combine(local, "sub"));
            File.WriteAllText(Path.Combine(local, "sub", "a.txt"), "attached");

            Assert.True(FileServer.AttachLocalFolder(name, local).Success);
            Assert.Contains(AttachedFolders.GetAttachedFolders(), f => f.CloudFolder == "/" + name && f.LocalFolder == local);
            // The local file maps to its cloud path under the folder's name.
            Assert.Equal("/" + name + "/sub/a.txt", AttachedFolders.GetCloudPath(Path.Combine(local, "sub", "a.txt")));

            Stopwatch sw = Stopwatch.StartNew();
            // Uploads happen in the background, so this polls every 200 ms for up to 40 seconds.
            // The read below fails if the file never arrived.
            while (sw.Elapsed.TotalSeconds < 40 && !File.Exists(F.CloudFile("/" + name + "/sub/a.txt")))
                Thread.Sleep(200);
            Assert.Equal("attached", File.ReadAllText(F.CloudFile("/" + name + "/sub/a.txt")));

            // Attaching the same name and folder a second time is refused.
            Assert.False(FileServer.AttachLocalFolder(name, local).Success);
            // Detach returns 1 when it detaches the folder.
            Assert.Equal(new IntPtr(1), AttachedFolders.Detach(local));
            Assert.DoesNotContain(AttachedFolders.GetAttachedFolders(), f => f.LocalFolder == local);
            Assert.Null(AttachedFolders.GetCloudPath(Path.Combine(local, "sub", "a.txt")));
        }

        // Job: excluded folders; a folder excluded before the attach is not uploaded.
        [Fact]
        public void ExcludedFolderIsNotUploaded()
        {
            string local = CoreBinding.NewFolder();
            string name = "exc" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(Path.Combine(local, "keep"));
            Directory.CreateDirectory(Path.Combine(local, "skip"));
            File.WriteAllText(Path.Combine(local, "keep", "k.txt"), "k");
            File.WriteAllText(Path.Combine(local, "skip", "s.txt"), "s");
            // The exclusion is registered before the attach, and GetExcludedFolders for the root
            // lists it.
            AttachedFolders.AddExcludFolder(Path.Combine(local, "skip"));
            Assert.Contains(Path.Combine(local, "skip"), AttachedFolders.GetExcludedFolders(local));

            Assert.True(FileServer.AttachLocalFolder(name, local).Success);
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 40 && !File.Exists(F.CloudFile("/" + name + "/keep/k.txt")))
                Thread.Sleep(200);
            Assert.True(File.Exists(F.CloudFile("/" + name + "/keep/k.txt")));
            Assert.False(File.Exists(F.CloudFile("/" + name + "/skip/s.txt")));
            AttachedFolders.Detach(local);
        }

        // Job: an attached folder keeps syncing. Its edits, new files, renames and deletes after
        // the attach reach the cloud by themselves; a folder excluded since and a detached
        // folder send nothing.
        [Fact]
        public void ChangesAfterAttachReachTheCloudByThemselves()
        {
            string local = CoreBinding.NewFolder(), detached = CoreBinding.NewFolder();
            string name = "chg" + Guid.NewGuid().ToString("N").Substring(0, 6), dname = "det" + Guid.NewGuid().ToString("N").Substring(0, 6);
            foreach (string f in new[] { "edit.txt", "old.txt", "del.txt" })
                File.WriteAllText(Path.Combine(local, f), "v1");
            Directory.CreateDirectory(Path.Combine(local, "skip"));
            Assert.True(FileServer.AttachLocalFolder(name, local).Success);
            Assert.True(FileServer.AttachLocalFolder(dname, detached).Success);
            // Both initial uploads must be visible before anything changes, so that every later
            // change happens after the attach is in place.
            WaitFor(() => File.Exists(F.CloudFile("/" + name + "/del.txt")) && Directory.Exists(F.CloudFile("/" + dname)));

            // The second folder is detached before late.txt is written, so that file must never
            // reach the cloud.
            Assert.Equal(new IntPtr(1), AttachedFolders.Detach(detached));
            File.WriteAllText(Path.Combine(detached, "late.txt"), "late");
            // This folder is excluded only after the attach, and s.txt is written into it
            // afterwards.
            AttachedFolders.AddExcludFolder(Path.Combine(local, "skip"));
            File.WriteAllText(Path.Combine(local, "skip", "s.txt"), "s");
            File.WriteAllText(Path.Combine(local, "edit.txt"), "v2");
            File.WriteAllText(Path.Combine(local, "new.txt"), "new");
            // The rename must show up as renamed.txt holding "v1", with old.txt gone.
            File.Move(Path.Combine(local, "old.txt"), Path.Combine(local, "renamed.txt"));
            File.Delete(Path.Combine(local, "del.txt"));

            // The delete is queued last, and runs after the uploads queued before it.
            WaitFor(() => !File.Exists(F.CloudFile("/" + name + "/del.txt")));
            Assert.Equal("v2", File.ReadAllText(F.CloudFile("/" + name + "/edit.txt")));
            Assert.Equal("new", File.ReadAllText(F.CloudFile("/" + name + "/new.txt")));
            Assert.Equal("v1", File.ReadAllText(F.CloudFile("/" + name + "/renamed.txt")));
            Assert.False(File.Exists(F.CloudFile("/" + name + "/old.txt")));
            Assert.False(File.Exists(F.CloudFile("/" + name + "/skip/s.txt")));
            Assert.False(File.Exists(F.CloudFile("/" + dname + "/late.txt")));
            AttachedFolders.Detach(local);
        }

        /// <summary>
        /// Polls every 200 ms for up to 60 seconds, then asserts once more so that a timeout fails
        /// the test.
        /// </summary>
        static void WaitFor(Func<bool> Done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 60 && !Done())
                Thread.Sleep(200);
            Assert.True(Done());
        }

        [Fact]
        public void AttachWithoutNameIsRefused()
        {
            // An empty cloud name is refused.
            Assert.False(FileServer.AttachLocalFolder("", CoreBinding.NewFolder()).Success);
        }
    }
}
