using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PelleNex;
using Xunit;

namespace PelleNex.Tests.Remote
{
    [CollectionDefinition("cloud")]
    public class CloudCollection : ICollectionFixture<CloudServerFixture>
    {
    }

    /// <summary>
    /// Starts the cloud server stand-in once, in-process on a free loopback port with a temp data
    /// folder and two users (alice; bob with a second factor), binds the core, points
    /// ClientCtrl.AccessPoint at it and signs alice in through the core.
    /// </summary>
    public class CloudServerFixture : IDisposable
    {
        public const string User = "alice", Password = "secret", User2FA = "bob", Password2FA = "pw2";

        public CloudServer.CloudServer Server { get; private set; }
        public string DataFolder { get; private set; }
        public string AccessPoint { get { return Server.AccessPoint; } }

        public CloudServerFixture()
        {
            ServerAgent.ServerAgentEnv env = CoreBinding.Env;
            DataFolder = Path.Combine(Path.GetTempPath(), "cloudserver-tests-" + Guid.NewGuid().ToString("N"));
            Server = new CloudServer.CloudServer(DataFolder, new[] { User + ":" + Password, User2FA + ":" + Password2FA + ":2fa" });
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server.Start(port);
            ClientCtrl.AccessPoint = Server.AccessPoint;
            user.LoginResult lr = NamespaceAPI.LoginToCloud(AccessPoint, User, Password);
            Assert.True(lr.Success, lr.Reason);
            ClientCtrl.SessionToken = lr.SessionToken;
        }

        /// <summary>Where the stand-in keeps alice's file at a cloud path.</summary>
        public string CloudFile(string CloudPath)
        {
            return Server.Local(User, CloudPath);
        }

        /// <summary>A fresh cloud folder name for one test.</summary>
        public static string NewCloudFolder()
        {
            return "/t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public void Dispose()
        {
            Server.Stop();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
