/*
 * Page that hosts an embedded DotNetBrowser view of the portal's forgot-password page and links it
 * back to the native login flow. The constructor creates the browser, installs a proxy network
 * delegate when needed and watches main-frame loads for a cancel marker URL. It then clears
 * cookies, loads the page from the last access point and widens the hosting window. When the
 * marker loads, the window shrinks back and the stored password page is shown again. Mouse
 * handlers let the user drag the hosting window from strips above and below the web content.
 * OnAppExit releases the view and the browser, so Reload is usable only before it.
 */
using DotNetBrowser;
using DotNetBrowser.Events;
using PelleNex;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for WebForgotPwdPage.xaml
    /// </summary>
    public partial class WebForgotPwdPage : Page, PageNavHandlerInterface
    {
        private IHostingWindow mMain;
        private Window mWin;

        private LoginPasswordPage mLoginPasswordPage = null;

        /// <summary>
        /// A fresh GUID for each page instance, logged so that this page's trace lines can be
        /// matched up.
        /// </summary>
        private string mlsid;
        /// <summary>
        /// Base URL the portal page is loaded from; Reload uses it as well.
        /// </summary>
        private string mLastAccessPoint;

        private Browser mBrowser;
        private DotNetBrowser.WPF.WPFBrowserView mView;

        public WebForgotPwdPage(IHostingWindow mw, LoginPasswordPage ml)
        {
            GTrace.TraceI("[msg]WebForgotPwdPage");
            InitializeComponent();
            mMain = mw;
            mWin = mMain.GetWindow();
            mLoginPasswordPage = ml;

            mlsid = Guid.NewGuid().ToString();
            GTrace.TraceI("[msg]WebForgotPwdPage:" + mlsid);

            try
            {
                mBrowser = BrowserFactory.Create();

                // The proxy delegate is installed only when an app proxy token is present.
                if (!String.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                {
                    mBrowser.Context.NetworkService.NetworkDelegate = new AppProxyNetworkDelegate();
                }

                mBrowser.FinishLoadingFrameEvent += (object sender, FinishLoadingEventArgs e) =>
                {
                    // Only top-level navigations are checked; subframe loads are ignored.
                    if (e.IsMainFrame)
                    {
                        GTrace.TraceI("[msg]native:" + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame);
                        // The marker name is matched case-insensitively, because the URL is
                        // lowered first.
                        if (e.ValidatedURL.ToLower().Contains("closewincancel.htm"))
                        {
                            // Invoke moves the window resize and the page change onto this page's
                            // dispatcher thread.
                            this.Dispatcher.Invoke(() =>
                            {
                                SetWindowSize(520, 620);
                                mMain.SetPage(mLoginPasswordPage);
                            });
                        }
                    }
                };
                // Prefers the last session's access point and falls back to the NSEndpoint setting
                // when that is empty.
                mLastAccessPoint = CSSettings.GetSingleSetting("LastAccessPoint", CSSettings.TagLastSession);
                if (string.IsNullOrEmpty(mLastAccessPoint))
                {
                    mLastAccessPoint = CSSettings.GetSingleSetting("NSEndpoint", CSSettings.TagLastSession);
                }

                GTrace.TraceI("[msg]WebForgotPwdPage, before load:" + mlsid);

                // The cookie store is emptied before the first load, so the portal page starts
                // without earlier cookies.
                mBrowser.CookieStorage.DeleteAll();

                mView = new DotNetBrowser.WPF.WPFBrowserView(mBrowser);
                mView.MouseMove += MView_MouseMove;
                mView.MouseUp += MView_MouseUp;

                this.WebCtl.Children.Add(mView);
                GTrace.TraceI("[msg]WebForgotPwdPage, before load url:" + mLastAccessPoint + "/portal/ForgotPassword.aspx?wc=1");
                mBrowser.LoadURL(mLastAccessPoint + "/portal/ForgotPassword.aspx?wc=1");

                // Widens the window for the web page; the cancel path restores it to 520 by 620.
                SetWindowSize(750, 565);
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[msg]WebForgotPwdPage failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Resizes the hosting window while keeping its right edge fixed. Going from 520 to 750
        /// wide gives a diff of -230, so Left moves 230 pixels to the left. Changing the height
        /// leaves Top as it is.
        /// </summary>
        private void SetWindowSize(int w, int h)
        {
            double oldWidth = mWin.Width;
            double diff = oldWidth - w;

            mWin.Width = w;
            mWin.Height = h;
            mWin.Left = mWin.Left + diff;
        }

        /// <summary>
        /// Captures the mouse on the view, then after 100 ms, on the UI thread, either drags the
        /// window or forwards a left-button press, or releases the capture.
        /// </summary>
        private void MView_MouseMove(object sender, MouseEventArgs e)
        {
            (e.Source as UIElement).CaptureMouse();
            Task.Delay(100).ContinueWith(_ =>
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Pointer Y relative to the window's top edge, taken from the screen cursor
                    // position. Outside the band from 90 to 470, a pressed left button drags the
                    // whole hosting window.
                    int realY = System.Windows.Forms.Control.MousePosition.Y - Convert.ToInt32(mWin.Top);
                    if (realY < 90 || realY > 470)
                    {
                        System.Diagnostics.Trace.WriteLine("YYYYYYYYYYYYYYYYYYYYYYYYYY:" + realY);
                        if (e.LeftButton == MouseButtonState.Pressed)
                        {
                            mMain.DragMove();
                        }
                    }

                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        // While the button stays pressed, a synthetic MouseLeftButtonDown is
                        // raised on the page; otherwise the capture taken above is released.
                        MouseButtonEventArgs me = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left);
                        me.RoutedEvent = UIElement.MouseLeftButtonDownEvent;
                        this.RaiseEvent(me);
                    }
                    else
                    {
                        (e.Source as UIElement).ReleaseMouseCapture();
                    }
                }));
            });
        }

        /// <summary>
        /// Ends the capture started in MView_MouseMove.
        /// </summary>
        private void MView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            (e.Source as UIElement).ReleaseMouseCapture();
        }

        /// <summary>
        /// Closes the hosting window through the application dispatcher.
        /// </summary>
        public void CancelLogin()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                mMain.OnClose();
            }));
        }

        /// <summary>
        /// Returns to the stored password page, or to a new user-name page when none was given. The
        /// work runs on the application dispatcher, so callers on any thread can use it.
        /// </summary>
        public void NativeLogin()
        {

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (mLoginPasswordPage != null)
                    mMain.SetPage(mLoginPasswordPage);
                else
                    mMain.SetPage(new LoginUserNamePage(mMain));
            }));
        }

        public void Reload()
        {
            mBrowser.LoadURL(mLastAccessPoint + "/portal/ForgotPassword.aspx?wc=1");
        }

        /// <summary>
        /// The view is disposed before the browser it wraps, and both fields are set to null so a
        /// second call does nothing.
        /// </summary>
        public void OnAppExit()
        {
            if (mView != null)
                mView.Dispose();
            mView = null;

            if (mBrowser != null)
                mBrowser.Dispose();
            mBrowser = null;
        }
    }

}
