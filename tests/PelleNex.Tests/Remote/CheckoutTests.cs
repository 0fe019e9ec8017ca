/*
 * Checks out a file in a fresh cloud folder, expects it in both the pending check-in and this
 * box's lock lists, then checks it in and expects the lock to be gone.
 */
using System.Linq;
using ClientShell;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Remote
{
    /// <summary>
    /// ClientShell's check-out / check-in and locked-files jobs through the core's
    /// PendingCheckInMgr and FileLockMgr.
    /// </summary>
    [Collection("cloud")]
    public class CheckoutTests
    {
        public CheckoutTests(CloudServerFixture f)
        {
        }

        [Fact]
        public void CheckoutListsTheLockAndCheckinReleasesIt()
        {
            string path = CloudServerFixture.NewCloudFolder() + "/doc.txt";
            new AsyncCheckout(path).DoWork();
            Assert.Contains(PendingCheckInMgr.GetAllPendingCheckinFiles(), p => p.FileUri == path);
            Assert.Contains(FileLockMgr.GetAllLockedFilesFromThisBox(), l => l.FileUri == path);

            // After check-in only the lock list is asserted; the pending check-in list is not
            // checked again.
            new AsyncCheckin(path).DoWork();
            Assert.DoesNotContain(FileLockMgr.GetAllLockedFilesFromThisBox(), l => l.FileUri == path);
        }
    }
}
