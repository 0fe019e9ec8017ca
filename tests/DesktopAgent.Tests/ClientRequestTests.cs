using DesktopAgent;
using Xunit;

namespace DesktopAgent.Tests
{
    public class ClientRequestTests
    {
        [Fact]
        public void ServiceDown_StatusIsNullAndCountsAreMinusOne()
        {
            string old = ClientRequest.ClientEndPoint;
            ClientRequest.ClientEndPoint = "http://127.0.0.1:" + ServiceFixture.FreePort();
            try
            {
                // The agent's start polls the status; with no service it gets nothing and waits.
                Assert.Null(ClientRequest.GetClientStatus());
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
