/*
 * Shows the client's notification-area icon, its tooltip and its balloon tips, driven by string
 * notices and by status changes. Every static method forwards to one shared instance. Several of
 * them queue the call on the WPF application dispatcher instead of running it on the caller's
 * thread. The constructor loads a base icon and overlay icons from the assembly directory, and
 * CreateSystrayStatusIcons draws each overlay on the base to make the animation, warning and error
 * icons. Create builds the NotifyIcon and a 250 ms timer that cycles four animation frames, and
 * start/stop requests are reference-counted so nested requests share one animation. OnStatusChange
 * rebuilds the tooltip and resting icon from the global offline and task state, and the balloon
 * state recorded when a balloon is shown decides what a click on that balloon does.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing;
using GladWinCoreLib;
using PelleNex;
using System.Threading;
using System.Windows.Controls;
using System.Windows;
using System.Timers;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO;

namespace ClientShell
{
    /// <summary>
    /// 
    /// </summary>
    public class SystrayIcon
    {
        #region Static Externals
        /// <summary>
        /// The shared instance is built when the class is first used, so the icon files are loaded
        /// at that moment. An exception from the constructor surfaces as a failure of that first
        /// use.
        /// </summary>
        static SystrayIcon mSysTrayIcon = new SystrayIcon();
        /// <summary>
        /// 
        /// </summary>
        /// <param name="data"></param>
        public static void SetIcon(byte[] data)
        {
            // Runs on the caller's thread. Bytes that cannot be read as an icon, or null, are
            // ignored by the instance method, and the old icons stay.
            mSysTrayIcon.SetDefaultIcon(data);
        }
        public static void SetIcon(Icon icon)
        {
            mSysTrayIcon.SetDefaultIcon(icon);
        }
        /// <summary>
        /// 
        /// </summary>
        public static void Show()
        {
            // Until Show or an animation start has run Create, the NotifyIcon is null and
            // balloons, file notices and status refreshes all return without doing anything.
            mSysTrayIcon.ShowIcon();
        }
        /// <summary>
        /// 
        /// </summary>
        public static void Hide()
        {
            // Any exception from hiding is swallowed, so callers never see a failure from this
            // call.
            try
            {
                if (mSysTrayIcon != null)
                    mSysTrayIcon.HideIcon();
            }
            catch (Exception)
            {
            }
        }

        

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="ctrl"></param>
        public static void SetCtrlAninIcon(long Index, System.Windows.Controls.Image ctrl)
        {
            // The frame is chosen on the dispatcher thread, so this may be called from any thread;
            // the image control is only touched inside the queued action.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                mSysTrayIcon.SetAninIcon(Index, ctrl);
            }));
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="Msg"></param>
        /// <param name="Title"></param>
        /// <param name="Timeout"></param>
        public static void ShowBallonMessage(string Msg, string Title = null, int Timeout = 5000)
        {
            // Queued rather than run directly; if the tray icon has not been created when the
            // action runs, the balloon is silently skipped.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                mSysTrayIcon.InternalShowBallonMessage(Msg,Title, Timeout);
            }));
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="ver"></param>
        public static void OnNewVersionDetected(string ver)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                mSysTrayIcon.InternalOnNewVersionDetected(ver);
            }));
        }
        /// <summary>
        /// msg include prefix indicator
        /// </summary>
        /// <param name="Msg">&amp;&amp; for new version detected, ^ for change detected, or other message</param>
        public static void ShowNoticifcation(string Msg)
        {
            // "&&" (with the version after it) is a new version. The prefixes are tested in order:
            // "^" means a file change, "@@" means a plain balloon, and the named "@" commands
            // follow. Any other text starting with "@" is ignored. Everything else is shown as a
            // balloon.
            if (Msg.StartsWith("&&"))
            {
                // Everything after the two-character prefix is passed as the version, e.g. "&&2.1"
                // passes "2.1", though the balloon text does not include it.
                SystrayIcon.OnNewVersionDetected(Msg.Substring(2));
            }
            else if (Msg.StartsWith("^"))
            {
                // The remainder is a file-change record: text with a newline means many changes,
                // one line is tab-separated fields handled by InternalOnFileChanged.
                OnFileChanged(Msg.Substring(1));
            }
            else if (Msg.StartsWith("@@"))
            {
                SystrayIcon.ShowBallonMessage(Msg.Substring(2));
            }
            else if (Msg == "@StartAnimation")
            {
                SystrayIcon.StartAnimation();
            }
            else if (Msg == "@StopAnimation")
            {
                SystrayIcon.StopAnimation();
            }
            else if (Msg == "@FailedConnect")
            {
                // Both connect notices only refresh the status, because OnStatusChange reads the
                // offline flags itself; this call runs directly, not through the dispatcher.
                SystrayIcon.mSysTrayIcon.OnStatusChange();
            }
            else if (Msg == "@SuccessConnect")
            {
                SystrayIcon.mSysTrayIcon.OnStatusChange();
            }
            else if (!Msg.StartsWith("@"))
            {
                SystrayIcon.ShowBallonMessage(Msg);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static void StatusChanged()
        {
            // Runs on the caller's thread, unlike the dispatcher-queued methods above.
            if (mSysTrayIcon != null)
                mSysTrayIcon.OnStatusChange();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fs"></param>
        public static void OnFileChanged(string fs)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                mSysTrayIcon.InternalOnFileChanged(fs);
            }));
        }

        /// <summary>
        /// 
        /// </summary>
        public static void StartAnimation()
        {
            // Start and stop are queued in call order on the same dispatcher, so the reference
            // count changes in the order callers made the requests; exceptions inside are
            // swallowed.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try
                {
                    if (mSysTrayIcon != null)
                        mSysTrayIcon.IntenalStartAnimate();
                }
                catch (Exception)
                {
                }
            }));
        }
        /// <summary>
        /// 
        /// </summary>
        public static void StopAnimation()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try
                {
                    if (mSysTrayIcon != null)
                        mSysTrayIcon.IntenalStopAnimate();
                }
                catch (Exception)
                {
                }
            }));
        }
        #endregion

        #region Instance/Internal
        /// <summary>
        /// Created lazily by Create and set back to null by HideIcon; most instance methods return
        /// early while it is null.
        /// </summary>
        private NotifyIcon mNotifyIcon = null;
        /// <summary>
        /// Set by the new-version and file-change balloons and by a click on the icon; plain
        /// message balloons leave it unchanged. Tip_Click reads it to choose its action.
        /// </summary>
        private BallonMsgState mBallonState = BallonMsgState.none;
        /// <summary>
        /// First tab field of the last single file change, shown in a message box when that balloon
        /// is clicked.
        /// </summary>
        string mLastInfo = null;

        /// <summary>
        /// Offline flag seen at the last status refresh. It starts true, so the first refresh while
        /// online writes the state line into the tooltip.
        /// </summary>
        bool LastOffline = true;
        Icon mDefaultIcon = null;
        /// <summary>
        /// Resting icon chosen by status, either the base or the error composite; the warning icon
        /// is applied only while offline and never stored here.
        /// </summary>
        Icon mCurrentIcon = null;
        /// <summary>
        /// Raw overlay images read from files; the composites below are built by drawing each one
        /// over the base icon.
        /// </summary>
        Icon mAni1Overlay = null;
        Icon mAni2Overlay = null;
        Icon mAni3Overlay = null;
        Icon mAni4Overlay = null;
        Icon mWarnOverlay = null;
        Icon mBadOverlay = null;

        /// <summary>
        /// Base icon with each overlay drawn on it, rebuilt whenever the base icon changes.
        /// </summary>
        Icon mAni1 = null;
        Icon mAni2 = null;
        Icon mAni3 = null;
        Icon mAni4 = null;
        Icon mWarn = null; //Notice network possible issue
        Icon mBad = null; //Notice some syncing files are in error
        
        /// <summary>
        /// Counter advanced on each timer tick; the frame shown is the counter modulo 4.
        /// </summary>
        int mAniIndex = 0;
        System.Timers.Timer mAniTimer = null;

        /// <summary>
        /// Number of outstanding animation start requests, changed only under lock(this); the timer
        /// runs while it is above zero.
        /// </summary>
        int RefCount = 0;

        /// <summary>
        /// 
        /// </summary>
        public SystrayIcon()
        {
            // Icon files are read from the assembly's directory; a trailing backslash is added so
            // file names can be appended directly.
            String path = BrandingMgrWin.AssemblyDirectory;
            if (!path.EndsWith("\\"))
                path += "\\";

            mDefaultIcon = new Icon(path + "3color-all.ico");
            mCurrentIcon = mDefaultIcon;
            mAni1Overlay = new Icon(path + "circle1.ico");
            mAni2Overlay = new Icon(path + "circle2.ico");
            mAni3Overlay = new Icon(path + "circle3.ico");
            mAni4Overlay = new Icon(path + "circle4.ico");

            mWarnOverlay = new Icon(path + "prob.ico");
            mBadOverlay = new Icon(path + "bad.ico");

            // Must follow the overlay loads, since it draws every overlay onto the base icon.
            CreateSystrayStatusIcons();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="data"></param>
        public void SetDefaultIcon(byte[] data)
        {
            Icon icon = null;
            // Any failure, such as null data or bytes that are not an icon, is swallowed and the
            // current icons stay.
            try
            {
                using (MemoryStream msIcon = new MemoryStream(data))
                {
                    icon = new Icon(msIcon);
                    SetDefaultIcon(icon);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="icon"></param>
        public void SetDefaultIcon(Icon icon)
        {
            // A new base resets the resting icon to it and rebuilds every composite, so an error
            // icon shown before is cleared until the next status refresh.
            mDefaultIcon = icon;
            CreateSystrayStatusIcons();            
        }

        /// <summary>
        /// 
        /// </summary>
        public void Create()
        {
            // A second call keeps the existing icon and timer untouched.
            if (mNotifyIcon != null)
                return;

            mNotifyIcon = new NotifyIcon();
            mNotifyIcon.Icon = mCurrentIcon;
            mNotifyIcon.DoubleClick += new EventHandler(SystryIcon_DoubleClick);
            mNotifyIcon.Click += new EventHandler(SystryIcon_Click);

            mNotifyIcon.BalloonTipClicked += new EventHandler(Tip_Click);

            // A non-empty configured product name overrides the branding default as the tooltip.
            string ProductTitle = BrandingMgrBase.ProductName;
            string DefinedProductName = CYNOTIASettings.GetString("WCProductName");
            if (!string.IsNullOrEmpty(DefinedProductName))
            {
                ProductTitle = DefinedProductName;
            }

            // NotifyIcon.Text rejects text longer than 63 characters, hence the shortening; every
            // tooltip in this class is cut the same way.
            mNotifyIcon.Text = CommonUtilsShared.GetShortString(ProductTitle,63);
            
            mNotifyIcon.Visible = true;

            // A 250 ms interval with AutoReset gives four frames per second; Elapsed fires on a
            // thread-pool thread, and the timer stays off until an animation start enables it.
            mAniTimer = new System.Timers.Timer(250);
            mAniTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            mAniTimer.AutoReset = true;
            mAniTimer.Enabled = false;
        }        

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="ctrl"></param>
        public void SetAninIcon(long Index, System.Windows.Controls.Image ctrl)
        {
            // Index modulo 4 picks the frame, so callers can pass an ever-growing counter, e.g. 6
            // gives 2 and shows the third overlay; a negative Index matches no case and leaves the
            // image unchanged.
            switch (Index % 4)
            {
                case 0:
                    ctrl.Source =  ToImageSource(mAni1Overlay);
                    break;
                case 1:
                    ctrl.Source = ToImageSource(mAni2Overlay);
                    break;
                case 2:
                    ctrl.Source = ToImageSource(mAni3Overlay);
                    break;
                case 3:
                    ctrl.Source = ToImageSource(mAni4Overlay);
                    break;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="icon"></param>
        /// <returns></returns>
        public System.Windows.Media.ImageSource ToImageSource(System.Drawing.Icon icon)
        {
            // Builds a WPF image from the icon's native handle; Int32Rect.Empty takes the whole
            // icon.
            System.Windows.Media.ImageSource imgSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
      System.Windows.Int32Rect.Empty,
      System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

            return imgSource;
        }

        /// <summary>
        /// 
        /// </summary>
        public void IntenalStartAnimate()
        {
            lock (this)
            {
                // Only the step from zero to one request starts the timer; e.g. three starts leave
                // RefCount at 3 with a single running timer.
                RefCount++;
                if(RefCount != 1)
                    return;
            }
            
            try
            {
                // Create runs here too, so starting the animation also brings up the tray icon if
                // it was not yet shown.
                Create();
                mAniTimer.Enabled = true;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public void IntenalStopAnimate() 
        {
            lock (this)
            {
                // A stop at zero is ignored so the count never goes negative; only the stop that
                // takes it from one to zero halts the timer.
                if (RefCount <= 0)
                    return;
                RefCount--;
                if (RefCount != 0)
                    return;
            }

            try
            {
                if (mAniTimer != null)
                    mAniTimer.Enabled = false;
                // The last tick may have left a frame showing; restoring mCurrentIcon and
                // refreshing status puts back the resting icon, and if syncing is still reported
                // that refresh starts the animation again.
                mNotifyIcon.Icon = mCurrentIcon;

                OnStatusChange();
            }
            catch (Exception)
            {
            }
        }
       

        /// <summary>
        /// 
        /// </summary>
        public void ShowIcon()
        {
            // Setting Visible again covers the case where Create returned early for an existing
            // icon.
            Create();
            mNotifyIcon.Visible = true;
        }
        /// <summary>
        /// 
        /// </summary>
        public void HideIcon()
        {
            // Clears both the icon and the timer, so a later ShowIcon or animation start builds
            // fresh ones through Create.
            if (mNotifyIcon == null)
                return;
            if (mAniTimer != null)
                mAniTimer.Enabled = false; 
            mAniTimer.Dispose();
            mAniTimer = null;

            mNotifyIcon.Visible = false;
            mNotifyIcon.Dispose();
            mNotifyIcon = null;
        }

       /// <summary>
        /// 
        /// </summary>
        /// <param name="Msg"></param>
        /// <param name="Title"></param>
        /// <param name="Timeout"></param>
        public void InternalShowBallonMessage(string Msg,string Title = null, int Timeout = 5000)
        {
            if (mNotifyIcon == null)
                return;
            try
            {
                // Refreshes the tooltip and icon first so they match the current status when the
                // balloon appears.
                OnStatusChange();
                
                {
                    mNotifyIcon.BalloonTipText = Msg;
                    // A null or empty title falls back to the branding product name; Timeout is
                    // passed to ShowBalloonTip in milliseconds.
                    if(String.IsNullOrEmpty(Title))
                        mNotifyIcon.BalloonTipTitle = BrandingMgrBase.ProductName;
                    else
                        mNotifyIcon.BalloonTipTitle = Title;
                    mNotifyIcon.ShowBalloonTip(Timeout);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ver"></param>
        public void InternalOnNewVersionDetected(string ver)
        {
            // The state is set before the balloon so a click on it takes the new-version path in
            // Tip_Click; the ver argument itself is not used.
            mBallonState = BallonMsgState.new_ver;
            InternalShowBallonMessage(BrandingMgrWin.GetUIString(@"New Client Version is downloaded, click to restart the client to use new client", 337), BrandingMgrWin.GetUIString(@"New Client Version", 338), 5000);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fs"></param>
        public void InternalOnFileChanged(string fs)
        {
            if (mNotifyIcon == null)
                return;

            // A newline marks a batch: only a generic balloon is shown, and the detail comes from
            // the window opened when it is clicked.
            if (fs.Contains("\n"))
            {
                mBallonState = BallonMsgState.file_changes;
                InternalShowBallonMessage(BrandingMgrWin.GetUIString(@"File change notification received. Click to view detail", 399), BrandingMgrWin.GetUIString(@"File(s) Changed", 340), 5000);
            }
            else
            {
                // A single record is tab-separated, e.g. "report.doc\tuser1" stores "report.doc"
                // for the click and shows "user1 Add/Update report.doc" with the default string; a
                // record with no tab has one field, and toks[1] then throws.
                String[] toks = fs.Split(new char[] { '\t' });
                mBallonState = BallonMsgState.file_change;
                mLastInfo = toks[0];
                string tInfo = string.Format(BrandingMgrWin.GetUIString(@"{0} Add/Update {1}", 341), toks[1], toks[0]);
                InternalShowBallonMessage(tInfo, BrandingMgrWin.GetUIString(@"File(s) Changed", 340), 5000);
            }
        }

        /// <summary>
        /// Rebuilds the tooltip and resting icon from global sync state; it is called from
        /// balloons, connect notices, animation stops and every timer tick while logged in.
        /// </summary>
        public void OnStatusChange()
        {
            if (mNotifyIcon == null)
                return;
            String lMsg = "";
            // The state line (paused, unreachable, or user and access point) is built only when
            // the offline flag differs from the last refresh; otherwise the tooltip holds just the
            // task line.
            if (LastOffline != TraceCounter.CYNOTIA_IS_OFFLINE)
            {
                if (TraceCounter.CYNOTIA_IS_FORCE_OFFLINE)
                    lMsg = BrandingMgrWin.GetUIString("Syncing is paused", 42);
                else if (TraceCounter.CYNOTIA_IS_OFFLINE_EX)
                    lMsg = BrandingMgrWin.GetUIString("Offline/Host unreachable, syncing paused", 43);
                else
                {
                    if (ClientCtrl.ClientShellState == ClientState.Login)
                        lMsg = ClientCtrl.SessionUserName + " (" + ClientCtrl.AccessPoint + ")";
                    else
                        lMsg = BrandingMgrBase.ProductName;
                }
                // The newline separates the state line from the task line that follows.
                lMsg += "\n";
                LastOffline = TraceCounter.CYNOTIA_IS_OFFLINE;
            }
            {
                // While syncing, each refresh requests an animation start and shows pending as
                // total minus processed, e.g. 10 total, 4 processed and 2 running gives "6
                // subtasks pending, 2 Running".
                if (TraceCounter.CYNOTIA_IS_SYNCING)
                {
                    IntenalStartAnimate();

                    int nTotalSubTask = 0;
                    int nRunningSubTask = 0;
                    int nFailedSubTask = 0;
                    int nProcessed = 0;
                    int nVerify = 0;

                    if (RunningScheduledTask.GetRunningTaskInfo(null, ref nTotalSubTask, ref nRunningSubTask, ref nFailedSubTask,
                        ref nProcessed, ref nVerify
                        ))
                    {
                        lMsg += string.Format(BrandingMgrWin.GetUIString("{0} subtasks pending, {1} Running", 342), (nTotalSubTask - nProcessed ), nRunningSubTask );
                    }
                }
                else
                {
                    // Not syncing: requests a stop, then reads the last task's state to choose
                    // between the error icon, a pending count, or the all-synchronized text with
                    // the base icon.
                    IntenalStopAnimate();
                    int tTaskId = 0;
                    int Total = 0;
                    int InProgress = 0;
                    int Pending = 0;
                    int ErrorCount = 0;
                    int ProcessedItem = 0;
                    int VerifyItem = 0;


                    bool WasSyncOk = false;
                    if (PelleNex.TaskScheduler.GetTaskStateEx(null, ref tTaskId, ref Total, ref InProgress, ref Pending,
                        ref ProcessedItem, ref VerifyItem, ref ErrorCount) )
                    {
                        // A run is treated as having subtasks only when InProgress is neither 0
                        // nor -1 and Pending is not -1; otherwise, including a failed query, the
                        // all-synchronized branch is taken.
                        if (InProgress != 0 && InProgress != -1 && Pending != -1)
                            WasSyncOk = true;
                    }

                    if (WasSyncOk)
                    {
                        // Errors are reported only for a task id other than 0 and 1 with an error
                        // count other than 0 and -1; the error composite then becomes the resting
                        // icon.
                        if (tTaskId != 0 && tTaskId != 1 && ErrorCount != 0 && ErrorCount != -1)
                        {
                            lMsg += BrandingMgrWin.GetUIString("Synchronization completed with errors", 45);
                            mNotifyIcon.Icon = mBad;
                            mCurrentIcon = mBad;
                        }
                        else
                        {
                            //So we are just want to reflect the sub item counts
                            lMsg += string.Format(BrandingMgrWin.GetUIString("{0} subtasks pending, {1} Running", 342), Pending, 0);
                        }
                    }
                    else
                    {
                        //no sub tasks created
                        lMsg += BrandingMgrWin.GetUIString("All files synchronized", 47);
                        mNotifyIcon.Icon = mDefaultIcon;
                        mCurrentIcon = mDefaultIcon;
                    }
                }
            }
            // The offline check comes last, so the warning icon overrides the resting icon without
            // replacing mCurrentIcon, and the resting icon returns on the first refresh after
            // going online.
            mNotifyIcon.Text = CommonUtilsShared.GetShortString(lMsg,63);
            if (TraceCounter.CYNOTIA_IS_OFFLINE)
                mNotifyIcon.Icon = mWarn;
            else
                mNotifyIcon.Icon = mCurrentIcon;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread every 250 ms while enabled; it returns if HideIcon has
            // already cleared the icon.
            if (mNotifyIcon == null)
                return;
            mAniIndex++;

            // The counter is advanced before the frame is chosen, so the first tick after start
            // shows mAni2 and the order runs 2, 3, 4, 1.
            switch (mAniIndex % 4)
            {
                case 0:
                    mNotifyIcon.Icon = mAni1;
                    break;
                case 1:
                    mNotifyIcon.Icon = mAni2;
                    break;
                case 2:
                    mNotifyIcon.Icon = mAni3;
                    break;
                case 3:
                    mNotifyIcon.Icon = mAni4;
                    break;
            }
            // While logged in, each tick also refreshes the tooltip and icon through
            // OnStatusChange, so task counts update four times a second.
            if (ClientCtrl.ClientShellState == ClientState.Login)
                OnStatusChange();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="e"></param>
        void SystryIcon_DoubleClick(object Sender, EventArgs e)
        {
            // Ignored unless logged in; otherwise opens the client drive.
            if (ClientCtrl.ClientShellState != ClientState.Login)
                return;

            WindowsClientControl.OpenClientDrive();
        }

        /// <summary>
        /// happens when the ballon tip is clicked.
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="e"></param>
        void Tip_Click(object Sender, EventArgs e)
        {
            if (ClientCtrl.ClientShellState != ClientState.Login)
                return;
            // A new-version balloon exits the client, a batch opens the tray window, and a single
            // change shows its stored file field; the none and systry states do nothing.
            if (mBallonState == BallonMsgState.new_ver)
            {
                //close the client and start it - it will register it to the registry
                ClientSDK.ForceExitClient();
            }
            else if (mBallonState == BallonMsgState.file_changes)
            {
                StylessWindow.ShowSysTray();
            }
            else if (mBallonState == BallonMsgState.file_change)
            {
                if (!String.IsNullOrEmpty(mLastInfo))
                    System.Windows.MessageBox.Show(mLastInfo);
            }
            else if (mBallonState == BallonMsgState.none)
            {
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="e"></param>
        void SystryIcon_Click(object Sender, EventArgs e)
        {
            if (ClientCtrl.ClientShellState != ClientState.Login)
            {
                GTrace.TraceE("[SysTray]bad client state:" + ClientCtrl.ClientShellState);
                return;
            }
            GTrace.TraceE("[SysTray]show systrat");
            // Marks the state as systry, so a later click on a plain balloon does nothing until a
            // new-version or file-change balloon sets another state.
            mBallonState = BallonMsgState.systry;
            StylessWindow.ShowSysTray();
        }             

        /// <summary>
        /// 
        /// </summary>
        private void CreateSystrayStatusIcons()
        {
            // Resets the resting icon to the base, then draws each overlay onto the base.
            mCurrentIcon = mDefaultIcon;
            mAni1 = OverlayIcon(mDefaultIcon, mAni1Overlay);
            mAni2 = OverlayIcon(mDefaultIcon, mAni2Overlay);
            mAni3 = OverlayIcon(mDefaultIcon, mAni3Overlay);
            mAni4 = OverlayIcon(mDefaultIcon, mAni4Overlay);

            mWarn = OverlayIcon(mDefaultIcon, mWarnOverlay);
            mBad = OverlayIcon(mDefaultIcon, mBadOverlay);
            // If the tray icon already exists it shows the new base at once.
            if (mNotifyIcon != null)
                mNotifyIcon.Icon = mCurrentIcon;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="hBackIcon"></param>
        /// <param name="hOvelayIcon"></param>
        /// <returns></returns>
        private Icon OverlayIcon(Icon hBackIcon, Icon hOvelayIcon)
        {
            Bitmap bmp;
            try
            {
                // Composites are drawn onto a 16 x 16 bitmap, the back icon first and the overlay
                // on top, so the result is 16 pixels whatever the input sizes.
                bmp = new Bitmap(16, 16);

                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Draw the first icon in the back at 0,0              
                    g.DrawIcon(hBackIcon, 0, 0);
                    g.DrawIcon(hOvelayIcon, 0, 0);
                }

                // GetHicon makes a native icon from the bitmap, and Icon.FromHandle wraps that
                // handle as the returned Icon.
                IntPtr hBmp = bmp.GetHicon();
                Icon newIcon = Icon.FromHandle(hBmp);

                return newIcon;
            }
            catch (Exception)
            {
                // On any drawing failure the plain base icon is returned, so that animation frame
                // or status icon shows the base alone.
                return hBackIcon;
            }
        }
        #endregion
    }

}
