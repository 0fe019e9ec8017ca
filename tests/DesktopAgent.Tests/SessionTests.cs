using DesktopAgent;
using PelleNex;
using Xunit;

namespace DesktopAgent.Tests
{
    public class SessionTests
    {
        [Fact]
        public void AgentSession_IsWhatTheCoreReads()
        {
            // The agent fills CurrentSession from /clientctrl/status; new backup sets are stamped
            // with the core's ClientOSEnv.InstanceId, so both must be the same value.
            CurrentSession.InstanceId = "device-1";
            CurrentSession.AccessPoint = "http://127.0.0.1:1";
            Assert.Equal("device-1", ClientOSEnv.InstanceId);
            Assert.Equal("http://127.0.0.1:1", ClientOSEnv.AccessPoint);
        }
    }
}
