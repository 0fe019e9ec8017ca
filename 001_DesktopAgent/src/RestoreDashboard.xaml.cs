/*
 * Lists restore tasks on a page and keeps each row current while the page is shown.
 * OnBeforePageShow loads the list through DisplayRestoreTask.GetRestoreTasks and starts a
 * one-second timer. Each tick hops onto the UI dispatcher, re-fetches every row's task with
 * Refresh, then calls ForceNotifyDisplayPropertyChange, which raises PropertyChanged only for
 * display values that moved. OnAfterPageHide stops and disposes that timer, so show and hide calls
 * come in pairs. Row buttons find their task by walking the visual tree up to the ListViewItem,
 * and the add and delete actions rebuild the whole list.
 */
using System;
using ClientShell;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using PelleNex;

namespace DesktopAgent {
    /// <summary>
    /// RestoreDashboard.xaml 的交互逻辑
    /// </summary>
    public partial class RestoreDashboard : System.Windows.Controls.Page, MMCPageInterface {
        /// <summary>
        /// Host window passed in by SetParent; FailedDetail_Click and AddRestoreBtn_Click call into
        /// it, so SetParent has to run before those buttons are used.
        /// </summary>
        MMCPageHostWndInterface mMMC = null;
        /// <summary>
        /// Polling timer; it is non-null only between OnBeforePageShow and OnAfterPageHide.
        /// </summary>
        System.Timers.Timer mTimer = null;

        public RestoreDashboard() {
            InitializeComponent();
        }
        public void OnBeforePageShow() {
            LoadRestoreTasks();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so OnTimedEvent must not
            // touch controls directly.
            mTimer = new System.Timers.Timer(1000);
            mTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            mTimer.AutoReset = true;
            mTimer.Enabled = true;
        }
        public void OnAfterPageShow() {
        }
        public bool OnBeforePageHide() {
            return true;
        }
        public void OnAfterPageHide() {
            if(mTimer != null) {
                mTimer.Enabled = false;
                // Disabled first so no further ticks fire, then disposed; setting it to null makes
                // a second hide do nothing.
                mTimer.Dispose();
                mTimer = null;
            }
        }
        public void SetParent(MMCPageHostWndInterface p) {
            mMMC = p;
        }
        void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e) {
            // BeginInvoke queues the refresh at Background priority, so it runs on the UI thread
            // after input and rendering work and the timer thread does not wait for it.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                RefreshRestoreTasks();
            }));
        }
        void RefreshRestoreTasks() {
            // ItemsSource is assigned only in the non-empty branch of LoadRestoreTasks, so it
            // stays null until a load returns at least one task.
            if(RestoreTasks.ItemsSource == null) return;
            // The cast holds because ItemsSource is only ever set to the List returned by
            // GetRestoreTasks; each row's Refresh makes one server request per tick.
            foreach(var o in (List<DisplayRestoreTask>)RestoreTasks.ItemsSource) {
                o.Refresh();
                o.ForceNotifyDisplayPropertyChange();
            }
        }
        private void RetyNow_Click(object sender, RoutedEventArgs e) {
            var t = GetEventRestoreTask(e);
            // On success the row is renotified at once, but its mRT is only re-fetched by the next
            // timer Refresh, so new values may appear a tick later.
            var r = t.Retry();
            if(!r.Success) {
                CYNOTIAMsgBox.Show("Retry failed", "failed to retry:" + t.DisplayName + "," + r.Reason, CYNOTIAMsgBoxButton.OK, "@always");
            } else t.ForceNotifyDisplayPropertyChange();
        }
        private void FailedDetail_Click(object sender, RoutedEventArgs e) {
            var t = GetEventRestoreTask(e);
            if(t == null) return;
            // Opens RestoreProcessPage for this task as a second page in the host window.
            mMMC.SetSecondPage("=", t.DisplayName, new RestoreProcessPage(t));
        }
        private void Delete_Click(object sender, RoutedEventArgs e) {
            var t = GetEventRestoreTask(e);
            if(t == null) return;
            int result = CYNOTIAMsgBox.Show(DesktopAgent.BrandingMgr.GetUIString("Delete", 149), "Please confirm the deletion of the selected restore task:" + t.DisplayName, CYNOTIAMsgBoxButton.YESNO, "@always");
            // Only a return of 1 from the message box goes ahead; any other answer cancels the
            // delete.
            if(result != 1) return;
            t.Delete();
            // The list is rebuilt from the server so the deleted row disappears and the count
            // label updates.
            LoadRestoreTasks();
        }
        private void AddRestoreBtn_Click(object sender, RoutedEventArgs e) {
            // The list is reloaded only when ShowModal returns true; the dialog is 600 by 500 and
            // owned by the host window.
            if(!ModalWindow.ShowModal(System.Net.WebUtility.HtmlDecode("&#xc9;"), "Add Restore Task", new AddRestoreTask(), 600, 500, mMMC.GetMMCWindow())) return;
            LoadRestoreTasks();
        }
        /// <summary>
        /// Row buttons sit inside item templates, so walking from OriginalSource up through
        /// VisualTreeHelper parents to the first ListViewItem finds the row's data; returns null if
        /// the click came from outside a row or the content is not a DisplayRestoreTask.
        /// </summary>
        private DisplayRestoreTask GetEventRestoreTask(RoutedEventArgs e) {
            DependencyObject source = e.OriginalSource as DependencyObject;
            if(source != null) {
                for(DependencyObject current = source; current != null; current = VisualTreeHelper.GetParent(current)) {
                    if(current is ListViewItem) {
                        ListViewItem item = current as ListViewItem;
                        return item.Content as DisplayRestoreTask;
                    }
                }
            }
            return null;
        }
        void LoadRestoreTasks() {
            var res = DisplayRestoreTask.GetRestoreTasks();
            // With three tasks the label reads "3 restore task(s)"; with zero it reads "0 restore
            // task(s)" and EmptyPanel replaces the list.
            RestoreTaskCountLabel.Content = res.Count + " restore task(s)";
            if(res.Count == 0) {
                RestoreTasks.Visibility = Visibility.Collapsed;
                EmptyPanel.Visibility = Visibility.Visible;
            } else {
                RestoreTasks.Visibility = Visibility.Visible;
                EmptyPanel.Visibility = Visibility.Collapsed;
                RestoreTasks.ItemsSource = res;
            }
        }
    }

    /// <summary>
    /// Binding model for one restore task row. The mLast fields cache the values last announced, so
    /// ForceNotifyDisplayPropertyChange can compare against them and raise PropertyChanged only for
    /// values that differ.
    /// </summary>
    public class DisplayRestoreTask : INotifyPropertyChanged {
        /// <summary>
        /// Replaced as a whole by Refresh, so every getter below reads the most recently fetched
        /// task.
        /// </summary>
        public GladBackupLib.RestoreTask mRT = null;
        private Visibility mLastProgressVisibility = Visibility.Hidden;
        private Visibility mInfoVisibility = Visibility.Hidden;
        /// <summary>
        /// These two are not seeded in the constructor, so the first notify call raises the
        /// visibility group if pause or resume is currently Visible.
        /// </summary>
        private Visibility mLastPauseVisible = Visibility.Collapsed;
        private Visibility mLastResumeVisible = Visibility.Collapsed;
        private long mLastTaskProgress = 0;
        private long mLastTotalTaskCount = 0;
        private long mLastProcessedCount = 0;
        private long mLastFailedTaskCount = 0;
        /// <summary>
        /// Filled by AddRunningTask on the UI thread and exposed through RunningTasks.
        /// </summary>
        private ObservableCollection<GladBackupSubRunningTask> mRunningTask = new ObservableCollection<GladBackupSubRunningTask>();

        /// <summary>
        /// Seeding the caches from the current task means the first notify raises nothing for
        /// values unchanged since construction.
        /// </summary>
        public DisplayRestoreTask(GladBackupLib.RestoreTask rt) {
            mRT = rt;
            mLastProgressVisibility = ProgressVisible;
            mInfoVisibility = InfoVisible;
            mLastTaskProgress = TaskProgress;
            mLastTotalTaskCount = TotalTaskCount;
            mLastProcessedCount = ProcessedCount;
            mLastFailedTaskCount = FailedCount;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "") {
            if(PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public void ForceNotifyDisplayPropertyChange() {
            // With no listener attached, nothing is raised and the caches are not updated either,
            // so later comparisons are made against older values.
            if(PropertyChanged == null) return;
            // A change in any of the four visibilities raises the whole group of seven names,
            // because icon, color and buttons all follow the same status and failed flag.
            if(mLastProgressVisibility != ProgressVisible || mLastResumeVisible != ResumeVisible || mInfoVisibility != InfoVisible || mLastPauseVisible != PauseVisible) {
                mInfoVisibility = InfoVisible;
                mLastResumeVisible = ResumeVisible;
                mLastProgressVisibility = ProgressVisible;
                mLastPauseVisible = PauseVisible;
                PropertyChanged(this, new PropertyChangedEventArgs("ProgressVisible"));
                PropertyChanged(this, new PropertyChangedEventArgs("StatusIcon"));
                PropertyChanged(this, new PropertyChangedEventArgs("StatusIconColor"));
                PropertyChanged(this, new PropertyChangedEventArgs("FailedVisible"));
                PropertyChanged(this, new PropertyChangedEventArgs("ResumeVisible"));
                PropertyChanged(this, new PropertyChangedEventArgs("PauseVisible"));
                PropertyChanged(this, new PropertyChangedEventArgs("InfoVisible"));
            }
            // The row's status text and Retry button follow every status change.
            PropertyChanged(this, new PropertyChangedEventArgs("DisplayStatus"));
            PropertyChanged(this, new PropertyChangedEventArgs("RetryVisible"));
            // Example: moving from 3 to 5 processed of 10 changes TaskProgress from 30 to 50, so
            // both TaskProgress and ProcessedCount are raised while TotalTaskCount stays quiet.
            if(mLastTaskProgress != TaskProgress) {
                mLastTaskProgress = TaskProgress;
                PropertyChanged(this, new PropertyChangedEventArgs("TaskProgress"));
            }
            if(mLastTotalTaskCount != TotalTaskCount) {
                mLastTotalTaskCount = TotalTaskCount;
                PropertyChanged(this, new PropertyChangedEventArgs("TotalTaskCount"));
            }
            if(mLastProcessedCount != ProcessedCount) {
                mLastProcessedCount = ProcessedCount;
                PropertyChanged(this, new PropertyChangedEventArgs("ProcessedCount"));
            }
            if(mLastFailedTaskCount != FailedCount) {
                mLastFailedTaskCount = FailedCount;
                PropertyChanged(this, new PropertyChangedEventArgs("FailedCount"));
            }
        }

        #region model_properties
        public GladBackupLib.RestoreTask BaseTask { get { return mRT; } }
        public string SetName { get { return mRT.SetName; } set { mRT.SetName = value; } }
        public Guid SetId { get { return mRT.SetId; } set { mRT.SetId = value; } }
        public Guid TaskId { get { return mRT.TaskId; } set { mRT.TaskId = value; } }
        public string DeviceId { get { return mRT.DeviceId; } set { mRT.DeviceId = value; } }
        public string SnapshotId { get { return mRT.SnapshotId; } set { mRT.SnapshotId = value; } }
        public string Snapshotname { get { return mRT.Snapshotname; } set { mRT.Snapshotname = value; } }
        public bool Paused { get { return mRT.Paused; } set { mRT.Paused = value; } }
        public int TotalTaskCount { get { return mRT.TotalTaskCount; } set { mRT.TotalTaskCount = value; } }
        public long FailedCount { get { return mRT.FailedCount; } set { mRT.FailedCount = value; } }
        public long ProcessedCount { get { return mRT.ProcessedCount; } set { mRT.ProcessedCount = value; } }
        public long TaskProgress {
            get {
                // Percent in the range 0 to 100, truncated: 7 of 9 gives 77.7, returned as 77; 12
                // processed of 10 is clamped to 10 and gives 100; a total of 0 returns 0 before
                // any division.
                long t = mRT.TotalTaskCount;
                long p = mRT.ProcessedCount;
                if(t == 0) return 0;
                if(p > t) p = t;
                return (int)(100.0 * p / t);
            }
            set {
            }
        }
        public GladBackupLib.RestoreTaskStaus TaskStatus { get { return mRT.TaskStatus; } }
        public Visibility InfoVisible {
            get {
                // Shown only in the two end states, success and ErrorRestoreDone.
                if(mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.RestoreSuccess || mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.ErrorRestoreDone) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public Visibility FailedVisible {
            get {
                if(mRT.TaskFailed) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public Visibility PauseVisible {
            get {
                // Visible only when the task is not paused, has not succeeded, and its failed flag
                // is set.
                if(!mRT.Paused && (mRT.TaskStatus != GladBackupLib.RestoreTaskStaus.RestoreSuccess) && mRT.TaskFailed) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public Visibility ResumeVisible {
            get {
                // Resume follows the paused flag alone, independent of status.
                if(mRT.Paused) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public Visibility RetryVisible {
            get {
                // Hidden while discovering, restoring or after success; visible for Idle, both
                // error states and any other status.
                if(mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.DiscoverFiles || mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.Restoring || mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.RestoreSuccess) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public Visibility ProgressVisible {
            get {
                // Progress shows only during the two active states, the same ones that hide Retry
                // apart from success.
                if(mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.DiscoverFiles || mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.Restoring) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public GladBackupLib.RestoreExistFileOption RestoreOption { get { return mRT.RestoreOption; } set { mRT.RestoreOption = value; } }
        public GladBackupLib.RestoreLocationType LocationType { get { return mRT.LocationType; } set { mRT.LocationType = value; } }
        public string OtherLocation { get { return mRT.OtherLocation; } set { mRT.OtherLocation = value; } }
        /// <summary>
        /// Each read issues a server request for the item list; nothing is cached here.
        /// </summary>
        public List<GladBackupLib.RestoreItem> RestoreItemList { get { return ClientRequest.GetRestoreTaskItems(mRT.TaskId.ToString()); } }
        public long SkipCount { get { return mRT.SkipCount; } }
        public long TotalSize { get { return mRT.TotalSize; } }
        public long FileCount { get { return mRT.FileCount; } }
        public ObservableCollection<GladBackupSubRunningTask> RunningTasks { get { return this.mRunningTask; } }
        #endregion
        #region display
        public string StatusIcon {
            get {
                // Success takes precedence over the failed flag, then failed, then the default;
                // StatusIconColor uses the same order, so icon and color always agree.
                if(mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.RestoreSuccess) {
                    return System.Net.WebUtility.HtmlDecode("&#XF9;") ;
                } else if(mRT.TaskFailed == true) {
                    return System.Net.WebUtility.HtmlDecode("&#X10F;") ;
                }
                return System.Net.WebUtility.HtmlDecode("&#xc5;") ;
            }
        }
        public string IconColor { get { return BrandingMgr.StyleContext.IconColor; } }
        public string StatusIconColor {
            get {
                // Green for success, red for failed, grey for every other state.
                if(mRT.TaskStatus == GladBackupLib.RestoreTaskStaus.RestoreSuccess) {
                    return "#00A000";
                } else if(mRT.TaskFailed == true) {
                    return "#A00000";
                }
                return "#565656";
            }
        }

        public string DisplayStatus {
            get {
                switch(mRT.TaskStatus) {
                    case GladBackupLib.RestoreTaskStaus.RestoreSuccess:
                        return "completed";
                    case GladBackupLib.RestoreTaskStaus.Idle:
                        return "pending process";
                    case GladBackupLib.RestoreTaskStaus.DiscoverFiles:
                        return "discover files to restore";
                    case GladBackupLib.RestoreTaskStaus.ErrorDiscoverFiles:
                        return "failed discover files";
                    case GladBackupLib.RestoreTaskStaus.Restoring:
                        return "restoring";
                    case GladBackupLib.RestoreTaskStaus.ErrorRestoreDone:
                        return "restore failed";
                    default:
                        // Statuses without a case fall back to the enum member's name.
                        return mRT.TaskStatus.ToString();
                }
            }
        }
        public string DisplayName {
            get {
                return "Restore from: " + SetName;
            }
        }
        public string DisplayDest {
            get {
                switch(LocationType) {
                    case GladBackupLib.RestoreLocationType.Desktop:
                        return "Desktop folder";
                    case GladBackupLib.RestoreLocationType.Download:
                        return "Download folder";
                    case GladBackupLib.RestoreLocationType.OriginalLocation:
                        return "Original location";
                    default:
                        // Any other location type shows the OtherLocation path as stored on the
                        // task.
                        return OtherLocation;
                }
            }
        }
        public string DisplayFileExists {
            get {
                switch(RestoreOption) {
                    case GladBackupLib.RestoreExistFileOption.Overwrite:
                        return "Over-write";
                    case GladBackupLib.RestoreExistFileOption.RenameInternal:
                        return "Rename new file";
                    case GladBackupLib.RestoreExistFileOption.RenameExternal:
                        return "Rename existing file";
                    case GladBackupLib.RestoreExistFileOption.Skip:
                        return "Skip";
                    default:
                        return "Unknown";
                }
            }
        }

        #endregion
        /// <summary>
        /// Can be called from any thread: the add is queued to the UI dispatcher because the
        /// collection may be bound, and the lock guards it against other code locking the same
        /// collection.
        /// </summary>
        public void AddRunningTask(GladBackupSubRunningTask st) {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                lock(mRunningTask) {
                    mRunningTask.Add(st);
                }
            }));
        }
        public user.Result Retry() {
            user.Result r = new user.Result();
            // The task id is posted as the request body; only a WebResultCode.OK result counts as
            // success, and Reason is copied either way.
            var x = ClientRequest.PostRequest("/clientctrl/retryrestoretask", mRT.TaskId.ToString());
            r.Success = (x.ResultCode == WebResultCode.OK);
            r.Reason = x.Reason;
            return r;
        }
        public void Refresh() {
            var o = ClientRequest.GetRestoreTask(mRT.TaskId.ToString());
            // A null response keeps the previous task, so a failed fetch leaves the row showing
            // its last known values.
            if(o != null) mRT = o;
        }
        public void Delete() {
            // The request result is not checked here; the caller reloads the list afterward.
            ClientRequest.PostRequest("/clientctrl/deleterestoretask", mRT.TaskId.ToString());
        }

        public List<TaskProcessAuditEntrty> GetAuditTrace(long TraceTimeTick, int MaxEntry) {
            return null;
        }
        /// <summary>
        /// Returns an empty list rather than null when the server returns null or no tasks, and
        /// otherwise one wrapper per task in the order received.
        /// </summary>
        public static List<DisplayRestoreTask> GetRestoreTasks() {
            List<DisplayRestoreTask> R = new List<DisplayRestoreTask>();
            var Rt = ClientRequest.GetRestoreTasks();
            if(Rt == null || Rt.Count == 0) return R;
            foreach(var c in Rt) {
                R.Add(new DisplayRestoreTask(c));
            }
            return R;
        }
    }
}
