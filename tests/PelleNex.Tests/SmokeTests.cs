using PelleNex;
using Xunit;

namespace PelleNex.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void NamedSettingRoundTrip()
        {
            Assert.NotNull(CoreBinding.Env);
            Assert.True(CSSettings.AddOrUpdateSetting("smoke", "1", "t"));
            Assert.Equal("1", CSSettings.GetSingleSetting("smoke", "t"));
        }
    }
}
