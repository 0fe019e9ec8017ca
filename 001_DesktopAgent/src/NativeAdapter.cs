/*
 * Wraps client requests as work items: detaching, purging the cache, stopping a two-way sync and
 * logging in each run their request in DoWork. Detach and stop-sync then call OnWorkDown(null) on
 * their tracker, while the purge reports to nothing. The login worker posts the credentials, then
 * either shows a failure page through the UI dispatcher or calls the controller's OnLoginDone.
 * CurrentSession forwards most session values to ClientCtrl and keeps the auto-login flags itself.
 */
using PelleNex;
using System;
using System.Dynamic;
using System.Windows;

namespace DesktopAgent
{
    /// <summary>
    /// asynchronized detach
    /// </summary>
    public class AsyncDetach : AsyncWorkItem
    {
        private string mLocal = "";
        private AsyncWorkItemTracker mTracker = null;

        public AsyncDetach(string cName, AsyncWorkItemTracker t)
        {
            mLocal = cName;
            mTracker = t;
        }

        #region IAsyncWorkItem Members

        /// <summary>
        /// The tracker given to the constructor must not be null, since it is called once Detach
        /// returns.
        /// </summary>
        public void DoWork()
        {
            ClientRequest.Detach(mLocal);

            mTracker.OnWorkDown(null);
        }

        #endregion
    }

    /// <summary>
    /// asynchronized purge
    /// </summary>
    public class AsyncPurgeCache : AsyncWorkItem
    {
        public AsyncPurgeCache()
        {
        }

        #region IAsyncWorkItem Members

        public void DoWork()
        {
            ClientRequest.PurgeCache();
        }

        #endregion
    }

    /// <summary>
    /// asynchronized cloud stop sync
    /// </summary>
    public class AsyncStopTwoWaySync : AsyncWorkItem
    {
        private string mCloudName = "";
        private AsyncWorkItemTracker mTracker = null;

        public AsyncStopTwoWaySync(string cName, AsyncWorkItemTracker t)
        {
            mCloudName = cName;
            mTracker = t;
        }

        #region IAsyncWorkItem Members

        /// <summary>
        /// Follows the same order as AsyncDetach: the request runs to completion first, then the
        /// tracker is told.
        /// </summary>
        public void DoWork()
        {
            ClientRequest.StopSync(mCloudName);

            mTracker.OnWorkDown(null);
        }

        #endregion
    }

    /// <summary>
    /// classes that asynchronized login process
    /// </summary>
    public class AsyncLoginWorker : AsyncWorkItem
    {
        private MMCPageHostWndInterface mLoginWnd = null;
        private string mPwd = null;

        public AsyncLoginWorker(MMCPageHostWndInterface p, string Pwd)
        {
            mLoginWnd = p;
            mPwd = Pwd;
        }

        #region IAsyncWorkItem Members

        /// <summary>
        /// The request body is three lines joined by newlines, in the form &lt;access
        /// point&gt;\n&lt;user name&gt;\n&lt;password&gt;, sent with a timeout value of 300000. A
        /// null result is reported as the client not running, a non-success code shows the server's
        /// Reason, and any exception shows its full text.
        /// </summary>
        public void DoWork()
        {
            // async login start, before switch to main page

            try
            {
                WebResult r = ClientRequest.PostRequest("/nativelogin", CurrentSession.AccessPoint + "\n" + CurrentSession.UserName + "\n" + mPwd, 300000);

                if (r == null)
                {
                    ShowErrorPage("Login Failed", "Client is not running");
                    return;
                }

                if (r.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                {
                    ShowErrorPage("Login Failed", r.Reason);
                    return;
                }

                App.mController.OnLoginDone();
            }
            catch (Exception e)
            {
                ShowErrorPage("Login Failed", e.ToString());
            }
        }

        /// <summary>
        /// Queues the page change on the application dispatcher at Background priority so it can be
        /// called from a thread other than the UI thread; the page is set later, not before this
        /// method returns.
        /// </summary>
        private void ShowErrorPage(string Title, string Msg)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
            {
                mLoginWnd.SetPage(new LoginFailedPage(Title, Msg));
            }));
        }
        #endregion
    }

    /// <summary>
    /// current session
    /// </summary>
    public class CurrentSession
    {
        // The session is kept in the core's ClientCtrl, where the core reads it (ClientOSEnv).
        public static string AccessPoint { set { ClientCtrl.AccessPoint = value; } get { return ClientCtrl.AccessPoint; } }
        public static string UserName { set { ClientCtrl.SessionUserName = value; } get { return ClientCtrl.SessionUserName; } }
        public static bool AutoLogin { set; get; }
        public static bool ShowAutoLogin { set; get; }

        public static string SessionToken { set { ClientCtrl.SessionToken = value; } get { return ClientCtrl.SessionToken; } }
        public static string SessionUserId { set { ClientCtrl.SessionUserId = value; } get { return ClientCtrl.SessionUserId; } }
        public static string InstanceId { set { ClientCtrl.InstanceId = value; } get { return ClientCtrl.InstanceId; } }

        /// <summary>
        /// Runs on first use of CurrentSession and writes an empty AccessPoint through to
        /// ClientCtrl, replacing any value set there before.
        /// </summary>
        static CurrentSession()
        {
            AccessPoint = "";

            AutoLogin = true;

            ShowAutoLogin = true;
        }

        public CurrentSession()
        {
        }
    }
}
