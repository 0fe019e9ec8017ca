using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DesktopAgent;
using PelleNex;
using Xunit;

// ClientRequest.ClientEndPoint is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopAgent.Tests
{
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Starts the cloud server stand-in (in-process) and the server agent, the local client
    /// service, as its own process, as it runs beside the agent, each on a free loopback port;
    /// points ClientRequest at the agent and signs alice in through /nativelogin, the way the
    /// agent's AsyncLoginWorker does.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string User = "alice", Password = "secret";

        public CloudServer.CloudServer Cloud { get; private set; }
        public Process Service { get; private set; }
        readonly StringBuilder mOutput = new StringBuilder();
        public string Root { get; private set; }
        public string Profile { get; private set; }

        public ServiceFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            Profile = Path.Combine(Root, "agent");
            Cloud = new CloudServer.CloudServer(Path.Combine(Root, "cloud"), new[] { User + ":" + Password });
            Cloud.Start(FreePort());
            // A port taken by another process between FreePort and the service's own start ends
            // the service: it starts again on another port.
            for (int tries = 1; !StartService(); tries++)
                Assert.True(tries < 3, "the service ended at its start:\n" + Output);
            Assert.Equal(0, SignIn(Password).ResultCode);
        }

        /// <summary>What the service wrote to its output and error streams.</summary>
        public string Output
        {
            get { lock (mOutput) return mOutput.ToString(); }
        }

        /// <summary>
        /// Starts the service on a free port and waits until it answers, which can take minutes on
        /// a loaded machine; false where it ended instead.
        /// </summary>
        bool StartService()
        {
            int port = FreePort();
            ProcessStartInfo psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ServerAgent.dll"));
            psi.ArgumentList.Add(port.ToString());
            psi.ArgumentList.Add(Profile);
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Service = new Process { StartInfo = psi };
            Service.OutputDataReceived += (s, e) => { lock (mOutput) mOutput.AppendLine(e.Data); };
            Service.ErrorDataReceived += (s, e) => { lock (mOutput) mOutput.AppendLine(e.Data); };
            Service.Start();
            Service.BeginOutputReadLine();
            Service.BeginErrorReadLine();
            // The agent's default end point's form, on the service's port.
            ClientRequest.ClientEndPoint = "http://localhost:" + port;
            Stopwatch sw = Stopwatch.StartNew();
            while ((ClientRequest.GetClientStatus()?.ClientShellState ?? ClientState.offline) == ClientState.offline)
            {
                if (Service.WaitForExit(200))
                {
                    Service.WaitForExit();
                    return false;
                }
                if (sw.Elapsed > TimeSpan.FromMinutes(3))
                {
                    Service.Kill(true);
                    Assert.Fail("the service did not answer in 3 minutes:\n" + Output);
                }
            }
            return true;
        }

        public WebResult SignIn(string Pwd)
        {
            return ClientRequest.PostRequest("/nativelogin", Cloud.AccessPoint + "\n" + User + "\n" + Pwd, 300000);
        }

        /// <summary>
        /// A loopback port nobody listens on: taken from the system, then released.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A new local folder with the given files ("a.txt", "sub/b.txt"), each holding its name.
        /// </summary>
        public string Folder(params string[] Files)
        {
            string f = Path.Combine(Root, "local", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(f);
            foreach (string n in Files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(f, n)));
                File.WriteAllText(Path.Combine(f, n), n);
            }
            return f;
        }

        /// <summary>A request that must succeed.</summary>
        public static void Ok(string Verb, string Body)
        {
            WebResult r = ClientRequest.PostRequest("/clientctrl/" + Verb, Body);
            Assert.True(r != null && r.ResultCode == 0, Verb + ": " + (r == null ? "no reply" : r.Reason));
        }

        public static string Base64(string Text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Text));
        }

        public static void WaitFor(Func<bool> Done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!Done())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(40), "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Service.Kill(true);
            Service.WaitForExit();
            Cloud.Stop();
        }
    }
}
