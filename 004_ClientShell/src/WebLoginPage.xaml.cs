/*
 * Runs single sign-on in an embedded browser and passes the result on to the rest of the login
 * flow. The constructor creates a browser, clears its cookies, exposes ClientLoginHandler to
 * script and loads BrandingMgrBase.SSOLink tagged with a new lsid GUID. Main-frame loads steer the
 * flow: closewin.htm returns to the native user-name page, closewincancel.htm closes the host, and
 * logindone.aspx moves to WebLoginStatus with the same lsid. The mouse handlers let a
 * press-and-move on the view drag the hosting window.
 */
using PelleNex;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GladWinCoreLib;
using System.IO;
using DotNetBrowser.WPF;
using DotNetBrowser;
using DotNetBrowser.Events;


namespace ClientShell
{
    /// <summary>
    /// Interaction logic for WebLoginPage.xaml
    /// </summary>
    public partial class WebLoginPage : Page, PageNavHandlerInterface
    {
        private IHostingWindow mMain;
        private LoginUserNamePage mLoginPage;
        /// <summary>
        /// Login session id sent with the SSO URL and handed to WebLoginStatus; the constructor and
        /// each Reload create a new GUID.
        /// </summary>
        private String mlsid;
        private Browser mBrowser;
        private WPFBrowserView mView;

        public WebLoginPage( IHostingWindow mw, LoginUserNamePage ml)
        {
            GTrace.TraceI("[msg]WebLoginPage");
            InitializeComponent();
            mMain = mw;
            mLoginPage = ml;
            mlsid = Guid.NewGuid().ToString();
            GTrace.TraceI("[msg]WebLoginPage:" + mlsid);
            try
            {
                mBrowser = BrowserFactory.Create();
                mBrowser.ScriptContextCreated += new DotNetBrowser.Events.ScriptContextCreatedHandler((sender, e) =>
                {
                    DotNetBrowser.JSValue global = mBrowser.ExecuteJavaScriptAndReturnValue("window");
                    global.AsObject().SetProperty("ClientLoginHandler", new ClientLoginHandler(this));
                });

                if (!String.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                {
                     // As in WebAppPage, the delegate is installed only if a token exists when the
                     // page is built.
                     mBrowser.Context.NetworkService.NetworkDelegate = new AppProxyNetworkDelegate();
                }

                mBrowser.FinishLoadingFrameEvent += new DotNetBrowser.Events.FinishLoadingFrameHandler((sender, e) =>
                {
                    if (e.IsMainFrame)
                    {
                        GTrace.TraceI("[msg]native:" + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame.ToString());

                        if (e.ValidatedURL.ToLower().Contains("closewin.htm"))
                        {
                            GTrace.TraceI("[msg]switch to native login:" + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame.ToString());
                            NativeLogin();
                        }
                        else if (e.ValidatedURL.ToLower().Contains("closewincancel.htm"))
                        {
                            GTrace.TraceI("[msg]switch to native login:" + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame.ToString());
                            CancelLogin();
                        }
                        else if (e.ValidatedURL.ToLower().Contains("logindone.aspx"))
                        {
                            GTrace.TraceI("[msg]web login, done:" + e.ValidatedURL + ", IsMainFrame = " + e.IsMainFrame.ToString()+","+ ClientCtrl.AccessPoint);
                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                // The status page gets the same lsid that was sent with the SSO
                                // URL.
                                mMain.SetPage(new WebLoginStatus(mMain, mlsid));
                            }));
                        }
                    }
                });

                GTrace.TraceI("[msg]WebLoginPage, before load:" + mlsid);
                // Deleting all cookies before the first load means the SSO page does not start
                // with earlier cookies.
                mBrowser.CookieStorage.DeleteAll();

                mView = new WPFBrowserView(mBrowser);

                mView.MouseMove += MView_MouseMove;
                mView.MouseUp += MView_MouseUp;

                WebCtl.Children.Add(mView);

                GTrace.TraceI("[msg]WebLoginPage, before load url:" + BrandingMgrBase.SSOLink + "&lsid=" + mlsid);
                // Only this first load adds "&wc=1"; Reload leaves it out.
                mBrowser.LoadURL(BrandingMgrBase.SSOLink + "&lsid=" + mlsid + "&wc=1");
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[msg]weblogin failed:"+ex.Message);
            }
          
        }

        /// <summary>
        /// Captures the mouse, then 100 ms later on the dispatcher checks e.LeftButton. If the
        /// button is still down, the host window is dragged and a synthetic left-button-up is
        /// raised on this page; otherwise the capture is released.
        /// </summary>
        private void MView_MouseMove(object sender, MouseEventArgs e)
        {
            var cap = (UIElement)e.Source;
            cap.CaptureMouse();
            Task.Delay(100).ContinueWith(_ => Dispatcher.BeginInvoke((Action)(() =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // DragMove blocks until the button is released, and the synthetic
                    // MouseLeftButtonUp is raised after that.
                    mMain.DragMove();
                    var ce = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left);
                    ce.RoutedEvent = MouseLeftButtonUpEvent;
                    RaiseEvent(ce);
                }
                else
                {
                    cap.ReleaseMouseCapture();
                }
            })));
        }

        private void MView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var cap = (UIElement)e.Source;
            cap.ReleaseMouseCapture();
        }

       

        public void CancelLogin()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                mMain.OnClose();
            }));
        }

        /// <summary>
        /// Reuses the user-name page passed to the constructor when there is one; otherwise it
        /// creates a new page for the same host.
        /// </summary>
        public void NativeLogin()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (mLoginPage != null)
                    mMain.SetPage(mLoginPage);
                else
                    mMain.SetPage(new LoginUserNamePage(mMain));
            }));
        }

        /// <summary>
        /// Each reload uses a new lsid, and the next logindone.aspx passes that new value on.
        /// </summary>
        public void Reload()
        {
            mlsid = Guid.NewGuid().ToString();
            mBrowser.LoadURL(BrandingMgrBase.SSOLink + "&lsid=" + mlsid);
        }

        /// <summary>
        /// Disposes the view before its browser and sets both fields to null, so repeat calls do
        /// nothing.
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
