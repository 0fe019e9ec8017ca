/*
 * Checks detaching by drive path: a folder attached under a random name is found again from the
 * drive path the shell sends, and AsyncDetachWorker then detaches it.
 */
using System;
using System.IO;
using ClientShell;
using PelleNex;
using Xunit;

namespace ClientShell.Tests
{
    [Collection("session")]
    public class DetachCommandTests
    {
        // Job: detach from the drive (CommandWindow's WM_COPYDATA 3): the drive path the shell
        // sends names the attached folder's cloud folder, and that folder is detached.
        [Fact]
        public void DetachByDrivePathDetachesTheAttachedFolder()
        {
            StartAndLoginTests.SignIn();
            string local = Path.Combine(Path.GetTempPath(), "clientshell-attach-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            string name = "det" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True(FileServer.AttachLocalFolder(name, local).Success);
            string drive = TraceCounter.GetDriveLetter();
            // The drive letter is a static setting, so it is set to M to match the path below and
            // restored in finally even when an assertion fails.
            TraceCounter.SetDriveLetter("M");
            try
            {
                // The match of CommandWindow.HandleCopyDataCmd's case 3.
                string para = @"M:\" + name + ".{FBAC728A-9CB6-4e32-8602-BD8B1D48A0CB}";
                // Removing the suffix leaves M:\<name>, which, with the drive at M, must map to
                // the attached folder's cloud folder; the match is case-insensitive.
                string cloudPath = CommonUtilsShared.LocalPathToCloudPath(para.Replace(".{FBAC728A-9CB6-4e32-8602-BD8B1D48A0CB}", ""));
                user.GladLinkedFolder f = AttachedFolders.GetAttachedFolders().Find(x => String.Compare(x.CloudFolder, cloudPath, true) == 0);
                Assert.NotNull(f);
                // DoWork is called directly, so the detach has finished before the next assertion.
                new AsyncDetachWorker(f.LocalFolder).DoWork();
                Assert.False(AttachedFolders.IsAttached(local));
            }
            finally
            {
                TraceCounter.SetDriveLetter(drive);
            }
        }
    }
}
