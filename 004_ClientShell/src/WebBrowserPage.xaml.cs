/*
 * Hosts an embedded Chromium browser that opens a path on the client's access point, passing the
 * session token as a cookie. Showing the page queues InitialLoad on the dispatcher. InitialLoad
 * sets Chromium switches, creates the browser and hooks a main-frame finish handler that swaps the
 * wait panel for the view. When no view exists yet, it also builds one and calls Reload.
 * IsBrowserReady reports whether both Chromium libraries can be found.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PelleNex;

namespace ClientShell
{
    public partial class WebBrowserPage : Page, MMCPageInterface
    {
        private DotNetBrowser.Browser mBrowser = null;
        private DotNetBrowser.WPF.WPFBrowserView mView = null;
        /// <summary>
        /// Set true on the first main-frame finish of a load; Reload clears it so the wait panel
        /// shows until the next one.
        /// </summary>
        public bool mLoaded = false;
        private ManagementConsole mMMC = null;
        /// <summary>
        /// Joined to ClientCtrl.AccessPoint by plain concatenation, so one of the two must carry
        /// the separating slash.
        /// </summary>
        private string mUri = null;
        public WebBrowserPage(ManagementConsole mmc, string Uri)
        {
            InitializeComponent();
            mMMC = mmc;
            mUri = Uri;

            // A failure while styling the progress bar is only traced; construction still
            // completes.
            try
            {
                ProgressBar.Foreground = new SolidColorBrush(BrandingMgr.MainColor);
                PelleNex.GTrace.TraceI("[WebBrowserPage]load page");
            }
            catch (Exception e)
            {
                PelleNex.GTrace.TraceI("[WebBrowserPage]excp:" + e.Message);
            }
        }
        public void InitialLoad()
        {
            try
            {
                // https://www.dotnetbrowser.com/docs/dotnetbrowser-2.10/02-1-operating-with-chromium-switches-command-line-arguments.html
                DotNetBrowser.BrowserPreferences.SetChromiumSwitches(new[] { "--disable-popup-blocking", "--disable-prompt-on-repost" });
                // The switches above are applied before the browser is created on each load.
                mBrowser = DotNetBrowser.BrowserFactory.Create();
                PelleNex.GTrace.TraceI("[WebBrowserPage]web app init: created");
                mBrowser.FinishLoadingFrameEvent += (sender, e) =>
                {
                    // Only main-frame completions count, so finishing subframes never toggle the
                    // view.
                    if (e.IsMainFrame)
                    {
                        if (mLoaded != true)
                        {
                            mLoaded = true;
                            // WPF elements may only be changed on their own thread, so the
                            // visibility swap goes through the application dispatcher.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                WaitPanel.Visibility = Visibility.Hidden;
                                mView.Visibility = Visibility.Visible;
                            });
                        }
                        // Traced for every main-frame finish, not just the first.
                        PelleNex.GTrace.TraceI("[WebBrowserPage]webapp:" + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame);
                    }
                };
                // The view is made for the new browser and loads its page; hiding the page drops
                // both, so a page shown again gets a fresh pair.
                if (mView == null)
                {
                    PelleNex.GTrace.TraceI("[WebBrowserPage]web app init: hook event");
                    mView = new DotNetBrowser.WPF.WPFBrowserView(mBrowser);
                    mView.Margin = new Thickness(0);
                    mView.InitialFocusOwner = false;
                    PelleNex.GTrace.TraceI("[WebBrowserPage]web app init: view created");
                    WebCtl.Children.Add(mView);
                    Reload();
                };
            }
            catch (Exception e)
            {
            }
        }
        public void Reload()
        {
            mLoaded = false;
            WaitPanel.Visibility = Visibility.Visible;
            // Relies on mView and mBrowser being set, as InitialLoad does before calling this.
            mView.Visibility = Visibility.Hidden;
            System.Uri myUri = new System.Uri(ClientCtrl.AccessPoint);
            // The access point's host becomes the cookie domain, and the path is "/".
            string Domain = myUri.Host;
            DotNetBrowser.CookieStorage cookies = mBrowser.CookieStorage;
            cookies.SetSessionCookie(ClientCtrl.AccessPoint, "y-glad-token", ClientCtrl.SessionToken, Domain, "/", false, false);
            // The cookie is set and saved before LoadURL so it is in storage when the page request
            // starts.
            cookies.Save();
            mBrowser.LoadURL(ClientCtrl.AccessPoint + mUri);
        }

        public void OnBeforePageShow()
        {
            // BeginInvoke queues InitialLoad instead of running it inline, so browser creation
            // happens after this call returns.
            App.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => {
                InitialLoad();
            })
                );
        }
        public void OnAfterPageShow()
        {
        }
        public bool OnBeforePageHide()
        {
            // Hiding is never refused.
            return true;
        }
        /// <summary>
        /// The browser and its view are released when the page hides; showing it again goes
        /// through InitialLoad to create fresh ones.
        /// </summary>
        public void OnAfterPageHide()
        {
            try
            {
                // The view leaves the visual tree before the browser is disposed. The null checks
                // let a second hide do nothing.
                if (mView != null)
                {
                    WebCtl.Children.Remove(mView);
                    mView = null;
                }
                if (mBrowser != null)
                {
                    mBrowser.Dispose();
                    mBrowser = null;
                }
            }
            catch (Exception e)
            {
            }
        }
        public bool IsBrowserReady
        {
            get
            {
                // Both bundled libraries present is enough. Otherwise both files must sit in the
                // gbin folder under local application data, and a single missing one gives false.
                if (ClientSettings.IsBuiltinBrowserExists("DotNetBrowser.Chromium64.dll") && ClientSettings.IsBuiltinBrowserExists("DotNetBrowser.Chromium32.dll")) return true;
                String SettingGBinPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gbin");
                if (System.IO.File.Exists(SettingGBinPath + "\\DotNetBrowser.Chromium64.dll") == false) return false;
                if (System.IO.File.Exists(SettingGBinPath + "\\DotNetBrowser.Chromium32.dll") == false) return false;
                return true;
            }
        }
    }
}
