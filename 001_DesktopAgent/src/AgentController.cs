/*
 * Runs a background worker that keeps asking the client for its status. It copies that status into
 * CurrentSession and BrandingMgr, then opens either the login page or the management UI, depending
 * on the state reported. Start launches WorkerFunc on its own thread. Once a session is online,
 * PollCmd keeps that thread idling until Stop. All paths share one AutoResetEvent, mWaintEvent:
 * OnLoginDone sets it to release the blocked login wait, and Stop sets it after raising mEnd so
 * the worker wakes and returns. Stop blocks until the worker exits.
 */
using PelleNex;
using System.Threading;
using System.Windows;

namespace DesktopAgent
{
    public class AgentController
    {
        /// <summary>
        /// Static, so every instance shares the pool created by the most recent constructor call;
        /// AddTaskItem forwards work to it.
        /// </summary>
        protected static AsynTaskPool mSTAPool = null;
        Thread mWorkerThread = null;
        /// <summary>
        /// Stop flag checked by WorkerFunc and PollCmd after each wait; Stop sets it before
        /// signaling so a woken thread sees it.
        /// </summary>
        bool mEnd = false;
        AutoResetEvent mWaintEvent = null;
        AutoResetEvent mNotifyEvent = null;
        AutoResetEvent mMMCNotifyEvent = null;
        string[] mArgs = null;
        public AgentController(string[] Args)
        {
            mArgs = Args;
            mWaintEvent = new AutoResetEvent(false);
            mNotifyEvent = new AutoResetEvent(false);
            mMMCNotifyEvent = new AutoResetEvent(false);
            mSTAPool = new AsynTaskPool(1);
        }

        void WorkerFunc()
        {
            GAgentTrace.TraceI("[Controller]WorkFunc");
            while (!mEnd)
            {
                // Waits up to one second or until signaled, so the status check repeats about once
                // per second; a signal caused by Stop returns before another status request is
                // made.
                if (mWaintEvent.WaitOne(1000))
                {
                    GAgentTrace.TraceI("[Controller]notified\n");
                    if (mEnd) return;
                }

                // A false result (null status, an unlisted state, or a login that did not reach
                // online) loops back to the timed wait and retries; true means the UI was opened
                // and PollCmd takes over the thread.
                if (!EnsureAgentSession())
                {

                }
                else
                    PollCmd();
            }
        }

        bool EnsureAgentSession()
        {
            // Fields are copied before the switch, so even in a login state the access point,
            // instance id and user name are available, for example to the assembly download in
            // App.
            ClientCtrlStatus status = ClientRequest.GetClientStatus();
            if (status == null)
            {
                GAgentTrace.TraceE("[Controller][session]null status");
                return false;
            }
            CurrentSession.AccessPoint = status.AccessPoint;
            CurrentSession.InstanceId = status.InstanceId;
            CurrentSession.UserName = status.UserName;

            BrandingMgr.ProductColodCode = status.MainColorCode;
            BrandingMgr.ProductName = status.ProductName;

            // Both login states and native_login show the same login page; only system_online also
            // stores the token and user id here.
            switch (status.ClientShellState)
            {
                case ClientState.web_login:
                case ClientState.login:
                    return HandleNativeLogin();
                case ClientState.native_login:
                    return HandleNativeLogin();
                case ClientState.system_online:
                    {
                        CurrentSession.SessionToken = status.SessionToken;
                        CurrentSession.SessionUserId = status.UserId;
                        LoadManagementUI();

                        return true;
                    }
                case ClientState.not_running:
                    // Terminates the process with exit code 0 after the message is dismissed; the
                    // return after Exit is never reached.
                    MessageBox.Show("Server agent is not running");
                    System.Environment.Exit(0);
                    return false;
                default:
                    break;
            }

            // Reached only for states not listed above.
            GAgentTrace.TraceI("[Controller][session]" + status.AccessPoint + "," + status.ClientShellState + "," + status.InstanceId);
            return false;
        }

        void LoadManagementUI()
        {
            BackupMgr.Initalize();
            if (mArgs != null)
            {
                foreach (string Arg in mArgs)
                {
                    // Case-insensitive match, so /BACKUP also starts BackupMMC; the first match
                    // returns and the management console is then not started.
                    if (string.Compare(Arg, "/backup", true) == 0)
                    {
                        BackupMMC.Start();
                        return;
                    }
                }
            }

            ManagementConsole.Start();
        }

        bool PollCmd()
        {
            // Parks the worker once the UI is up; returns false when woken with mEnd set, and true
            // when mEnd is found set at the loop check after a timeout.
            while (!mEnd)
            {
                //when we need to do anything, we will notify. Otherwise,
                //      we get out by our best
                if (mWaintEvent.WaitOne(1000))
                {
                    GAgentTrace.TraceI("[Controller]notified\n");
                    if (mEnd) return false;
                }

                GAgentTrace.TraceI("[Controller]poll");
            }

            return true;
        }


        public void Start()
        {
            mEnd = false;
            ThreadStart ts = new ThreadStart(WorkerFunc);
            mWorkerThread = new Thread(ts);
            mWorkerThread.Start();
        }

        public void Stop()
        {
            // mEnd is set before the event so the woken worker exits; Join blocks the caller until
            // WorkerFunc returns, so calling Stop from the worker thread would never return.
            mEnd = true;
            if (mWorkerThread != null)
            {
                mWaintEvent.Set();
                mWorkerThread.Join();
                mWorkerThread = null;
            }

            GAgentTrace.TraceI("[Controller]stopped");
        }

        public void OnLoginCancel()
        {
            GAgentTrace.TraceI("[Controller][login]cancel");
            // Exits with code 1, unlike the code 0 used when the server agent is not running.
            System.Environment.Exit(1);
        }

        public void OnLoginDone()
        {
            ClientCtrlStatus status = ClientRequest.GetClientStatus();
            // If the fresh status is not online nothing is done, and the login wait in
            // HandleNativeLogin stays blocked.
            if (status != null && status.ClientShellState == ClientState.system_online)
            {
                //fill in our sesstion detail
                CurrentSession.SessionToken = status.SessionToken;
                CurrentSession.SessionUserId = status.UserId;
                CurrentSession.AccessPoint = status.AccessPoint;
                CurrentSession.InstanceId = status.InstanceId;
                BackupMgr.Initalize();
                StylessWindow.CloseCurrentWnd();
                // HandleNativeLogin waits for this to open the console.
                mWaintEvent.Set();
            }
        }

        public void AddTaskItem(AsyncWorkItem aTask)
        {
            mSTAPool.AddTaskItem(aTask);
        }

        public void OnMMCStarted()
        {
            mMMCNotifyEvent.Set();
        }

        bool HandleNativeLogin()
        {
            GAgentTrace.TraceI("[Controller][nativelogin]begin");

            try
            {
                StylessWindow.ShowLoginPage();
                // Blocks with no timeout until OnLoginDone or Stop sets the event; the status is
                // then fetched again to see whether the session actually came online.
                mWaintEvent.WaitOne();
                ClientCtrlStatus status = ClientRequest.GetClientStatus();
                if (status == null)
                {
                    GAgentTrace.TraceE("[Controller][session]null status");
                    return false;
                }

                if (status.ClientShellState == ClientState.system_online)
                {
                    LoadManagementUI();
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the login page or status request is logged and treated as not
                // online, so the worker retries on its next pass.
                GAgentTrace.TraceException("[Controller][nativelogin]", ex);
            }
            return false;
        }
    }
}
