using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ClientShell;
using GladWinCoreLib;
using PelleNex;
using ServerAgent;
using Xunit;

namespace ClientShell.Tests
{
    public class StartAndLoginTests
    {
        static readonly object mLock = new object();
        static bool mBound = false;

        static void Bind()
        {
            lock (mLock)
            {
                if (!mBound)
                {
                    ServerAgentEnv.Bind(Path.Combine(Path.GetTempPath(), "clientshell-tests-" + Guid.NewGuid().ToString("N")));
                    mBound = true;
                }
            }
        }

        /// <summary>
        /// The program's side of the start, recording what the client control asks of it.
        /// </summary>
        class RecordingClient : IWindowsClientInterface
        {
            public ManualResetEventSlim Failed = new ManualResetEventSlim();
            public string FailReason;
            public bool CleanLoginShown;

            public bool CanStart() { return true; }
            public bool OnCheckAccessPoint(string a, string d, string s) { return false; }
            public bool HandleCommandLineLogion() { return false; }
            public bool StartCleanLogin() { CleanLoginShown = true; return true; }
            public bool StartSecondAuthLogin(user.LoginResult lr) { return true; }
            public void OnLoginFailedWith2FAConfig(user.LoginResult lr) { }
            public void OnLoginFailed(WOSRESULT w) { FailReason = w.Reason; Failed.Set(); }
            public bool StartUIShell() { return true; }
            public void StopUIShell(bool Restart) { }
            public void ShowNotificationMessage(string Msg) { }
            public void RestartClientShell() { }
            public bool InitializeNativeClient() { return true; }
            public bool UninitializeNativeClient() { return true; }
        }

        // Job: start with arguments: the /a /u /p login of the command line is signed in at the
        // start, without the login pages; its failure goes to the program.
        [Fact]
        public void StartSignsInWithCommandLineLogin()
        {
            Bind();
            ClientSettings.CommandAP = "http://127.0.0.1:9";
            ClientSettings.CommandUserName = "ann";
            ClientSettings.CommandPassword = "secret";
            RecordingClient c = new RecordingClient();
            try
            {
                Assert.True(WindowsClientControl.StartClient(c));
                Assert.NotNull(ClientOSEnv.DeviceTaskScheduler);
                Assert.True(c.Failed.Wait(TimeSpan.FromSeconds(60)));
                Assert.False(c.CleanLoginShown);
                Assert.True(ClientCtrl.CmdLineLogin);
                Assert.False(string.IsNullOrEmpty(c.FailReason));
            }
            finally
            {
                ClientSettings.CommandAP = ClientSettings.CommandUserName = ClientSettings.CommandPassword = null;
                ClientCtrl.CmdLineLogin = false;
            }
        }

        // Job: sign in; an empty user name is refused before any request.
        [Fact]
        public void EmptyUserNameIsRefused()
        {
            Assert.Equal(ClientCmdResult.failed, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetUserName, ""));
        }

        // Job: sign in with user name, access point and password; a server that cannot be
        // reached ends in the failure text and the failed command to the page on show.
        [Fact]
        public void LoginToUnreachableServerReportsFailureToPage()
        {
            Bind();
            List<int> cmds = new List<int>();
            string body = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            WindowsClientControl.ShellCmdSink = (cmd, para) =>
            {
                lock (cmds)
                {
                    cmds.Add(cmd);
                    if (cmd == (int)ClientShellCmd.msg_body)
                        body = para;
                }
                if (cmd == (int)ClientShellCmd.login_failed)
                    done.Set();
            };
            try
            {
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetUserName, "ann"));
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetAccessPoint, "http://127.0.0.1:9/"));
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetPassword, "pw"));
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.StartingCmd, "aa"));
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal("http://127.0.0.1:9", ClientCtrl.AccessPoint);
                Assert.Contains((int)ClientShellCmd.msg_body, cmds);
                Assert.False(string.IsNullOrEmpty(body));
                Assert.Equal(ClientState.login_failed, ClientCtrl.ClientShellState);
            }
            finally
            {
                WindowsClientControl.ShellCmdSink = null;
            }
        }
    }
}
