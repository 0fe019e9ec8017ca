/*
 * Shows a live list of scheduled tasks in a WPF page. Showing the page starts a one-second timer
 * whose ticks queue LoadTasks onto the UI dispatcher. LoadTasks fetches the tasks, updates the
 * matching DisplayScheduledTask entries in place by TaskId, adds new ones and drops stale ones,
 * keeping the bound ObservableCollection stable. Hiding the page disposes the timer. Row buttons
 * walk up the visual tree to find their row's task, call the scheduler and reload, and a settings
 * panel chooses whether internal background tasks are listed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNex;
using System.Timers;
using System.Collections.ObjectModel;

namespace ClientShell
{
    public partial class TaskMgrPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Polling timer created by StartMonitor and disposed by StopMonitor. It is null while the
        /// page is not monitoring.
        /// </summary>
        Timer mTimer = null;
        /// <summary>
        /// When false, LoadTasks skips three internal tasks by their description.
        /// ApplySettings_Click sets it from the settings checkbox.
        /// </summary>
        public bool mShowBGTask = false;

        private ManagementConsole mMMC = null;
        public static string StartNowStr { get { return BrandingMgrWin.GetUIString("Start Now", 90); } }
        public static string ResumeStr { get { return BrandingMgrWin.GetUIString("Resume", 93); } }
        public static string PauseStr { get { return BrandingMgrWin.GetUIString("Pause", 91); } }
        public static string DetailsStr { get { return BrandingMgrWin.GetUIString("Details", 607); } }
        public static string DeleteStr { get { return BrandingMgrWin.GetUIString("Delete Task", 92); } }
        /// <summary>
        /// The only list bound to the ListView. LoadTasks edits it in place rather than replacing
        /// it, so existing rows and their bindings carry over between refreshes.
        /// </summary>
        private ObservableCollection<DisplayScheduledTask> mTasks = new ObservableCollection<DisplayScheduledTask>();
        /// <summary>
        /// Binds mTasks once. No tasks load until OnBeforePageShow starts monitoring.
        /// </summary>
        public TaskMgrPage(ManagementConsole mmc)
        {
            InitializeComponent();

            BrandPage();

            LocalizePage();

            mMMC = mmc;

            SchduledTasks.ItemsSource = mTasks;
        }

        void BrandPage()
        {
            this.Title = BrandingMgr.ProductName + " " + BrandingMgrWin.GetUIString("Task Manager", 52);
            BrandingMgr.StyleLinkButton(SettingsBtn);
            BrandingMgr.StyleLinkButton(ApplySettingBtn);

            if (CommonUtils.IsWin10DarkMode())
            {
                TaskCountLabel.Foreground = Brushes.White;
            }
        }

        void LocalizePage()
        {

        }

        /// <summary>
        /// Disabling before Dispose stops further ticks, and nulling the field makes repeated calls
        /// do nothing. A LoadTasks already queued on the dispatcher can still run once afterwards.
        /// </summary>
        public void StopMonitor()
        {
            if (mTimer != null)
            {
                mTimer.Enabled = false;
                mTimer.Dispose();
                mTimer = null;
            }
        }

        /// <summary>
        /// Loads once right away so the list fills before the first tick. AutoReset then keeps the
        /// timer firing every 1000 ms.
        /// </summary>
        void StartMonitor()
        {
            RunningScheduledTask.EnableQuickTaskTrack(true);

            LoadTasks();

            mTimer = new Timer(1000);
            mTimer.Elapsed += OnTimedEvent;
            mTimer.AutoReset = true;
            mTimer.Enabled = true;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, while mTasks is bound to the
        /// UI, so the reload is queued onto the UI dispatcher instead of running here.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    LoadTasks();
                }));
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FitWindow();
        }
        /// <summary>
        /// Reads the checkbox, reloads with the new filter, then reuses CancelSettings_Click to
        /// return to the task list. Internal tasks that are now filtered out stop being stamped, so
        /// the stale pass in LoadTasks removes them.
        /// </summary>
        private void ApplySettings_Click(object sender, RoutedEventArgs e)
        {
            mShowBGTask = ShowBGTask.IsChecked.Value;

            LoadTasks();

            CancelSettings_Click(sender, e);
        }

        private void CancelSettings_Click(object sender, RoutedEventArgs e)
        {
            TasksPanel.Visibility = Visibility.Visible;

            SettingsPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// OriginalSource is the element actually clicked, often one inside the button's template.
        /// The loop climbs the visual tree until it reaches the ListViewItem whose Content is this
        /// row's task. The other row buttons below use the same walk.
        /// </summary>
        private void StartNow_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject src = e.OriginalSource as DependencyObject;

            if (src != null)
            {
                DependencyObject parent = src;
                while (parent != null)
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;

                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;
                        // Reloads at once instead of waiting for the next tick, so the new state
                        // shows right away.
                        PelleNex.ClientOSEnv.DeviceTaskScheduler.StartNowScheduledTask(task.TaskId);

                        LoadTasks();
                        break;
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject src = e.OriginalSource as DependencyObject;

            if (src != null)
            {
                DependencyObject parent = src;
                while (parent != null)
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;

                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;
                        PelleNex.ClientOSEnv.DeviceTaskScheduler.PauseScheduledTask(task.TaskId);

                        LoadTasks();
                        break;
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject src = e.OriginalSource as DependencyObject;

            if (src != null)
            {
                DependencyObject parent = src;
                while (parent != null)
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;

                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;

                        // The task is deleted only after the user confirms. The prompt appends the
                        // task's description to the message.
                        if (1 != CYNOTIAMsgBox.Show(DeleteStr, "Please confirm the deletion of the selected task:" + task.TaskDesc, CYNOTIAMsgBoxButton.YESNO, "@always"))
                            return;  // 1 yes, 0 no

                        PelleNex.ClientOSEnv.DeviceTaskScheduler.DeleteScheduledTask(task.TaskId);

                        LoadTasks();
                        break;
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject src = e.OriginalSource as DependencyObject;

            if (src != null)
            {
                DependencyObject parent = src;
                while (parent != null)
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;

                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;

                        PelleNex.ClientOSEnv.DeviceTaskScheduler.ResumeScheduledTask(task.TaskId);

                        LoadTasks();
                        break;
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
        }

        private void Details_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject src = e.OriginalSource as DependencyObject;

            if (src != null)
            {
                DependencyObject parent = src;
                while (parent != null)
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;

                        DisplayScheduledTask task = item.Content as DisplayScheduledTask;

                        // Opens a SingleTaskPage for this task in the console's third page slot.
                        // Nothing is reloaded, because no task changes.
                        mMMC.SetThirdPage(WebUtility.HtmlDecode("&#xF2;"), task.TaskDesc, new SingleTaskPage(task.TaskId, task.TaskDesc));
                        break;
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            TasksPanel.Visibility = Visibility.Hidden;

            SettingsPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Syncs mTasks with the scheduler, using timenow as a stamp for the pass. Every listed
        /// task seen in this fetch gets that stamp, so an entry with an older stamp was not
        /// returned. Example: the list holds A and B and the fetch returns A and C. A is updated, C
        /// is added, and B keeps its old stamp and is removed.
        /// </summary>
        private void LoadTasks()
        {
            // The tick count is only compared for equality within the same pass, so its absolute
            // value does not matter.
            long timenow = Environment.TickCount;

            try
            {
                List<CYNOTIACheduledTask> tasks = TaskScheduler.GetScheduleTasks();
                // A null result is treated as an empty list, which leaves every existing entry
                // stale.
                if (tasks == null)
                    tasks = new List<CYNOTIACheduledTask>();

                foreach (CYNOTIACheduledTask t in tasks)
                {
                    try
                    {
                        // Tasks whose description matches one of these names, ignoring case, are
                        // skipped and so are not stamped.
                        if (!mShowBGTask)
                        {
                            if (string.Compare(t.TaskDesc, "System Cache Refresh Task", true) == 0)
                            {
                                // continue if not to show internal task;
                                continue;
                            }
                            if (string.Compare(t.TaskDesc, "System Update Task", true) == 0)
                            {
                                // continue if not to show internal task;
                                continue;
                            }
                            if (string.Compare(t.TaskDesc, "Explorer Preview Task", true) == 0)
                            {
                                // continue if not to show internal task;
                                continue;
                            }
                        }

                        DisplayScheduledTask task = null;
                        // Linear search by TaskId. A match is updated in place so WPF keeps the
                        // row instead of rebuilding it.
                        foreach (DisplayScheduledTask dt in mTasks)
                        {
                            if (string.Compare(dt.TaskId, t.TaskId) == 0)
                            {
                                task = dt;
                                break;
                            }
                        }

                        if (task != null)
                        {
                            // update
                            try
                            {
                                // If Update throws, the stamp is not set. The entry then counts as
                                // stale and is removed in the pass below, and the error itself is
                                // swallowed.
                                task.Update(t);
                                task.UpdateVersion = timenow;
                            }
                            catch (Exception)
                            {

                            }

                            continue;
                        }

                        task = new DisplayScheduledTask(t);
                        task.UpdateVersion = timenow;

                        mTasks.Add(task);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one task is logged, and the loop moves on to the next task.
                        GTrace.TraceException("[TaskMgrPage][LoadTask]", ex);
                    }
                }

                // Any out of date?
                foreach (DisplayScheduledTask taskt in mTasks)
                {
                    try
                    {
                        // Removes the first stale entry and breaks, because changing an
                        // ObservableCollection during foreach invalidates its enumerator. Further
                        // stale entries are removed on later passes, one per call.
                        if (taskt.UpdateVersion != timenow)
                        {
                            mTasks.Remove(taskt);
                            break;
                        }
                    }
                    catch (Exception) { };
                }

                // The count is taken after the removal, so it reflects the current list.
                TaskCountLabel.Content = mTasks.Count.ToString() + " Task(s)";
            }
            catch (Exception ex)
            {
                // Failures outside the per-task handlers, including the fetch itself, are logged
                // under a separate tag.
                GTrace.TraceException("[TaskMgrPage][LoadTask][Full]", ex);
            }
        }

        private void FitWindow()
        {

        }

        /// <summary>
        /// Each show starts polling, and OnAfterPageHide stops it, pairing StartMonitor with
        /// StopMonitor.
        /// </summary>
        public void OnBeforePageShow()
        {
            StartMonitor();
        }

        public void OnAfterPageShow()
        {
        }

        public bool OnBeforePageHide()
        {
            return true;
        }

        public void OnAfterPageHide()
        {
            StopMonitor();
        }
    }
}
