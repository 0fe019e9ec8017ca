using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using ClientShell;
using GladWinCoreLib;
using PelleNex;
using ServerAgent;
using WindowsClientShell;
using Xunit;

namespace ClientShell.Tests
{
    // The tests that share the client's session (ClientCtrl's access point, token and device id)
    // run one at a time.
    [Collection("session")]
    public class StartAndLoginTests
    {
        static readonly object mLock = new object();
        static bool mBound = false;

        internal static void Bind()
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
            public bool HandleCommandLineLogion() { return false; }
            public bool StartCleanLogin() { CleanLoginShown = true; return true; }
            public bool StartSecondAuthLogin(user.LoginResult lr) { return true; }
            public user.LoginResult TwoStepSetup;
            public void OnLoginFailedWith2FAConfig(user.LoginResult lr) { TwoStepSetup = lr; }
            public void OnLoginFailed(WOSRESULT w) { FailReason = w.Reason; Failed.Set(); }
            public bool StartUIShell() { return true; }
            public void StopUIShell(bool Restart) { }
            public void RestartClientShell() { }
            public IWindowsClientInterface Native;
            public bool InitializeNativeClient() { return Native == null || Native.InitializeNativeClient(); }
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

        // Job: two-step setup the server demands: a failed login with the setup link (Context1)
        // goes to the program's setup page; a "###<link>" reason reaches the status page as its
        // body (2004), with no text on 2002, which would take its place.
        [Fact]
        public void FailedLoginAsksForTwoStepSetup()
        {
            Bind();
            RecordingClient c = new RecordingClient();
            List<string> paras = new List<string>();
            WindowsClientControl.ShellCmdSink = (cmd, para) => paras.Add(cmd + ":" + para);
            try
            {
                Assert.True(WindowsClientControl.StartClient(c));
                ClientCtrl.LoginMethod = LoginMethod.native;
                user.LoginResult lr = new user.LoginResult { Reason = "2FA required", Context1 = "http://127.0.0.1/setup" };
                WindowsClientControl.OnLoginResult(lr);
                Assert.Same(lr, c.TwoStepSetup);
                Assert.Empty(paras);

                WindowsClientControl.OnLoginResult(new user.LoginResult { Reason = "###http://127.0.0.1/setup" });
                Assert.Equal(new List<string> { (int)ClientShellCmd.msg_body + ":###http://127.0.0.1/setup", (int)ClientShellCmd.login_failed + ":" }, paras);
            }
            finally
            {
                WindowsClientControl.ShellCmdSink = null;
            }
        }

        // Job: start after sign-in: the device policy the shell reads (the tray's Cloud Backup
        // item, the drive letter ...) is loaded from the server; its audit-trace days purge the
        // older logs.
        [Fact]
        public void SignInLoadsTheDevicePolicy()
        {
            user.LoginResult lr = SignIn();
            Assert.True(NamespaceAPIBase.XASetDevicePolicySetting(ClientCtrl.AccessPoint, lr.SessionToken, ClientCtrl.InstanceId, "CloudBackupEnabled@4", "true").Success);
            Assert.True(NamespaceAPIBase.XASetDevicePolicySetting(ClientCtrl.AccessPoint, lr.SessionToken, ClientCtrl.InstanceId, "AuditTraceDays@2", "5").Success);
            string old = Path.Combine(ClientOSEnv.ProfilePathRoot, "logging", Guid.NewGuid().ToString("N") + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
            try
            {
                Assert.True(WindowsClientControl.OnLoginDone(lr));
                Assert.True(CYNOTIASettings.GetBoolean("CloudBackupEnabled", false));
                Assert.False(File.Exists(old));
            }
            finally
            {
                PelleNex.TaskScheduler.Stop();
                ClientCtrl.ClientShellState = ClientState.login;
            }
        }

        // Job: sign in; an empty user name is refused before any request.
        [Fact]
        public void EmptyUserNameIsRefused()
        {
            Assert.Equal(ClientCmdResult.failed, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetUserName, ""));
        }

        // Job: start: the NoAutoLogon policy hides the password page's auto-login choice and turns
        // auto login off (GWindowsClient.InitializeNativeClient, which StartClient calls), so a
        // saved token goes to the clean login; without the policy it signs in.
        [Fact]
        public void NoAutoLogonPolicyTurnsAutoLoginOff()
        {
            user.LoginResult lr = SignIn();
            CYNOTIASecurity.SaveLoginToken(ClientCtrl.AccessPoint, "alice", lr.SessionToken);
            // The program's client less its constructor, which binds the core to Windows (these
            // tests bind it through ServerAgentEnv).
            RecordingClient c = new RecordingClient { Native = (IWindowsClientInterface)RuntimeHelpers.GetUninitializedObject(typeof(GWindowsClient)) };
            ClientCtrl.LoginMethod = LoginMethod.native;
            CYNOTIASettings.SetBoolean("NoAutoLogon", true);
            PageSink page = new PageSink();
            try
            {
                Assert.True(WindowsClientControl.StartClient(c));
                Assert.False(ClientSettings.ShowAutoLogin);
                Assert.True(c.CleanLoginShown);
                Assert.Equal(LoginMethod.native, ClientCtrl.LoginMethod);

                CYNOTIASettings.Delete("NoAutoLogon");
                ClientSettings.ShowAutoLogin = ClientSettings.AutoLogin = true;
                WindowsClientControl.ShellCmdSink = page.OnCmd;
                c.CleanLoginShown = false;
                Assert.True(WindowsClientControl.StartClient(c));
                Assert.True(page.Done.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(new List<int> { (int)ClientShellCmd.login_done }, page.Cmds);
                Assert.False(c.CleanLoginShown);
            }
            finally
            {
                page.Done.Wait(TimeSpan.FromSeconds(60));
                WindowsClientControl.ShellCmdSink = null;
                WindowsClientControl.ExecuteClientCmd(ClientCmd.SetPersist, "False");
                CYNOTIASecurity.DeleteLoginToken();
                CYNOTIASettings.Delete("NoAutoLogon");
                ClientSettings.ShowAutoLogin = ClientSettings.AutoLogin = true;
            }
        }

        // Job: the start-up and shut-down scripts saved on the settings page run when the shell
        // starts (GWindowsClient.StartUIShell) and when it stops (StopUIShell waits for the end).
        [Fact]
        public void ScriptsRunWhenTheShellStartsAndStops()
        {
            SignIn();
            string dir = Path.Combine(Path.GetTempPath(), "clientshell-scripts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string started = Path.Combine(dir, "started"), stopped = Path.Combine(dir, "stopped");
            Assert.True(ClientPolicySettings.SetPolicySetting("StartUpScript", Script(dir, "start.sh", started)).Success);
            Assert.True(ClientPolicySettings.SetPolicySetting("ShutDownScript", Script(dir, "stop.sh", stopped)).Success);
            WCShellControl.RunStartupScript();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(started), TimeSpan.FromSeconds(20)));
            WCShellControl.RunShutDownScript();
            Assert.True(File.Exists(stopped));
        }

        /// <summary>
        /// A script that writes the marker file: a shell script on this machine.
        /// </summary>
        static string Script(string dir, string name, string marker)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\necho done > \"" + marker + "\"\n");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        /// <summary>
        /// alice's session on the cloud server, as the client holds it after sign-in.
        /// </summary>
        internal static user.LoginResult SignIn()
        {
            Bind();
            string ap = AccessPoint();
            user.LoginResult lr = NamespaceAPI.LoginToCloud(ap, "alice", "secret");
            if (string.IsNullOrEmpty(ClientCtrl.InstanceId))
                ClientCtrl.InstanceId = Guid.NewGuid().ToString();
            ClientCtrl.AccessPoint = ap;
            ClientCtrl.SessionToken = lr.SessionToken;
            return lr;
        }

        static CloudServer.CloudServer mServer = null;
        static string mData = null;

        /// <summary>
        /// The cloud server stand-in on a free loopback port, with alice and bob (second factor).
        /// </summary>
        static string AccessPoint()
        {
            lock (mLock)
            {
                if (mServer == null)
                {
                    mData = Path.Combine(Path.GetTempPath(), "clientshell-cloud-" + Guid.NewGuid().ToString("N"));
                    mServer = new CloudServer.CloudServer(mData, new[] { "alice:secret", "bob:pw2:2fa" });
                    TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    int port = ((IPEndPoint)l.LocalEndpoint).Port;
                    l.Stop();
                    mServer.Start(port);
                }
                return mServer.AccessPoint;
            }
        }

        /// <summary>
        /// Collects the shell commands the client control sends to the page on show.
        /// </summary>
        class PageSink
        {
            public readonly List<int> Cmds = new List<int>();
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

            public void OnCmd(int cmd, string para)
            {
                lock (Cmds)
                    Cmds.Add(cmd);
                if (cmd == (int)ClientShellCmd.login_done || cmd == (int)ClientShellCmd.login_failed)
                    Done.Set();
            }
        }

        // Job: sign in with user name, access point and password (LoginUserNamePage,
        // LoginPasswordPage, LoginStatus's command pump) against the cloud server.
        [Fact]
        public void PasswordLoginSignsIn()
        {
            Bind();
            string ap = AccessPoint();
            PageSink page = new PageSink();
            WindowsClientControl.ShellCmdSink = page.OnCmd;
            try
            {
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetUserName, "alice"));
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetAccessPoint, ap + "/"));
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetPassword, "secret"));
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetPersist, "False"));
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.StartingCmd, "aa"));
                Assert.True(page.Done.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(new List<int> { (int)ClientShellCmd.login_done }, page.Cmds);
                Assert.Equal(ap, ClientCtrl.AccessPoint);
            }
            finally
            {
                WindowsClientControl.ShellCmdSink = null;
            }
        }

        // Job: web sign-in (WebLoginStatus's command pump): a login session the server granted
        // signs in; one it never granted fails.
        [Fact]
        public void WebLoginSignsInForAGrantedSession()
        {
            Bind();
            WindowsClientControl.ExecuteClientCmd(ClientCmd.SetAccessPoint, AccessPoint());
            string granted = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.Combine(mData, "tickets"));
            File.WriteAllText(Path.Combine(mData, "tickets", granted), "alice");
            PageSink page = new PageSink(), failed = new PageSink();
            try
            {
                WindowsClientControl.ShellCmdSink = page.OnCmd;
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.CmdDoWebLogin, granted));
                Assert.True(page.Done.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(new List<int> { (int)ClientShellCmd.login_done }, page.Cmds);

                WindowsClientControl.ShellCmdSink = failed.OnCmd;
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.CmdDoWebLogin, Guid.NewGuid().ToString()));
                Assert.True(failed.Done.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(new List<int> { (int)ClientShellCmd.msg_body, (int)ClientShellCmd.login_failed }, failed.Cmds);
            }
            finally
            {
                WindowsClientControl.ShellCmdSink = null;
            }
        }

        // Job: second factor with the code e-mailed to the backup address (LoginGetInput's
        // "send code" and Log In).
        [Fact]
        public void SecondFactorWithEmailedCodeSignsIn()
        {
            Bind();
            string ap = AccessPoint();
            PageSink page = new PageSink();
            WindowsClientControl.ShellCmdSink = page.OnCmd;
            try
            {
                WindowsClientControl.ExecuteClientCmd(ClientCmd.SetUserName, "bob");
                WindowsClientControl.ExecuteClientCmd(ClientCmd.SetAccessPoint, ap);
                WindowsClientControl.ExecuteClientCmd(ClientCmd.SetPassword, "pw2");
                WindowsClientControl.ExecuteClientCmd(ClientCmd.StartingCmd, "aa");
                SpinWait.SpinUntil(() => ClientCtrl.ClientShellState == ClientState.two_factor_login, TimeSpan.FromSeconds(60));
                Assert.NotNull(ClientCtrl.LastLoginResult);
                // The status page shown for the second step starts its pump: no new login.
                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.StartingCmd, "aa"));
                Assert.Equal(ClientState.two_factor_login, ClientCtrl.ClientShellState);
                Assert.Empty(page.Cmds);

                Assert.Equal(ClientCmdResult.success, WindowsClientControl.ExecuteClientCmd(ClientCmd.SetUserInput, "code\n#EMAIL"));
                string code = File.ReadAllText(Path.Combine(mData, "mail", "bob.txt")).Trim();
                ClientCtrl.FinishSecondAuthLogin(code);
                Assert.True(page.Done.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(new List<int> { (int)ClientShellCmd.login_done }, page.Cmds);
            }
            finally
            {
                WindowsClientControl.ShellCmdSink = null;
            }
        }
    }
}
