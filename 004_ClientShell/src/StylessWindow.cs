/*
 * Hosts every login, tray and web page in one borderless window built around a Frame with its
 * navigation UI hidden. GetSingleton creates the single instance on first use. Its constructor
 * makes OnShellCmd the sink for client commands, which are marshalled to the dispatcher and handed
 * to the current page. Every page change goes through Navigate, which calls the old page's hide
 * hooks and the new page's show hooks; SetPage also starts the page's command pump.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using PelleNex;
using GladWinCoreLib;

namespace ClientShell
{
    /// <summary>
    /// The borderless window that hosts the login pages, the tray panel and the web pages. One
    /// instance; a page shown in it that handles shell commands gets the client's commands.
    /// </summary>
    public class StylessWindow : Window, IHostingWindow
    {
        /// <summary>
        /// Created on the first GetSingleton call and kept for the process; HideSingleton and the
        /// static Show methods all go through it.
        /// </summary>
        static StylessWindow mSingleton = null;

        readonly Frame mFrame = new Frame();
        /// <summary>
        /// The page now in the frame. Only Navigate changes it; command routing, hiding and closing
        /// read it.
        /// </summary>
        Page mPage = null;

        public StylessWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Title = BrandingMgrBase.ProductName;
            mFrame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            Content = mFrame;
            // Replaces any earlier sink, so commands go to the window created last; GetSingleton
            // keeps that to one window.
            WindowsClientControl.ShellCmdSink = OnShellCmd;
        }

        public static StylessWindow GetSingleton()
        {
            if (mSingleton == null)
                mSingleton = new StylessWindow();
            return mSingleton;
        }

        public static void HideSingleton()
        {
            // Queued on the dispatcher so it can be called from any thread; nothing happens if the
            // window was never created.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (mSingleton != null)
                    mSingleton.HideWindow();
            }));
        }

        /// <summary>
        /// The tray panel, next to the notification area.
        /// </summary>
        public static void ShowSysTray()
        {
            StylessWindow w = GetSingleton();
            w.ShowPage(new ShellSysTrayPage(w), 380, 560);
            Rect wa = SystemParameters.WorkArea;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // Set after ShowPage has fixed the size, leaving an 8-pixel gap from the work-area
            // edges. For example, a work area ending at 1920 by 1040 gives Left 1532 and Top 472.
            w.Left = wa.Right - w.Width - 8;
            w.Top = wa.Bottom - w.Height - 8;
            w.Activate();
        }

        /// <summary>
        /// A web page of the access point (e.g. a link from the command line).
        /// </summary>
        public static void ShowWebPage(string Url)
        {
            ClientSettings.MainCmd = ClientShellMainCmd.web_link;
            ClientSettings.Target = Url;
            StylessWindow w = GetSingleton();
            // The shared command and target are set before the page is created.
            w.ShowPage(new WebAppPage(w), 1000, 700);
        }

        /// <summary>
        /// Asks for the cloud folder a local folder is attached to.
        /// </summary>
        public static void AttachFolder(string LocalPath)
        {
            StylessWindow w = GetSingleton();
            ModalWindow.ShowModal("\u0023", BrandingMgrWin.GetUIString("Attach Local Folder", 131),
                new AttachLocalFolderPage(w, LocalPath), 560, 420, null);
        }

        public void ShowPage(Page p, int w, int h)
        {
            // The size is set before the page is placed. Show is called only when the window is
            // hidden, and Activate always brings it to the front.
            Width = w;
            Height = h;
            SetPage(p);
            if (!IsVisible)
                Show();
            Activate();
        }

        public void HideWindow()
        {
            // Only the after-hide hook runs here, and the page stays set, so showing the window
            // again keeps the same page.
            MMCPageInterface mp = mPage as MMCPageInterface;
            if (mp != null)
                mp.OnAfterPageHide();
            Hide();
        }

        void OnShellCmd(int Cmd, string Para)
        {
            // The sink may be called off the UI thread. The current page is read when the queued
            // call runs, and a page without ShellCmdHandlerInterface drops the command.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShellCmdHandlerInterface h = mPage as ShellCmdHandlerInterface;
                if (h != null)
                    h.OnCmd(Cmd, Para);
            }));
        }

        /// <summary>
        /// Shows the page, with the show and hide calls of the pages that take them (the tray
        /// panel starts and stops its timer there).
        /// </summary>
        void Navigate(Page p)
        {
            MMCPageInterface old = mPage as MMCPageInterface;
            // Setting the page already shown skips its hide hooks but still runs its show hooks.
            if (old != null && !ReferenceEquals(mPage, p))
            {
                old.OnBeforePageHide();
                old.OnAfterPageHide();
            }
            MMCPageInterface mp = p as MMCPageInterface;
            if (mp != null)
                mp.OnBeforePageShow();
            mPage = p;
            mFrame.Navigate(p);
            if (mp != null)
                mp.OnAfterPageShow();
        }

        // ---------------- IHostingWindow ----------------

        public void SetPage(Page p)
        {
            Navigate(p);
            // SetPage starts the page's command pump; SetPageNoStart navigates without starting
            // it.
            ShellCmdHandlerInterface h = p as ShellCmdHandlerInterface;
            if (h != null)
                h.OnStartCmdPump();
        }

        public void SetPageNoStart(Page p)
        {
            Navigate(p);
        }

        public void SetMainWndPage(Page p)
        {
            SetPage(p);
        }

        /// <summary>
        /// The page was closed: before sign-in that ends the client, and a process started for
        /// one command ends with its page; in the signed-in client the window goes.
        /// </summary>
        public void OnClose()
        {
            PageNavHandlerInterface nav = mPage as PageNavHandlerInterface;
            if (nav != null)
                nav.OnAppExit();
            // Shuts down unless this process runs as the client and the client has started. For
            // example, closing the login page before sign-in ends the process.
            if (!ClientSettings.RunasClient || ClientCtrl.ClientShellState != ClientState.Started)
            {
                Application.Current.Shutdown(0);
                return;
            }
            HideWindow();
        }

        /// <summary>
        /// The page is done (e.g. signed in): the window goes, the client goes on.
        /// </summary>
        public void OnExit()
        {
            PageNavHandlerInterface nav = mPage as PageNavHandlerInterface;
            if (nav != null)
                nav.OnAppExit();
            HideWindow();
        }

        /// <summary>
        /// The proxy is taken from the system settings (ProxyMgr); the login pages have no
        /// proxy page.
        /// </summary>
        public void ConfigProxy()
        {
        }

        public void CancelConfigProxy()
        {
        }

        public Window GetWindow()
        {
            return this;
        }

        /// <summary>
        /// The web page of the command the client was started with (ClientSettings.MainCmd); the
        /// login page when the command is login (two-step setup done).
        /// </summary>
        public void LoadCommandInterface()
        {
            // Login shows the user-name page at 520 by 620; any other verb shows the web page at
            // 1000 by 700.
            if (ClientSettings.MainCmd == ClientShellMainCmd.login)
            {
                ShowPage(new LoginUserNamePage(this), 520, 620);
                return;
            }
            ShowPage(new WebAppPage(this), 1000, 700);
        }

        public void OnWebLogin()
        {
            // The current page is passed on only if it is the user-name page; otherwise null is
            // passed.
            SetPage(new WebLoginPage(this, mPage as LoginUserNamePage));
        }
    }
}
