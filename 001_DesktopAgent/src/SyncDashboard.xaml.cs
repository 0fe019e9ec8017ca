/*
 * Shows the client's sync state on a page and keeps it current by polling. When the host shows the
 * page, OnAfterPageShow reads the status once and starts a DispatcherTimer whose ticks call
 * LoadSyncStatus. LoadSyncStatus asks ClientRequest for a ClientSyncStatus and queues
 * SetSyncStatus on the UI dispatcher. SetSyncStatus hides every status element, then reveals the
 * icon, button and text for the current SyncTaskStatus and retunes the timer interval for that
 * state. Pause and Resume clicks send their request and reload at once, hiding the page stops the
 * timer, and mParent, set through SetParent, opens the task manager and failed-task pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net;
using PelleNex;
using System.Windows.Threading;

namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for SyncDashboard.xaml
    /// </summary>
    public partial class SyncDashboard : Page, MMCPageInterface
    {
        /// <summary>
        /// Polling timer; null until OnAfterPageShow creates it, and SetSyncStatus changes its
        /// Interval on every status update it handles.
        /// </summary>
        private DispatcherTimer mDispatcherTimer;

        public SyncDashboard()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against the branding style object rather than against
            // the page itself.
            this.DataContext = BrandingMgr.StyleContext;


            BrandPage();
            LocalizePage();
        }

        private void BrandPage()
        {
            //Tasks
            BrandingMgr.StylePrimaryButton(PauseBtn);
            BrandingMgr.StylePrimaryButton(ResumeBtn);
            BrandingMgr.StylePrimaryButton(RetryBtn);

            BrandingMgr.StyleLinkButtonEx(TaskMgrBtn);
            BrandingMgr.StyleLinkButtonEx(FailedBtn);


            //statistics
            BrandingMgr.StyleLable(TotalTasks);
            BrandingMgr.StyleLable(ProcessedTasks);
            BrandingMgr.StyleLable(FailedTasksCount);

            // The progress bar takes the brand's main color directly, since it gets no button or
            // label style above.
            SyncProgress.Foreground = new SolidColorBrush(BrandingMgr.MainColor);
        }

        private void LocalizePage()
        {
        }

        // Special Correction
        private string CorrectLable(string s, int CloudId)
        {
            // BrandingMgr.GetUIString gives the branded name in place of "Tallanor Cloud"
            s = BrandingMgr.GetUIString(s, CloudId);
            // The literal is replaced after the lookup, so any text that still contains it gets
            // ProductName instead; "All data has been synced to Tallanor Cloud." ends with the
            // product name in place of those two words.
            return s.Replace("Tallanor Cloud", BrandingMgr.ProductName);
        }


        /// <summary>
        /// Renders one status snapshot: ss picks which controls and text are shown, TotalSub,
        /// Progress and ECount feed the running percentage, and Failed appears only in the running
        /// summary.
        /// </summary>
        private void SetSyncStatus(int TotalSub, int Progress, int ECount, int Failed, SyncTaskStatus ss)
        {
            try
            {
                // Every case starts from this baseline: icon, buttons and running panel hidden,
                // summary shown. A status value with no case below leaves the page so, and
                // SyncStatus keeps whatever text it had before.
                SyncIcon.Visibility = Visibility.Collapsed;
                PauseBtn.Visibility = Visibility.Collapsed;
                ResumeBtn.Visibility = Visibility.Collapsed;
                RetryBtn.Visibility = Visibility.Collapsed;
                RunningInfo.Visibility = Visibility.Collapsed;
                SummaryPanel.Visibility = Visibility.Visible;


                switch (ss)
                {
                    case SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING:
                        SyncIcon.Content = WebUtility.HtmlDecode("&#x156;");
                        SyncIcon.Visibility = Visibility.Visible;
                        SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));


                        PauseBtn.Visibility = Visibility.Visible;


                        // With no subtasks left, the pending state shows the same fully-synced
                        // text as the completed case.
                        if (TotalSub == 0)
                            SyncStatus.Content = CorrectLable("All data has been synced to Tallanor Cloud.", 25);

                        else
                            SyncStatus.Content = BrandingMgr.GetUIString("Sync is pending (%d subtasks remaining)", 30).Replace("%d", "" + TotalSub);

                        // Pending polls every 3 seconds; an exception setting the interval is
                        // dropped here instead of reaching the outer handler.
                        try
                        {
                            mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                        }
                        catch (Exception)
                        {
                        }

                        break;

                    case SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING:
                        SyncIcon.Content = WebUtility.HtmlDecode("&#x153;");
                        SyncIcon.Visibility = Visibility.Visible;
                        SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));

                        PauseBtn.Visibility = Visibility.Visible;

                        // The zero check keeps totalUnits from being 0 in the division below.
                        if (TotalSub != 0)
                        {
                            // ECount is added below Progress in units of 1/10000 of a subtask.
                            // Example: TotalSub 4, Progress 1, ECount 5000 gives 15000 of 40000
                            // units, 37.5 percent, shown as 37.
                            double doneUnits = Progress * (10000.0) + ECount;
                            double totalUnits = TotalSub * (10000.0);
                            double percent = (doneUnits) * (100) / (totalUnits);
                            // Capped so a running sync never reads as finished; after the int cast
                            // truncates, the highest value shown is 99.
                            if (percent > 99.9)
                                percent = 99.9;
                            int percentShown = (int)percent;


                            SyncProgress.Value = percentShown;
                            // Hidden rather than Collapsed, so the icon keeps its layout space
                            // while the running panel replaces the summary.
                            SyncIcon.Visibility = Visibility.Hidden;
                            RunningInfo.Visibility = Visibility.Visible;
                            SummaryPanel.Visibility = Visibility.Collapsed;
                            ProcessedTasks.Content = Progress;
                            TotalTasks.Content = TotalSub;
                            FailedTasksCount.Content = Failed;
                        }

                        else
                        {
                            // Reached only when TotalSub is 0, so the placeholder becomes 0, and
                            // the summary panel stays shown.
                            SyncStatus.Content = BrandingMgr.GetUIString("Syncing (%d items)", 32).Replace("%d", "" + TotalSub);
                        }
                        try
                        {
                            // A running sync polls every second, faster than any other state.
                            mDispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                        }
                        catch (Exception)
                        {
                        }

                        break;

                    case SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED:
                        SyncIcon.Content = WebUtility.HtmlDecode("&#x155;");
                        SyncIcon.Visibility = Visibility.Visible;
                        SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));

                        // A paused sync offers Resume in place of Pause.
                        ResumeBtn.Visibility = Visibility.Visible;

                        SyncStatus.Content = BrandingMgr.GetUIString("Sync is paused (%d subtasks remaining)", 29).Replace("%d", "" + TotalSub);
                        try
                        {
                            mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                        }
                        catch (Exception)
                        {
                        }
                        break;

                    case SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED:
                        RetryBtn.Visibility = Visibility.Visible;

                        SyncIcon.Content = WebUtility.HtmlDecode("&#x154;");

                        SyncStatus.Content = BrandingMgr.GetUIString("Sync failed (%d subtasks remaining)", 31).Replace("%d", "" + TotalSub);
                        SyncIcon.Visibility = Visibility.Visible;
                        SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));

                        try
                        {
                            // A failed sync polls every 5 seconds, the slowest of the states.
                            mDispatcherTimer.Interval = new TimeSpan(0, 0, 5);
                        }
                        catch (Exception)
                        {
                        }

                        break;

                    case SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED:
                        SyncIcon.Content = WebUtility.HtmlDecode("&#xF9;");
                        // Completed keeps the Pause button visible, as the pending and running
                        // states do.
                        PauseBtn.Visibility = Visibility.Visible;

                        SyncIcon.Visibility = Visibility.Visible;
                        SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));

                        SyncStatus.Content = CorrectLable("All data has been synced to Tallanor Cloud.", 25);
                        try
                        {
                            mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                        }
                        catch (Exception)
                        {
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception is traced with its stack and swallowed, so controls already
                // changed above stay as they are.
                GTrace.TraceI("[Systray][OnRecvSync]" + ex.Message + "," + ex.StackTrace);
            }
        }


        /// <summary>
        /// Fetches one snapshot and queues the UI update at Background priority on the application
        /// dispatcher; the lambda captures css, so the values shown are those fetched here. A null
        /// result leaves the page unchanged.
        /// </summary>
        private void LoadSyncStatus()
        {
            ClientSyncStatus css = ClientRequest.GetClientSyncStatus();
            if (css == null)
                return;

            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() =>
                {
                    SetSyncStatus(css.TotalSub, css.Progress, css.ECount, css.Failed, css.TaskStatus);
                }));
        }


        /// <summary>
        /// Exceptions from the status request are dropped so a failed poll does not escape into the
        /// dispatcher, and the timer keeps ticking.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                LoadSyncStatus();
            }
            catch (Exception)
            {
            }
        }

        #region MMCPage

        public void OnBeforePageShow()
        {
        }


        public void OnAfterPageShow()
        {
            // Reads once right away instead of waiting for the first tick.
            LoadSyncStatus();

            // A new timer is made on each show; the 3-second start interval is later replaced by
            // SetSyncStatus with one suited to the state.
            mDispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            mDispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            mDispatcherTimer.Start();
        }


        public bool OnBeforePageHide()
        {
            // Polling stops before the page hides; the method returns true in every case.
            mDispatcherTimer.Stop();
            return true;
        }
        public void OnAfterPageHide()
        {
        }

        private MMCPageHostWndInterface mParent = null;
        /// <summary>
        /// Must be called before the link buttons are clicked, since their handlers call mParent
        /// without a null check.
        /// </summary>
        public void SetParent(MMCPageHostWndInterface p)
        {
            mParent = p;
        }
        #endregion



        #region UI Action
        private void OpenTM_Click(object sender, RoutedEventArgs e)
        {
            // Each click hands the host a fresh TaskMgrPage as its second page.
            mParent.SetSecondPage("=", BrandingMgr.GetUIString("Task Manager", 52), new TaskMgrPage());
        }
        #endregion

        private void FailedBtn_Click(object sender, RoutedEventArgs e)
        {
            mParent.SetSecondPage(WebUtility.HtmlDecode("&#x10F;"), BrandingMgr.GetUIString("Failed Sync Tasks", 605), new FailedSyncTasksPage());
        }

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientRequest.PauseSync();
            // Reloads at once so the button swap shows without waiting for the next tick.
            LoadSyncStatus();
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientRequest.ResumeSync();
            LoadSyncStatus();
        }


        private void RetryBtn_Click(object sender, RoutedEventArgs e)
        {
            // The client retries the failed subtasks; the display updates on the next timer tick.
            ClientRequest.ResyncFailedTask();
        }


        private void DeleteTask_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }



    }
}
