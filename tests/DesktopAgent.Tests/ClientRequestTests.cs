using DesktopAgent;
using PelleNex;
using Xunit;

namespace DesktopAgent.Tests
{
    public class ClientRequestTests
    {
        [Fact]
        public void ServiceDown_StatusIsOfflineAndCountsAreMinusOne()
        {
            string old = ClientRequest.ClientEndPoint;
            ClientRequest.ClientEndPoint = "http://127.0.0.1:" + ServiceFixture.FreePort();
            try
            {
                // The agent's start polls the status; with no service it is told offline and waits.
                Assert.Equal(ClientState.offline, ClientRequest.GetClientStatus().ClientShellState);
                // The count getters tell "unknown" apart from a real zero.
                Assert.Equal(-1, ClientRequest.GetPendingTaskCount("t1"));
                Assert.Equal(-1, ClientRequest.GetSubTaskCountByStatus("s1", "PendingStart"));
            }
            finally
            {
                ClientRequest.ClientEndPoint = old;
            }
        }
    }
}
