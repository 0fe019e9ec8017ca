using PelleNex;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

using System.Diagnostics;

using System.Windows.Threading;
using System.Net;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for SyncDashboard.xaml
    /// </summary>
    public partial class SyncDashboard : System.Windows.Controls.Page, MMCPageInterface
    {
        private System.Windows.Threading.DispatcherTimer mDispatcherTimer;

        ManagementConsole mMMC = null;
        public SyncDashboard(ManagementConsole mmc)
        {
            InitializeComponent();
            this.DataContext = MMCStyleBase.StyleContext;

            BrandPage();
            LocalizePage();

            mMMC = mmc;
        }

        private void BrandPage()
        {
            BrandingMgr.StylePrimaryButton(PauseBtn);
            BrandingMgr.StylePrimaryButton(ResumeBtn);
            BrandingMgr.StylePrimaryButton(RetryBtn);
            BrandingMgr.StyleLinkButtonEx(TaskMgrBtn);
            BrandingMgr.StyleLinkButtonEx(FailedBtn);

            BrandingMgr.StyleLable(TotalTasks);
            BrandingMgr.StyleLable(ProcessedTasks);
            BrandingMgr.StyleLable(FailedTasksCount);

            this.SyncProgress.Foreground = new SolidColorBrush(BrandingMgr.MainColor);
        }

        private void LocalizePage()
        {
            TaskMgrBtnTipHeader.Text = BrandingMgrWin.GetUIString("Task Manager", 52);
            FailedBtnTipHeader.Text = BrandingMgrWin.GetUIString("Failed Sync Tasks", 696);
        }

        /// <summary>
        /// This localizes a string and swaps in the branded product name. The name is only replaced
        /// if the localized text still contains the literal phrase.
        /// </summary>
        private string CorrectLable(string s, int CloudId)
        {
            s = BrandingMgrWin.GetUIString(s, CloudId);
            string result = s.Replace("Tallanor Cloud", BrandingMgrBase.ProductName);

            return result;
        }

        /// <summary>
        /// This renders one combined sync state. TotalSub is the subtask total, Progress the
        /// subtasks done, ECount the partial progress of the current subtask, and Failed the failed
        /// count. States outside the handled cases leave only the summary panel visible.
        /// </summary>
        private void SetSyncStatus(int TotalSub, int Progress, int ECount, int Failed, SyncTaskStatus ss)
        {
            try
            {
                // Every control that any state can show is reset first, so each case only has to
                // turn on its own controls and no button is left over from the previous state.
                this.SyncIcon.Visibility = Visibility.Collapsed;
                this.PauseBtn.Visibility = Visibility.Collapsed;
                this.ResumeBtn.Visibility = Visibility.Collapsed;
                this.RetryBtn.Visibility = Visibility.Collapsed;
                this.RunningInfo.Visibility = Visibility.Collapsed;
                this.SummaryPanel.Visibility = Visibility.Visible;

                switch (ss)
                {
                    case SyncTaskStatus.Idle:
                        {
                            SyncIcon.Content = WebUtility.HtmlDecode("&#x156;");
                            this.SyncIcon.Visibility = Visibility.Visible;
                            this.SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));

                            PauseBtn.Visibility = Visibility.Visible;

                            // With no subtasks left, Idle shows the same text as Completed.
                            if (TotalSub == 0) this.SyncStatus.Content = CorrectLable("All data has been synced to Tallanor Cloud.", 25);
                            else this.SyncStatus.Content = BrandingMgrWin.GetUIString("Sync is pending (%d subtasks remaining)", 30).Replace("%d", "" + TotalSub);

                            // On the first call, made from OnAfterPageShow before the timer is
                            // created, mDispatcherTimer is still null. The empty catch absorbs
                            // that first call, and the interval is then set in OnAfterPageShow.
                            try
                            {
                                // The interval adapts to the state: 1 second while Started, 3
                                // seconds when Idle, Paused or Completed, and 5 seconds after
                                // SyncError. Each tick reloads the state, so the next tick uses
                                // the new interval.
                                mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                            }
                            catch (Exception)
                            {
                            }
                            break;
                        }
                    case SyncTaskStatus.Started:
                        {
                            SyncIcon.Content = WebUtility.HtmlDecode("&#x153;");
                            this.SyncIcon.Visibility = Visibility.Visible;
                            this.SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));

                            PauseBtn.Visibility = Visibility.Visible;
                            // A zero TotalSub would divide by zero here, so a zero count shows
                            // only the text status and leaves the progress panel hidden.
                            if (TotalSub != 0)
                            {
                                // Progress counts whole subtasks and ECount adds a partial share,
                                // scaled by 10000 so one subtask is worth 10000 units. With
                                // TotalSub 4, Progress 1 and ECount 5000, the result is (15000 *
                                // 100) / 40000 = 37.5, which shows as 37.
                                double ProgressNumber = (double)Progress * 10000 + (double)ECount;
                                double TotalNumber = (double)TotalSub * 10000;
                                double res = (ProgressNumber * 100) / TotalNumber;

                                // The bar is capped below 100 while the state is Started, so it
                                // never looks finished before the state changes. The int cast
                                // truncates, so 99.9 shows as 99.
                                if (res > 99.9) res = 99.9;
                                int SyncProgressInt = (int)res;
                                this.SyncProgress.Value = SyncProgressInt;

                                // Hidden keeps the icon's layout slot, while the summary panel is
                                // collapsed and the running info takes its place.
                                this.SyncIcon.Visibility = Visibility.Hidden;
                                this.RunningInfo.Visibility = Visibility.Visible;
                                this.SummaryPanel.Visibility = Visibility.Collapsed;

                                ProcessedTasks.Content = Progress;
                                TotalTasks.Content = TotalSub;
                                FailedTasksCount.Content = Failed;
                            }
                            else
                            {
                                this.SyncStatus.Content = BrandingMgrWin.GetUIString("Syncing (%d items)", 32).Replace("%d", "" + TotalSub);
                            }
                            try
                            {
                                mDispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                            }
                            catch (Exception)
                            {
                            }
                            break;
                        }
                    case SyncTaskStatus.Paused:
                        {
                            SyncIcon.Content = WebUtility.HtmlDecode("&#x155;");
                            this.SyncIcon.Visibility = Visibility.Visible;
                            this.SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));

                            ResumeBtn.Visibility = Visibility.Visible;
                            this.SyncStatus.Content = BrandingMgrWin.GetUIString("Sync is paused (%d subtasks remaining)", 29).Replace("%d", "" + TotalSub);

                            try
                            {
                                mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                            }
                            catch (Exception)
                            {
                            }
                            break;
                        }
                    case SyncTaskStatus.SyncError:
                        {
                            RetryBtn.Visibility = Visibility.Visible;

                            SyncIcon.Content = WebUtility.HtmlDecode("&#x154;");
                            this.SyncStatus.Content = BrandingMgrWin.GetUIString("Sync failed (%d subtasks remaining)", 31).Replace("%d", "" + TotalSub);
                            SyncIcon.Visibility = Visibility.Visible;
                            this.SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));

                            try
                            {
                                mDispatcherTimer.Interval = new TimeSpan(0, 0, 5);
                            }
                            catch (Exception)
                            {
                            }
                            break;
                        }
                    case SyncTaskStatus.Completed:
                        {
                            SyncIcon.Content = WebUtility.HtmlDecode("&#xF9;");
                            PauseBtn.Visibility = Visibility.Visible;

                            this.SyncIcon.Visibility = Visibility.Visible;
                            this.SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.GetColor(128));
                            this.SyncStatus.Content = CorrectLable("All data has been synced to Tallanor Cloud.", 25);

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
            }
            catch (Exception abc)
            {
                PelleNex.GTrace.TraceI("[Systray][OnRecvSync]" + abc.Message + "," + abc.StackTrace);
            }
        }

        private void LoadSyncStatus()
        {
            int TotalSub = 0;
            int Progress = 0;
            int ECount = 0;
            int Failed = 0;
            int intsyncstatus = 0;

            PelleNex.TaskScheduler.GetCombinedTaskStateEx(ref intsyncstatus, ref TotalSub, ref Progress, ref ECount, ref Failed);
            SyncTaskStatus ss = (SyncTaskStatus)intsyncstatus;

            // GetCombinedTaskStateEx runs on the calling thread, but the controls are only updated
            // through the application dispatcher at Background priority. This keeps SetSyncStatus
            // on the UI thread and behind pending input and rendering work.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(
                delegate ()
                {
                    SetSyncStatus(TotalSub, Progress, ECount, Failed, ss);
                }
            ));
        }
        /// <summary>
        /// Exceptions from polling are swallowed, so the timer keeps ticking after a failed read.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                LoadSyncStatus();
            }
            catch (Exception)
            {
            }
        }

        #region IMMCPage
        public void OnBeforePageShow()
        {
        }
        public void OnAfterPageShow()
        {
            // The page shows the current state at once instead of waiting for the first tick.
            LoadSyncStatus();

            // A new timer is created on every show. OnBeforePageHide stops it, which keeps only
            // one timer running at a time.
            mDispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            mDispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            mDispatcherTimer.Start();
        }
        public bool OnBeforePageHide()
        {
            // This assumes OnAfterPageShow has already run. Otherwise mDispatcherTimer is null and
            // the call throws.
            mDispatcherTimer.Stop();
            return true;
        }
        public void OnAfterPageHide()
        {
        }
        #endregion

        #region Cmd Button

        private void OpenTM_Click(object sender, RoutedEventArgs e)
        {
            mMMC.SetSecondPage("=", BrandingMgrWin.GetUIString("Task Manager", 52), new TaskMgrPage(mMMC));
        }

        private void FailedBtn_Click(object sender, RoutedEventArgs e)
        {
            mMMC.SetSecondPage(WebUtility.HtmlDecode("&#x10F;"), BrandingMgrWin.GetUIString("Failed Sync Tasks", 605), new FailedSyncTasksPage(mMMC));
        }

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            PelleNex.ClientOSEnv.DeviceTaskScheduler.PauseSyncTask();
            // The state is reloaded at once so the buttons switch without waiting for the next
            // tick.
            LoadSyncStatus();
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            PelleNex.ClientOSEnv.DeviceTaskScheduler.ResumeSyncTask();
            LoadSyncStatus();
        }

        private void RetryBtn_Click(object sender, RoutedEventArgs e)
        {
            // This runs asynchronously and does not reload the state. The display updates on the
            // next timer tick.
            ClientSDK.AsyncExecuteClientCmd( ClientCmd.ResyncFailedTask, "");
        }

        #endregion

        #region
        private void DeleteTask_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            if (originalSource != null)
            {
                // The click lands on a child element of the row, so the code walks up the visual
                // tree to find the row presenter that holds the SubTask.
                for (DependencyObject parent = originalSource; parent != null; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is GridViewRowPresenter)
                    {
                        GridViewRowPresenter headerRow = parent as GridViewRowPresenter;
                        SubTask failedsubtask = headerRow.Content as SubTask;
                        MessageBoxResult boxResult = MessageBox.Show("Delete the subtask?", "Delete", MessageBoxButton.OKCancel);
                        if (boxResult == MessageBoxResult.OK)
                        {
                            // The command argument is the task id and the subtask index, separated
                            // by a newline.
                            ClientSDK.AsyncExecuteClientCmd(ClientCmd.DeleteFailedSubTask, failedsubtask.TaskId + "\n" + failedsubtask.Index);
                        }

                        // The handler stops at the first row presenter it finds, whether the user
                        // confirms or cancels.
                        return;
                    }
                }
            }
        }
        #endregion
    }
}
