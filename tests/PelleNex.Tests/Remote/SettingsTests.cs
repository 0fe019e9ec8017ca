/*
 * Checks how branding and per-device policy settings travel between the fixture server and the
 * client's local settings stores. Policy names carry a suffix after @ while local lookups use the
 * bare name, and a rejected setting must reach neither local store.
 */
using System.IO;
using System.Linq;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Remote
{
    [Collection("cloud")]
    public class SettingsTests
    {
        readonly CloudServerFixture F;

        public SettingsTests(CloudServerFixture f)
        {
            F = f;
        }

        [Fact]
        public void BrandingAndDevicePolicyAreReadAndApplied()
        {
            Directory.CreateDirectory(Path.Combine(F.DataFolder, "branding"));
            // The fixture serves branding from branding/<name>.txt as Name=Value lines.
            File.WriteAllText(Path.Combine(F.DataFolder, "branding", "acme.txt"), "ProductName=Acme Drive\n");
            user.MetaResult b = NamespaceAPIBase.GetBrandingSettings(F.AccessPoint, "acme");
            Assert.Contains(b.MetaList, nv => nv.Name == "ProductName" && nv.Value == "Acme Drive");

            // Setting through ClientPolicySettings applies the value locally at once, whereas the
            // raw XASetDevicePolicySetting call below only takes effect after
            // LoadClientPolicySettings pulls the policy again.
            Assert.True(ClientPolicySettings.SetDevicePolicySetting(F.AccessPoint, ClientCtrl.InstanceId, "AutoLockFiles@4", "true").Success);
            Assert.True(CYNOTIASettings.GetBoolean("AutoLockFiles", false));

            NamespaceAPIBase.XASetDevicePolicySetting(F.AccessPoint, ClientCtrl.SessionToken, ClientCtrl.InstanceId, "MaxUploads@1", "7");
            ClientPolicySettings.LoadClientPolicySettings();
            Assert.Equal(7u, CYNOTIASettings.GetDWORD("MaxUploads", 0));
            Assert.Contains(ClientPolicySettings.GetDevicePolicySettings().MetaList, nv => nv.Name == "AutoLockFiles@4" && nv.Value == "true");
        }

        [Fact]
        public void RejectedPolicyLeavesTheLocalCopyAlone()
        {
            // The server refuses -1 for QuotaMB@1; the default 5 coming back and the missing
            // stored entry show nothing was written locally.
            user.Result r = ClientPolicySettings.SetDevicePolicySetting(F.AccessPoint, ClientCtrl.InstanceId, "QuotaMB@1", "-1");
            Assert.False(r.Success);
            Assert.Equal(5u, CYNOTIASettings.GetDWORD("QuotaMB", 5));
            Assert.Null(CSSettings.GetSingleSetting("QuotaMB@1", "CYNOTIASettings"));
        }

        [Fact]
        public void CloudUserSettingsAreSetDeletedAndReadBack()
        {
            Assert.True(CSSettings.AddOrUpdateCloudUserSetting("set1", "v1", "cloud_test_sets", true));
            Assert.True(CSSettings.AddOrUpdateCloudUserSetting("set2", "v2", "cloud_test_sets", true));
            Assert.True(CSSettings.DeleteCloudUserSetting("set1", "cloud_test_sets", true));
            user.MetaResult r = NamespaceAPI.XAGetUserSettings("cloud_test_sets");
            Assert.Equal(new[] { "set2:v2" }, r.MetaList.Select(nv => nv.Name + ":" + nv.Value));
        }
    }
}
