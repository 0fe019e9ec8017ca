/*
 * Shows a dashboard page that lists restore tasks, each wrapped in a DisplayRestoreTask that turns
 * RestoreTask data into bindable display properties. When the page is about to show,
 * LoadRestoreTasks fetches the tasks through DisplayRestoreTask.GetRestoreTasks and a one-second
 * timer starts. Each tick moves to the UI dispatcher and asks every listed item to raise change
 * notifications, but only for values that moved since the last check. Row buttons find their task
 * by walking up the visual tree to the enclosing ListViewItem. Deleting or adding a task reloads
 * the list, and each show creates a timer that the following hide disposes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GladBackupLib;
using System.Collections.ObjectModel;
using PelleNex;
using System.Net;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for RestoreDashboard.xaml
    /// </summary>
    public partial class RestoreDashboard : Page, MMCPageInterface
    {
        /// <summary>
        /// Host shell interface: used to open the detail page, to give the add dialog its owner
        /// window, and passed on to child pages.
        /// </summary>
        MMCInterface mMMC = null;
        /// <summary>
        /// Refresh timer. It is null while the page is hidden, created in OnBeforePageShow and
        /// disposed in OnAfterPageHide.
        /// </summary>
        System.Timers.Timer mTimer = null;

        /// <summary>
        /// Stores the host interface for later navigation. No tasks are loaded until
        /// OnBeforePageShow.
        /// </summary>
        public RestoreDashboard(MMCInterface mmc)
        {
            InitializeComponent();
            mMMC = mmc;
        }

        public void OnBeforePageShow()
        {
            // The list is loaded before the timer starts, so the first tick already has items to
            // refresh.
            LoadRestoreTasks();
            // A 1000 ms interval with AutoReset set to true gives a tick about once a second until
            // the timer is disabled.
            mTimer = new System.Timers.Timer(1000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, which
            // is why OnTimedEvent goes through the dispatcher.
            mTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            mTimer.AutoReset = true;
            mTimer.Enabled = true;
        }

        public void OnAfterPageShow()
        {

        }

        public bool OnBeforePageHide()
        {
            // Always allows the page to be hidden.
            return true;
        }

        public void OnAfterPageHide()
        {
            // The null check lets hide run without error if show never ran or if hide runs twice.
            if (mTimer != null)
            {
                // Disabling before Dispose stops further Elapsed events, and clearing the field
                // marks the page as not refreshing.
                mTimer.Enabled = false;
                mTimer.Dispose();
                mTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. WPF elements and the bound items must only be touched on
        /// the dispatcher thread, so the work is queued with BeginInvoke. BeginInvoke returns
        /// without waiting, so a tick never blocks on the UI.
        /// </summary>
        void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                RefreshRestoreTasks();
            }));
        }

        void RefreshRestoreTasks()
        {
            // ItemsSource stays null until at least one task has been loaded; until then nothing
            // is refreshed.
            if (RestoreTasks.ItemsSource == null) return;
            // Each item compares its current values with its cached ones and raises only the
            // notifications that differ, so a tick with no changes causes no rebinding.
            foreach (DisplayRestoreTask drt in RestoreTasks.ItemsSource)
            {
                drt.ForceNotifyDisplayPropertyChange();
            }
        }

        /// <summary>
        /// Retry button handler: it resolves the row's task and asks the library to retry it.
        /// </summary>
        private void RetyNow_Click(object sender, RoutedEventArgs e)
        {
            DisplayRestoreTask drt = GetEventRestoreTask(e);
            user.Result rslt = drt.Retry();
            // On failure, shows the reason from the result and leaves the row as it was.
            if (!rslt.Success)
            {
                CYNOTIAMsgBox.Show("Retry failed", "failed to retry:" + drt.DisplayName + "," + rslt.Reason, CYNOTIAMsgBoxButton.OK, "@always");
                return;
            }
            // Raises notifications right away so the new status appears without waiting for the
            // next tick.
            drt.ForceNotifyDisplayPropertyChange();
        }

        /// <summary>
        /// Opens a detail page for the clicked task in the host's second page area, titled with the
        /// task's display name.
        /// </summary>
        private void FailedDetail_Click(object sender, RoutedEventArgs e)
        {
            DisplayRestoreTask drt = GetEventRestoreTask(e);
            // A click that does not come from inside a list row gives null and is ignored.
            if (drt == null) return;

            mMMC.SetSecondPage("=", drt.DisplayName, new RestoreProcessPage(mMMC, drt));
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DisplayRestoreTask drt = GetEventRestoreTask(e);
            if (drt == null) return;

            // Only a return value of 1 from the message box goes on to delete; any other value
            // cancels.
            int choice = CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Delete", 149), "Please confirm the deletion of the selected restore task:" + drt.DisplayName, CYNOTIAMsgBoxButton.OKCancel, "@always");
            if (choice != 1) return;

            // Removes the task through RestoreManager, then rebuilds the whole list so the removed
            // row and the count label update.
            drt.Delete();
            LoadRestoreTasks();
        }


        private void AddRestoreBtn_Click(object sender, RoutedEventArgs e)
        {
            // ShowModal blocks until the 600 by 500 dialog, owned by the host window, closes. Its
            // result says whether a task was created.
            bool created = ModalWindow.ShowModal(WebUtility.HtmlDecode("&#xc9;"), "Add Restore Task", new AddRestoreTask(mMMC), 600, 500, mMMC.GetMMCWindow());
            // The list is reloaded only when the dialog reports a new task.
            if (!created) return;

            LoadRestoreTasks();
        }

        /// <summary>
        /// Maps a routed event to the task shown in the row that contains the clicked element.
        /// </summary>
        private DisplayRestoreTask GetEventRestoreTask(RoutedEventArgs e)
        {
            DependencyObject eventSource = e.OriginalSource as DependencyObject;

            if (eventSource != null)
            {
                // Walks upward from the original source, for example from an element inside a
                // button to the button and then to the row template, until it meets the first
                // ListViewItem. That item's Content is the bound DisplayRestoreTask. The method
                // returns null if no ListViewItem is found or the content is another type.
                for (DependencyObject v = eventSource; v != null; v = VisualTreeHelper.GetParent(v))
                {
                    if (v is ListViewItem)
                    {
                        ListViewItem lvi = (ListViewItem)v;
                        return lvi.Content as DisplayRestoreTask;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds from RestoreManager on every call and creates new DisplayRestoreTask wrappers
        /// whose caches start from current values.
        /// </summary>
        void LoadRestoreTasks()
        {
            List<DisplayRestoreTask> drts = DisplayRestoreTask.GetRestoreTasks();
            // For example, 3 tasks give "3 restore task(s)" and none give "0 restore task(s)".
            RestoreTaskCountLabel.Content = drts.Count.ToString() + " restore task(s)";

            // With no tasks, the list is hidden and the empty panel is shown. ItemsSource is not
            // assigned in this branch.
            if (drts.Count == 0)
            {
                RestoreTasks.Visibility = Visibility.Collapsed;
                EmptyPanel.Visibility = Visibility.Visible;
        
            }
            else
            {
                RestoreTasks.Visibility = Visibility.Visible;
                EmptyPanel.Visibility = Visibility.Collapsed;
                // Assigning a new List replaces the whole binding. A plain List raises no add or
                // remove events, so rows only change through another LoadRestoreTasks call.
                RestoreTasks.ItemsSource = drts;
            }
        }
    }

    /// <summary>
    /// Bindable wrapper around a RestoreTask. Plain properties read or write straight through to
    /// mRT, while display properties compute visibilities, icon, colors and text from its state. It
    /// caches the last value of several derived properties so ForceNotifyDisplayPropertyChange
    /// raises events only for values that moved.
    /// </summary>
    public class DisplayRestoreTask : System.ComponentModel.INotifyPropertyChanged
    {
        public RestoreTask mRT = null;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Values cached at the last notification pass, compared with live values on each refresh.
        /// </summary>
        Visibility mLastProgressVisibility = Visibility.Hidden;
        Visibility mInfoVisibility = Visibility.Hidden;
        Visibility mLastPauseVisible = Visibility.Collapsed;
        Visibility mLastResumeVisible = Visibility.Collapsed;
        RestoreTaskStaus mLastTaskStatus;

        /// <summary>
        /// Cached numeric values; a change in one raises only its own PropertyChanged.
        /// </summary>
        long mLastTaskProgress = 0;
        long mLastTotalTaskCount = 0;
        long mLastProcessedCount = 0;
        long mLastFailedTaskCount = 0;

        /// <summary>
        /// Called by the dashboard timer and after a retry. When nothing is subscribed it returns
        /// at once and leaves the caches unchanged.
        /// </summary>
        public void ForceNotifyDisplayPropertyChange()
        {
            if (PropertyChanged == null) return;

            // Any change in this group raises the whole group, because icon, color, text and
            // button visibilities all come from status, paused and failed flags. For example,
            // Restoring moving to Completed changes TaskStatus and ProgressVisible, so all nine
            // names are raised, including StatusIcon and StatusIconColor.
            if (mLastProgressVisibility != ProgressVisible || mLastResumeVisible != ResumeVisible || mInfoVisibility != InfoVisible || mLastPauseVisible != PauseVisible || mLastTaskStatus != TaskStatus)
            {
                // The caches are updated first, so the next tick compares against the values just
                // announced.
                mLastTaskStatus = TaskStatus;
                mInfoVisibility = InfoVisible;
                mLastResumeVisible = ResumeVisible;
                mLastProgressVisibility = ProgressVisible;
                mLastPauseVisible = PauseVisible;

                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ProgressVisible"));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("StatusIcon"));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("StatusIconColor"));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("FailedVisible"));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ResumeVisible"));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("PauseVisible"));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("InfoVisible"));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("RetryVisible"));
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("DisplayStatus"));

            }
            // Progress, total, processed and failed counts are each checked on their own.
            if (mLastTaskProgress != TaskProgress)
            {
                mLastTaskProgress = TaskProgress;
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("TaskProgress"));
            }
            if (mLastTotalTaskCount != TotalTaskCount)
            {
                mLastTotalTaskCount = TotalTaskCount;
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("TotalTaskCount"));
            }
            if (mLastProcessedCount != ProcessedCount)
            {
                mLastProcessedCount = ProcessedCount;
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ProcessedCount"));
            }
            if (mLastFailedTaskCount != FailedCount)
            {
                mLastFailedTaskCount = FailedCount;
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("FailedCount"));
            }
        }

        /// <summary>
        /// Seeds most caches from the task's current state, so those values raise nothing on the
        /// first refresh unless they have changed since.
        /// </summary>
        public DisplayRestoreTask(RestoreTask rt)
        {
            mRT = rt;
            mLastTaskStatus = TaskStatus;
            mLastProgressVisibility = ProgressVisible;
            mInfoVisibility = InfoVisible;

            mLastTaskProgress = TaskProgress;
            mLastTotalTaskCount = TotalTaskCount;
            mLastProcessedCount = ProcessedCount;
            mLastFailedTaskCount = FailedCount ;
        }


        public RestoreTask BaseTask
        {
            get
            {
                return mRT;
            }
        }

        /// <summary>
        /// This and the following pass-through properties write directly to the wrapped RestoreTask
        /// and raise no PropertyChanged themselves. Display updates come only through
        /// ForceNotifyDisplayPropertyChange.
        /// </summary>
        public string SetName
        {
            get
            {
                return mRT.SetName;
            }
            set
            {
                mRT.SetName = value;
            }
        }

        public Guid SetId
        {
            get
            {
                return mRT.SetId;
            }
            set
            {
                mRT.SetId = value;
            }
        }

        public Guid TaskId
        {
            get
            {
                return mRT.TaskId;
            }
            set
            {
                mRT.TaskId = value;
            }
        }

        public String DeviceId
        {
            get
            {
                return mRT.DeviceId; ;
            }
            set
            {
                mRT.DeviceId = value;
            }
        }

        public String SnapshotId
        {
            get
            {
                return mRT.SnapshotId;
            }
            set
            {
                mRT.SnapshotId = value;
            }
        }

        public string Snapshotname
        {
            get
            {
                return mRT.Snapshotname;
            }
            set
            {
                mRT.Snapshotname = value;
            }
        }

        public bool Paused
        {
            get
            {
                return mRT.Paused;
            }
            set
            {
                mRT.Paused = value;
            }
        }

        /// <summary>
        /// This is an int while its cache is a long; the comparison widens it.
        /// </summary>
        public int TotalTaskCount
        {
            get
            {
                return mRT.TotalTaskCount;
            }
            set
            {
                mRT.TotalTaskCount = value;
            }
        }

        public long FailedCount
        {
            get
            {
                return mRT.FailedCount;
            }
            set
            {
                mRT.FailedCount = value;
            }
        }

        public long ProcessedCount
        {
            get
            {
                return mRT.ProcessedCount;
            }
            set
            {
                mRT.ProcessedCount = value;
            }
        }

        /// <summary>
        /// Percentage from 0 to 100 of processed over total, truncated. A total of 0 gives 0, and
        /// processed above total is clamped, giving 100. Example: 37 of 120 gives 100*37/120 =
        /// 30.83, returned as 30. Assigning to the setter has no effect; the value is always
        /// derived.
        /// </summary>
        public long TaskProgress
        {
            get
            {
                long t = mRT.TotalTaskCount;
                long p = mRT.ProcessedCount;
                if (t == 0) return (0);
                if (p > t) p = t;
                return (int)(100d * p / t);
            }
            set
            {

            }
        }

        public RestoreTaskStaus TaskStatus
        {
            get
            {
                return mRT.TaskStatus;
            }
        }

        /// <summary>
        /// Visible once the task is Completed or RestoreFailed.
        /// </summary>
        public Visibility InfoVisible
        {
            get
            {
                if (mRT.TaskStatus == RestoreTaskStaus.Completed || mRT.TaskStatus == RestoreTaskStaus.RestoreFailed) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public Visibility FailedVisible
        {
            get
            {
                if (mRT.TaskFailed) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Visible only when the task is not paused, not Completed, and its failed flag is set.
        /// </summary>
        public Visibility PauseVisible
        {
            get
            {
                if (!mRT.Paused && mRT.TaskStatus != RestoreTaskStaus.Completed && mRT.TaskFailed) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public Visibility ResumeVisible
        {
            get
            {
                if (mRT.Paused) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hidden while discovering files, restoring or completed; visible for every other status.
        /// </summary>
        public Visibility RetryVisible
        {
            get
            {
                if (mRT.TaskStatus == RestoreTaskStaus.StartProcess || mRT.TaskStatus == RestoreTaskStaus.Restoring || mRT.TaskStatus == RestoreTaskStaus.Completed) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }


        /// <summary>
        /// Visible only while the status is StartProcess or Restoring.
        /// </summary>
        public Visibility ProgressVisible
        {
            get
            {
                if (mRT.TaskStatus == RestoreTaskStaus.StartProcess || mRT.TaskStatus == RestoreTaskStaus.Restoring) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public RestoreExistFileOption RestoreOption
        {
            get
            {
                return mRT.RestoreOption;
            }
            set
            {
                mRT.RestoreOption = value;
            }
        }

        public RestoreLocationType LocationType
        {
            get
            {
                return mRT.LocationType;
            }
            set
            {
                mRT.LocationType = value;
            }
        }

        public String OtherLocation
        {
            get
            {
                return mRT.OtherLocation;
            }
            set
            {
                mRT.OtherLocation = value;
            }
        }

        public List<GladBackupLib.RestoreItem> RestoreItemList
        {
            get
            {
                return mRT.RestoreItemList;
            }
        }

        public Int64 SkipCount
        {
            get
            {
                return mRT.SkipCount;
            }
        }

        public Int64 TotalSize
        {
            get
            {
                return mRT.TotalSize;
            }
        }

        public Int64 FileCount
        {
            get
            {
                return mRT.FileCount;
            }
        }

        /// <summary>
        /// Sub-tasks for display. Additions go through AddRunningTask on the dispatcher.
        /// </summary>
        ObservableCollection<GladBackupSubRunningTask> mRunningTask = new ObservableCollection<GladBackupSubRunningTask>();
        public ObservableCollection<GladBackupSubRunningTask> RunningTasks
        {
            get
            {
                return mRunningTask;
            }
        }

        /// <summary>
        /// Completed takes precedence over the failed flag, and any other state gets a third glyph.
        /// StatusIconColor uses the same order.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                if (mRT.TaskStatus == RestoreTaskStaus.Completed)
                {
                    return WebUtility.HtmlDecode("&#XF9;");
                }
                else if (mRT.TaskFailed)
                {
                    return WebUtility.HtmlDecode("&#X10F;");
                }
                return WebUtility.HtmlDecode("&#xc5;");
            }
        }

        public string IconColor
        {
            get
            {
                return MMCStyleBase.StyleContext.IconColor;
            }
        }

        /// <summary>
        /// Hex color strings for binding: green when completed, red when failed, grey otherwise.
        /// </summary>
        public string StatusIconColor
        {
            get
            {
                if (mRT.TaskStatus == RestoreTaskStaus.Completed)
                {
                    return "#00A000";
                }
                else if (mRT.TaskFailed)
                {
                    return "#A00000";
                }
                return "#565656";
            }
        }

        /// <summary>
        /// Known statuses map to lowercase text; any other enum value falls back to its enum name.
        /// </summary>
        public string DisplayStatus
        {
            get
            {
                switch (mRT.TaskStatus)
                {
                    case RestoreTaskStaus.Completed:
                        return "completed";
                    case RestoreTaskStaus.PendingProcess:
                        return "pending process";
                    case RestoreTaskStaus.StartProcess:
                        return "discover files to restore";
                    case RestoreTaskStaus.StartProcessFailed:
                        return "failed discover files";
                    case RestoreTaskStaus.Restoring:
                        return "restoring";
                    case RestoreTaskStaus.RestoreFailed:
                        return "restore failed";
                }
                return mRT.TaskStatus.ToString();
            }
        }

        public string DisplayName
        {
            get
            {
                return "Restore from: " + SetName;
            }
        }

        /// <summary>
        /// The three named destinations get fixed labels; any other location type shows the custom
        /// path from OtherLocation.
        /// </summary>
        public string DisplayDest
        {
            get
            {
                switch (LocationType)
                {
                    case RestoreLocationType.DeskTop:
                        return "Desktop folder";
                    case RestoreLocationType.DownloadFolder:
                        return "Download folder";
                    case RestoreLocationType.OriginalLocation:
                        return "Original location";
                }
                return OtherLocation;
            }
        }

        /// <summary>
        /// Option values not listed show "Unknown".
        /// </summary>
        public string DisplayFileExists
        {
            get
            {
                switch (RestoreOption)
                {
                    case RestoreExistFileOption.Overwrite:
                        return "Over-write";
                    case RestoreExistFileOption.RenameNew:
                        return "Rename new file";
                    case RestoreExistFileOption.RenameOld:
                        return "Rename existing file";
                    case RestoreExistFileOption.Skip:
                        return "Skip";
                }
                return "Unknown";
            }
        }

        /// <summary>
        /// Can be called from any thread. The add is queued to the UI dispatcher because an
        /// ObservableCollection bound to WPF must change on that thread. The method returns before
        /// the item is added.
        /// </summary>
        public void AddRunningTask(GladBackupSubRunningTask st)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                lock (mRunningTask)
                {
                    mRunningTask.Add(st);
                }
            }));
        }

        /// <summary>
        /// Passes on the library's result; the dashboard reads Success and Reason from it.
        /// </summary>
        public user.Result Retry()
        {
            return mRT.Retry();
        }

        public void Delete()
        {
            RestoreManager.DeleteRestoreTask(mRT);
        }

        /// <summary>
        /// Wraps each task from RestoreManager. A null or empty result gives an empty list rather
        /// than null, so callers can read Count directly.
        /// </summary>
        static public List<DisplayRestoreTask> GetRestoreTasks()
        {
            List<DisplayRestoreTask> l = new List<DisplayRestoreTask>();
            List<RestoreTask> lrt = RestoreManager.GetRestoreTasks();
            if (lrt == null || lrt.Count == 0) return l;

            foreach (RestoreTask rt in lrt)
            {
                l.Add(new DisplayRestoreTask(rt));
            }
            return l;
        }
    }
}
