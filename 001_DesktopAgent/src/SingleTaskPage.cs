/*
 * Shows the state of one scheduled task, chosen by the task id given to the constructor, and lets
 * the user start, pause, resume or delete it and delete its pending or failed subtasks. Once the
 * host shows the page, a one-second timer posts to the UI thread and calls Refresh. Refresh asks
 * ClientRequest for the task state and then fills either the detailed running summary through
 * RefreshTaskSummary or the general status view. RefreshRunningTask runs before RefreshTaskSummary
 * because it recomputes mFractTask and mRunningCount, which the summary reads. The pending and
 * failed lists load only when their tabs are selected, refreshed or after a delete, and hiding the
 * page disposes the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Timers;
using PelleNex;

namespace DesktopAgent
{
    public partial class SingleTaskPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Builds a new brush from the brand color on every read.
        /// </summary>
        public System.Windows.Media.SolidColorBrush TabItemBGColor
        {
            get
            {
                return new System.Windows.Media.SolidColorBrush(BrandingMgr.GetColor(32));
            }
        }

        /// <summary>
        /// This and the three string properties below look up localized text on every read, passing
        /// an English default and a string id to BrandingMgr, so nothing is cached.
        /// </summary>
        public static string StartNowStr
        {
            get
            {
                return BrandingMgr.GetUIString("Start Now", 90);
            }
        }

        public static string ResumeStr
        {
            get
            {
                return BrandingMgr.GetUIString("Resume", 93);
            }
        }

        public static string PauseStr
        {
            get
            {
                return BrandingMgr.GetUIString("Pause", 91);
            }
        }

        public static string CancelTaskStr
        {
            get
            {
                return BrandingMgr.GetUIString("Cancel Task", 608);
            }
        }

        /// <summary>
        /// Host window reference, stored by SetParent.
        /// </summary>
        MMCPageHostWndInterface mMMC = null;
        /// <summary>
        /// Identifies the task in every ClientRequest call this page makes.
        /// </summary>
        string mTaskId = null;
        /// <summary>
        /// Created in OnAfterPageShow, then disposed and cleared in OnBeforePageHide, so a timer
        /// exists only while the page is shown.
        /// </summary>
        System.Timers.Timer mTimer = null;
        string mTitle = null;
        uint mRunningTaskVer = 0;
        /// <summary>
        /// Sum, over the running subtasks, of each one's progress scaled to 0–10000.
        /// RefreshRunningTask rebuilds it and RefreshTaskSummary reads it.
        /// </summary>
        long mFractTask = 0;
        /// <summary>
        /// When true, RefreshTaskSummary shows an indeterminate progress bar instead of a
        /// percentage.
        /// </summary>
        bool mLengthTask = false;
        /// <summary>
        /// Number of running subtasks from the latest RefreshRunningTask, shown in the summary
        /// line.
        /// </summary>
        int mRunningCount = 0;
        /// <summary>
        /// BrandPage reads this to decide whether the Cancel button is visible.
        /// </summary>
        bool mCancellable = false;
        long mIconIndex = 0;

        /// <summary>
        /// Branding and localization run right after InitializeComponent because they style and
        /// label the named controls it creates. Setting TaskPanel.DataContext to the page lets
        /// bindings inside that panel resolve against this page's properties. No data is fetched
        /// here; the first load happens in OnAfterPageShow.
        /// </summary>
        public SingleTaskPage(string TaskId, string Tit)
        {
            InitializeComponent();
            BrandPage();
            LocalizePage();
            TaskPanel.DataContext = this;
            mTaskId = TaskId;
            mTitle = Tit;
            mCancellable = false;
        }

        /// <summary>
        /// Applies brand styling to the action buttons and value labels. It also puts the
        /// running-task area in its empty state: the placeholder is visible, the list is hidden and
        /// the count reads zero until RefreshRunningTask finds tasks.
        /// </summary>
        void BrandPage()
        {
            BrandingMgr.StyleLinkButton(StartNowBtn);
            BrandingMgr.StyleLinkButton(PauseBtn);
            BrandingMgr.StyleLinkButton(ResumeBtn);
            BrandingMgr.StyleLinkButton(CancelBtn);

            BrandingMgr.StyleLable(TotalTaskValue);
            BrandingMgr.StyleLable(PendingTaskValue);
            BrandingMgr.StyleLable(FailedTaskValue);
            BrandingMgr.StyleLable(RunningTaskValue);
            BrandingMgr.StyleLable(TaskStatusLabel);

            TaskProgress.Foreground = new SolidColorBrush(BrandingMgr.MainColor);

            if (mCancellable == false)
                CancelBtn.Visibility = Visibility.Hidden;
            else
                CancelBtn.Visibility = Visibility.Visible;

            EmptyRunningPanel.Visibility = Visibility.Visible;
            RunningTasks.Visibility = Visibility.Hidden;
            RunningTaskCountLabel.Content = BrandingMgr.GetUIString("0 running tasks", 613);
        }

        /// <summary>
        /// Sets the fixed captions of the summary rows, the empty-list messages and the refresh
        /// buttons, each from an English default and a string id.
        /// </summary>
        void LocalizePage()
        {
            TotalTaskLabel.Content = BrandingMgr.GetUIString("Total Subtask(s):", 609);
            PendingTaskLabel.Content = BrandingMgr.GetUIString("Pending Subtask(s):", 610);
            FailedTaskLabel.Content = BrandingMgr.GetUIString("Pending Retry Subtask(s):", 611);
            RunningTaskLabel.Content = BrandingMgr.GetUIString("Running Subtask(s):", 612);

            LblNotFoundMessage.Content = BrandingMgr.GetUIString("No running tasks were found", 621);
            LblNotFoundMessage2.Content = BrandingMgr.GetUIString("No running tasks were found", 622);
            LblNotFoundMessage3.Content = BrandingMgr.GetUIString("No pending retry tasks were found", 623);

            EmptyPendingBtn.Content = BrandingMgr.GetUIString("Refresh", 89);
            EmptyFailedBtn.Content = BrandingMgr.GetUIString("Refresh", 89);
        }

        public void OnBeforePageShow()
        {

        }

        /// <summary>
        /// Turns on quick task tracking before the first Refresh, then resets the progress bar to
        /// 0–100 and starts a repeating one-second timer. Each call creates a new timer and relies
        /// on OnBeforePageHide having disposed the previous one.
        /// </summary>
        public void OnAfterPageShow()
        {
            ClientRequest.EnableQuickTaskTrack(true);

            Refresh();

            TaskProgress.Minimum = 0;
            TaskProgress.Maximum = 100;
            TaskProgress.Value = 0;

            mTimer = new Timer(1000);
            mTimer.Elapsed += OnTimedEvent;
            mTimer.AutoReset = true;
            mTimer.Enabled = true;
        }

        /// <summary>
        /// Stops and disposes the timer so it fires no more once the page is hidden. Clearing the
        /// field lets the null check make a second call harmless. Returns true in every case.
        /// </summary>
        public bool OnBeforePageHide()
        {
            if(mTimer!=null)
            {
                mTimer.Enabled = false;
                mTimer.Dispose();
                mTimer = null;
            }

            return true;
        }

        public void OnAfterPageHide()
        {

        }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mMMC = p;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the work is posted to the
        /// WPF dispatcher at Background priority, where controls may be touched. While the pending
        /// or failed tab is selected the tick does nothing, so those tabs change only through their
        /// own load calls.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, 
                new Action(() =>
                {
                    if (PendingPanel.IsSelected || FailedPanel.IsSelected)
                        return;

                    Refresh();
                }
            ));
        }

        /// <summary>
        /// SelectionChanged is a routed event, so selection changes in lists nested inside the tab
        /// control bubble up here too. Comparing OriginalSource with sender keeps only the tab
        /// control's own changes. Selecting the pending or failed tab reloads that list, and other
        /// tabs are left to the timer.
        /// </summary>
        private void Panel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != sender)
                return;
            if (PendingPanel.IsSelected)
                LoadPendingTask();
            else if (FailedPanel.IsSelected)
                LoadFailedTask();
        }

        /// <summary>
        /// Finds the subtask of the row whose delete button was clicked and asks for confirmation,
        /// showing its name and first parameter. Only on confirm does it delete the subtask by
        /// index and reload the pending list. A click outside any row returns without a prompt.
        /// </summary>
        private void DeletePendingBtn_Click(object sender, RoutedEventArgs e)
        {
            SubTask t = GetEventPendingSubTask(e);
            if(t==null)
                return;

            PopupHelpers.Confirm(
                PopupHelpers.PopupAlertTypes.question,
                BrandingMgr.GetUIString("Are You Sure?", 376),
                BrandingMgr.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + t.TaskName + "   " + t.Para1,
                BrandingMgr.GetUIString("Delete", 149),
                BrandingMgr.GetUIString("Cancel", 8),
                () =>
                {
                    // The lambda captures t, so the delete targets the row that was clicked; Index
                    // is cast to int for the call.
                    ClientRequest.DeleteSubTask(mTaskId, (int)t.Index);
                    LoadPendingTask();
                }
            );
        }

        /// <summary>
        /// Same flow as DeletePendingBtn_Click and uses the same GetEventPendingSubTask lookup, but
        /// reloads the failed list afterwards.
        /// </summary>
        private void DeleteFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            SubTask t = GetEventPendingSubTask(e);
            if (t == null)
                return;

            PopupHelpers.Confirm(
                PopupHelpers.PopupAlertTypes.question,
                BrandingMgr.GetUIString("Are You Sure?", 376),
                BrandingMgr.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + t.TaskName + "   " + t.Para1,
                BrandingMgr.GetUIString("Delete", 149),
                BrandingMgr.GetUIString("Cancel", 8),
                () =>
                {
                    ClientRequest.DeleteSubTask(mTaskId, (int)t.Index);
                    LoadFailedTask();
                }
            );
        }

        private void RefreshPendingBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadPendingTask();
        }

        private void RefreshFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadFailedTask();
        }

        /// <summary>
        /// Each action handler here and below sends its request for mTaskId and then refreshes at
        /// once, so status and buttons update without waiting for the next timer tick.
        /// </summary>
        private void StartNow_Click(object sender, RoutedEventArgs e)
        {
            ClientRequest.StartNowScheduledTask(mTaskId);
            Refresh();
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            ClientRequest.PauseScheduledTask(mTaskId);
            Refresh();
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            ClientRequest.ResumeScheduledTask(mTaskId);
            Refresh();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Deletes the whole scheduled task through ClientRequest, not just a subtask, then
        /// refreshes the status view.
        /// </summary>
        public void CancelTask()
        {
            ClientRequest.DeleteScheduledTask(mTaskId);
            Refresh();
        }

        /// <summary>
        /// Splits a count of seconds into hours, minutes and seconds, each padded to two digits;
        /// 3725 gives 01:02:05. Hours do not wrap at 24, so 90000 gives 25:00:00, and a negative
        /// input gives negative parts.
        /// </summary>
        string GetTimeStr(int a)
        {
            int h = a / 3600;
            int m = (a % 3600) / 60;
            int s = a % 60;
            return String.Format("{0:00}:{1:00}:{2:00}", h, m, s);
        }

        /// <summary>
        /// Binds the returned pending subtasks to the list and builds the count label from two
        /// separate calls. [N] is the number of items in the returned list and [X] is the count
        /// from GetPendingTaskCount. An empty list swaps the list for the empty panel with its
        /// refresh button.
        /// </summary>
        void LoadPendingTask()
        {
            List<SubTask> tasks = ClientRequest.GetPendingTasks(mTaskId);
            PendingTasks.ItemsSource = tasks;

            int cnt = ClientRequest.GetPendingTaskCount(mTaskId);
            PendingTaskCountLabel.Content = BrandingMgr.GetUIString("[N] of [X] pending task(s)", 614).Replace("[N]", tasks.Count.ToString()).Replace("[X]", cnt.ToString());

            if (tasks.Count == 0)
            {
                EmptyPendingPanel.Visibility = Visibility.Visible;
                PendingTasks.Visibility = Visibility.Hidden;
            }
            else
            {
                EmptyPendingPanel.Visibility = Visibility.Hidden;
                PendingTasks.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Mirror of LoadPendingTask for subtasks waiting on retry, using GetFailedTasks,
        /// GetFailedTaskCount and the failed tab's controls.
        /// </summary>
        void LoadFailedTask()
        {
            List<SubTask> tasks = ClientRequest.GetFailedTasks(mTaskId);
            FailedTasks.ItemsSource = tasks;

            int cnt = ClientRequest.GetFailedTaskCount(mTaskId);
            FailedTaskCountLabel.Content = BrandingMgr.GetUIString("[N] of [X] pending retry task(s)", 615).Replace("[N]", tasks.Count.ToString()).Replace("[X]", cnt.ToString());

            if (tasks.Count == 0)
            {
                EmptyFailedPanel.Visibility = Visibility.Visible;
                FailedTasks.Visibility = Visibility.Hidden;
            }
            else
            {
                EmptyFailedPanel.Visibility = Visibility.Hidden;
                FailedTasks.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Walks up the visual tree from the element that raised the click, such as a button inside
        /// a row template, until it reaches the enclosing ListViewItem, and returns that item's
        /// data as a SubTask. Returns null when the source is not a DependencyObject, when no
        /// ListViewItem lies above it, or when the item's content is not a SubTask. Both delete
        /// handlers use it, for either list.
        /// </summary>
        SubTask GetEventPendingSubTask(RoutedEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            if (source != null)
            {
                for (DependencyObject sourceParent = source; sourceParent != null; sourceParent = VisualTreeHelper.GetParent(sourceParent))
                {
                    if (sourceParent is ListViewItem)
                    {
                        ListViewItem itm = sourceParent as ListViewItem;
                        return itm.Content as SubTask;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the task state and all counters in one call. If that call fails, only the icon and
        /// label show an error, and every other control keeps its last state.
        /// </summary>
        void Refresh()
        {
            int status = 0;
            int ScoreBoardCnt = 0;
            int TotalTask = 0;
            int PendingTask = 0;
            int FailedTask = 0;
            int ScoreBoardVer = 0;
            int RunningTask = 0;
            if (ClientRequest.GetTaskStateEx(mTaskId, ref status, ref ScoreBoardCnt, ref TotalTask, ref PendingTask, ref RunningTask, ref FailedTask, ref ScoreBoardVer) == false)
            {
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x133;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                TaskStatusLabel.Content = BrandingMgr.GetUIString("Failed to retrieve task information", 347);
                return;
            }

            // For a running task, the detailed summary from RefreshTaskSummary replaces the status
            // panel. If the summary call fails, control falls through to the general view below,
            // which calls RefreshRunningTask a second time.
            if(status == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING)
            {
                RefreshRunningTask();
                if(RefreshTaskSummary() == true)
                {
                    StatusPanel.Visibility = Visibility.Collapsed;
                    return;
                }
            }

            // General view: panels are reset to their default visibility before the status branch
            // below adjusts them.
            TaskStatusAni.Visibility = Visibility.Hidden;

            RefreshRunningTask();
            RunningStatus.Visibility = Visibility.Visible;
            Tasksummary.Visibility = Visibility.Visible;
            StatueLabel.Visibility = Visibility.Collapsed;
            StatusPanel.Visibility = Visibility.Visible;

            if(TotalTask<=0)
                TaskProgress.Visibility = Visibility.Hidden;
            else
                TaskProgress.Visibility = Visibility.Visible;

            // Each status sets its own icon glyph, label and set of action buttons. Start Now
            // shows for pending, failed and paused; Pause shows for pending, failed and running;
            // Resume shows only for paused. A status matching none of the branches leaves icon,
            // label and buttons as they were.
            if (status == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING)
            {
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#xc4;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                StartNowBtn.Visibility = Visibility.Visible;
                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Hidden;
                TaskStatusLabel.Content = BrandingMgr.GetUIString("Pending", 85);
            }
            else if (status == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED)
            {
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x10F;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                StartNowBtn.Visibility = Visibility.Visible;
                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Hidden;
                TaskStatusLabel.Content = BrandingMgr.GetUIString("Failed", 99);
            }
            else if (status == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED)
            {
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x10E;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                StartNowBtn.Visibility = Visibility.Visible;
                PauseBtn.Visibility = Visibility.Hidden;
                ResumeBtn.Visibility = Visibility.Visible;
                TaskStatusLabel.Content = BrandingMgr.GetUIString("Paused", 98);
            }
            else if (status == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING)
            {
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x10D;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                StartNowBtn.Visibility = Visibility.Hidden;
                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Hidden;
                TaskStatusLabel.Content = BrandingMgr.GetUIString("Running", 83);
                StatusPanel.Visibility = Visibility.Collapsed;
            }
            else if (status == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_NOT_EXIST)
            {
                // A missing task hides all action buttons and both detail areas, leaving only the
                // icon and the message.
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#xF9;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                StartNowBtn.Visibility = Visibility.Hidden;
                PauseBtn.Visibility = Visibility.Hidden;
                ResumeBtn.Visibility = Visibility.Hidden;
                TaskStatusLabel.Content = BrandingMgr.GetUIString("Task does not exist", 618);
                RunningStatus.Visibility = Visibility.Hidden;
                Tasksummary.Visibility = Visibility.Hidden;
            }
            else if (status == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED)
            {
                // Completed also hides the Cancel button, which no other branch here changes.
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#xF9;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                StartNowBtn.Visibility = Visibility.Hidden;
                PauseBtn.Visibility = Visibility.Hidden;
                ResumeBtn.Visibility = Visibility.Hidden;
                TaskStatusLabel.Content = BrandingMgr.GetUIString("Completed", 96);
                CancelBtn.Visibility = Visibility.Hidden;
                Tasksummary.Visibility = Visibility.Hidden;
            }

            // Counters reported as -1 are treated as 0, which also keeps them from inflating the
            // progress computed below.
            if(PendingTask==-1)
                PendingTask = 0;
            if(FailedTask==-1)
                FailedTask = 0;
            if(RunningTask==-1)
                RunningTask = 0;

            // Progress counts subtasks that are neither pending nor failed: 20 total, 5 pending
            // and 3 failed gives 12 on a bar whose Maximum is 20. The clamp keeps the value within
            // Maximum when pending and failed sum below zero. With a total present, the summary
            // grid is hidden again and the text label is shown.
            if (TotalTask > 0)
            {
                int Progress = TotalTask - PendingTask - FailedTask;
                if (Progress > TotalTask)
                    Progress = TotalTask;
                TaskProgress.Minimum = 0;
                TaskProgress.Maximum = TotalTask;
                TaskProgress.Value = Progress;
                TaskProgress.Visibility = Visibility.Visible;
                StatueLabel.Visibility = Visibility.Visible;
                Tasksummary.Visibility = Visibility.Hidden;
            }
            else
            {
                TaskProgress.Visibility = Visibility.Hidden;
            }

            // The displayed values are the adjusted counters, so a -1 shows as 0.
            TotalTaskValue.Content = TotalTask.ToString();
            PendingTaskValue.Content = PendingTask.ToString();
            FailedTaskValue.Content = FailedTask.ToString();
            RunningTaskValue.Content = RunningTask.ToString();
        }

        /// <summary>
        /// Fetches subtask counts, sizes and speed. On success it fills the running view (status,
        /// buttons, progress bar and a one-line summary) and returns true. On failure it returns
        /// false without touching any control. Speed is passed by ref with 40960 as its starting
        /// value.
        /// </summary>
        bool RefreshTaskSummary()
        {
            int TotalSubTaskCount = 0;
            int FailedSubTaskCount=0;
            int CompletedSubTaskCount=0;
            int RunningSubTaskCount=0;
            int VerifySubTaskCount=0;
            long TotalSize = 0;
            long ProcessedSize = 0;
            int Speed = 40960;

            if (ClientRequest.GetSTaskInfoEx1(mTaskId, ref TotalSubTaskCount, ref RunningSubTaskCount, ref FailedSubTaskCount, ref CompletedSubTaskCount, ref VerifySubTaskCount, ref TotalSize, ref ProcessedSize, ref Speed) == true)
            {
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x10D;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                TaskStatusLabel.Content = BrandingMgr.GetUIString("The task is running", 616);
                StartNowBtn.Visibility = Visibility.Hidden;
                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Hidden;
                RunningStatus.Visibility = Visibility.Visible;
                Tasksummary.Visibility = Visibility.Hidden;

                String RemainTime = "";
                String RemainSize = "";
                string TimeStr = "";

                // The remaining estimate is built only when the counts are known (not -1) and the
                // total is non-zero. tmp adds five seconds per subtask not completed, plus five
                // per failed one: 10 total, 4 completed and 1 failed gives (10 - 4 + 1) * 5 = 35.
                if (CompletedSubTaskCount != -1 && TotalSubTaskCount != -1 && TotalSubTaskCount != 0)
                {
                    int tmp = (TotalSubTaskCount - CompletedSubTaskCount + FailedSubTaskCount) * 5;
                    if (tmp != 0)
                    {
                        // If ProcessedSize exceeds TotalSize, the subtraction would go negative, so the
                        // whole TotalSize is shown instead.
                        if (TotalSize >= ProcessedSize)
                        {
                            RemainSize = CommonUtilsShared.FormatBytes(TotalSize - ProcessedSize);

                            // The time estimate is remaining bytes divided by bytes per second,
                            // plus tmp: 409600 bytes at 40960 per second gives 10 + 35 = 45
                            // seconds, shown as 00:00:45. A zero speed skips the division and
                            // shows only the size, and a speed of exactly 15360 also shows the
                            // size alone.
                            if (Speed != 0)
                            {
                                TimeStr = GetTimeStr((int)((TotalSize - ProcessedSize) / Speed + tmp));
                                if (Speed == 15360)
                                    RemainTime = String.Format(BrandingMgr.GetUIString("{0} Remaining", 344), RemainSize);
                                else
                                    RemainTime = String.Format(BrandingMgr.GetUIString("{0} ({1}) Remaining", 343), RemainSize, TimeStr);
                            }
                            else
                            {
                                RemainTime = String.Format(BrandingMgr.GetUIString("{0} Remaining", 344), RemainSize);
                            }
                        }
                        else
                        {
                            // Same formatting, but based on the whole TotalSize.
                            RemainSize = CommonUtilsShared.FormatBytes(TotalSize);

                            if (Speed != 0)
                            {
                                TimeStr = GetTimeStr((int)(TotalSize / Speed + tmp));
                                if (Speed == 15360)
                                    RemainTime = String.Format(BrandingMgr.GetUIString("{0} Remaining", 344), RemainSize);
                                else
                                    RemainTime = String.Format(BrandingMgr.GetUIString("{0} ({1}) Remaining", 343), RemainSize, TimeStr);
                            }
                            else
                            {
                                RemainTime = String.Format(BrandingMgr.GetUIString("{0} Remaining", 344), RemainSize);
                            }
                        }
                    }
                }

                // The bar is indeterminate when mLengthTask is set or the subtask total is zero;
                // otherwise it shows a percentage.
                if (mLengthTask == true)
                {
                    TaskProgress.IsIndeterminate = true;
                }
                else
                {
                    if (TotalSubTaskCount != 0)
                    {
                        TaskProgress.IsIndeterminate = false;
                        TaskProgress.Minimum = 0;
                        TaskProgress.Maximum = 100;
                        // Gives a 0–100 percentage, which matches the Maximum set just
                        // above. Each finished subtask counts 10000 and mFractTask adds
                        // the part done of the running ones. For example, 3 of 10 done plus one
                        // running at half gives (30000 + 5000) / 1000 = 35.
                        TaskProgress.Value = ((double)CompletedSubTaskCount * 10000 + mFractTask) / ((double)TotalSubTaskCount * 100);
                    }
                    else
                    {
                        TaskProgress.IsIndeterminate = true;
                    }
                }

                // Summary text holds the completed, total, running (from RefreshRunningTask) and
                // failed counts, followed by the remaining estimate. That estimate is empty when
                // it could not be computed, which leaves a trailing comma.
                string Stat = String.Format(BrandingMgr.GetUIString("{0} of {1} processed, {2} running, {3} pending retry", 345), CompletedSubTaskCount, TotalSubTaskCount, mRunningCount, FailedSubTaskCount);

                Stat += ", " + RemainTime;

                // The speed suffix is added only above 16384 bytes per second.
                if (Speed > 16384)
                {
                    Stat += "   (";
                    string Speeds = CommonUtilsShared.FormatBytes(Speed);
                    Stat += String.Format(BrandingMgr.GetUIString("{0}/Second", 346), Speeds);
                    Stat += ")";
                }
                else
                {
                    if (Stat == null)
                        Stat = "";
                }

                StatueLabel.Content = Stat;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Reloads the running subtasks, treats a null result as an empty list, switches the empty
        /// placeholder, and rebinds the list. It also recomputes mFractTask from zero and sets
        /// mRunningCount, both of which RefreshTaskSummary reads later.
        /// </summary>
        void RefreshRunningTask()
        {
            mFractTask = 0;

            List<CYNOTIATaskScoreBoardTask> tasks = ClientRequest.GetRunningTasks(mTaskId);
            if (tasks == null)
                tasks = new List<CYNOTIATaskScoreBoardTask>();

            if (tasks.Count == 0)
            {
                EmptyRunningPanel.Visibility = Visibility.Visible;
                RunningTasks.Visibility = Visibility.Hidden;
            }
            else
            {
                EmptyRunningPanel.Visibility = Visibility.Hidden;
                RunningTasks.Visibility = Visibility.Visible;
            }

            foreach (var t in tasks)
            {
                // Each item gets a name width 70 less than the page width. A subtask at 50 of 200
                // adds 50 * 10000 / 200 = 2500 to mFractTask, while items with zero TotalProgress
                // add nothing, which avoids a division by zero.
                t.TaskNameCtrlWidth = (int)(this.Width - 70);
                if (t.TotalProgress != 0)
                    mFractTask += (long)((double)t.Progress * 10000.0 / (double)t.TotalProgress);
            }

            RunningTasks.ItemsSource = tasks;

            mRunningCount = tasks.Count;
            RunningTaskCountLabel.Content = BrandingMgr.GetUIString("[N] running task(s)", 617).Replace("[N]", tasks.Count.ToString());
        }
    }
}
