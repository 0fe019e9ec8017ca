/*
 * Binds the Windows desktop client to the shared client libraries and runs its lifecycle.
 * GWindowsClient supplies the interface callbacks for that lifecycle: the single-instance check,
 * choosing and showing login pages, starting the shell and mounting the drive, and tearing
 * everything down. WCShellControl holds the static entry point StartClient, which builds
 * GWindowsClient before handing it to GladWinCoreLib.WindowsClientControl.StartClient, so the
 * constructor's environment binding and table setup always run first. It also holds the exit and
 * sign-out confirmations, the start-up and shut-down scripts, network tracking and the app proxy
 * token. Both classes share state through static PelleNex and ClientShell settings, and they queue
 * all window work to the WPF dispatcher with BeginInvoke. A generated resource and settings pair
 * and a named shared-memory wrapper complete the file.
 */
namespace WindowsClientShell {
    /// <summary>
    /// GWindowsClient
    /// </summary>
    public class GWindowsClient : GladWinCoreLib.IWindowsClientInterface, PelleNex.IGladClientInterface {
        
        /// <summary>
        /// The window passed to StartClient, kept so StartUIShell can brand it on the UI thread
        /// once the shell starts.
        /// </summary>
        private System.Windows.Window mMainWnd;
        
        /// <summary>
        /// mClientMut
        /// </summary>
        private System.Threading.Mutex mClientMut = null;
        
        /// <summary>
        /// mUPClientMut
        /// </summary>
        private System.Threading.Mutex mUPClientMut = null;
        
        /// <summary>
        /// mWCEnv
        /// </summary>
        private ClientShell.WndowsClientEnv mWCEnv = new ClientShell.WndowsClientEnv();
        
        /// <summary>
        /// GWindowsClient Constructor
        /// </summary>
        public GWindowsClient(System.Windows.Window main) {
            this.mMainWnd = main;
            // The environment is initialized before SetOSEnvImpl publishes it, so readers of
            // PelleNex.ClientOSEnv.OSEnv get a ready object. OnNetworkChange only updates the
            // offline flag once this has run.
            mWCEnv.Initialize();
            ClientShell.ClientSettings.RunasClient = true;
            PelleNex.ClientOSEnv.SetOSEnvImpl(mWCEnv);
            // The client-wide tables of the profile, once the platform is bound.
            PelleNex.CSSettings.Initialize();
            PelleNex.CYNOTIASettings.Initialize();
            PelleNex.ScheduledTasks.Initialize();
            PelleNex.RecentItemsTable.Initialize();
            // These system-info values mark the process as a client without a roaming profile and
            // name its profile path. They are set only after the settings, task and recent-item
            // tables above have been initialized.
            ClientShell.CYNOTIASystemInfo.IsServer = false;
            ClientShell.CYNOTIASystemInfo.RoamingProfile = false;
            ClientShell.CYNOTIASystemInfo.ProfilePathName = "gteamclient";
            // The product name comes from the resources below, and a missing resource entry yields
            // null here.
            PelleNex.BrandingMgrBase.ProductName = WindowsClientShell.Properties.Resources.ProductName;
        }
        
        /// <summary>
        /// CanStart
        /// </summary>
        public bool CanStart() {
            System.Diagnostics.Trace.WriteLine("[WCInstance][Canstart]");
            // While either named Windows service is running, the user is told and start-up is
            // refused before any mutex is touched.
            if ((ClientShell.WinOS.ServiceIsRuning("gladgroupsvc") || ClientShell.WinOS.ServiceIsRuning("ServerAgentService"))) {
                System.Windows.MessageBox.Show("Server agent process detected, you can not run windows client");
                return false;
            }
            try {
                int retryCnt = 0;
                // Each pass tries to take the machine-wide instance mutex. A pass that fails, or
                // that throws, waits longer before the next try, up to
                // ClientStartConflictRetryCount attempts.
                while ((retryCnt < ClientShell.ClientSettings.ClientStartConflictRetryCount)) {
                    try {
                        bool isNew = false;
                        // isNew is true only when no other process holds this name. The mutex is
                        // then kept in mClientMut, so the name stays taken for the life of this
                        // instance. When the name already exists, the handle is disposed and the
                        // field cleared, so a later pass starts fresh.
                        this.mClientMut = new System.Threading.Mutex(true, "IOSGUISHELLMUTEX", out isNew);
                        if (isNew) {
                            return true;
                        }
                        else {
                            System.Diagnostics.Trace.WriteLine("[WCInstance][Canstart]not new");
                            this.mClientMut.Dispose();
                            this.mClientMut = null;
                        }
                    }
                    catch (System.Exception ex) {
                        // An exception while creating the mutex counts as a failed attempt, and
                        // the loop still goes on to its wait.
                        System.Diagnostics.Trace.WriteLine(("[WCInstance][Canstart]" + ex.ToString()));
                    }
                    try {
                        // The wait grows by 500 ms per attempt and also happens after the last
                        // one. With a retry count of 3, the waits are 500, 1000 and 1500 ms, which
                        // is 3 seconds before giving up.
                        System.Threading.Thread.Sleep(((retryCnt * 500) 
                                        + 500));
                    }
                    catch (System.Exception ) {
                    }
                    retryCnt = (retryCnt + 1);
                }
                System.Diagnostics.Trace.WriteLine("[WCInstance][Canstart]already stated");
                // Only when a single attempt is configured does the losing launch open the drive
                // of the client that is already running. It does so if a drive letter is recorded,
                // then still returns false, and any error there is ignored.
                if ((ClientShell.ClientSettings.ClientStartConflictRetryCount == 1)) {
                    try {
                        string driveLetter = PelleNex.TraceCounter.GetDriveLetter();
                        if ((string.IsNullOrEmpty(driveLetter) == false)) {
                            GladWinCoreLib.WindowsClientControl.OpenClientDrive();
                        }
                    }
                    catch (System.Exception ) {
                    }
                }
            }
            catch (System.Exception ex) {
                System.Diagnostics.Trace.WriteLine(("[WCInstance][Canstart]" + ex.ToString()));
            }
            // False is reached when every attempt found the mutex taken, or when the loop itself
            // threw.
            return false;
        }
        
        /// <summary>
        /// OnCheckAccessPoint
        /// </summary>
        public bool OnCheckAccessPoint(string AccessPolint, string DomainId, string st) {
            // Only app proxy access points are handled (as 002's client did). The token is set up
            // later on the UI thread, so true means "queued", not "done".
            if (string.IsNullOrEmpty(AccessPolint) || !AccessPolint.ToLower().Contains("msappproxy.net")) {
                return false;
            }
            ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() => {
                WCShellControl.SetUpAppProxyToken(AccessPolint, DomainId, st);
            }));
            return true;
        }
        
        /// <summary>
        /// StartCleanLogin
        /// </summary>
        public bool StartCleanLogin() {
            System.Diagnostics.Trace.WriteLine("[WCInstance][CleanLogin]");
            // Clearing the previous result keeps a later second-auth step or Send2FACodeToEmail
            // from reading a stale login result.
            PelleNex.ClientCtrl.LastLoginResult = null;
            string ssoLabel = ClientShell.BrandingMgrWin.GetGladBrandingSetting(219) 
                        as string;
            string ssoLink = ClientShell.BrandingMgrWin.GetGladBrandingSetting(220) 
                        as string;
            // Web login is chosen only when both branding values are non-empty strings. A missing
            // value, a non-string value (the as casts give null) or an empty one falls back to the
            // username page.
            if ((((ssoLabel == null
                        | ssoLink == null)
                        | string.IsNullOrEmpty(ssoLabel))
                        | string.IsNullOrEmpty(ssoLink))) {
                return this.StartNativeLogin();
            }
            else {
                return this.StartWebLogin(ssoLabel, ssoLink);
            }
        }
        
        /// <summary>
        /// StartSecondAuthLogin
        /// </summary>
        public bool StartSecondAuthLogin(user.LoginResult lr) {
            // The method and result are recorded first because Send2FACodeToEmail later reads
            // LastLoginResult.SecondAuthToken. The page itself is built on the UI thread, and true
            // is returned at once.
            PelleNex.ClientCtrl.LoginMethod = PelleNex.LoginMethod.CYNOTIA_LOGIN_SECOND_AUTH;
            PelleNex.ClientCtrl.LastLoginResult = lr;
            ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                ClientShell.StylessWindow window = ClientShell.StylessWindow.GetSingleton();
                window.ShowPage(new ClientShell.LoginGetInput(window), 520, 620);
            }));
            return true;
        }
        
        /// <summary>
        /// OnLoginFailedWith2FAConfig
        /// </summary>
        public void OnLoginFailedWith2FAConfig(user.LoginResult lr) {
            ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                ClientShell.StylessWindow window = ClientShell.StylessWindow.GetSingleton();
                // The failure page gets a fresh username page, the localized title, the reason and
                // lr.Context1 for the second-factor case.
                window.ShowPage(new ClientShell.LoginFailedPage(window, new ClientShell.LoginUserNamePage(window), ClientShell.BrandingMgrWin.GetUIString("Login Failed", 11), lr.Reason, lr.Context1), 520, 620);
            }));
        }
        
        /// <summary>
        /// OnLoginFailed
        /// </summary>
        public void OnLoginFailed(PelleNex.WOSRESULT wResult) {
            ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                ClientShell.StylessWindow window = ClientShell.StylessWindow.GetSingleton();
                // This is the same failure page as for a 2FA configuration failure, but it takes
                // the reason from the WOSRESULT and passes no context value.
                window.ShowPage(new ClientShell.LoginFailedPage(window, new ClientShell.LoginUserNamePage(window), ClientShell.BrandingMgrWin.GetUIString("Login Failed", 11), wResult.Reason, null), 520, 620);
            }));
        }
        
        /// <summary>
        /// StartUIShell
        /// </summary>
        public bool StartUIShell() {
            System.Diagnostics.Trace.WriteLine("[WCInstance][StartUIShell]");
            // The login window is hidden before any shell setup, and branding is loaded for the
            // signed-in access point before the branding calls later in this method.
            ClientShell.StylessWindow.HideSingleton();
            ClientShell.BrandingMgrWin.LoadGladBrandingSettings(PelleNex.ClientCtrl.AccessPoint);
            ClientShell.BackupMgr.Initalize();
            // The user's settings (a remote backup switch reads its backup sources from them).
            PelleNex.CYNOTIAUserSettings.Initialize(PelleNex.CommonDefs.LeagcyBackupSetName);
            // A second named mutex is created initially owned and held in mUPClientMut while the
            // shell runs.
            this.mUPClientMut = new System.Threading.Mutex(true, "IOSGUISHELLUPMUTEX");
            string drive = PelleNex.CYNOTIASettings.GetString("MappedDriveName") 
                        as string;
            string driveFullPath = "M:\\";
            // The MappedDriveName setting picks the letter, with M as the default. For example,
            // the setting "G" gives "G:\".
            if (((drive != null) 
                        && (drive.Length != 0))) {
                driveFullPath = (drive + ":\\");
            }
            System.Collections.Generic.Dictionary<string, System.IO.DriveInfo> drives = GetDriveLetters();
            // If the wanted root already exists, the letters are scanned from Z down to A and the
            // first free one is taken. For example, with G: and Z: in use, "G:\" becomes "Y:\". If
            // every letter is in use, the taken path is kept unchanged.
            if (drives.ContainsKey(driveFullPath)) {
                System.Char driveLetter = 'Z';
                for (; (driveLetter >= 'A'); driveLetter = (System.Char)(driveLetter - 1)) {
                    if ((drives.ContainsKey((driveLetter + ":\\")) == false)) {
                        driveFullPath = (driveLetter + @":\");
                        break;
                    }
                }
            }
            // The shell flag counter is set before the drive is mounted.
            PelleNex.TraceCounter.SetCounter(PelleNex.CommonDefs.CYNOTIA_IS_WCSHELL, 1);
            // The mount call gets the bare "X:" form, so "Y:\" becomes "Y:".
            driveFullPath = driveFullPath.TrimEnd(new char[] {
                        '\\'});
            System.Diagnostics.Trace.WriteLine(("[WCInstance][StartUIShell]drv:" + driveFullPath));
            GladWinCoreLib.WindowsClientControl.MountClientDefaltDrive(driveFullPath);
            // The start-up script runs only after the mount, so it can use the drive, and the
            // shell does not wait for it.
            WCShellControl.RunStartupScript();
            ClientShell.BrandingMgrWin.BrandMountedDrive();
            ClientShell.WinOS.ReloadIcons();
            ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                ClientShell.BrandingMgr.BrandClientShell(mMainWnd);
                ClientShell.SystrayIcon.Show();
            }));
            try {
                // The offline balloon shows a single line. The online balloon adds a title, and
                // both stay for 5000 ms.
                if (PelleNex.TraceCounter.CYNOTIA_IS_OFFLINE_EX) {
                    ClientShell.SystrayIcon.ShowBallonMessage(ClientShell.BrandingMgrWin.GetUIString("Started in offline mode", 719), null, 5000);
                }
                else {
                    ClientShell.SystrayIcon.ShowBallonMessage(ClientShell.BrandingMgrWin.GetUIString("Double-click to open drive", 717), ClientShell.BrandingMgrWin.GetUIString("System is online", 718), 5000);
                }
                ClientShell.SystrayIcon.StopAnimation();
            }
            catch (System.Exception ex) {
                System.Diagnostics.Trace.WriteLine(("show msg exception:" + ex.ToString().Replace("\n", "\n[cshell]")));
            }
            // The Outlook add-in is offered when the setting asks for it (as 002's client did).
            if (PelleNex.CYNOTIASettings.GetBoolean("EnableOutlookAddin", false)) {
                // The installer is queued as an STA work item instead of running inline.
                PelleNex.ClientCtrl.AddSTAWorkItem(new ClientShell.AsyncOutlookPluginInstaller());
            }
            ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                // The command window is created on the UI thread after the tray setup queued
                // above.
                ClientShell.CommandWindow.Create();
            }));
            // When OpenDriveUponStart is set and a drive letter is recorded, the mounted drive is
            // opened; failures are ignored.
            if (PelleNex.CYNOTIASettings.GetBoolean("OpenDriveUponStart", false)) {
                try {
                    string driveLetter = PelleNex.TraceCounter.GetDriveLetter();
                    if (!string.IsNullOrEmpty(driveLetter)) {
                        GladWinCoreLib.WindowsClientControl.OpenClientDrive();
                    }
                }
                catch (System.Exception ) {
                }
            }
            return true;
        }
        
        /// <summary>
        /// GetDriveLetters
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, System.IO.DriveInfo> GetDriveLetters() {
            // Keys are DriveInfo.Name roots such as "C:\", compared case-insensitively, so
            // StartUIShell finds "c:\" and "C:\" alike.
            System.Collections.Generic.Dictionary<string, System.IO.DriveInfo> drives = new System.Collections.Generic.Dictionary<string, System.IO.DriveInfo>(System.StringComparer.OrdinalIgnoreCase);
            try {
                System.IO.DriveInfo[] drvs = System.IO.DriveInfo.GetDrives();
                foreach (System.IO.DriveInfo d in drvs) {
                    System.Diagnostics.Trace.WriteLine(("[WCInstance][GetDriveLetters]" + (d.Name + ("," + (d.DriveType + ("," + d.RootDirectory))))));
                    // Each drive is traced, then added. An exception from GetDrives or from Add
                    // ends the scan, and the drives already added are still returned.
                    drives.Add(d.Name, d);
                }
            }
            catch (System.Exception ex) {
                PelleNex.GTrace.TraceException("[WCInstance][GetDriveLetters]", ex);
            }
            return drives;
        }
        
        /// <summary>
        /// StopUIShell
        /// </summary>
        public void StopUIShell(bool Restart) {
            // Teardown runs in a fixed order: shut-down script, tray hide (queued to the UI
            // thread), drive branding removal, then unmount. This keeps the drive present for the
            // script and its branding.
            System.Diagnostics.Trace.WriteLine("[WCInstance][StopUIShell]");
            // The shut-down script runs while the drive is still mounted.
            WCShellControl.RunShutDownScript();
            ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                try {
                    ClientShell.SystrayIcon.Hide();
                }
                catch (System.Exception ) {
                }
            }));
            ClientShell.BrandingMgrWin.RemoveDriveBranding();
            GladWinCoreLib.WindowsClientControl.UnMountClientDrive();
            // A replacement process is launched before exiting. Environment.Exit(99) then ends
            // this process with code 99 whether or not a restart was asked for.
            if (Restart) {
                RestartClientShell();
            }
            System.Environment.Exit(99);
        }
        
        /// <summary>
        /// ShowNotificationMessage
        /// </summary>
        public void ShowNotificationMessage(string Msg) {
            // The balloon shows the text with no title for 5000 ms.
            ClientShell.SystrayIcon.ShowBallonMessage(Msg, null, 5000);
        }
        
        /// <summary>
        /// ExitClient
        /// </summary>
        public void ExitClient() {
            // The non-forced exit first asks for confirmation; ForceExitClient skips it.
            WCShellControl.ShutdownClient(false);
        }
        
        /// <summary>
        /// ForceExitClient
        /// </summary>
        public void ForceExitClient() {
            WCShellControl.ShutdownClient(true);
        }
        
        /// <summary>
        /// LogoutClient
        /// </summary>
        public void LogoutClient(bool force) {
            // force is passed through unchanged; WCShellControl.LogoutClient decides whether to
            // confirm.
            WCShellControl.LogoutClient(force);
        }
        
        /// <summary>
        /// RestartClientShell
        /// </summary>
        public void RestartClientShell() {
            System.Diagnostics.ProcessStartInfo startInfo;
            System.Diagnostics.Process processMod = null;
            try {
                startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.CreateNoWindow = false;
                startInfo.RedirectStandardOutput = false;
                startInfo.RedirectStandardInput = false;
                startInfo.UseShellExecute = false;
                // The new process runs the same executable, with UseShellExecute off so
                // ProcessPath is started directly, and receives the single argument
                // "StartWait:60". It is not waited on, and a launch failure is only reported in a
                // message box.
                startInfo.Arguments = " \"StartWait:60\" ";
                startInfo.FileName = System.Environment.ProcessPath;
                processMod = new System.Diagnostics.Process();
                processMod.StartInfo = startInfo;
                processMod.EnableRaisingEvents = false;
                processMod.Start();
            }
            catch (System.Exception ex) {
                System.Windows.MessageBox.Show(("failed to launch:" + ex.Message));
            }
        }
        
        /// <summary>
        /// StartNativeLogin
        /// </summary>
        private bool StartNativeLogin() {
            try {
                // The login method is set before the username page is queued, and the method
                // returns true even when queuing threw, after tracing the error.
                PelleNex.ClientCtrl.LoginMethod = PelleNex.LoginMethod.CYNOTIA_LOGIN_NATIVE;
                System.Diagnostics.Trace.WriteLine("[WCInstance][Native]");
                ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                    ClientShell.StylessWindow window = ClientShell.StylessWindow.GetSingleton();
                    window.ShowPage(new ClientShell.LoginUserNamePage(window), 520, 620);
                }));
            }
            catch (System.Exception ex) {
                PelleNex.GTrace.TraceException("[WCInstance][Native]", ex);
            }
            return true;
        }
        
        /// <summary>
        /// StartWebLogin
        /// </summary>
        private bool StartWebLogin(string SSOLabel, string SSOLink) {
            try {
                // The SSO link and login method are stored globally before the page is shown, and
                // branding setting 224 is read on the calling thread.
                PelleNex.BrandingMgrBase.SSOLink = SSOLink;
                PelleNex.ClientCtrl.LoginMethod = PelleNex.LoginMethod.CYNOTIA_LOGIN_SSO;
                string useDefaultBrowser = ClientShell.BrandingMgrWin.GetGladBrandingSetting(224) 
                            as string;
                System.Diagnostics.Trace.WriteLine("[WCInstance][Web]");
                ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                    ClientShell.StylessWindow window = ClientShell.StylessWindow.GetSingleton();
                    // Branding setting 224 "true" (any case) opens the link in the default browser
                    // with a new login session id; the status page signs in with the same id. The
                    // link is joined with "&", so it carries a query string already.
                    if ((string.Compare(useDefaultBrowser, "true", true) == 0)) {
                        string loginSessionId = System.Guid.NewGuid().ToString();
                        // For example, a link ending in "?app=1" opens as "?app=1&lsid=" followed
                        // by a new GUID. The same GUID goes to WebLoginStatus.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo((SSOLink + ("&lsid=" + loginSessionId))) { UseShellExecute = true });
                        window.ShowPage(new ClientShell.WebLoginStatus(window, loginSessionId), 520, 620);
                    }
                    else {
                        // Without the default-browser setting, login happens in the embedded web
                        // page, passed null.
                        window.ShowPage(new ClientShell.WebLoginPage(window, null), 520, 620);
                    }
                }));
            }
            catch (System.Exception ex) {
                // Errors here are only traced, and the method still returns true.
                System.Diagnostics.Trace.WriteLine(("[Native]exce:" + ex.Message));
            }
            return true;
        }
        
        public bool HandleCommandLineLogion()
        {
            // Command-line login is not handled here, and false is always returned.
            return false;
        }

        public bool UninitializeNativeClient()
        {
            // There is nothing to undo here, and true is always returned.
            return true;
        }

        public bool InitializeNativeClient()
        {
            // The NoAutoLogon policy hides the auto-login choice and turns auto login off,
            // whatever the command line set.
            ClientShell.ClientSettings.ShowAutoLogin = !PelleNex.CYNOTIASettings.GetBoolean("NoAutoLogon", false);
            if (!ClientShell.ClientSettings.ShowAutoLogin)
                ClientShell.ClientSettings.AutoLogin = false;
            return true;
        }
    }
}

namespace WindowsClientShell {
    /// <summary>
    /// WCShellControl
    /// </summary>
    public class WCShellControl : GladWinCoreLib.WindowsClientControl {
        
        /// <summary>
        /// StartClient
        /// </summary>
        public static bool StartClient(System.Windows.Window main) {
            // The client version is recorded from this assembly's version before the client object
            // is built.
            PelleNex.ClientCtrl.ClientVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The GWindowsClient constructor runs its environment and settings setup before the
            // core StartClient receives it.
            return GladWinCoreLib.WindowsClientControl.StartClient(new WindowsClientShell.GWindowsClient(main));
        }
        
        /// <summary>
        /// ShutdownClient
        /// </summary>
        public static void ShutdownClient(bool force) {
            if ((force == false)) {
                // Any dialog result other than 1 cancels the exit; the last argument is passed to
                // the dialog as a string key.
                if ((1 != ClientShell.CYNOTIAMsgBox.Show(ClientShell.BrandingMgrWin.GetUIString("Exiting", 35), ClientShell.BrandingMgrWin.GetUIString("Do you really want to exit?", 36), ClientShell.CYNOTIAMsgBoxButton.YESNO, "ExiGCDConfirmationLock"))) {
                    return;
                }
                // As shown, TerminateChildShells always returns true, so this check never stops
                // the exit.
                if ((TerminateChildShells() == false)) {
                    return;
                }
            }
            // Both the confirmed path and the forced path end by running the shutdown worker under
            // a progress window.
            ClientShell.ProgressWindow.ExecuteTask(new ClientShell.AsyncShutdownWorker(false, false), ClientShell.BrandingMgrWin.GetUIString("Shutting down the windows client", 694), false, true);
        }
        
        /// <summary>
        /// LogoutClient
        /// </summary>
        public static void LogoutClient(bool force) {
            if ((force == false)) {
                // The title joins the localized "Signout " text with the session user name. Any
                // result other than 1 cancels.
                if ((1 != ClientShell.CYNOTIAMsgBox.Show((ClientShell.BrandingMgrWin.GetUIString("Signout ", 22) + PelleNex.ClientCtrl.SessionUserName), ClientShell.BrandingMgrWin.GetUIString("Do you really want to signout?", 352), ClientShell.CYNOTIAMsgBoxButton.YESNO, "SignoutGCDConfirmationLock"))) {
                    return;
                }
            }
            // A forced sign-out goes ahead even when TerminateChildShells returns false.
            if (((TerminateChildShells() == false) 
                        && (force == false))) {
                return;
            }
            ClientShell.ProgressWindow.ExecuteTask(new ClientShell.AsyncShutdownWorker(true, true), ClientShell.BrandingMgrWin.GetUIString("Sign out from current account..", 313), false, true);
        }
        
        /// <summary>
        /// TerminateChildShells
        /// </summary>
        public static bool TerminateChildShells() {
            // There is nothing to stop, and true is always returned.
            return true;
        }
        
        public static bool Send2FACodeToEmail()
        {
            PelleNex.ClientCtrl.LoginMethod = PelleNex.LoginMethod.CYNOTIA_LOGIN_AS_EMAIL_VERIFICATION;
            // LastLoginResult must be set, as StartSecondAuthLogin does, before this runs, because
            // its SecondAuthToken is read here and a null result would throw. The send is queued
            // as an STA work item.
            PelleNex.ClientCtrl.AddSTAWorkItem(new ClientShell.AsyncSendCodeToEmailWorker(PelleNex.ClientCtrl.AccessPoint, PelleNex.ClientCtrl.LastLoginResult.SecondAuthToken));
            return true;
        }

        /// <summary>
        /// Starts the start-up script saved on the settings page (StartUpScript) once the drive
        /// is mounted; the shell goes on while it runs.
        /// </summary>
        public static void RunStartupScript()
        {
            RunScript("StartUpScript", false);
        }

        /// <summary>
        /// Runs the shut-down script saved on the settings page (ShutDownScript) to its end.
        /// </summary>
        public static void RunShutDownScript()
        {
            RunScript("ShutDownScript", true);
        }

        /// <summary>
        /// The shell opens the script by its type (.cmd, .bat, .exe, .msi, .vbs); no script set,
        /// or a file that is gone, runs nothing.
        /// </summary>
        static void RunScript(string SettingName, bool Wait)
        {
            try
            {
                // The script path is read from the CYNOTIASettings section of CSSettings under the
                // given setting name.
                string script = PelleNex.CSSettings.GetSingleSetting(SettingName, "CYNOTIASettings");
                if (string.IsNullOrEmpty(script) || !System.IO.File.Exists(script))
                    return;
                System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(script) { UseShellExecute = true });
                // Process.Start can return null when the shell starts no new process, so waiting
                // is skipped then.
                if (Wait && p != null)
                    p.WaitForExit();
            }
            catch (System.Exception ex)
            {
                // Any failure to read, start or wait for the script is traced and does not stop
                // the caller.
                PelleNex.GTrace.TraceException("[WCShellControl][script]", ex);
            }
        }

        /// <summary>
        /// The network changed (App's NetworkAddressChanged): the client goes offline when no
        /// network is left and back online when one comes.
        /// </summary>
        public static void OnNetworkChange()
        {
            try
            {
                // GetIsNetworkAvailable is true when any network interface other than loopback or
                // tunnel is up. A single working adapter keeps the client online.
                bool online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
                // The offline flag is only changed after GWindowsClient's constructor has bound
                // the OS environment.
                if (PelleNex.ClientOSEnv.OSEnv != null)
                    PelleNex.TraceCounter.CYNOTIA_IS_OFFLINE_EX = !online;
            }
            catch (System.Exception ex)
            {
                PelleNex.GTrace.TraceException("[WCShellControl][network]", ex);
            }
        }

        /// <summary>
        /// The first successful sign-in creates this refresher. Later sign-ins update the token but
        /// keep the refresher built with the first app and scope.
        /// </summary>
        static ClientShell.ClientCore.ClientShellControl.AppProxyTokenRefresher mAppProxyTokenRefresher = null;

        /// <summary>
        /// Signs in to an Azure AD application proxy access point: the user signs in to the
        /// directory DomainId through the client application st for the access point's
        /// user_impersonation scope. The token then goes with every request to the access point
        /// (NamespaceAPIBase.AppProxyToken), and AppProxyTokenRefresher keeps it fresh.
        /// </summary>
        public static async void SetUpAppProxyToken(string AccessPoint, string DomainId, string st)
        {
            try
            {
                string scope = AccessPoint.TrimEnd('/') + "/user_impersonation";
                // A public client is built with st as its client id, DomainId as its tenant and
                // the default redirect URI.
                Microsoft.Identity.Client.IPublicClientApplication app = Microsoft.Identity.Client.PublicClientApplicationBuilder.Create(st)
                    .WithTenantId(DomainId).WithDefaultRedirectUri().Build();
                // AcquireTokenInteractive prompts the user to sign in. Because the method is async
                // void, callers cannot await it, so every failure, including cancellation, is
                // caught and traced below.
                Microsoft.Identity.Client.AuthenticationResult result = await app.AcquireTokenInteractive(new string[] { scope }).ExecuteAsync();
                // The token is stored before SetAppProxyToken runs, so that call can use the new
                // value.
                PelleNex.NamespaceAPIBase.AppProxyToken = result.AccessToken;
                GladWinCoreLib.WindowsClientControl.SetAppProxyToken();
                if (mAppProxyTokenRefresher == null)
                    mAppProxyTokenRefresher = new ClientShell.ClientCore.ClientShellControl.AppProxyTokenRefresher(app, scope);
            }
            catch (System.Exception ex)
            {
                PelleNex.GTrace.TraceException("[WCShellControl][AppProxy]", ex);
            }
        }

        public static void ReEnterCode()
        {
            ((System.Windows.Threading.DispatcherObject)(System.Windows.Application.Current)).Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
                // The message is shown first, and the code-entry page opens only after the box is
                // closed.
                System.Windows.MessageBox.Show(ClientShell.BrandingMgrWin.GetUIString("Code sent to your backup email.", 269));
                ClientShell.StylessWindow window = ClientShell.StylessWindow.GetSingleton();
                window.ShowPage(new ClientShell.LoginGetInput(window), 520, 620);

            }));
        }
    }
}

namespace WindowsClientShell.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // This class was auto-generated by the StronglyTypedResourceBuilder
    // class via a tool like ResGen or Visual Studio.
    // To add or remove a member, edit your .ResX file then rerun ResGen
    // with the /str option, or rebuild your VS project.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        /// <summary>
        /// This is created on first use by the ResourceManager getter and shared afterwards.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// While null, lookups use the current thread's UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is created lazily for the embedded Resources table and cached in
                // resourceMan.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("WindowsClientShell.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string CopyRight {
            get {
                return ResourceManager.GetString("CopyRight", resourceCulture);
            }
        }
        
        internal static string InstallProductName {
            get {
                return ResourceManager.GetString("InstallProductName", resourceCulture);
            }
        }
        
        internal static string PackageUrl {
            get {
                return ResourceManager.GetString("PackageUrl", resourceCulture);
            }
        }
        
        internal static string PackageVersion {
            get {
                return ResourceManager.GetString("PackageVersion", resourceCulture);
            }
        }
        
        /// <summary>
        /// The GWindowsClient constructor uses this value as the product name. Like the other
        /// properties, it returns null when the key is missing.
        /// </summary>
        internal static string ProductName {
            get {
                return ResourceManager.GetString("ProductName", resourceCulture);
            }
        }
        
        internal static string Publisher {
            get {
                return ResourceManager.GetString("Publisher", resourceCulture);
            }
        }
        
        internal static string UpgradePackageUrl {
            get {
                return ResourceManager.GetString("UpgradePackageUrl", resourceCulture);
            }
        }
        }
    
    
    /// <summary>
    ///   Application settings class.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// The single default instance is wrapped by Synchronized, so settings access through
        /// Default is thread-safe.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
    }
}

namespace WindowsClientShell.Core.SelfImplemented {
    
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Opens a named file mapping, or creates one if it does not exist yet, and maps a view of its
    /// whole size. Callers can then read and write byte ranges in memory that other processes share
    /// by name. Dispose unmaps and closes the handles.
    /// </summary>
    public class WCShellMMF : IDisposable {
        
        /// <summary>
        /// The raw six-argument Win32 call. The three-argument helper below splits the size and
        /// builds the security attributes.
        /// </summary>
        [DllImport("Kernel32", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern IntPtr CreateFileMapping(
            IntPtr hFile,
            SECURITY_ATTRIBUTES lpAttributes,
            FileMapProtection flProtect,
            int dwMaxSizeHi,
            int dwMaxSizeLow,
            [MarshalAs(UnmanagedType.LPTStr)]
            string lpName);

        /// <summary>
        /// Sequential layout matches the native SECURITY_ATTRIBUTES, and nLength must hold the
        /// marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class SECURITY_ATTRIBUTES {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }


        /// <summary>
        /// Access flags for opening and mapping. The constructor opens with FileMapAllAccess and
        /// maps with Read | Write.
        /// </summary>
        [global::System.FlagsAttribute()]
        internal enum FileMapAccess : uint {
            FileMapCopy = 1,
            FileMapWrite = 2,
            FileMapRead = 4,
            FileMapAllAccess = 31,
            fileMapExecute = 32,
        }

        /// <summary>
        /// Page protection for a new mapping. The constructor creates with PageReadWrite only.
        /// </summary>
        [global::System.FlagsAttribute()]
        internal enum FileMapProtection : uint {
            PageReadonly = 2,
            PageReadWrite = 4,
            PageWriteCopy = 8,
            PageExecuteRead = 32,
            PageExecuteReadWrite = 64,
            SectionCommit = 134217728,
            SectionImage = 16777216,
            SectionNoCache = 268435456,
            SectionReserve = 67108864,
        }

        /// <summary>
        /// This is tried first so an existing mapping of the same name is shared rather than
        /// replaced, and Zero signals failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern IntPtr OpenFileMapping(FileMapAccess DesiredAccess, bool bInheritHandle, string lpName);

        /// <summary>
        /// The raw call takes the offset as two ints, and the constructor calls it directly with
        /// offset zero.
        /// </summary>
        [DllImport("Kernel32", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMapping, FileMapAccess dwDesiredAccess,
            int dwFileOffsetHigh, int dwFileOffsetLow, int dwNumberOfBytesToMap);

        [DllImport("kernel32.dll")]
        [return : MarshalAs(UnmanagedType.Bool)]
        internal static extern bool FlushViewOfFile(IntPtr lpBaseAddress, int dwNumberOfBytesToFlush);

        [DllImport("kernel32")]
        [return : MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32", SetLastError=true)]
        [return : MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CloseHandle(IntPtr hFile);

        [DllImport("kernel32.dll")]
        internal static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)] ref SYSTEM_INFO lpSystemInfo);

        // Private Member Fields
        private IntPtr m_hMMF = IntPtr.Zero;
        /// <summary>
        /// Base address of the mapped view. Zero means mapping failed, and Read and Write then
        /// refuse.
        /// </summary>
        private IntPtr m_hMVF = IntPtr.Zero;
        /// <summary>
        /// The requested size. Read and Write use it as the upper bound of every byte range.
        /// </summary>
        private long m_Size = 0;
        
        // Constructor
        public WCShellMMF(String Name, long size) {
            Trace.WriteLine("[ShellMMF]Initialize:" + Name + "," + size);
            m_Size = size;
            try {
                // Opening comes first. Creation is tried only when no mapping of that name exists,
                // with the error code traced.
                m_hMMF = OpenFileMapping(FileMapAccess.FileMapAllAccess, false, Name);
                if (m_hMMF == IntPtr.Zero) {
                    int error = Marshal.GetLastWin32Error();
                    Trace.WriteLine("[ShellMMF]Initialize:" + Name + ",failed to open" + error);
                    m_hMMF = CreateFileMapping(FileMapProtection.PageReadWrite,
                        size,
                        Name);
                    // If creation fails, the object is left unmapped, and Read and Write report
                    // failure rather than throwing.
                    if (m_hMMF == IntPtr.Zero) {
                        error = Marshal.GetLastWin32Error();
                        Trace.WriteLine("[ShellMMF]Initialize:" + Name + ",failed" + error);
                        return;
                    }
                }

                // The view covers bytes 0 to size-1, cast to int for the native call.
                m_hMVF = MapViewOfFile(m_hMMF,
                        FileMapAccess.FileMapRead | FileMapAccess.FileMapWrite,
                        0,
                        0,
                        (int)size);
                if (m_hMVF == IntPtr.Zero) {
                    int error = Marshal.GetLastWin32Error();
                    Trace.WriteLine("[ShellMMF]Initialize:" + Name + ",failed to map" + error);
                    return;
                }
                Trace.WriteLine("[ShellMMF]Initialize:" + Name + ", done");
            }
            catch (Exception) { }
        }

        public unsafe bool Write(int Offset, byte[] Data) {
            try {
                if (m_hMVF == IntPtr.Zero) { return false; }
                byte* pdata = (byte*)m_hMVF.ToPointer();
                if (pdata == null) { return false; }
                // The range must end within the mapped size. For example, with a 64-byte mapping,
                // offset 60 with 8 bytes gives 68, which is over 64, so nothing is written and
                // false is returned.
                if (Offset + Data.Length > m_Size) { return false; }
                for (int i = 0; i < Data.Length; i++) {
                    // Bytes are copied one at a time straight into shared memory, and other
                    // processes mapping the same name see them.
                    pdata[Offset + i] = Data[i];
                }
                return true;
            }
            catch (Exception) { }
            return false;
        }

        public unsafe byte[] Read(int Offset, int Len) {
            try {
                if (m_hMVF == IntPtr.Zero) { return null; }
                byte* pdata = (byte*)m_hMVF.ToPointer();
                if (pdata == null) { return null; }
                // The same bound applies as for Write. A read past the mapped size, or from an
                // unmapped object, returns null.
                if (Offset + Len > m_Size) { return null; }
                byte[] outdata = new byte[Len];
                for (int i = 0; i < Len; i++) {
                    outdata[i] = pdata[Offset + i];
                }
                return outdata;
            }
            catch (Exception) { }
            return null;
        }

        // Delete the File Mapping Object's resources
        public void Dispose() {
            // The view is unmapped before its mapping handle is closed.
            if (m_hMVF != IntPtr.Zero) {
                UnmapViewOfFile(m_hMVF);
            }
            if (m_hMMF != IntPtr.Zero) {
                CloseHandle(m_hMMF);
            }
            m_hMMF = IntPtr.Zero;
        }

#pragma warning disable 649

        /// <summary>
        /// Field order mirrors the native SYSTEM_INFO filled by GetSystemInfo.
        /// </summary>
        internal struct SYSTEM_INFO {
            internal _PROCESSOR_INFO_UNION uProcessorInfo;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort dwProcessorLevel;
            public ushort dwProcessorRevision;
        }

        /// <summary>
        /// The explicit layout overlays dwOemId with wProcessorArchitecture at offset 0 and
        /// wReserved at offset 2, as in the native union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct _PROCESSOR_INFO_UNION {
            [FieldOffset(0)]
            internal uint dwOemId;
            [FieldOffset(0)]
            internal ushort wProcessorArchitecture;
            [FieldOffset(2)]
            internal ushort wReserved;
        }

#pragma warning restore 649

        #region My Implementation of the service CreateFileMapping
        //My Implementation of the service CreateFileMapping
        internal static IntPtr CreateFileMapping(FileMapProtection flProtect, long ddMaxSize, string lpName) {
            // The size is split into high and low ints for the native call. For example, a
            // 4096-byte size gives a high part of 0 and a low part of 4096.
            int dwMaxSizeHi = (int)(ddMaxSize / int.MaxValue);
            int dwMaxSizeLow = (int)(ddMaxSize % int.MaxValue);

            string userSid;
            using (System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent()) {
                userSid = identity.User.Value;
            }
            // The SDDL DACL grants generic all access to Local System, built-in Administrators and
            // the current user's SID only.
            System.Security.AccessControl.RawSecurityDescriptor securityDescriptor = new System.Security.AccessControl.RawSecurityDescriptor(
                "D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;" + userSid + ")");
            SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();
            securityAttributes.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            // The handle is created inheritable by child processes.
            securityAttributes.bInheritHandle = 1;
            byte[] sdBytes = new byte[securityDescriptor.BinaryLength];
            securityDescriptor.GetBinaryForm(sdBytes, 0);
            // The binary descriptor is copied to unmanaged memory because the native call reads it
            // through a pointer.
            securityAttributes.lpSecurityDescriptor = Marshal.AllocHGlobal(sdBytes.Length);
            Marshal.Copy(sdBytes, 0, securityAttributes.lpSecurityDescriptor, sdBytes.Length);
            // A handle of -1 asks Windows for a mapping backed by the paging file rather than by a
            // disk file.
            return CreateFileMapping(new IntPtr(-1), securityAttributes, flProtect, dwMaxSizeHi, dwMaxSizeLow, lpName);
        }
        #endregion

        #region My Implementation of the service MapViewOfFile
        //My Implementation of the service MapViewOfFile
        internal static IntPtr MapViewOfFile(IntPtr hFileMapping, FileMapAccess dwDesiredAccess,
            long ddFileOffset, int dwNumberOfBytesToMap) {
            // The offset is split into high and low parts, as the size is in CreateFileMapping,
            // before calling the raw import.
            int dwFileOffsetHigh = (int)(ddFileOffset / int.MaxValue);
            int dwFileOffsetLow = (int)(ddFileOffset % int.MaxValue);

            return MapViewOfFile(hFileMapping, dwDesiredAccess, dwFileOffsetHigh, dwFileOffsetLow, dwNumberOfBytesToMap);
        }
        #endregion
    }
}
