/*
 * Hosts a DotNetBrowser view that loads a portal page chosen by ClientSettings.MainCmd and Target,
 * and ends the page when the site navigates to known closing URLs. InitPage creates a browser with
 * its own temporary context, hooks the loading events and exposes ClientShellHandler to script. It
 * then calls Reload and blocks until the first main-frame load finishes or fails. Reload sets a
 * session cookie from ClientSettings.Ticket when that applies, builds the URL with GetLink and
 * starts loading; the first finished main frame swaps the wait panel for the browser view.
 * CancelClose and FinishClose run on the UI dispatcher to close or reroute the host, and OnAppExit
 * disposes the view and the browser.
 */
using DotNetBrowser.WPF;
using PelleNex;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ClientShell
{
    /// <summary>
    /// WebAppPage.xaml 的交互逻辑
    /// </summary>
    public partial class WebAppPage : Page, PageNavHandlerInterface , ShellCmdHandlerInterface
    {
        private IHostingWindow mMain;
        private DotNetBrowser.Browser mBrowser;
        private WPFBrowserView mView;
        /// <summary>
        /// Stays false until the first main frame after each Reload finishes; only that load
        /// releases the wait and reveals the view.
        /// </summary>
        public bool mLoaded = false;
        public WebAppPage(IHostingWindow mw)
        {
            InitializeComponent();
            InitPage(mw);
        }

        /// <summary>
        /// The constructor calls this, and OnStartCmdPump calls it again only when mBrowser is
        /// still null, meaning the earlier attempt threw before the browser was created.
        /// </summary>
        private void InitPage(IHostingWindow mw)
        {
            mLoaded = false;
            mMain = mw;
            LocalizePage();

            GTrace.TraceI("[msg]web app init");
            try
            {
                // Pop-ups are allowed and a form repost does not prompt; this is set before the
                // browser is created below.
                DotNetBrowser.BrowserPreferences.SetChromiumSwitches(new string[] { "--disable-popup-blocking", "--disable-prompt-on-repost" });

                // Each call uses a new context folder named from the current tick count minus its
                // first 8 digits: ticks 638400000012345678 give "DotNetBrowser_0012345678\".
                String browserTempPath = Path.GetTempPath() + "DotNetBrowser_" + DateTime.UtcNow.Ticks.ToString().Substring(8) + "\\";

                GTrace.TraceI("[msg]web app init: browserTempPath:" + browserTempPath);
                // Create a new context in the temporary folder
                DotNetBrowser.BrowserContextParams contextParam = new DotNetBrowser.BrowserContextParams(browserTempPath);
                DotNetBrowser.BrowserContext context = new DotNetBrowser.BrowserContext(contextParam);

                // Create a new Browser instance
                mBrowser = DotNetBrowser.BrowserFactory.Create(context);

                String oldUserAgent = mBrowser.UserAgent;
                // The marker is appended only once, so a user agent that already has it is left
                // unchanged.
                if (oldUserAgent.Contains(";DotNetBrowser") == false)
                {
                    mBrowser.UserAgent = oldUserAgent + ";DotNetBrowser";
                }

                GTrace.TraceI("[msg]web app init: created");

                GTrace.TraceI("[msg]web app init: hook up");

                // The token is checked only here: if it is empty now, this browser sends no
                // Authorization header even if a token is set later.
                if (!String.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                {
                    GTrace.TraceI("[msg]web app init: set browser delegate");
                    mBrowser.Context.NetworkService.NetworkDelegate = new AppProxyNetworkDelegate();
                }
                
                mBrowser.StartLoadingFrameEvent += new DotNetBrowser.Events.StartLoadingFrameHandler((sender, e) =>
                {
                    GTrace.TraceI("[msg]web app: mBrowser.StartLoadingFrame: URL = " + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame.ToString());

                });

                // Set by the first main-frame load to end, whether it finished or failed; InitPage
                // waits on it after calling Reload.
                ManualResetEvent waitEvent = new ManualResetEvent(false);

                mBrowser.FailLoadingFrameEvent += new DotNetBrowser.Events.FailLoadingFrameHandler((sender, e) =>
                {
                    GTrace.TraceI("[msg]web app: mBrowser.FailLoadingFrameEvent: URL = " + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame.ToString());
                    // A failed first load releases the wait below too, so the UI does not hang.
                    if (e.IsMainFrame)
                        waitEvent.Set();
                });

                // Loading events are handled through the dispatcher whenever they touch WPF
                // controls.
                mBrowser.FinishLoadingFrameEvent += new DotNetBrowser.Events.FinishLoadingFrameHandler((sender, e) =>
                {
                    if (e.IsMainFrame == true)
                    {
                        if (mLoaded == false)
                        {
                            GTrace.TraceI("[msg]web app: mBrowser.FinishLoadingFrameEvent mLoaded");
                            // Set before the dispatcher call because InitPage may be blocking the
                            // UI thread in WaitOne, and an Invoke onto that thread would otherwise
                            // wait for it forever.
                            waitEvent.Set();

                            mLoaded = true;


                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {

                                WaitPanel.Visibility = Visibility.Hidden;
                                mView.Visibility = Visibility.Visible;

                                GTrace.TraceI("[msg]web app: Dispatcher.Invoke ");
                            }));
                        }

                        GTrace.TraceI("[msg]webapp:" + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame.ToString());

                        // These URL checks run on every finished main frame, not only the first.
                        // Matching is a lowercase substring test: closewin.htm finishes the close,
                        // while closewincancel.htm or any loginpage.aspx cancels it.
                        if (e.ValidatedURL.ToLower().Contains("closewin.htm"))
                        {
                            FinishClose();
                        }
                        else if (e.ValidatedURL.ToLower().Contains("closewincancel.htm"))
                        {
                            CancelClose();
                        }
                        else if (e.ValidatedURL.ToLower().Contains("loginpage.aspx"))
                        {
                            CancelClose();
                        }
                    }
                });


                mBrowser.ScriptContextCreated += new DotNetBrowser.Events.ScriptContextCreatedHandler((sender, e) =>
                {
                    // This runs for each new script context, so every page loaded gets a new
                    // window.ClientShellHandler bound to this page.
                    DotNetBrowser.JSValue global = mBrowser.ExecuteJavaScriptAndReturnValue("window");
                    global.AsObject().SetProperty("ClientShellHandler", new ClientShellHandler(this));
                });

                GTrace.TraceI("[msg]web app init: hook event");

                mView = new DotNetBrowser.WPF.WPFBrowserView(mBrowser);
                mView.Margin = new Thickness(0);

                GTrace.TraceI("[msg]web app init: view created");

                WebCtl.Children.Add(mView);

                ProgressBar.Foreground = new SolidColorBrush(BrandingMgr.MainColor);

                // Reset before loading so that an earlier signal cannot let WaitOne pass. WaitOne
                // has no timeout, so InitPage returns only after the first load ends.
                waitEvent.Reset();
                Reload();
                waitEvent.WaitOne();

                GTrace.TraceI("[msg]load page");
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[msg]Initwebpage:", ex);
            }
        }

        private void LocalizePage()
        {
            ProgressLabel.Content = BrandingMgrWin.GetUIString("Loading...", 113);
        }

        public void CancelClose()
        {
            GTrace.TraceI("[msg]cancel close");
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                mMain.OnClose();
            }));
        }
        /// <summary>
        /// When the two-step configuration page finishes, the window switches to the login command
        /// and reloads instead of closing; every other command closes through the host.
        /// </summary>
        public void FinishClose()
        {
            if (ClientSettings.MainCmd == ClientShellMainCmd.twostep_config)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ClientSettings.MainCmd = ClientShellMainCmd.login;
                    mMain.LoadCommandInterface();
                
                }));
            }
            else
            {
                GTrace.TraceI("[msg]finish close");
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    mMain.OnClose();
                }));
            }
        }

        /// <summary>
        /// Builds the URL for ClientSettings.MainCmd from DefaultAccessPoint and Target. Path
        /// targets are rewritten with plain string replacements rather than URL encoding, and each
        /// page family has its own scheme: for the share pages "C:\A#1&amp;b+c" becomes
        /// "C:/A|1^b:c".
        /// </summary>
        private string GetLink()
        {
            string QueryStr;
            QueryStr = "";
            // Only the search link uses QueryStr; all other links ignore dark mode.
            if (CommonUtils.IsWin10DarkMode())
            {
                QueryStr = "&drk=1";
            }

            switch (ClientSettings.MainCmd)
            {
                case ClientShellMainCmd.open_webfolder:
                    // % becomes "$$25" before & becomes "%26", so the inserted "%26" is not
                    // rewritten again: "a%b&c" gives "a$$25b%26c".
                    return ClientSettings.DefaultAccessPoint + "/portal/WebAppPage.aspx?lu=1&ss=" + ClientSettings.Target.Replace("\\", "/").Replace("#", "|").Replace("+", ":").Replace("%", "$$25").Replace("&", "%26");
                case ClientShellMainCmd.share_file:
                    return ClientSettings.DefaultAccessPoint + "/portal/AddSharePage.aspx?lu=1&sd=1&src=browser&folder=false&location=" + ClientSettings.Target.Replace("\\", "/").Replace("#", "|").Replace("+", ":").Replace("&", "^");
                case ClientShellMainCmd.share_folder:
                    return ClientSettings.DefaultAccessPoint + "/portal/AddSharePage.aspx?lu=1&sd=1&src=browser&folder=true&location=" + ClientSettings.Target.Replace("\\", "/").Replace("#", "|").Replace("+", ":").Replace("&", "^");
                case ClientShellMainCmd.manage_version:
                    // The version and web-opener links map % to ^ and & to *: "a%b&c" gives
                    // "a^b*c".
                    return ClientSettings.DefaultAccessPoint + "/portal/FileVersion.aspx?lu=1&f=" + ClientSettings.Target.Replace("\\", "/").Replace("%", "^").Replace("&", "*").Replace("#", "|").Replace("+", ":");
                case ClientShellMainCmd.open_with_web:
                    return ClientSettings.DefaultAccessPoint + "/portal/WebAppOpener.aspx?lu=1&f=" + ClientSettings.Target.Replace("\\", "/").Replace("%", "^").Replace("&", "*").Replace("#", "|").Replace("+", ":");
                    
                case ClientShellMainCmd.file_link:
                    return ClientSettings.DefaultAccessPoint + "/portal/AddSharePage.aspx?lu=1&l=1&src=browser&folder=false&location=" + ClientSettings.Target.Replace("\\", "/").Replace("#", "|").Replace("+", ":").Replace("&", "^");
                case ClientShellMainCmd.folder_link:
                    return ClientSettings.DefaultAccessPoint + "/portal/AddSharePage.aspx?lu=1&l=1&src=browser&folder=true&location=" + ClientSettings.Target.Replace("\\", "/").Replace("#", "|").Replace("+", ":").Replace("&", "^");
                case ClientShellMainCmd.request_file:
                    return ClientSettings.DefaultAccessPoint + "/portal/AddSharePage.aspx?lu=1&l=2&src=browser&folder=true&location=" + ClientSettings.Target.Replace("\\", "/").Replace("#", "|").Replace("+", ":").Replace("&", "^");
                    
                case ClientShellMainCmd.search:
                    // Search and management targets are appended unchanged.
                    return ClientSettings.DefaultAccessPoint + "/portal/ClientFileSearch.aspx?lu=1" + QueryStr + "&f=" + ClientSettings.Target;
                case ClientShellMainCmd.management_console:
                    return ClientSettings.DefaultAccessPoint + "/management/DeviceDashboard.aspx?p=1&lu=1&id=" + ClientSettings.Target;

                case ClientShellMainCmd.web_link:
                    // For web_link, Target is a path under the access point; ticketed_link and
                    // twostep_config use Target as a full URL.
                    return ClientSettings.DefaultAccessPoint + ClientSettings.Target;
                case ClientShellMainCmd.ticketed_link:
                    return ClientSettings.Target;
                case ClientShellMainCmd.twostep_config:
                    return ClientSettings.Target;
                default:
                    // For any other command, a Target that starts with "http" in any case is used
                    // as is; otherwise it is joined to the access point.
                    String sTargert = ClientSettings.Target;
                    if (sTargert.ToLower().StartsWith("http") == false)
                        return ClientSettings.DefaultAccessPoint + sTargert;
                    else
                        return ClientSettings.Target;
            }
        }

         /// <summary>
         /// Puts the wait panel in front of the view and clears mLoaded, so the next finished main
         /// frame shows the view again. It uses mView, so InitPage must have created the view
         /// first.
         /// </summary>
         public void Reload()
        {
            mLoaded = false;
            this.WaitPanel.Visibility = Visibility.Visible;
            mView.Visibility = Visibility.Hidden;

            // The ticket cookie is set only when a ticket exists and the command is neither
            // ticketed_link nor twostep_config, because both of those load Target as given.
            if (ClientShellMainCmd.ticketed_link != ClientSettings.MainCmd && !String.IsNullOrEmpty(ClientSettings.Ticket) && ! (ClientShellMainCmd.twostep_config == ClientSettings.MainCmd))
            {
                // The cookie domain is the host of DefaultAccessPoint, so DefaultAccessPoint must
                // be an absolute URI or this constructor throws.
                Uri accessUrl = new Uri(ClientSettings.DefaultAccessPoint);
                String host = accessUrl.Host;

                // Get a cookie storage instance used in the Browser instance.
                DotNetBrowser.CookieStorage cookieStorage = mBrowser.CookieStorage;

                // Add a cookie that will be valid for the current session only.
                cookieStorage.SetSessionCookie(ClientSettings.DefaultAccessPoint, "y-glad-token", ClientSettings.Ticket, host, "/", false, false);

                // You can also ask DotNetBrowser to flush all cookies to a local file.
                cookieStorage.Save();
            }

            String URLLoad;
            URLLoad = GetLink();

                GTrace.TraceI("[WebAppPage][Reload]loadUrl:" + URLLoad);
                mBrowser.LoadURL(URLLoad);
            
        }

        /// <summary>
        /// Disposes the view before the browser it wraps. Both fields are set to null, so a second
        /// call does nothing.
        /// </summary>
        public void OnAppExit()
        {
            if (mView != null)
                mView.Dispose();
            mView = null;

            if (mBrowser != null)
            {
                mBrowser.CacheStorage.ClearCache();
                mBrowser.Dispose();
            }
            mBrowser = null;
        }

        public void OnStartCmdPump()
        {
            GTrace.TraceI("[WebAppPage][OnStartCmdPump]");
            // The constructor has already made the browser; a second one would load the page twice.
            if (mBrowser != null)
                return;
            try
            {
                // Prefers the stored host when it is a StylessWindow; otherwise it falls back to
                // the application window tagged "MainWindow".
                if (mMain != null)
                {
                    StylessWindow sw = mMain as StylessWindow;
                    if (sw != null)
                    {
                        GTrace.TraceI("[WebAppPage][OnStartCmdPump]found styless");
                        InitPage(sw);
                        return;
                    }
                }

                foreach (Window win in System.Windows.Application.Current.Windows)
                {
                    if ("MainWindow".Equals(win.Tag))
                    {
                        GTrace.TraceI("[WebAppPage][OnStartCmdPump]found MainWindow");
                        // The cast throws if that window is not an IHostingWindow, and the catch
                        // below only traces the error.
                        InitPage((IHostingWindow)win);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[WebAppPage][OnStartCmdPump][ex]" + ex.ToString());
            }
        }

        /// <summary>
        /// Commands are only traced; this page acts on none of them.
        /// </summary>
        public void OnCmd(int Cmd, string Para)
        {
            GTrace.TraceI("[WebAppPage][OnCmd]");
        }
    }
}
