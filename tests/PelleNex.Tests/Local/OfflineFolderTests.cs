using ClientShell;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Local
{
    /// <summary>
    /// ClientShell's offline-folders job: a folder of the mounted drive is marked offline and
    /// back, by its drive path. It sets the process-wide drive letter, as TraceTests does.
    /// </summary>
    [Collection("counters")]
    public class OfflineFolderTests
    {
        [Fact]
        public void DrivePathIsMarkedOfflineUnderItsCloudPath()
        {
            Assert.NotNull(CoreBinding.Env);
            TraceCounter.SetDriveLetter("Q");
            try
            {
                Assert.Equal(new System.IntPtr(1), FileServer.EnableOffline(@"Q:\Team\Docs"));
                Assert.Contains(FileSysDB.GetOfflineFolders(), nv => nv.Name == "/Team/Docs");
                FileServer.DisableOffline(@"Q:\Team\Docs");
                Assert.DoesNotContain(FileSysDB.GetOfflineFolders(), nv => nv.Name == "/Team/Docs");
            }
            finally
            {
                TraceCounter.SetDriveLetter(null);
            }
        }
    }
}
