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
        readonly CloudServerFixture F;

        public AttachedFolderTests(CloudServerFixture f)
        {
            F = f;
        }

        [Fact]
        public void AttachUploadsTheFolderAndDetachRemovesIt()
        {
            string local = CoreBinding.NewFolder();
            string name = "att" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(Path.Combine(local, "sub"));
            File.WriteAllText(Path.Combine(local, "sub", "a.txt"), "attached");

            Assert.True(FileServer.AttachLocalFolder(name, local).Success);
            Assert.Contains(AttachedFolders.GetAttachedFolders(), f => f.CloudFolder == "/" + name && f.LocalFolder == local);
            Assert.Equal("/" + name + "/sub/a.txt", AttachedFolders.GetCloudPath(Path.Combine(local, "sub", "a.txt")));

            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 40 && !File.Exists(F.CloudFile("/" + name + "/sub/a.txt")))
                Thread.Sleep(200);
            Assert.Equal("attached", File.ReadAllText(F.CloudFile("/" + name + "/sub/a.txt")));

            Assert.False(FileServer.AttachLocalFolder(name, local).Success);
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

        [Fact]
        public void AttachWithoutNameIsRefused()
        {
            Assert.False(FileServer.AttachLocalFolder("", CoreBinding.NewFolder()).Success);
        }
    }
}
