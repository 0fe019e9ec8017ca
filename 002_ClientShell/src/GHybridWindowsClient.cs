/*
 * Implements the Windows desktop client behind the client interfaces. It decides whether this
 * process may start, switches the login pages, and brings the mounted drive and tray UI up and
 * down. The constructor sets process-wide settings that CanStart and StartUIShell rely on. Most
 * work that touches WPF objects is handed to the application's Dispatcher at Background priority,
 * so most methods return before the page change, tray update or token setup happens. Two named
 * mutexes held in fields mark a running instance for the life of the process.
 */
using System;
using System.Linq;
using GladWinCoreLib;
using PelleNex;
using System.Windows;
using Microsoft.Win32;

using System.Threading;
using user;
using ClientShell;

namespace ClientShell
{
    public class GHybridWindowsClient: IWindowsClientInterface, PelleNex.IGladClientInterface
    {
        /// <summary>
        /// Cast from the Window given to the constructor. Page switches and hiding go through it,
        /// from Dispatcher callbacks everywhere except StopUIShell.
        /// </summary>
        private MainWindow mMainWnd;

        /// <summary>
        /// Owned single-instance mutex; keeping it in a field keeps the Mutex object alive, so
        /// ownership lasts until the process exits.
        /// </summary>
        private Mutex mClientMut = null;
        /// <summary>
        /// Second named mutex, taken in StartUIShell and not released explicitly anywhere in this
        /// class.
        /// </summary>
        private Mutex mUPClientMut = null;
        /// <summary>
        /// The constructor fixes this process as a non-server client using the per-user profile
        /// folder "gteamclient". It must run before anything reads ClientSettings.RunasClient or
        /// CYNOTIASystemInfo.
        /// </summary>
        public GHybridWindowsClient(Window main)
        {
            // Throws InvalidCastException if the window is not a MainWindow.
            mMainWnd = (MainWindow)main;
            ClientSettings.RunasClient = true;
            CYNOTIASystemInfo.IsServer = false;
            CYNOTIASystemInfo.RoamingProfile = false;
            CYNOTIASystemInfo.ProfilePathName = "gteamclient";

            BrandingMgrBase.ProductName = ClientShell.Properties.Resources.ProductName;
            GTrace.TraceI("[HybridWCInstance]Start" + ClientOSEnv.ProfilePathRoot + "," + System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
        public bool CanStart()
        {
            GTrace.TraceI("[HybridWCInstance][Canstart]");
            // A running server agent service blocks the client outright, before any mutex is
            // tried.
            if (WinOSCore.ServiceIsRuning("gladgroupsvc") || WinOSCore.ServiceIsRuning("ServerAgentService"))
            {
                System.Windows.MessageBox.Show("Server agent process detected, you can not run windows client");
                return false;
            }
            try
            {
                // Each pass tries to create and own the named mutex; createdNew false means
                // another process holds it. Waits grow by 500 ms per pass (500, 1000, 1500 ms) and
                // follow even the last failed try. With a count of 60 the sleeps total 915,000 ms,
                // about 15 minutes, while the default of 1 costs one 500 ms wait.
                int index = 0;
                //open mutex
                while (index < ClientSettings.ClientStartConflictRetryCount)
                {
                    try
                    {
                        bool result = false;
                        mClientMut = new Mutex(true, "IOSGUISHELLMUTEX", out result);
                        if (result)
                            return true;

                        // Closing the unowned handle matters: if this process kept it, the named
                        // mutex would outlive the other instance and every later try would still
                        // report createdNew false.
                        mClientMut.Dispose();
                        mClientMut = null;
                    }
                    catch (Exception)
                    {
                    }

                    try { System.Threading.Thread.Sleep(index * 500 + 500); }
                    catch (Exception) { }
                    index++;
                }

                GTrace.TraceW("[HybridWCInstance][Canstart]already stated");

                // Only with the default single attempt is the drive check made. If TraceCounter
                // reports a drive letter, the client drive is opened and this process exits with
                // code 99 instead of showing the message.
                if (ClientSettings.ClientStartConflictRetryCount == 1)
                {
                    TraceCounterWin.Initialize(ClientSettings.RunasClient);
                    try
                    {
                        string sDrive = PelleNex.TraceCounter.GetDriveLetter();
                        if (!string.IsNullOrEmpty(sDrive))
                        {
                            WindowsClientControl.OpenClientDrive();
                            System.Environment.Exit(99);
                            return false;
                        }
                    }
                    catch(Exception)
                    {
                    }
                }
                System.Windows.MessageBox.Show("There is already an instance of client running");
            }
            catch (Exception e)
            {
                GTrace.TraceException("[HybridWCInstance][Canstart]", e);
            }
            return false;
        }

        public bool OnCheckAccessPoint(string AccessPoint, string DomainId, string st)
        {
            // Only access points whose lowercased text contains msappproxy.net are taken. For
            // those, token setup is queued and true returns at once, so callers cannot assume the
            // token is ready yet.
            if (string.IsNullOrEmpty(AccessPoint) || !AccessPoint.ToLower().Contains("msappproxy.net"))
                return false;
            //
            //set up app proxy token first
            //

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                ClientShellControl.SetUpAppProxyToken(AccessPoint, DomainId, st);
            }));

            return true;
        }

        public bool HandleCommandLineLogion()
        {
            try
            {
                // A ticket with an access point is tried first, and TicketLogin's result is
                // returned.
                if (!string.IsNullOrEmpty(ClientSettings.CommandTicket) && !string.IsNullOrEmpty(ClientSettings.CommandAP))
                {
                    ClientCtrl.CmdLineLogin = true;
                    return ClientCtrl.TicketLogin(ClientSettings.CommandAP, ClientSettings.CommandTicket);
                }

                // The password path only queues AsyncNativeLoginWorker, so true reports the
                // queueing, not the login outcome; incomplete data or an exception gives false.
                if (!string.IsNullOrEmpty(ClientSettings.CommandUserName) && !string.IsNullOrEmpty(ClientSettings.CommandAP) && !string.IsNullOrEmpty(ClientSettings.CommandPassword))
                {
                    ClientCtrl.CmdLineLogin = true;
                    ClientCtrl.AddSTAWorkItem(new AsyncNativeLoginWorker(ClientSettings.CommandAP, ClientSettings.CommandUserName, ClientSettings.CommandPassword));
                    return true;
                }
            }
            catch(Exception)
            {
            }

            return false;
        }
        public bool StartCleanLogin()
        {
            GTrace.TraceI("[HybridWCInstance][CleanLogin][1]");
            // Clearing it keeps a LoginResult stored earlier by StartSecondAuthLogin from being
            // seen by the new login.
            ClientCtrl.LastLoginResult = null;

            string SSOLabel = BrandingMgrWin.GetGladBrandingSetting(219) as string;
            string SSOLink = BrandingMgrWin.GetGladBrandingSetting(220) as string;
            // Web login is chosen only when branding values 219 and 220 are both non-empty
            // strings. A missing value, or one that is not a string, falls back to the native user
            // name page.
            if (!string.IsNullOrEmpty(SSOLabel) && !string.IsNullOrEmpty(SSOLink))
                return StartWebLogin(SSOLabel, SSOLink);
            return StartNativeLogin();
        }
        public bool StartSecondAuthLogin(user.LoginResult lr)
        {
            ClientCtrl.LoginMethod = PelleNex.LoginMethod.Native2FA;
            // The first-factor result is kept on ClientCtrl for the second step; true returns
            // before the input page is shown.
            ClientCtrl.LastLoginResult = lr;

            //start 2fa login page
             Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                mMainWnd.SetMainWndPage(new LoginGetInput(mMainWnd));
            }));
             return true;
            
        }
        public void OnLoginFailedWith2FAConfig(user.LoginResult lr)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                mMainWnd.SetMainWndPage(new LoginFailedPage(mMainWnd, new LoginUserNamePage(mMainWnd), BrandingMgrWin.GetUIString("Login Failed", 11), lr.Reason ,lr.Context1));
            }));
        }

        public void OnLoginFailed(PelleNex.WOSRESULT wResult)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                mMainWnd.SetMainWndPage(new LoginFailedPage(mMainWnd,new LoginUserNamePage(mMainWnd), BrandingMgrWin.GetUIString("Login Failed", 11), wResult.Reason, null));
            }));
        }
        public bool StartUIShell()
        {
            GTrace.TraceI("[HybridWCInstance][StartUIShell]");

            // Backups are initialized and the second mutex is taken before mounting, so both
            // happen even when the mount fails.
            BackupMgr.Initalize();

            mUPClientMut = new Mutex(true, "IOSGUISHELLUPMUTEX");
            
            //
            //get the drive movement first
            //
            PelleNex.WOSRESULT rst = FileServer.Mount("M");
            
            // A failed mount of drive M stops start-up. Driver installation is queued on the UI
            // thread and false is returned, without running the startup script or showing the
            // tray.
            if (!rst.Success)
            {
                
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    ClientShellControl.InstallGladrDriver();
                }));
                

                return false;
            }

            // Runs only after a successful mount and before the UI is branded.
            ClientShellControl.RunStartupScript();

            // Queued, so the balloon messages below may be issued before this action has shown the
            // tray icon.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                mMainWnd.HideMain();
                BrandingMgr.BrandClientShell(mMainWnd);

                BrandingMgrWin.BrandMountedDrive();

                SystrayIcon.Show();
            }));
            try
            {
                // An offline start gets a one-line balloon; online gets text plus title. Both show
                // for 5000 ms, and errors are only traced so start-up continues.
                if (TraceCounter.CYNOTIA_IS_OFFLINE_EX)
                    SystrayIcon.ShowBallonMessage(BrandingMgrWin.GetUIString("Started in offline mode", 719), null, 5000);

                else
                    SystrayIcon.ShowBallonMessage(BrandingMgrWin.GetUIString("Double-click to open drive", 717), BrandingMgrWin.GetUIString("System is online", 718), 5000);

                SystrayIcon.StopAnimation();
            }
            catch (Exception e1)
            {
                GTrace.TraceI("show msg exception:" + e1.ToString().Replace("\n", "\n[cshell]"));
            }

            // The drive opens only when OpenDriveUponStart is on (default true), HideHomeDrive is
            // off (default false) and a drive letter is found.
            if (PelleNex.CYNOTIASettings.GetBoolean("OpenDriveUponStart", true))
            {
                if (!PelleNex.CYNOTIASettings.GetBoolean("HideHomeDrive", false))
                {
                    try
                    {
                        string sDrive = PelleNex.TraceCounter.GetDriveLetter();
                        if (!string.IsNullOrEmpty(sDrive))
                            WindowsClientControl.OpenClientDrive();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Off unless EnableOutlookAddin is set; installation runs later on the STA worker, not
            // here.
            if (PelleNex.CYNOTIASettings.GetBoolean("EnableOutlookAddin", false))
            {
                ClientCtrl.AddSTAWorkItem(new AsyncOutlookPluginInstaller());
            }

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                CommandWindow.Create();
            }));

            // True means the drive is mounted and start-up finished here; the queued UI steps may
            // still be pending.
            return true;
        }

        public void StopUIShell(bool Restart)
        {
            GTrace.TraceI("[HybridWCInstance][StopUIShell]");
            // The shutdown script runs before the drive branding is removed and the drive
            // unmounted. Hiding is done directly rather than through the Dispatcher, and its
            // errors are ignored.
            ClientSettings.NoClose = false;

            ClientShellControl.RunShutDownScript();

            BrandingMgrWin.RemoveDriveBranding();

            FileServer.Unmount();

            try
            {
                mMainWnd.HideMain();
                GladWinCoreLib.SystrayIcon.Hide();
            }
            catch (Exception)
            {
            }

            // The replacement process starts while this one still holds the single-instance mutex.
            // Exit then releases the mutex, which the new process waits for through its long
            // StartWait.
            if (Restart)
                RestartClientShell();

            // Exits with code 99 on every path, so this method does not return to its caller.
            System.Environment.Exit(99);
        }




        public void ShowNotificationMessage(string Msg)
        {
            SystrayIcon.ShowBallonMessage (Msg, null, 5000);
        }
        /// <summary>
        /// Unlike the ClientSDK methods, these instance methods always act in-process, with no
        /// RunasClient check.
        /// </summary>
        public void ExitClient()
        {
            ClientShellControl.ShutdownClient(false);
        }
        public void ForceExitClient()
        {
            ClientShellControl.ShutdownClient(true);

        }
        public void LogoutClient(bool force)
        {
            ClientShellControl.LogoutClient(force);
        }
        public void RestartClientShell()
        {
            //start a waiting mode

            System.Diagnostics.ProcessStartInfo StartInfo;
            System.Diagnostics.Process ExternalProcess = null;

            try
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo();

                StartInfo.CreateNoWindow = false;
                StartInfo.RedirectStandardOutput = false;
                StartInfo.RedirectStandardInput = false;
                StartInfo.UseShellExecute = false;

                // Matches the StartWait setting that ConfigureClient turns into
                // ClientStartConflictRetryCount, so the new process gets up to 60 mutex tries
                // while this one shuts down.
                StartInfo.Arguments = " \"StartWait:60\" ";

                // Relaunches the executing assembly itself without shell execute.
                StartInfo.FileName = System.Reflection.Assembly.GetExecutingAssembly().Location;

                ExternalProcess = new System.Diagnostics.Process();
                ExternalProcess.StartInfo = StartInfo;
                ExternalProcess.EnableRaisingEvents = false;
                ExternalProcess.Start();

            }
            catch (Exception ex)
            {
                // Launch failures are shown to the user but not rethrown, so StopUIShell still
                // exits afterwards.
                System.Windows.MessageBox.Show("failed to launch:" + ex.Message);
            }
        }
        private bool StartNativeLogin()
        {
            try
            {
                ClientCtrl.LoginMethod = LoginMethod.Native;
                GTrace.TraceI("[HybridWCInstance][Native]");

                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    mMainWnd.SetMainWndPage(new LoginUserNamePage(mMainWnd));
                }));

                return true;
            }
            catch (Exception e2)
            {
                GTrace.TraceException("[HybridWCInstance][Native]", e2);
            }
            // True is returned whether or not queuing the page succeeded.
            return true;
        }

        public bool StartWebLogin(string SSOLabel, string SSOLink)
        {
            try
            {
                // Branding value 224 chooses the browser below; only the text "true", in any case,
                // selects the default browser.
                string UseDefaultBrowser = BrandingMgrWin.GetGladBrandingSetting(224) as string;

                BrandingMgrBase.SSOLink = SSOLink;
                ClientCtrl.LoginMethod = LoginMethod.Web;


                GTrace.TraceI(string.Format("[HybridWCInstance][Web]{0}", SSOLink));

                // This match is case-sensitive, unlike the lowercased check in OnCheckAccessPoint.
                // If no app proxy token is held yet, token setup is queued with only the scheme
                // and host of SSOLink (port, path and query dropped), and the login page is left
                // to that setup.
                if (SSOLink.Contains("msappproxy.net"))
                {
                    //
                    // need collect credential
                    //
                    if (string.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                    {
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            GTrace.TraceI(string.Format("[HybridWCInstance][Web]{0}, missing api token", SSOLink));

                            Uri localuri = new Uri(SSOLink);
                            string APHostLink = string.Format("{0}://{1}", localuri.Scheme, localuri.DnsSafeHost);

                            GTrace.TraceI(string.Format("[HybridWCInstance][Web]{0}, missing api token,{1}", SSOLink, APHostLink));
                            ClientShellControl.SetUpAppProxyTokenBeforeWebLogin(APHostLink, SSOLabel, SSOLink);

                        }));
                        return true;
                    }
                }
                GTrace.TraceI(string.Format("[HybridWCInstance][Web]{0}, has api token or no need", SSOLink));

                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    if (string.IsNullOrEmpty(UseDefaultBrowser) || string.Compare(UseDefaultBrowser, "true", true) != 0)
                    {
                        GTrace.TraceI("[StartWebLogin][no default browser]");
                        mMainWnd.SetMainWndPage(new WebLoginPage(mMainWnd, null));

                    }
                    else
                    {
                        GTrace.TraceI("[StartWebLogin][use default browser]");
                        // A fresh GUID links the external browser session to the status page: it
                        // is appended as lsid to SSOLink and passed to WebLoginStatus.
                        string loginSessionId = Guid.NewGuid().ToString();

                        System.Diagnostics.Process.Start(BrandingMgrBase.SSOLink + "&lsid=" + loginSessionId);

                        //
                        // GoTo WebLoginStatus.xaml
                        //
                        mMainWnd.SetPage(new WebLoginStatus(mMainWnd, loginSessionId));
                    }
                    return;
                }));
            }
            catch (Exception e2)
            {
                GTrace.TraceI("[Native]exce:" + e2.Message);
            }
            // Errors are only traced; true is returned on every path.
            return true;
        }

        public bool InitializeNativeClient()
        {
            GTrace.TraceI("[HybridWCInstance][InitNativeClient]");
            try
            {
                try
                {
                    string value = CommonUtils.GetGladRegValue("TerminalServerMode") as string;
                    // Only a registry value equal to "True", ignoring case, sets counter 71; a
                    // missing value or read error leaves it untouched.
                    if (!string.IsNullOrEmpty(value) && string.Compare(value, "True", true) == 0)
                        TraceCounter.SetCounter(71, 1);

                }
                catch (Exception)
                {
                }
                // NoAutoLogon hides the auto-login option and also forces AutoLogin off,
                // overriding any earlier AutoLogin setting.
                ClientSettings.ShowAutoLogin = !PelleNex.CYNOTIASettings.GetBoolean("NoAutoLogon", false);
                if (!ClientSettings.ShowAutoLogin)
                    ClientSettings.AutoLogin = false;

                GTrace.TraceI("[HybridWCInstance][InitNativeClient]done");

                return true;
            }
            catch (Exception e)
            {
                GTrace.TraceException("[HybridWCInstance][InitNativeClient]", e);
            }

            return false;
        }


        public bool UninitializeNativeClient()
        {
            GTrace.TraceI("[HybridWCInstance][UnintnativeClient]");
            // Hiding is queued and true returns immediately; failures inside the queued action are
            // swallowed.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    mMainWnd.HideMain();
                    GladWinCoreLib.SystrayIcon.Hide();
                }
                catch (Exception)
                {
                }
            }));
            return true;
        }
    }
}
