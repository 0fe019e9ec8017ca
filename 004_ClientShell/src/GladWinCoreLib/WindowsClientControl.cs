// The program's client control (GladWinCoreLib.WindowsClientControl), written from its callers.
// Stand-in: its virtual-drive part (MountClientDefaltDrive, UnMountClientDrive) stands in for the
// drive's file-system driver, a device; it maps the drive letter onto the profile's cache folder
// with subst instead of mounting a driver.
using System;
using System.Diagnostics;
using System.IO;
using PelleNex;
using ClientShell;

namespace GladWinCoreLib
{
    /// <summary>
    /// What the client control calls back on the program: start checks, the login pages, the
    /// shell after sign-in, and the stop.
    /// </summary>
    public interface IWindowsClientInterface
    {
        bool CanStart();
        bool HandleCommandLineLogion();
        bool StartCleanLogin();
        bool StartSecondAuthLogin(user.LoginResult lr);
        void OnLoginFailedWith2FAConfig(user.LoginResult lr);
        void OnLoginFailed(WOSRESULT wResult);
        bool StartUIShell();
        void StopUIShell(bool Restart);
        void RestartClientShell();
        bool InitializeNativeClient();
        bool UninitializeNativeClient();
    }

    /// <summary>
    /// The client's control: it starts and stops the client, takes the login pages' commands
    /// through to the core's login, and reports back to the page on show through the shell
    /// command codes (ClientShellCmd: 2001 done, 2002 failed, 2003 title, 2004 text).
    /// </summary>
    public class WindowsClientControl
    {
        static IWindowsClientInterface mClient = null;

        static string mUserName = null;
        static string mAccessPoint = null;
        static string mPassword = null;
        static bool mPersist = false;

        /// <summary>
        /// The host window's page handler: it passes a shell command to the page it shows.
        /// </summary>
        public static Action<int, string> ShellCmdSink { get; set; }

        static WindowsClientControl()
        {
            ClientCtrl.LoginResultHandler = OnLoginResult;
        }

        public static IWindowsClientInterface Client
        {
            get { return mClient; }
        }

        public static bool StartClient(IWindowsClientInterface client)
        {
            mClient = client;
            ClientOSEnv.DeviceTaskScheduler = new PelleNex.DeviceTaskScheduler();
            ClientCtrl.LoginResultHandler = OnLoginResult;

            if (!client.CanStart())
            {
                ClientCtrl.ClientShellState = ClientState.not_running;
                Environment.Exit(99);
                return false;
            }
            ClientCtrl.ClientShellState = ClientState.init_sys;
            client.InitializeNativeClient();
            if (client.HandleCommandLineLogion())
                return true;
            if (!string.IsNullOrEmpty(ClientSettings.CommandTicket) && !string.IsNullOrEmpty(ClientSettings.CommandAP))
            {
                ClientCtrl.CmdLineLogin = true;
                ClientCtrl.ClientShellState = ClientState.login;
                return ClientCtrl.TicketLogin(ClientSettings.CommandAP, ClientSettings.CommandTicket);
            }
            if (!string.IsNullOrEmpty(ClientSettings.CommandAP) && !string.IsNullOrEmpty(ClientSettings.CommandUserName) && ClientSettings.CommandPassword != null)
            {
                ClientCtrl.CmdLineLogin = true;
                ExecuteClientCmd(ClientCmd.SetUserName, ClientSettings.CommandUserName);
                ExecuteClientCmd(ClientCmd.SetAccessPoint, ClientSettings.CommandAP);
                ExecuteClientCmd(ClientCmd.SetPassword, ClientSettings.CommandPassword);
                return ExecuteClientCmd(ClientCmd.StartingCmd, null) == ClientCmdResult.success;
            }
            SavedTokenInfo saved = null;
            if (ClientSettings.AutoLogin)
                saved = CYNOTIASecurity.GetSavedLoginToken();
            ClientCtrl.ClientShellState = ClientState.login;
            if (saved != null && !string.IsNullOrEmpty(saved.Token) && !string.IsNullOrEmpty(saved.AccessPoint))
            {
                mAccessPoint = saved.AccessPoint;
                mUserName = saved.UserName;
                mPersist = true;
                ClientCtrl.AccessPoint = saved.AccessPoint;
                ClientCtrl.LoginMethod = LoginMethod.token;
                ClientCtrl.AddSTAWorkItem(new LoginWork(() => NamespaceAPI.LoginToCloud(saved.AccessPoint, saved.Token), true));
                return true;
            }
            return client.StartCleanLogin();
        }

        /// <summary>
        /// Stops the client: the scheduler, the saved token when asked, and then the shell, which
        /// ends the process (and starts a new one first when Restart).
        /// </summary>
        public static void StopClient(bool DeleteToken, bool Restart)
        {
            try
            {
                PelleNex.TaskScheduler.Stop();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[WindowsClientControl][stop]", ex);
            }
            if (DeleteToken)
                CYNOTIASecurity.DeleteLoginToken();
            ClientCtrl.ClientShellState = ClientState.not_running;
            ClientCtrl.SessionToken = null;
            if (mClient != null)
            {
                mClient.UninitializeNativeClient();
                mClient.StopUIShell(Restart);
            }
        }

        /// <summary>
        /// One login step from the pages. The values are kept until the login command; the login
        /// itself runs on the STA worker and ends in OnLoginResult.
        /// </summary>
        public static ClientCmdResult ExecuteClientCmd(ClientCmd cmd, string Para)
        {
            try
            {
                switch (cmd)
                {
                    case ClientCmd.check_username:
                        if (string.IsNullOrEmpty(Para))
                            return ClientCmdResult.failed;
                        mUserName = Para.Trim();
                        return ClientCmdResult.success;
                    case ClientCmd.check_ap:
                        if (string.IsNullOrEmpty(Para))
                            return ClientCmdResult.failed;
                        mAccessPoint = Para.Trim().TrimEnd('/');
                        // The forgotten-password page opens the portal of the last access point.
                        CSSettings.AddOrUpdateSetting("LastAccessPoint", mAccessPoint, CSSettings.TagLastSession);
                        return ClientCmdResult.success;
                    case ClientCmd.check_pwd:
                        if (Para == null)
                            return ClientCmdResult.failed;
                        mPassword = Para;
                        return ClientCmdResult.success;
                    case ClientCmd.check_autologin:
                        mPersist = string.Compare(Para, "true", true) == 0;
                        return ClientCmdResult.success;
                    case ClientCmd.login:
                        {
                            // The status page shown while a second step is sent waits for that
                            // step's result; no new login starts.
                            if (ClientCtrl.ClientShellState == ClientState.two_factor_login)
                                return ClientCmdResult.success;
                            if (string.IsNullOrEmpty(mUserName) || string.IsNullOrEmpty(mAccessPoint))
                                return ClientCmdResult.failed;
                            string ap = mAccessPoint, un = mUserName, pw = mPassword;
                            ClientCtrl.AccessPoint = ap;
                            ClientCtrl.LoginMethod = LoginMethod.native;
                            ClientCtrl.ClientShellState = ClientState.native_login;
                            mPassword = null;
                            ClientCtrl.AddSTAWorkItem(new LoginWork(() => NamespaceAPI.LoginToCloud(ap, un, pw), false));
                            return ClientCmdResult.success;
                        }
                    case ClientCmd.web_login:
                        {
                            string ap = WebLoginAccessPoint();
                            if (string.IsNullOrEmpty(ap) || string.IsNullOrEmpty(Para))
                                return ClientCmdResult.failed;
                            ClientCtrl.AccessPoint = ap;
                            mAccessPoint = ap;
                            ClientCtrl.LoginMethod = LoginMethod.web;
                            ClientCtrl.ClientShellState = ClientState.web_login;
                            ClientCtrl.AddSTAWorkItem(new LoginWork(() => NamespaceAPI.WebLoginToCloud(ap, Para), false));
                            return ClientCmdResult.success;
                        }
                    case ClientCmd.input_resp:
                        {
                            // "id\ncontent"; "#EMAIL" asks for the code by e-mail instead.
                            int i = Para == null ? -1 : Para.IndexOf('\n');
                            string content = i < 0 ? Para : Para.Substring(i + 1);
                            user.LoginResult last = ClientCtrl.LastLoginResult;
                            if (last == null)
                                return ClientCmdResult.failed;
                            if (content == "#EMAIL")
                            {
                                NamespaceAPIBase.Send2FCodeToEmail(ClientCtrl.AccessPoint, last.SecondAuthToken);
                                return ClientCmdResult.success;
                            }
                            ClientCtrl.FinishSecondAuthLogin(content);
                            return ClientCmdResult.success;
                        }
                    case ClientCmd.toggle_trace:
                        {
                            WndowsClientEnv env = ClientOSEnv.OSEnv as WndowsClientEnv;
                            if (env == null)
                                return ClientCmdResult.no_dest;
                            // The tray menu counts a trace level above 50 as tracing on.
                            env.SetTraceLevel(env.GetTraceLevel() > 50 ? 0u : 100u);
                            return ClientCmdResult.success;
                        }
                    case ClientCmd.toggle_pausesync:
                        // Pausing all syncing: the client goes offline on purpose.
                        TraceCounter.CYNOTIA_IS_FORCE_OFFLINE = !TraceCounter.CYNOTIA_IS_FORCE_OFFLINE;
                        if (ClientOSEnv.DeviceTaskScheduler != null)
                        {
                            if (TraceCounter.CYNOTIA_IS_FORCE_OFFLINE)
                                ClientOSEnv.DeviceTaskScheduler.PauseSyncTask();
                            else
                                ClientOSEnv.DeviceTaskScheduler.ResumeSyncTask();
                        }
                        return ClientCmdResult.success;
                    case ClientCmd.force_sync:
                        // The offline folders are fetched again, and every sync task runs now.
                        foreach (user.NamedValue nv in FileSysDB.GetOfflineFolders() ?? new System.Collections.Generic.List<user.NamedValue>())
                            FileServer.ForceSyncFolder(nv.Value);
                        if (ClientOSEnv.DeviceTaskScheduler != null)
                            ClientOSEnv.DeviceTaskScheduler.StartNowSyncTask();
                        return ClientCmdResult.success;
                    case ClientCmd.retry_sync_taks:
                        PelleNex.TaskScheduler.RetryFailedSubTasks();
                        return ClientCmdResult.success;
                    case ClientCmd.delete_subtask:
                        {
                            // "TaskId\nIndex"
                            string[] ps = (Para ?? "").Split('\n');
                            long index;
                            if (ps.Length != 2 || !long.TryParse(ps[1], out index))
                                return ClientCmdResult.failed;
                            SubTaskMgr.DeleteSubTask(ps[0], index);
                            return ClientCmdResult.success;
                        }
                    case ClientCmd.cancel_login:
                        ClientCtrl.ClientShellState = ClientState.login;
                        return ClientCmdResult.exit_now;
                    default:
                        return ClientCmdResult.no_dest;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[WindowsClientControl][cmd]", ex);
                return ClientCmdResult.excep;
            }
        }

        /// <summary>
        /// The access point a web (single sign-on) login goes to: the one set, else the default
        /// one, else the SSO link's own site.
        /// </summary>
        static string WebLoginAccessPoint()
        {
            if (!string.IsNullOrEmpty(mAccessPoint))
                return mAccessPoint;
            if (!string.IsNullOrEmpty(ClientSettings.DefaultAccessPoint))
                return ClientSettings.DefaultAccessPoint.TrimEnd('/');
            Uri u;
            if (!string.IsNullOrEmpty(BrandingMgrBase.SSOLink) && Uri.TryCreate(BrandingMgrBase.SSOLink, UriKind.Absolute, out u))
                return u.GetLeftPart(UriPartial.Authority);
            return null;
        }

        class LoginWork : AsyncWorkItem
        {
            readonly Func<user.LoginResult> mLogin;
            readonly bool mSavedToken;

            public LoginWork(Func<user.LoginResult> login, bool savedToken)
            {
                mLogin = login;
                mSavedToken = savedToken;
            }

            public void DoWork()
            {
                user.LoginResult lr = mLogin();
                if (mSavedToken && (lr == null || !lr.Success))
                {
                    // A saved token that no longer works goes to the login pages.
                    CYNOTIASecurity.DeleteLoginToken();
                    if (mClient != null)
                        mClient.StartCleanLogin();
                    return;
                }
                OnLoginResult(lr);
            }
        }

        /// <summary>
        /// A finished login: the session on success, the second step when the server asks for
        /// one, else the failure text to the page on show.
        /// </summary>
        public static void OnLoginResult(user.LoginResult lr)
        {
            if (lr != null && lr.Success && !string.IsNullOrEmpty(lr.SessionToken))
            {
                if (ClientCtrl.ClientShellState == ClientState.Started)
                    return;
                if (mPersist && !string.IsNullOrEmpty(mAccessPoint))
                    CYNOTIASecurity.SaveLoginToken(mAccessPoint, lr.UserName ?? mUserName, lr.SessionToken);
                // No second step is pending any more.
                ClientCtrl.LastLoginResult = null;
                ClientCtrl.ClientShellState = ClientState.login;
                SendShellCmd((int)ClientShellCmd.login_done, null);
                ClientOSEnv.OnLoginDone(lr);
                return;
            }
            if (lr != null && !string.IsNullOrEmpty(lr.SecondAuthToken))
            {
                ClientCtrl.ClientShellState = ClientState.two_factor_login;
                ClientCtrl.LoginMethod = LoginMethod.second_step;
                ClientCtrl.LastLoginResult = lr;
                if (mClient != null)
                    mClient.StartSecondAuthLogin(lr);
                return;
            }
            ClientCtrl.ClientShellState = ClientState.login_failed;
            // A failure that carries the two-step setup link (Context1) goes to the program's page
            // that offers the setup.
            if (lr != null && !string.IsNullOrEmpty(lr.Context1) && mClient != null)
            {
                mClient.OnLoginFailedWith2FAConfig(lr);
                return;
            }
            string reason = lr == null || string.IsNullOrEmpty(lr.Reason) ? "No reply from the server" : lr.Reason;
            if (ClientCtrl.LoginMethod == LoginMethod.second_step || ClientCtrl.CmdLineLogin || ShellCmdSink == null)
            {
                if (mClient != null)
                {
                    mClient.OnLoginFailed(new WOSRESULT(1, reason));
                }
                return;
            }
            // The page keeps its own "Login Failed" title; the server's reason is the text, sent
            // as the body so the page also sees a "###<link>" two-step setup request.
            SendShellCmd((int)ClientShellCmd.msg_body, reason);
            SendShellCmd((int)ClientShellCmd.login_failed, null);
        }

        public static void SendShellCmd(int Cmd, string Para)
        {
            Action<int, string> sink = ShellCmdSink;
            if (sink != null)
                sink(Cmd, Para);
        }

        /// <summary>
        /// The core's login is done: the session is set and the shell starts.
        /// </summary>
        public static bool OnLoginDone(user.LoginResult lr)
        {
            ClientCtrl.SessionToken = lr.SessionToken;
            ClientCtrl.SessionUserId = lr.UserId;
            ClientCtrl.SessionUserName = string.IsNullOrEmpty(lr.UserName) ? mUserName : lr.UserName;
            if (string.IsNullOrEmpty(ClientCtrl.InstanceId))
                ClientCtrl.InstanceId = ClientCtrl.GetInstanceId();
            // The device policy (drive letter, tray options, backup switch ...) the shell reads,
            // then the drive's label and the audit-trace purge it sets.
            ClientPolicySettings.LoadClientPolicySettings();
            ClientPolicySettings.LoadPolicySettings();
            ClientCtrl.LastLoginResult = null;
            ClientCtrl.ClientShellState = ClientState.Started;
            try
            {
                PelleNex.TaskScheduler.Start();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[WindowsClientControl][scheduler]", ex);
            }
            return mClient == null || mClient.StartUIShell();
        }

        /// <summary>
        /// Keeps the current app-proxy token (NamespaceAPIBase.AppProxyToken) for the next start.
        /// </summary>
        public static void SetAppProxyToken()
        {
            if (!string.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                CYNOTIASecurity.SaveAppProxyToken(NamespaceAPIBase.AppProxyToken);
        }

        // ------------------------------------------------------------------
        // The virtual drive. Mounting it is the file-system driver's work; this stand-in maps
        // the letter onto the signed-in user's cache folder with subst.
        // ------------------------------------------------------------------

        static string DriveFolder
        {
            get
            {
                return Path.Combine(CYNOTIASystemInfo.ProfileCachePathRoot, "drive");
            }
        }

        public static void MountClientDefaltDrive(string Drive)
        {
            string letter = Drive.TrimEnd('\\', ':');
            try
            {
                Directory.CreateDirectory(DriveFolder);
                RunSubst(letter + ": \"" + DriveFolder + "\"");
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[WindowsClientControl][mount]", ex);
            }
            TraceCounter.SetDriveLetter(letter);
        }

        public static void UnMountClientDrive()
        {
            string letter = TraceCounter.GetDriveLetter();
            if (string.IsNullOrEmpty(letter))
                return;
            try
            {
                RunSubst(letter + ": /D");
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[WindowsClientControl][unmount]", ex);
            }
            TraceCounter.SetDriveLetter(null);
        }

        static void RunSubst(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("subst.exe", args);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
                p.WaitForExit(10000);
        }

        public static void OpenClientDrive()
        {
            string letter = TraceCounter.GetDriveLetter();
            if (string.IsNullOrEmpty(letter))
                return;
            OpenFolder(letter + ":\\");
        }

        /// <summary>
        /// A cloud path ("/a/b.txt", as the tray's recent files give it) is opened on
        /// the mounted drive.
        /// </summary>
        static string OnDrive(string ItemPath)
        {
            string letter = TraceCounter.GetDriveLetter();
            if (ItemPath != null && ItemPath.StartsWith("/") && !string.IsNullOrEmpty(letter))
                return letter + ":" + ItemPath.Replace('/', '\\');
            return ItemPath;
        }

        public static void OpenFile(string FilePath)
        {
            Process.Start(new ProcessStartInfo(OnDrive(FilePath)) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens the folder; for a file, its folder with the file selected.
        /// </summary>
        public static void OpenFolder(string FolderPath)
        {
            string p = OnDrive(FolderPath);
            string args = File.Exists(p) ? "/select,\"" + p + "\"" : "\"" + p + "\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }

        /// <summary>
        /// Refreshes the folder's listing from the cloud (the sync engine's task for it).
        /// </summary>
        public static void ForceRefresh(string FolderPath)
        {
            FileServer.ForceRefresh(FolderPath);
        }
    }
}
