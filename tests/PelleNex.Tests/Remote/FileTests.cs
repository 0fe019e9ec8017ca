/*
 * Drives StorageClient and NamespaceAPI file calls against the fixture server and checks results
 * both through listings and directly on the server's disk via CloudFile and Local. Put wraps a
 * byte array in a MemoryStream and passes an optional tracker and hash; Keys turns a listing into
 * an ordinal-sorted name array so assertions don't depend on server order. The tests cover basic
 * folder and file operations, batched folder moves, chunked uploads, hash-based skipping, snapshot
 * reads, streamed moves, failure reasons and paged listings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Remote
{
    [Collection("cloud")]
    public class FileTests
    {
        const int MiB = 1024 * 1024;
        readonly CloudServerFixture F;
        readonly StorageClient C = StorageClient.Client;

        public FileTests(CloudServerFixture f)
        {
            F = f;
        }

        /// <summary>Records the progress steps the core reports while it reads the source.</summary>
        class Steps : TaskProcessTrackInterface
        {
            /// <summary>
            /// Each IncreaseProgressSize call appends its delta, so the list shows how the upload
            /// was split into reads; the total size is ignored.
            /// </summary>
            public List<long> Reads = new List<long>();
            public void IncreaseProgressSize(long d) { Reads.Add(d); }
            public void SetTotalSize(long t) { }
        }

        user.Result Put(string CloudPath, byte[] Data, TaskProcessTrackInterface Tracker = null, string Hash = null)
        {
            // A null tracker becomes a fresh SubTask, so callers that don't track progress can
            // omit it; the null before the hash passes no modification time.
            return C.UploadFileToCloud(Tracker ?? new SubTask(), CloudPath, new MemoryStream(Data), Data.Length, null, Hash);
        }

        string[] Keys(string CloudFolder)
        {
            // Ordinal sorting makes expected arrays exact, e.g. "a" before "c", whatever the
            // culture or the server's order.
            return C.ListDir(CloudFolder).Contents.Select(n => n.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void FolderAndFileOperations()
        {
            string root = CloudServerFixture.NewCloudFolder();
            Assert.True(C.CreateFolder(root + "/a").Success);
            Assert.True(Put(root + "/a/f1.txt", Encoding.UTF8.GetBytes("one")).Success);
            Assert.True(C.GetFileInfo(root + "/a/f1.txt").FileExist);
            // Rename takes only the new name, not a full path.
            Assert.True(C.Rename(root + "/a/f1.txt", "f2.txt").Success);
            // Root/b was never created, so the move itself must create the destination folder.
            Assert.True(C.MoveFile(root + "/a/f2.txt", root + "/b/f2.txt", false).Success);
            Assert.True(C.MoveFolder(root + "/b", root + "/c", false).Success);
            Assert.Equal(new[] { "a", "c" }, Keys(root));
            Assert.Equal(new[] { "f2.txt" }, Keys(root + "/c"));
            Assert.True(C.DeleteFile(root + "/c/f2.txt").Success);
            Assert.True(C.DeleteFolder(root + "/c").Success);
            Assert.Equal(new[] { "a" }, Keys(root));
        }

        [Fact]
        public void BatchMoveLoopsOnMovePatchContinue()
        {
            string root = CloudServerFixture.NewCloudFolder();
            for (int i = 0; i < 5; i++)
                Assert.True(Put(root + "/src/f" + i, new byte[] { (byte)i }).Success);
            Assert.True(Put(root + "/src/sub/g", new byte[] { 9 }).Success);
            // With MoveBatch at 2 the six entries in src cannot move in one server call, so the
            // client must keep calling until the move finishes; the finally restores 100 so later
            // tests in the collection see the normal batch size.
            F.Server.MoveBatch = 2;
            try
            {
                Assert.True(C.MoveFolder(root + "/src", root + "/x/dst", false).Success);
            }
            finally
            {
                F.Server.MoveBatch = 100;
            }
            // Both the files and the nested sub folder arrive, and src is gone from root, leaving
            // only x.
            Assert.Equal(new[] { "f0", "f1", "f2", "f3", "f4", "sub" }, Keys(root + "/x/dst"));
            Assert.Equal(new[] { "g" }, Keys(root + "/x/dst/sub"));
            Assert.Equal(new[] { "x" }, Keys(root));
        }

        [Fact]
        public void UploadDownloadAndStream()
        {
            string root = CloudServerFixture.NewCloudFolder();
            byte[] small = RandomNumberGenerator.GetBytes(5000);
            Assert.True(C.UploadFileToCloud(new SubTask(), root + "/s.bin", new MemoryStream(small), small.Length, "2020-01-02 03:04:05Z", null).Success);
            // The timestamp passed at upload comes back as the listing's LastModified; parsing and
            // converting to UTC lets it compare against the expected instant.
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), DateTime.Parse(C.ListDir(root).Contents.Single(n => n.Key == "s.bin").LastModified).ToUniversalTime());

            string local = Path.Combine(CoreBinding.NewFolder(), "s.bin");
            Assert.True(C.DownloadFileFromCloud(new SubTask(), root + "/s.bin", local, null).Success);
            Assert.Equal(small, File.ReadAllBytes(local));

            long size;
            Stream s;
            Action release;
            // GetFileCloudStream returns the size, a readable stream and a release action; the
            // stream is read to the end before release is called.
            Assert.True(NamespaceAPI.GetFileCloudStream(root + "/s.bin", out size, out s, out release).Success);
            MemoryStream got = new MemoryStream();
            s.CopyTo(got);
            release();
            Assert.Equal(small.Length, size);
            Assert.Equal(small, got.ToArray());
        }

        [Fact]
        public void FileOfExactlyTenMiBGoesInChunks()
        {
            Steps steps = new Steps();
            Assert.True(Put(CloudServerFixture.NewCloudFolder() + "/ten.bin", new byte[10 * MiB], steps).Success);
            // Ten MiB is read as 4 MiB, 4 MiB and a 2 MiB tail (4 + 4 + 2 = 10), so a size that is
            // not a multiple of the chunk ends with a short last read.
            Assert.Equal(new long[] { 4 * MiB, 4 * MiB, 2 * MiB }, steps.Reads);
        }

        [Fact]
        public void ContentExistsSkipsTheUpload()
        {
            string path = CloudServerFixture.NewCloudFolder() + "/same.bin";
            byte[] data = RandomNumberGenerator.GetBytes(10 * MiB);
            // The hash is the SHA-1 of the first content as uppercase hex.
            string hash = Convert.ToHexString(SHA1.HashData(data));
            Assert.True(Put(path, data, null, hash).Success);
            // The second upload sends zeros but claims the same hash; the server file still holds
            // the first bytes, showing the content was not sent again.
            Assert.True(Put(path, new byte[data.Length], null, hash).Success);
            Assert.Equal(data, File.ReadAllBytes(F.CloudFile(path)));
        }

        [Fact]
        public void SameFolderMoveOfAMissingFolderOnlyCreatesTheDestination()
        {
            string root = CloudServerFixture.NewCloudFolder();
            // Moving a folder that does not exist still succeeds and leaves an empty destination
            // folder.
            Assert.True(C.MoveFolder(root + "/gone", root + "/made", false).Success);
            Assert.True(C.GetFileInfo(root + "/made").IsFolder);
        }

        [Fact]
        public void ListAndDownloadReadTheSnapshotsFrozenCopy()
        {
            string root = CloudServerFixture.NewCloudFolder();
            Assert.True(Put(root + "/f.txt", Encoding.UTF8.GetBytes("live")).Success);
            // Local maps user, cloud path and snapshot name to the file on the server's disk;
            // writing "frozen!" there gives snap1 a copy that differs from the live "live".
            string frozen = F.Server.Local(CloudServerFixture.User, root + "/f.txt", "snap1");
            Directory.CreateDirectory(Path.GetDirectoryName(frozen));
            File.WriteAllText(frozen, "frozen!");

            // Size 7 is the length of "frozen!", showing the listing read the snapshot rather than
            // the 4-byte live file.
            Assert.Equal(7, C.ListDir(root, null, 0, false, "snap1").Contents.Single().Size);
            string local = Path.Combine(CoreBinding.NewFolder(), "f.txt");
            Assert.True(C.DownloadFileFromCloud(new SubTask(), root + "/f.txt", local, "snap1").Success);
            Assert.Equal("frozen!", File.ReadAllText(local));
        }

        [Fact]
        public void StreamedMoveAndTheServersReasonsOnFailure()
        {
            string root = CloudServerFixture.NewCloudFolder();
            Assert.True(Put(root + "/m.txt", Encoding.UTF8.GetBytes("moved")).Success);
            // The move creates n, and m.txt is then gone from root.
            Assert.True(C.MoveFileStream(new SubTask(), root + "/m.txt", root + "/n/m.txt", false).Success);
            Assert.Equal(new[] { "n" }, Keys(root));

            // The old path is now missing, so both calls fail and pass the server's reason codes
            // through; uploading onto the existing folder n gives DEST_EXISTS.
            Assert.Equal("NO_SUCH_FILE", C.MoveFileStream(new SubTask(), root + "/m.txt", root + "/o.txt", false).Reason);
            long size;
            Stream s;
            Action release;
            Assert.Equal("FILE_NOT_FOUND", NamespaceAPI.GetFileCloudStream(root + "/m.txt", out size, out s, out release).Reason);
            Assert.Equal("DEST_EXISTS", Put(root + "/n", new byte[1]).Reason);
        }

        [Fact]
        public void XADirPagesWithMarkerAndPageSize()
        {
            string root = CloudServerFixture.NewCloudFolder();
            foreach (string n in new[] { "a", "b", "c" })
                Assert.True(Put(root + "/" + n, new byte[1]).Success);
            // Page size 2 returns a and b; passing b as the marker starts after it, giving just c.
            Assert.Equal(new[] { "a", "b" }, NamespaceAPI.XADir(root, false, null, 2).Contents.Select(n => n.Key));
            Assert.Equal(new[] { "c" }, NamespaceAPI.XADir(root, false, "b", 2).Contents.Select(n => n.Key));
        }
    }
}
