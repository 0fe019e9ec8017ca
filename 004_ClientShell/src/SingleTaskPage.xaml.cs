/*
 * Shows one scheduled task on a page: its state, counts of its subtasks, a progress bar, the
 * subtasks now running, and tabs listing pending and pending-retry subtasks. When the page is
 * shown, Refresh runs once and a one-second timer repeats it on the UI dispatcher; the timer is
 * disposed when the page is hidden. Refresh reads the task state and, while the task runs, calls
 * RefreshRunningTask and RefreshTaskSummary for live figures. Those two share mFractTask and
 * mRunningCount, so RefreshRunningTask must run first. The buttons send commands to the scheduler
 * by mTaskId and then refresh at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using System.Net;
using PelleNex;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for SingleTaskPage.xaml
    /// </summary>
    public partial class SingleTaskPage : System.Windows.Controls.Page, MMCPageInterface
    {
        /// <summary>
        /// Sets the light-theme brushes first, so the four brush properties always hold a value.
        /// Then it builds the XAML tree and makes the page its own DataContext. In Windows 10 dark
        /// mode it swaps the brushes, darkens the four state grids and recolours headers, labels
        /// and text blocks.
        /// </summary>
        public SingleTaskPage(string TaskId, string Tit)
        {
            dynamicForegroundColor = App.DarkModeDarker;
            dynamicProgressForegroundColor = App.DarkModeDarker;
            dynamicBackgroundColor1 = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240));
            dynamicBackgroundColor2 = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));


            InitializeComponent();
            // The page itself becomes the binding source, so XAML can bind to its public brush
            // properties and static strings.
            this.DataContext = this;
            // Add your own initialization below, e.g:
            this.BrandPage();
            // BrandPage runs before mCancellable is assigned below, so it reads the field
            // initializer's false and collapses CancelBtn.
            this.LocalizePage();

            // TaskPanel gets the page as its DataContext directly, so it does not depend on a
            // value inherited down the tree.
            TaskPanel.DataContext = this;
            mTaskId = TaskId;
            mTitle = Tit;
            mCancellable = false;
            if (CommonUtils.IsWin10DarkMode())
            {
                dynamicForegroundColor = App.DarkModeLightest;
                dynamicProgressForegroundColor = App.DarkModeLightest;
                dynamicBackgroundColor1 = new System.Windows.Media.SolidColorBrush(BrandingMgr.MainColor);
                dynamicBackgroundColor2 = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240));
                GridPending.Background = App.DarkModeDarkest;
                GridRunning.Background = App.DarkModeDarkest;
                GridSummary.Background = App.DarkModeDarkest;
                GridRetry.Background = App.DarkModeDarkest;
                // Each grid's children get the recursive dark-mode styling; the headers and labels
                // after this are then set explicitly.
                BrandingMgr.SetDarkModeStylesRecv(GridSummary.Children, false);
                BrandingMgr.SetDarkModeStylesRecv(GridRunning.Children, false);
                BrandingMgr.SetDarkModeStylesRecv(GridPending.Children, false);
                BrandingMgr.SetDarkModeStylesRecv(GridRetry.Children, false);

                this.SummaryHeader.Foreground = App.DarkModeLightest;
                this.RunningHeader.Foreground = App.DarkModeLightest;
                this.PendingPanel.Foreground = App.DarkModeLightest;
                this.FailedPanel.Foreground = App.DarkModeLightest;
                this.RunningTaskCountLabel.Foreground = App.DarkModeLightest;
                this.PendingTaskCountLabel.Foreground = App.DarkModeLightest;
                this.TotalTaskLabel.Foreground = App.DarkModeLightest;
                this.PendingTaskLabel.Foreground = App.DarkModeLightest;
                this.FailedTaskLabel.Foreground = App.DarkModeLightest;
                this.RunningTaskLabel.Foreground = App.DarkModeLightest;
                // Walks the whole visual tree as it stands at this point, so it only reaches
                // elements the tree already holds.
                this.ChangeAllElementsForeground<Label>(this, App.DarkModeLightest);
                this.ChangeAllElementsForeground<TextBlock>(this, App.DarkModeLightest);
            }

        }

        /// <summary>
        /// Sets the foreground of every visual descendant of type T under parent. Label derives
        /// from Control and takes the first branch; TextBlock is not a Control and takes the
        /// second. A T that is neither is left unchanged.
        /// </summary>
        private void ChangeAllElementsForeground<T>(DependencyObject parent, System.Windows.Media.Brush newBrush) where T : DependencyObject
        {
            foreach (T child in FindVisualChildren<T>(parent))
            {
                // Both casts go through object because a generic T cannot be cast straight to a
                // class type.
                if (child is Control)
                {
                    ((Control)((object)child)).Foreground = newBrush;
                }
                else if (child is TextBlock)
                {
                    ((TextBlock)((object)child)).Foreground = newBrush;
                }
            }
        }

        /// <summary>
        /// Lazily yields every visual descendant of type T, depth first, with each parent before
        /// its children. The recursion nests one iterator per tree level, so very deep trees cost
        /// more per item.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            // A null parent yields an empty sequence rather than throwing.
            if (parent == null)
            {
                yield break;
            }
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                T tChild = child as T;
                if (tChild != null)
                    yield return tChild;

                // Recurses into every child whether or not it matched, so matches nested inside
                // non-matching elements are still found.
                foreach (T descendant in ClientShell.SingleTaskPage.FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }
        /// <summary>
        /// Plain auto-properties with no change notification; the constructor is the only code here
        /// that assigns them.
        /// </summary>
        public System.Windows.Media.SolidColorBrush dynamicBackgroundColor1 { get; set; }
        public System.Windows.Media.SolidColorBrush dynamicBackgroundColor2 { get; set; }
        public System.Windows.Media.SolidColorBrush dynamicForegroundColor { get; set; }
        public System.Windows.Media.SolidColorBrush dynamicProgressForegroundColor { get; set; }
        /// <summary>
        /// Builds a new brush on every get from branding colour 32.
        /// </summary>
        public System.Windows.Media.SolidColorBrush TabItemBGColor
        {
            get { return new System.Windows.Media.SolidColorBrush(BrandingMgr.GetColor(32)); }
        }

        /// <summary>
        /// Applies link-button and label branding, colours the progress bar with the main brand
        /// colour, and starts the running panel in its empty state until RefreshRunningTask finds
        /// tasks.
        /// </summary>
        private void BrandPage()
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

            TaskProgress.Foreground = new System.Windows.Media.SolidColorBrush(BrandingMgr.MainColor);

            // Cancel is shown only when mCancellable is true at the time of this call.
            if (!mCancellable)
                CancelBtn.Visibility = Visibility.Collapsed;
            else
                CancelBtn.Visibility = Visibility.Visible;

            this.EmptyRunningPanel.Visibility = Visibility.Visible;
            this.RunningTasks.Visibility = Visibility.Collapsed;
            this.RunningTaskCountLabel.Content = BrandingMgrWin.GetUIString("0 running tasks", 613);
        }

        /// <summary>
        /// Identifies the scheduled task in every scheduler, subtask and scoreboard call on this
        /// page.
        /// </summary>
        private String mTaskId = null;
        /// <summary>
        /// Created in OnAfterPageShow and disposed and set to null in OnBeforePageHide.
        /// </summary>
        private System.Timers.Timer mTimer = null;
        private String mTitle = null;
        /// <summary>
        /// Last running-task version seen by RefreshRunningTask. It starts at 0, so any other
        /// counter value forces the first reload.
        /// </summary>
        private UInt32 mRunningTaskVer = 0;
        /// <summary>
        /// Sum of the running subtasks' progress fractions in units of 1/10000 of a subtask. One
        /// task half done adds 5000.
        /// </summary>
        private Int64 mFractTask = 0;
        /// <summary>
        /// When true, RefreshTaskSummary always shows an indeterminate progress bar.
        /// </summary>
        private bool mLengthTask = false;
        /// <summary>
        /// Number of running subtasks from the last reload, shown in the summary text.
        /// </summary>
        private Int32 mRunningCount = 0;
        private bool mCancellable = false;
        private Int64 mIconIndex = 0;

        /// <summary>
        /// Fills the static labels with localized strings; each call passes an English fallback and
        /// a string id.
        /// </summary>
        private void LocalizePage()
        {
            TotalTaskLabel.Content = BrandingMgrWin.GetUIString("Total Subtask(s):", 609);
            PendingTaskLabel.Content = BrandingMgrWin.GetUIString("Pending Subtask(s):", 610);
            FailedTaskLabel.Content = BrandingMgrWin.GetUIString("Pending Retry Subtask(s):", 611);
            RunningTaskLabel.Content = BrandingMgrWin.GetUIString("Running Subtask(s):", 612);

            LblNotFoundMessage.Content = BrandingMgrWin.GetUIString("No running tasks were found", 621);
            LblNotFoundMessage2.Content = BrandingMgrWin.GetUIString("No running tasks were found", 622);
            LblNotFoundMessage3.Content = BrandingMgrWin.GetUIString("No pending retry tasks were found", 623);

            EmptyPendingBtn.Content = BrandingMgrWin.GetUIString("Refresh", 89);
            EmptyFailedBtn.Content = BrandingMgrWin.GetUIString("Refresh", 89);
        }

        //
        // callback routines that must be implemented by all MMC pages
        //

        public void OnBeforePageShow()
        {
        }

        /// <summary>
        /// Turns on quick task tracking before the first Refresh, then starts a timer that
        /// refreshes each second.
        /// </summary>
        public void OnAfterPageShow()
        {
            RunningScheduledTask.EnableQuickTaskTrack(true);
            Refresh();
            // These run after the first Refresh, so they replace any range it set until the next
            // timer tick.
            this.TaskProgress.Minimum = 0;
            this.TaskProgress.Maximum = 100;
            this.TaskProgress.Value = 0;

            // A new timer is created on every show; OnBeforePageHide disposes the previous one.
            mTimer = new Timer(1 * 1000);
            mTimer.Elapsed += OnTimedEvent;
            mTimer.AutoReset = true;
            mTimer.Enabled = true;
        }

        /// <summary>
        /// Stops and disposes the timer so no further ticks are raised; returning true lets the
        /// page be hidden.
        /// </summary>
        public bool OnBeforePageHide()
        {
            if (mTimer != null)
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

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the UI work is posted to
        /// the dispatcher at Background priority.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            App.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // While the pending or retry tab is open, the automatic refresh is skipped; those
                // lists reload only on a tab change or a Refresh or Delete button.
                if (PendingPanel.IsSelected || FailedPanel.IsSelected)
                    return;
                Refresh();
            }));
        }

        //
        //
        //
        private void Panel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event and bubbles up from the ListViews inside the
            // tabs. Only events raised by the tab control itself pass this check.
            if (e.OriginalSource != sender)
                return;
            if (PendingPanel.IsSelected)
                LoadPendingTask();
            else if (FailedPanel.IsSelected)
                LoadFailedTask();
        }

        /// <summary>
        /// Finds the subtask of the clicked row and asks for confirmation. The callback deletes it
        /// by index within mTaskId and reloads the pending list. A click outside any row does
        /// nothing.
        /// </summary>
        private void DeletePendingBtn_Click(object sender, RoutedEventArgs e)
        {
            SubTask _SubTask = GetEventPendingSubTask(e);
            if (_SubTask == null)
                return ;
            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question,
                BrandingMgrWin.GetUIString("Are You Sure?", 376),
                BrandingMgrWin.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + _SubTask.TaskName + "   " + _SubTask.Para1,
                BrandingMgrWin.GetUIString("Delete", 149),
                BrandingMgrWin.GetUIString("Cancel", 8),
                delegate 
                {
                    // SubTask.Index is cast to int for the scheduler call.
                    PelleNex.ClientOSEnv.DeviceTaskScheduler.DeleteSubTask(this.mTaskId, (int)_SubTask.Index);
                    LoadPendingTask();
                });
        }

        /// <summary>
        /// Works like DeletePendingBtn_Click, but the callback reloads the pending-retry list
        /// instead.
        /// </summary>
        private void DeleteFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            SubTask _SubTask = GetEventPendingSubTask(e);
            if (_SubTask == null)
                return;
            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question,
                BrandingMgrWin.GetUIString("Are You Sure?", 376),
                BrandingMgrWin.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + _SubTask.TaskName + "   " + _SubTask.Para1,
                BrandingMgrWin.GetUIString("Delete", 149),
                BrandingMgrWin.GetUIString("Cancel", 8),
                delegate 
                {
                    PelleNex.ClientOSEnv.DeviceTaskScheduler.DeleteSubTask(this.mTaskId, (int)_SubTask.Index);
                    LoadFailedTask();
                });
        }

        /// <summary>
        /// Reloads the pending list on demand.
        /// </summary>
        private void RefreshPendingBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadPendingTask();
        }

        /// <summary>
        /// Reloads the pending-retry list on demand.
        /// </summary>
        private void RefreshFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadFailedTask();
        }

        /// <summary>
        /// Refresh runs at once so the buttons and status show the state the scheduler now reports.
        /// </summary>
        private void StartNow_Click(object sender, RoutedEventArgs e)
        {
            PelleNex.ClientOSEnv.DeviceTaskScheduler.StartNowScheduledTask(mTaskId);
            Refresh();
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            PelleNex.ClientOSEnv.DeviceTaskScheduler.PauseScheduledTask(mTaskId);
            Refresh();
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            PelleNex.ClientOSEnv.DeviceTaskScheduler.ResumeScheduledTask(mTaskId);
            Refresh();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
           
        }

        //
        // Do the real work cancel the task
        //
        public void CancelTask()
        {
            PelleNex.ClientOSEnv.DeviceTaskScheduler.DeleteScheduledTask(mTaskId);
            Refresh();
        }

        //take time in second returns a string to make seconds readable
        private string GetTimeStr(Int32 a)
        {
            // Splits seconds into hours, minutes and seconds. For 3725, h = 1, m = 125 / 60 = 2
            // and s = 5, giving "01:02:05". Hours above 99 print with more digits.
            Int32 h = a / 3600;
            Int32 m = (a % 3600) / 60;
            Int32 s = a % 60;
            return String.Format("{0:00}:{1:00}:{2:00}", h, m, s);
        }

        /// <summary>
        /// Each get looks up the localized string again, so bindings read the current language
        /// text.
        /// </summary>
        public static string StartNowStr { get => BrandingMgrWin.GetUIString("Start Now", 90); }
        public static string ResumeStr { get => BrandingMgrWin.GetUIString("Resume", 93); }
        public static string PauseStr { get => BrandingMgrWin.GetUIString("Pause", 91); }
        public static string CancelTaskStr { get => BrandingMgrWin.GetUIString("Cancel Task", 608); }
        //
        //  Load the pending task
        private void LoadPendingTask()
        {
            // The list and the count come from separate calls, so the label can show "5 of 40"
            // when the list holds only part of the pending subtasks.
            List<SubTask> _Tasks = SubTaskMgr.GetPendingTasks(mTaskId);
            this.PendingTasks.ItemsSource = _Tasks;
            Int32 _Count = PelleNex.SubTaskMgr.GetPendingTaskCount(mTaskId);
            this.PendingTaskCountLabel.Content = BrandingMgrWin.GetUIString("[N] of [X] pending task(s)", 614).Replace("[N]", _Tasks.Count.ToString()).Replace("[X]", _Count.ToString());

            // An empty list swaps in the empty panel with its Refresh button in place of the
            // ListView.
            if (_Tasks.Count == 0)
            {
                this.EmptyPendingPanel.Visibility = Visibility.Visible;
                this.PendingTasks.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.EmptyPendingPanel.Visibility = Visibility.Collapsed;
                this.PendingTasks.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same pattern as LoadPendingTask, for subtasks waiting for retry.
        /// </summary>
        private void LoadFailedTask() {
            List<SubTask> mTasks = SubTaskMgr.GetFailedTasks(mTaskId);
            this.FailedTasks.ItemsSource = mTasks;

            Int32 _Count = PelleNex.SubTaskMgr.GetFailedTaskCount(mTaskId);
            this.FailedTaskCountLabel.Content = BrandingMgrWin.GetUIString("[N] of [X] pending retry task(s)", 615).Replace("[N]", mTasks.Count.ToString()).Replace("[X]", _Count.ToString());

            if (mTasks.Count == 0)
            {
                this.EmptyFailedPanel.Visibility = Visibility.Visible;
                this.FailedTasks.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.EmptyFailedPanel.Visibility = Visibility.Collapsed;
                this.FailedTasks.Visibility = Visibility.Visible;
            }


        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to the nearest ListViewItem and
        /// returns its content as a SubTask. It returns null when there is no ListViewItem above,
        /// or when the row's content is not a SubTask.
        /// </summary>
        private SubTask GetEventPendingSubTask(RoutedEventArgs e) {
            DependencyObject source = e.OriginalSource as DependencyObject;
            if (source != null)
            {
                for (DependencyObject target = source;
                  target != null;
                  target = System.Windows.Media.VisualTreeHelper.GetParent(target))
                {
                    if (target is ListViewItem)
                    {
                        ListViewItem item = target as ListViewItem;
                        return item.Content as SubTask;
                    }
                }
            }
            return null;
        }

        //
        // Get the task state and populate the UI
        //
        private void Refresh()
        {
            // All outputs start at 0, so a field the call does not fill reads as 0.
            Int32 _TotalCount = 0;
            Int32 _State = 0;
            Int32 _TotalSubTasks = 0;
            Int32 _ProcessedSubTasks = 0;
            Int32 _IgnoredSubTasks = 0;
            Int32 _FailedSubTasks = 0;
            Int32 _RunningSubTasks = 0;
            // Fills state and counts by ref. The third value is the pending count, which sets the
            // progress range and the pending field.
            if (!PelleNex.TaskScheduler.GetTaskStateEx(
                mTaskId,    //in
                ref _State,  //out
                ref _TotalSubTasks, //out
                ref _TotalCount,
                ref _ProcessedSubTasks,
                ref _RunningSubTasks,
                ref _IgnoredSubTasks,
                ref _FailedSubTasks))
            {
                // On failure only the icon and the error label change; every other control keeps
                // its last values.
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x133;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                TaskStatusLabel.Content = BrandingMgrWin.GetUIString("Failed to retrieve task information", 347);
            }
            else
            {
                // The task is running, refresh summary, so that we don't need to wait for full scan to complete
                if (_State == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING)
                {
                    // RefreshRunningTask runs first, so the summary uses fresh mFractTask and
                    // mRunningCount. If the summary succeeds, the page shows only the running view
                    // and returns early.
                    RefreshRunningTask();
                    if (RefreshTaskSummary())
                    {
                        this.StatusPanel.Visibility = Visibility.Hidden;
                        this.RunningStatus.Visibility = Visibility.Visible;
                        return;
                    }
                }

                // Reached when the task is not running or its live summary was unavailable. The
                // second RefreshRunningTask call here returns at once if the first one in this
                // pass already took the current version.
                TaskStatusAni.Visibility = Visibility.Collapsed;
                RefreshRunningTask();
                this.RunningStatus.Visibility = Visibility.Visible;
                this.Tasksummary.Visibility = Visibility.Visible;
                this.StatueLabel.Visibility = Visibility.Hidden;
                this.StatusPanel.Visibility = Visibility.Visible;

                // This visibility is set again below from the same condition, so the later
                // assignment decides.
                if (_TotalCount <= 0)
                    TaskProgress.Visibility = Visibility.Collapsed;
                else
                    TaskProgress.Visibility = Visibility.Visible;

                // Each known state sets its own icon, label and button set. An unknown state code
                // leaves the icon, label and buttons as they were.
                if (_State == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING)
                {
                    TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#xc4;");
                    TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                    StartNowBtn.Visibility = Visibility.Visible;
                    PauseBtn.Visibility = Visibility.Visible;
                    ResumeBtn.Visibility = Visibility.Collapsed;
                    TaskStatusLabel.Content = BrandingMgrWin.GetUIString("Pending", 85);
                }
                else if (_State == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED)
                {
                    TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x10F;");
                    TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                    StartNowBtn.Visibility = Visibility.Visible;
                    PauseBtn.Visibility = Visibility.Visible;
                    ResumeBtn.Visibility = Visibility.Collapsed;
                    TaskStatusLabel.Content = BrandingMgrWin.GetUIString("Failed", 99);
                }
                else if (_State == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED)
                {
                    TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x10E;");
                    TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                    StartNowBtn.Visibility = Visibility.Visible;
                    PauseBtn.Visibility = Visibility.Collapsed;
                    ResumeBtn.Visibility = Visibility.Visible;
                    TaskStatusLabel.Content = BrandingMgrWin.GetUIString("Paused", 98);
                }
                else if (_State == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING)
                {
                    TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x10D;");
                    TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                    StartNowBtn.Visibility = Visibility.Collapsed;
                    PauseBtn.Visibility = Visibility.Visible;
                    ResumeBtn.Visibility = Visibility.Collapsed;
                    TaskStatusLabel.Content = BrandingMgrWin.GetUIString("Running", 83);
                    this.StatusPanel.Visibility = Visibility.Hidden;
                }
                else if (_State == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_NOT_EXIST) {
                    TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#xF9;");
                    TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                    StartNowBtn.Visibility = Visibility.Collapsed;
                    PauseBtn.Visibility = Visibility.Collapsed;
                    ResumeBtn.Visibility = Visibility.Collapsed;
                    TaskStatusLabel.Content = BrandingMgrWin.GetUIString("Task does not exist", 618);
                    this.RunningStatus.Visibility = Visibility.Collapsed;
                    this.Tasksummary.Visibility = Visibility.Collapsed;
                }
                else if (_State == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED) {
                    TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#xF9;");
                    TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                    StartNowBtn.Visibility = Visibility.Collapsed;
                    PauseBtn.Visibility = Visibility.Collapsed;
                    ResumeBtn.Visibility = Visibility.Collapsed;
                    TaskStatusLabel.Content = BrandingMgrWin.GetUIString("Completed", 96);
                    CancelBtn.Visibility = Visibility.Collapsed;
                    this.Tasksummary.Visibility = Visibility.Collapsed;
                }


                // -1 from the scheduler is treated as 0 for these three counts.
                if (_ProcessedSubTasks == -1)
                    _ProcessedSubTasks = 0;
                if (_IgnoredSubTasks == -1)
                    _IgnoredSubTasks = 0;
                if (_RunningSubTasks == -1)
                    _RunningSubTasks = 0;

                // The bar's maximum is the pending count and its value is what is left. With 10
                // pending, 3 processed and 2 ignored, it shows 5 of 10. If negative counts other
                // than -1 push the remainder above the total, it is capped at the total.
                if (_TotalCount > 0)
                {
                    Int32 _Remaining = _TotalCount - _ProcessedSubTasks - _IgnoredSubTasks;
                    if (_Remaining > _TotalCount)
                        _Remaining = _TotalCount;
                    TaskProgress.Minimum = 0;
                    TaskProgress.Maximum = _TotalCount;
                    TaskProgress.Value = _Remaining;
                    TaskProgress.Visibility = Visibility.Visible;
                    this.StatueLabel.Visibility = Visibility.Visible;
                    this.Tasksummary.Visibility = Visibility.Collapsed;
                }
                else 
                {
                    TaskProgress.Visibility = Visibility.Collapsed;
                }

                // GetTaskStateEx gives all subtasks second and the pending ones third.
                this.TotalTaskValue.Content = _TotalSubTasks.ToString();
                // Only processed, ignored and running were mapped from -1 to 0 above, so a -1
                // failed count is shown as it is.
                this.PendingTaskValue.Content = _TotalCount.ToString();
                this.FailedTaskValue.Content = _FailedSubTasks.ToString();
                this.RunningTaskValue.Content = _RunningSubTasks.ToString();
            }
        }
        //
        // get detailed real time information of the running task
        //
        private bool RefreshTaskSummary()
        {
            Int32 _RunningSubTasks = 0;
            Int32 _TotalSubTasks = 0;
            Int32 _FailedSubTasks = 0;
            Int32 _ProcessedSubTasks = 0;
            Int32 _VerifySubTasks = 0;
            Int64 _TotalSizeToSync = 0;
            Int64 _ProcessedBytes = 0;
            // Preset before the call, so this rate is used if the call does not overwrite it.
            Int32 _BytesPerSecond = 40 * 1024;
            if (!RunningScheduledTask.GetSTaskInfoEx1(mTaskId,
                      ref _TotalSubTasks,
                      ref _RunningSubTasks,
                      ref _FailedSubTasks,
                      ref _ProcessedSubTasks,
                      ref _VerifySubTasks,
                      ref _TotalSizeToSync,
                      ref _ProcessedBytes,
                      ref _BytesPerSecond
                ))
            {
                return false;
            }
            else
            {
                TaskStatusIcon.Text = System.Net.WebUtility.HtmlDecode("&#x10D;");
                TaskStatusIcon.Foreground = ButtonWithIcon.ButtonSelectedTextColor;
                TaskStatusLabel.Content = BrandingMgrWin.GetUIString("The task is running", 616);
                StartNowBtn.Visibility = Visibility.Collapsed;
                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Collapsed;
                this.RunningStatus.Visibility = Visibility.Visible;
                this.Tasksummary.Visibility = Visibility.Collapsed;

                String strTimeRemain = "";
                String strFilesRemain = "";
                String strTimeEst = "";

                // The remaining-time text is built only when processed and total are known (not
                // -1) and total is non-zero; otherwise strTimeRemain stays empty.
                if ((_ProcessedSubTasks != -1) && (_TotalSubTasks != -1) &&
                    (_TotalSubTasks != 0))
                {
                    // Each subtask left or pending retry adds 5 seconds to the estimate. Example: total
                    // 10, processed 4, pending retry 2 gives (10 - 4 + 2) * 5 = 40 seconds.
                    Int32 totalseconds = (_TotalSubTasks - _ProcessedSubTasks + _FailedSubTasks) * 5;
                    if (totalseconds != 0)
                    {
                        // When the processed bytes exceed the total size, the full total is used
                        // instead. This keeps the remaining size from going negative.
                        if (_TotalSizeToSync >= _ProcessedBytes)
                        {
                            strFilesRemain = PelleNex.CommonUtilsShared.FormatBytes(_TotalSizeToSync - _ProcessedBytes);
                            if (_BytesPerSecond != 0)
                            {
                                // Estimate = remaining bytes / rate + totalseconds, using integer
                                // division on Int64. With 1,048,576 bytes left at 40,960 bytes/s,
                                // that is 25 + 40 = 65 seconds, shown as "00:01:05".
                                strTimeEst = GetTimeStr((Int32)((_TotalSizeToSync - _ProcessedBytes) / _BytesPerSecond + totalseconds));
                                // When the rate is exactly 15 * 1024, only the remaining size is
                                // shown, without the time estimate.
                                if (_BytesPerSecond != ( 15 *1024)) strTimeRemain = string.Format(BrandingMgrWin.GetUIString("{0} ({1}) Remaining", 343), strFilesRemain, strTimeEst);
                                else strTimeRemain = string.Format(BrandingMgrWin.GetUIString("{0} Remaining", 344), strFilesRemain);
                            }
                            else
                            {
                                // A rate of 0 would divide by zero, so only the size is shown.
                                strTimeRemain = string.Format(BrandingMgrWin.GetUIString("{0} Remaining", 344), strFilesRemain);
                            }
                        }
                        else
                        {
                            strFilesRemain = PelleNex.CommonUtilsShared.FormatBytes(_TotalSizeToSync);
                            if (_BytesPerSecond != 0)
                            {
                                // Same formula, but applied to the whole total size.
                                strTimeEst = GetTimeStr((Int32)(_TotalSizeToSync / _BytesPerSecond + totalseconds));
                                if (_BytesPerSecond != (15 * 1024)) strTimeRemain = string.Format(BrandingMgrWin.GetUIString("{0} ({1}) Remaining", 343), strFilesRemain, strTimeEst);
                                else strTimeRemain = string.Format(BrandingMgrWin.GetUIString("{0} Remaining", 344), strFilesRemain);
                            }
                            else
                            {
                                strTimeRemain = string.Format(BrandingMgrWin.GetUIString("{0} Remaining", 344), strFilesRemain);
                            }
                        }
                    }
                }

                if (mLengthTask)
                {
                    this.TaskProgress.IsIndeterminate = true;
                }
                else
                {
                    // Percentage = (processed * 10000 + mFractTask) / (total * 100). With 2 of 4
                    // processed and one running task half done (mFractTask 5000), it is 25000 /
                    // 400 = 62.5.
                    if (_TotalSubTasks != 0)
                    {
                        this.TaskProgress.IsIndeterminate = false;
                        this.TaskProgress.Minimum = 0;
                        this.TaskProgress.Maximum = 100;
                        this.TaskProgress.Value = ((_ProcessedSubTasks * 10000.0) + mFractTask) / (_TotalSubTasks * 100.0);
                    }
                    else
                    {
                        // A total of 0 gives no percentage, so the bar spins instead.
                        this.TaskProgress.IsIndeterminate = true;
                    }
                }

                // The running count comes from mRunningCount, set by RefreshRunningTask, not from
                // the running figure this call returned.
                String StateStr = String.Format(BrandingMgrWin.GetUIString("{0} of {1} processed, {2} running, {3} pending retry", 345),
                                                     _ProcessedSubTasks, _TotalSubTasks, this.mRunningCount, _FailedSubTasks);

                StateStr += ", " + strTimeRemain;
                // The speed is appended only above 16384 bytes per second.
                if (_BytesPerSecond > 16384)
                {
                    StateStr += "   (";
                    strFilesRemain = PelleNex.CommonUtilsShared.FormatBytes(_BytesPerSecond);

                    StateStr += String.Format(BrandingMgrWin.GetUIString("{0}/Second", 346), strFilesRemain);
                    StateStr += ")";
                }
                else
                {
                    StateStr = StateStr ?? "";
                }
                this.StatueLabel.Content = StateStr;

                return true;
            }
        }

        /// <summary>
        /// Reloads the running-subtask list only when the global running-task version counter
        /// changes, which keeps calls on every timer tick cheap. It also recomputes mFractTask and
        /// mRunningCount.
        /// </summary>
        private void RefreshRunningTask()
        {
            UInt32 mNewVer = PelleNex.TraceCounter.CYNOTIA_RUNNING_TASK_VER;
            if (mNewVer == mRunningTaskVer)
                return;
            // Reset before summing, so progress from a previous version does not carry over.
            mFractTask = 0;
            mRunningTaskVer = mNewVer;
            List<CYNOTIATaskScoreBoardTask> mRunningTasks = TaskScoreBoard.GetRunningTasks(mTaskId);
            // A null result is treated as no running tasks.
            if (mRunningTasks == null)
                mRunningTasks = new List<PelleNex.CYNOTIATaskScoreBoardTask>();


            if (mRunningTasks.Count == 0)
            {
                this.EmptyRunningPanel.Visibility = Visibility.Visible;
                this.RunningTasks.Visibility = Visibility.Collapsed;
            }
            else 
            {
                this.EmptyRunningPanel.Visibility = Visibility.Collapsed;
                this.RunningTasks.Visibility = Visibility.Visible;
            }

            foreach (CYNOTIATaskScoreBoardTask _task in mRunningTasks)
            {
                // Sets each item's name width to the page width minus 70.
                _task.TaskNameCtrlWidth = (int)(this.Width - 70);
                // Tasks with TotalProgress 0 add nothing, which avoids a division by zero. A task
                // at 30 of 120 adds 30 * 10000 / 120 = 2500.
                if (_task.TotalProgress != 0)
                    mFractTask += (long)(_task.Progress * 10000.0 / _task.TotalProgress);
            }
            this.RunningTasks.ItemsSource = mRunningTasks;
            mRunningCount = mRunningTasks.Count;
            // The count label is set from the same list bound to the view.
            this.RunningTaskCountLabel.Content = BrandingMgrWin.GetUIString("[N] running task(s)", 617).Replace("[N]", mRunningTasks.Count.ToString());
        }
    }
}
