using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PelleNex
{
    /// <summary>
    /// The signed-in session: where the client talks to and who it is. ClientOSEnv and the
    /// NamespaceAPI calls read it; the programs fill it when a login succeeds.
    /// </summary>
    public static class ClientCtrl
    {
        public static string AccessPoint { get; set; }
        public static string SessionToken { get; set; }
        public static string InstanceId { get; set; }
        public static string SessionUserId { get; set; }
        public static string SessionUserName { get; set; }
        public static string ClientVer { get; set; }
        public static ClientState ClientShellState { get; set; } = ClientState.not_running;
        public static LoginMethod LoginMethod { get; set; } = LoginMethod.unknow;
        /// <summary>
        /// The last login reply that asked for a second step; its SecondAuthToken is the context
        /// the second step and the e-mailed code are sent with.
        /// </summary>
        public static user.LoginResult LastLoginResult { get; set; }
        public static bool CmdLineLogin { get; set; }

        /// <summary>
        /// Where the program takes a finished login (reply, whatever its outcome). Set by the
        /// program at its start; the logins started here end in it.
        /// </summary>
        public static Action<user.LoginResult> LoginResultHandler { get; set; }

        /// <summary>
        /// Sends the second-factor code typed by the user, with the context of the last login.
        /// </summary>
        public static void FinishSecondAuthLogin(string AuthCode)
        {
            user.LoginResult last = LastLoginResult;
            string ap = AccessPoint;
            AddSTAWorkItem(new LoginWorkItem(() =>
                NamespaceAPI.SecondStepAuth(ap, last == null ? null : last.SecondAuthToken, AuthCode)));
        }

        /// <summary>
        /// Signs in with a one-time ticket (command line /t or Ticket:).
        /// </summary>
        public static bool TicketLogin(string ap, string Ticket)
        {
            if (string.IsNullOrEmpty(ap) || string.IsNullOrEmpty(Ticket))
                return false;
            AccessPoint = ap.TrimEnd('/');
            LoginMethod = LoginMethod.ticket;
            AddSTAWorkItem(new LoginWorkItem(() => NamespaceAPI.LoginToCloudWithTicket(AccessPoint, Ticket)));
            return true;
        }

        /// <summary>
        /// This device's id, made once and kept in the settings.
        /// </summary>
        public static string GetInstanceId()
        {
            string id = CYNOTIASettings.GetString("InstanceId");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                CYNOTIASettings.SetString("InstanceId", id);
            }
            return id;
        }

        /// <summary>
        /// Hands a login reply to the program.
        /// </summary>
        public static void OnLoginResult(user.LoginResult lr)
        {
            Action<user.LoginResult> h = LoginResultHandler;
            if (h != null)
                h(lr);
            else if (lr != null && lr.Success)
                ClientOSEnv.OnLoginDone(lr);
        }

        class LoginWorkItem : AsyncWorkItem
        {
            readonly Func<user.LoginResult> mLogin;

            public LoginWorkItem(Func<user.LoginResult> login)
            {
                mLogin = login;
            }

            public void DoWork()
            {
                OnLoginResult(mLogin());
            }
        }

        static BlockingCollection<AsyncWorkItem> mSTAQueue = null;
        static readonly object mSTALock = new object();

        /// <summary>
        /// Runs the item on the one single-threaded apartment worker, in the order added.
        /// </summary>
        public static void AddSTAWorkItem(AsyncWorkItem WItem)
        {
            lock (mSTALock)
            {
                if (mSTAQueue == null)
                {
                    mSTAQueue = new BlockingCollection<AsyncWorkItem>();
                    Thread t = new Thread(STAWorker);
                    t.IsBackground = true;
                    t.Name = "ClientCtrl.STA";
                    t.TrySetApartmentState(ApartmentState.STA);
                    t.Start();
                }
            }
            mSTAQueue.Add(WItem);
        }

        static void STAWorker()
        {
            foreach (AsyncWorkItem item in mSTAQueue.GetConsumingEnumerable())
            {
                try
                {
                    item.DoWork();
                }
                catch (Exception ex)
                {
                    GTrace.TraceException("[ClientCtrl][STA]", ex);
                }
            }
        }
    }
}
