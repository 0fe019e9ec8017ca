/*
 * Exercises device-level calls against the shared cloud fixture: distributed file locks held by
 * this client's instance, the command channel the fixture reads from files under its data folder,
 * device listing, status polling, drive-letter policy and storage attachment. Each test works in
 * its own folder from NewCloudFolder, so tests in the "cloud" collection don't see each other's
 * files.
 */
using System.IO;
using System.Linq;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Remote
{
    [Collection("cloud")]
    public class DeviceTests
    {
        readonly CloudServerFixture F;

        public DeviceTests(CloudServerFixture f)
        {
            F = f;
        }

        [Fact]
        public void DistributedLocks()
        {
            string path = CloudServerFixture.NewCloudFolder() + "/doc.txt";
            Assert.True(NamespaceAPIBase.XMLDistributedLockFileEx(path, false).Success);
            // The lock's Context holds the owner, which must be ClientCtrl.InstanceId when the
            // short overload takes the lock.
            Assert.Equal(ClientCtrl.InstanceId, NamespaceAPIBase.XMLDistributedIsLockedFileEx(path).Context);
            Assert.Contains(NamespaceAPI.GetDistributedLocks(F.AccessPoint), nv => nv.Name == path);
            // A second lock on the same path for another host fails, and that host cannot unlock
            // it either; only the owner's unlock succeeds, after which the path no longer reads as
            // locked.
            Assert.False(NamespaceAPIBase.XMLDistributedLockFileEx(F.AccessPoint, ClientCtrl.SessionToken, path, "other-host", "other", false).Success);
            Assert.False(NamespaceAPIBase.XMLDistributedUnLockFileEx(F.AccessPoint, ClientCtrl.SessionToken, path, "other-host").Success);
            Assert.True(NamespaceAPIBase.XMLDistributedUnLockFileEx(path).Success);
            Assert.False(NamespaceAPIBase.XMLDistributedIsLockedFileEx(path).Success);
        }

        [Fact]
        public void CommandChannelDevicesStatusAndDriveLetters()
        {
            // Dropping c1.cmd into devices/<InstanceId> under the user's data folder queues a
            // request named after the file without its extension.
            string dev = Path.Combine(F.DataFolder, CloudServerFixture.User, "devices", ClientCtrl.InstanceId);
            Directory.CreateDirectory(dev);
            File.WriteAllText(Path.Combine(dev, "c1.cmd"), "listdir /");
            Assert.Equal("c1", NamespaceAPIBase.XANodeRequest(true).Requests.Single().Name);
            Assert.True(NamespaceAPIBase.XANodeResponse("c1", "ok", true).Success);
            // Answering writes c1.done holding the success flag and the response text on separate
            // lines, and the request is no longer returned afterwards.
            Assert.Equal("True\nok", File.ReadAllText(Path.Combine(dev, "c1.done")));
            Assert.Empty(NamespaceAPIBase.XANodeRequest(true).Requests);
            Assert.Contains(NamespaceAPIBase.XAGetOwnDevices().DeviceList, d => d.InstanceId == ClientCtrl.InstanceId);

            Assert.True(StorageClient.Client.CreateFolder(CloudServerFixture.NewCloudFolder()).Success);
            // Creating a folder first gives the status poll a change to report, so ChangeId must
            // be positive.
            Assert.True(NamespaceAPI.XAPollSysStatus(0, "synced").ChangeId > 0);

            // Mapping M for this device through policy removes M from the free drive letters while
            // N stays available.
            NamespaceAPI.XASetDevicePolicySetting(F.AccessPoint, ClientCtrl.InstanceId, "MappedDriveName@2", "M");
            user.DriveLetterListResult letters = NamespaceAPIBase.GetDriveLetterList();
            Assert.DoesNotContain("M", letters.DriveLetters);
            Assert.Contains("N", letters.DriveLetters);
        }

        [Fact]
        public void StorageAndSyncFolderAdmin()
        {
            // The storage name is the folder path without its leading slash.
            string root = CloudServerFixture.NewCloudFolder(), name = root.Substring(1);
            TallanorStorageDescriptor gsd = new TallanorStorageDescriptor { LocalFolder = "/home/alice/docs", CloudFolder = root + "/docs", HostId = ClientCtrl.InstanceId };
            Assert.True(NamespaceAPI.AddStorage(name, gsd).Success);
            Assert.Contains(NamespaceAPI.GetAttachedFolders().Folders, f => f.CloudFolder == root + "/docs");
            Assert.Contains(NamespaceAPI.XADir(root).Contents, n => n.Key == "docs" && n.IsFolder);
            // StopSync keeps the attachment listed; only RemoveStorage drops it, and removing the
            // same name a second time fails.
            Assert.True(NamespaceAPI.StopSync(name).Success);
            Assert.Contains(NamespaceAPI.GetAttachedFolders().Folders, f => f.CloudFolder == root + "/docs");
            Assert.True(NamespaceAPI.RemoveStorage(name).Success);
            Assert.False(NamespaceAPI.RemoveStorage(name).Success);
            Assert.False(string.IsNullOrEmpty(NamespaceAPI.CreateDeviceBackupSession("set-1", "Documents").SessionId));
        }
    }
}
