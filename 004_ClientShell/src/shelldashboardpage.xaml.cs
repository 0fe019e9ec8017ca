/*
 * Backs a management-console dashboard page that shows product and user details, sync state,
 * storage quota, local cache size and bandwidth counters. A one-second DispatcherTimer calls
 * RefreshInfo. OnAfterPageShow starts the timer and OnBeforePageHide stops it, so the page
 * refreshes only while it is shown. Sync state is read from the task scheduler and applied to the
 * controls through the application dispatcher. Buttons pause or resume sync, purge the cache, open
 * the client drive, request a retry, or push a storage-details browser page onto the console.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using PelleNex;
using GladWinCoreLib;
using System.Windows.Threading;
using System.Net;
using System.Diagnostics;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for ShellDashboardPage.xaml
    /// </summary>
    public partial class ShellDashboardPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Ticks every second and calls RefreshInfo. It is created in the constructor but only runs
        /// between OnAfterPageShow and OnBeforePageHide.
        /// </summary>
        DispatcherTimer mDispatcherTimer;
        /// <summary>
        /// Console that hosts this page; Storage_Click uses it to open the storage details as a
        /// second page.
        /// </summary>
        ManagementConsole mMMC = null;



        /// <summary>
        /// Text brush that starts as dark grey and is replaced by App.DarkModeLightest when Windows
        /// dark mode is on.
        /// </summary>
        public SolidColorBrush dynamicTextColor { get; set; }

        public ShellDashboardPage(ManagementConsole mmc)
        {
            dynamicTextColor = new SolidColorBrush(Color.FromRgb(40, 40, 40));
            // Named controls exist only after InitializeComponent, so every step below that
            // touches them must come after it.
            InitializeComponent();

            mMMC = mmc;

            // Bindings resolve against the shared style context, not against this page.
            this.DataContext = MMCStyleBase.StyleContext;

            
            BrandPage();
            LocalizePage();
            RefreshInfo();



            // The timer is built here but not started; OnAfterPageShow starts it.
            mDispatcherTimer = new DispatcherTimer();
            mDispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            mDispatcherTimer.Interval = new TimeSpan(0, 0, 1);

            UploadData.Foreground = new SolidColorBrush(BrandingMgr.MainColor);
            DownloadData.Foreground = new SolidColorBrush(BrandingMgr.MainColor);

            // Dark mode overrides the brand-colour foregrounds set just above, so this block must
            // stay after them.
            if (CommonUtils.IsWin10DarkMode())
            {
                dynamicTextColor = App.DarkModeLightest;
                ProductLabel.Foreground = App.DarkModeLightest;
                UploadData.Foreground = App.DarkModeLighter;
                DownloadData.Foreground = App.DarkModeLighter;

                StorageQuotaLabel.Foreground = App.DarkModeLighter;
                StorageQuota.Foreground = App.DarkModeLighter;
                CacheSizeLabel.Foreground = App.DarkModeLighter;
                CacheSize.Foreground = App.DarkModeLighter;
                UploadLabel.Foreground = App.DarkModeLighter;
                UploadData.Foreground = App.DarkModeLighter;
                DownloadLabel.Foreground = App.DarkModeLighter;
                DownloadData.Foreground = App.DarkModeLighter;
                SyncLabel.Foreground = App.DarkModeLighter;


                
            }
        }

        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            RefreshInfo();
        }

        /// <summary>
        /// Loads bandwidth and sync state directly, then queues a second bandwidth load and
        /// SetUIInfo on the dispatcher. The try/catch covers only the direct calls and the queuing.
        /// The queued action runs later, outside it.
        /// </summary>
        void RefreshInfo()
        {

            try
            {
                LoadBandwithdInfo();
                
                LoadSyncStatus();
                

                Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(
                () =>
                {
                    LoadBandwithdInfo();
                    SetUIInfo();
                }));
                
            }
            catch (Exception)
            {

            }
        }

        void SetUIInfo()
        {
            ProductLabel.Content = BrandingMgrBase.ProductName;
            ClientVersionLabel.Content = BrandingMgrWin.GetUIString("Windows Client", 697) + " - " + ClientCtrl.ClientVer;

            string accessPointStr = "";
            // The access point is appended only when the setting allows it and the value is
            // non-empty. For example, user "u" at access point "ap" shows as "u (ap)".
            if (ClientSettings.ShowAccessPoint)
            {
                if (!string.IsNullOrEmpty(ClientCtrl.AccessPoint))
                {
                    accessPointStr = " (" + ClientCtrl.AccessPoint + ")";
                }
            }

            // Wrapping the name in a TextBlock stops the Label from reading an underscore in the
            // name as an access-key marker.
            TextBlock userNameTb = new TextBlock();
            userNameTb.Text = ClientCtrl.SessionUserName + accessPointStr;
            UserLable.Content = userNameTb;

        }

        void BrandPage()
        {
            BrandingMgr.StyleLinkButtonEx(Purge);
            BrandingMgr.StyleLinkButtonEx(ODrive);

            BrandingMgr.StyleLinkButtonEx(PauseBtn);

            BrandingMgr.StyleLinkButtonEx(ResumeBtn);

            BrandingMgr.SetProductIcon(LoginIcon);
            
        }

        void LocalizePage()
        {
            StorageQuotaLabel.Content = BrandingMgrWin.GetUIString("Storage Quota:", 308);

            CacheSizeLabel.Content = BrandingMgrWin.GetUIString("Cache Size:", 309);

            PauseBtn.Content = BrandingMgrWin.GetUIString("Pause", 91);
            ResumeBtn.Content = BrandingMgrWin.GetUIString("Resume", 93);
        }

        #region MMCPageInterface Members

        public void OnBeforePageShow()
        {


        }

        /// <summary>
        /// Loads all three panels at once so the page is filled before the first tick, one second
        /// after the timer starts.
        /// </summary>
        public void OnAfterPageShow()
        {
            LoadSyncStatus();

            LoadDriveInfo();

            LoadBandwithdInfo();

            mDispatcherTimer.Start();
        }

        /// <summary>
        /// Stops the timer so no refreshes run while the page is hidden, then returns true.
        /// </summary>
        public bool OnBeforePageHide()
        {
            mDispatcherTimer.Stop();
            return true;
        }

        public void OnAfterPageHide()
        {

        }

        private void Opendrive_Click(object sender, RoutedEventArgs e)
        {
        	WindowsClientControl.OpenClientDrive();   
        }

        private void Storage_Click(object sender, RoutedEventArgs e)
        {
            // The storage page URL carries the current session user id as the uid query value.
            mMMC.SetSecondPage("=", BrandingMgrWin.GetUIString("Storage Details", 315), new WebBrowserPage(mMMC, "/management/UserStorageStat.aspx?lu=1&child=1&uid="+ClientCtrl.SessionUserId));
        }


        private void PurgeCache_Click(object sender, RoutedEventArgs e)
        {
            // All work runs in the confirm callback, so nothing is purged if the user cancels.
            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question, BrandingMgrWin.GetUIString("Are You Sure?", 376), "Do you really want to purge ALL local cache?",
                BrandingMgrWin.GetUIString("Proceed", 381), BrandingMgrWin.GetUIString("Cancel", 8),
                (() =>
                {
                    // Runs the purge as a task dialog. The cache size is re-read from the counters
                    // once this call returns.
                    ProgressWindow.ExecuteTaskDialog(new AsyncPurgeCache(), "Cache Purging...", false, true);

                    // The cache size is split over two 32-bit counters. For example, high = 1 and
                    // low = 0 gives 1 << 32 = 4294967296 bytes.
                    long used = ((long)TraceCounter.GetCounter(CommonDefs.CYNOTIA_CACHE_SIZE_HI)) << 32 | TraceCounter.GetCounter(CommonDefs.CYNOTIA_CACHE_SIZE_LOW);

                    CacheSize.Content = CommonUtilsShared.FormatBytes(used);
                }));


        }


        /// <summary>
        /// Pauses the scheduler task, then re-reads the sync state so the buttons and label switch
        /// at once rather than waiting for the next tick.
        /// </summary>
        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientOSEnv.DeviceTaskScheduler.PauseSyncTask();
            LoadSyncStatus();
            this.RefreshInfo();
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientOSEnv.DeviceTaskScheduler.ResumeSyncTask();
            LoadSyncStatus();
            this.RefreshInfo();
        }

        private void RetryBtn_Click(object sender, RoutedEventArgs e)
        {
            // Asks the client to retry by sending the BACKAGAIN command asynchronously with an
            // empty argument.
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.BACKAGAIN, "");
        }

        /// <summary>
        /// Looks up the localized string by id, then replaces a fixed product name in it with the
        /// branded product name.
        /// </summary>
        string CorrectLable(string s, int CloudId)
        {
            s = BrandingMgrWin.GetUIString(s, CloudId);
            return s.Replace("Tallanor Cloud", BrandingMgrBase.ProductName);
        }

        /// <summary>
        /// Maps the combined scheduler state onto the icon glyph, the Pause and Resume visibility,
        /// the progress bar and the label. A status with no matching case leaves every control as
        /// it was. Exceptions are traced, not rethrown.
        /// </summary>
        private void SetSyncStatus(int TotalSub, int Progress, int ECount, int Failed, SyncTaskStatus ss, List<SubTask> sts)
        {

            try
            {
                switch (ss)
                {
                    case SyncTaskStatus.Pending:
                        SyncIcon.Content = WebUtility.HtmlDecode("&#x156;");
                        SyncIcon.Visibility = Visibility.Visible;
                        PauseBtn.Visibility = Visibility.Visible;
                        ResumeBtn.Visibility = Visibility.Hidden;
                        SyncProgress.Visibility = Visibility.Hidden;
                        // A pending state with no subtasks left is shown the same way as the
                        // completed state.
                        if (TotalSub == 0)
                        {
                            SyncIcon.Content = WebUtility.HtmlDecode("&#xF9;");
                            SyncLabel.Content = CorrectLable("All data has been synced to Tallanor Cloud.", 25);
                            ResumeBtn.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            // The localized template has a "%d" placeholder that is replaced by
                            // the remaining subtask count.
                            SyncLabel.Content = BrandingMgrWin.GetUIString("Sync is pending (%d subtasks remaining)", 30).Replace("%d", "" + TotalSub);

                        }
                        break;
                    case SyncTaskStatus.Sync:

                        SyncIcon.Content = WebUtility.HtmlDecode("&#x153;");
                        SyncIcon.Visibility = Visibility.Visible;
                        PauseBtn.Visibility = Visibility.Visible;
                        ResumeBtn.Visibility = Visibility.Hidden;
                        SyncProgress.Visibility = Visibility.Visible;
                        if (TotalSub != 0)
                        {

                            // Each subtask counts as 10000 units, and ECount adds progress within
                            // the current one. For example, TotalSub = 4, Progress = 1 and ECount
                            // = 5000 give 15000 / 40000 = 37.5%, shown as 37.
                            double added = Progress * 10000d + ECount;
                            double total = TotalSub * 10000d;
                            double pro = added * 100 / total;
                            // The cap keeps the bar below 100 while sync is still running: 99.9
                            // truncates to 99.
                            if (pro > 99.9)
                                pro = 99.9;
                            int p = (int)pro;
                            SyncProgress.Value = p;
                            
                        }
                        else
                        {
                            SyncLabel.Content = BrandingMgrWin.GetUIString("Syncing (%d items)", 32).Replace("%d", "" + TotalSub);
                        }
                        break;
                    case SyncTaskStatus.Paused:
                        SyncIcon.Content = WebUtility.HtmlDecode("&#x155;");
                        SyncIcon.Visibility = Visibility.Visible;
                        // Paused and Failed both hide Pause and show Resume, so the user can
                        // restart the task.
                        PauseBtn.Visibility = Visibility.Hidden;
                        ResumeBtn.Visibility = Visibility.Visible;
                        SyncProgress.Visibility = Visibility.Hidden;
                        SyncLabel.Content = BrandingMgrWin.GetUIString("Sync is paused (%d subtasks remaining)", 29).Replace("%d", "" + TotalSub);
                        break;
                    case SyncTaskStatus.Failed:
                        SyncIcon.Content = WebUtility.HtmlDecode("&#x154;");
                        SyncIcon.Visibility = Visibility.Visible;
                        PauseBtn.Visibility = Visibility.Hidden;
                        ResumeBtn.Visibility = Visibility.Visible;
                        SyncProgress.Visibility = Visibility.Hidden;
                        SyncLabel.Content = BrandingMgrWin.GetUIString("Sync failed (%d subtasks remaining)", 31).Replace("%d", "" + TotalSub);


                        break;
                    case SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED:

                        SyncIcon.Content = WebUtility.HtmlDecode("&#xF9;");
                        SyncIcon.Visibility = Visibility.Visible;
                        PauseBtn.Visibility = Visibility.Visible;
                        ResumeBtn.Visibility = Visibility.Hidden;
                        SyncProgress.Visibility = Visibility.Hidden;
                        SyncLabel.Content = CorrectLable("All data has been synced to Tallanor Cloud.", 25);
                        break;
                }
            }
            catch (Exception ex)
            {
                PelleNex.GTrace.TraceI("[Systray][OnRecvSync]" + ex.Message + "," + ex.StackTrace);
            }

        }

        private void LoadSyncStatus()
        {
            // The scheduler fills these through ref parameters. The zero values stand if it does
            // not set them.
            int TotalSub = 0, Progress = 0, ECount = 0, Failed = 0, s = 0;
            PelleNex.TaskScheduler.GetCombinedTaskStateEx(ref s, ref TotalSub, ref Progress, ref ECount, ref Failed);
            var ss = (SyncTaskStatus)s;

            // Controls are updated through the dispatcher, which keeps them on the UI thread
            // whichever thread calls this method.
            Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Normal,
              new Action(
              () =>
              {
                  SetSyncStatus(TotalSub, Progress, ECount, Failed, ss, null);
              }));
        }

        private void LoadDriveInfo()
        {
            
            // When this setting is on, the quota value, its label and the drive button are all
            // collapsed.
            if (CYNOTIASettings.GetBoolean("NoShowStorageQuota", false) == true)
            {
                StorageQuota.Visibility = Visibility.Collapsed;
                StorageQuotaLabel.Visibility = Visibility.Collapsed;
                ODrive.Visibility = Visibility.Collapsed;

            }
            else
            {
                string quota = CYNOTIASettings.GetString("SavedQuota");
                string quotaUsed = CYNOTIASettings.GetString("SavedQuotaUsed");
                // If either saved value is missing, the quota text is cleared instead of parsed.
                if (string.IsNullOrEmpty(quota) || string.IsNullOrEmpty(quotaUsed))
                {
                    StorageQuota.Content = "";

                }
                else
                {
                    long quotaL = long.Parse(quota);
                    long quotaUsedL = long.Parse(quotaUsed);
                    // A saved quota of 0 is shown as unlimited, e.g. "<used>/Unlimited".
                    if (quotaL == 0)
                        StorageQuota.Content = CommonUtilsShared.FormatBytes(quotaUsedL) + "/Unlimited";
                    else
                        StorageQuota.Content = CommonUtilsShared.FormatBytes(quotaUsedL) + "/" + CommonUtilsShared.FormatBytes(quotaL);

                }
            }

            // The cache size is rebuilt from the high and low counters, the same way as after a
            // purge.
            long used = ((long)TraceCounter.GetCounter(CommonDefs.CYNOTIA_CACHE_SIZE_HI)) << 32 | TraceCounter.GetCounter(CommonDefs.CYNOTIA_CACHE_SIZE_LOW);

            CacheSize.Content = CommonUtilsShared.FormatBytes(used);

        }

        /// <summary>
        /// The raw counters are divided by 1024 and formatted with up to two decimals. For example,
        /// 1536 shows as "1.5".
        /// </summary>
        private void LoadBandwithdInfo()
        {
            long inboundByte = TraceCounter.CYNOTIA_BANDWIDTH_INBOUND;
            long outboundByte = TraceCounter.CYNOTIA_BANDWIDTH_OUTBOUND;

            UploadData.Content = string.Format("Total: {0:0.##}  KB/Second", outboundByte / 1024d);
            DownloadData.Content = string.Format("Total: {0:0.##}  KB/Second", inboundByte / 1024d);
        }

        #endregion
    }
}
