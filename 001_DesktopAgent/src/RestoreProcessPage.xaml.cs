/*
 * Shows the progress of one restore task on a tabbed page: a summary bound to the task, running
 * subtasks, pending and failed subtasks, and an audit list, all fetched through ClientRequest by
 * task id. When the host calls OnBeforePageShow for an unfinished task, the running list is bound
 * to a page-owned collection and a one-second timer starts; OnAfterPageHide stops and disposes
 * that timer. Each tick refreshes the task on the UI thread and reloads only what the selected tab
 * needs. Tab changes and Refresh buttons load each tab's list on demand. Delete, retry, pause and
 * resume send their request, then reload the list or renotify the view.
 */
namespace DesktopAgent {
    using GladBackupLib;
    using System;
    using ClientShell;
    using System.Windows;
    using System.Windows.Controls;
    using System.Collections.Generic;
    using PelleNex;
    using System.Collections.ObjectModel;
    using System.Windows.Threading;
    using System.Windows.Media;
    using System.Timers;
    using user;

    /// <summary>
    /// The UI logic for RestoreProcessPage
    /// </summary>
    public partial class RestoreProcessPage : Page,MMCPageInterface
    {
        /// <summary>
        /// Host window, set through SetParent; the delete handlers use it to own their confirm
        /// dialogs, so SetParent must have run before those buttons are clicked.
        /// </summary>
        private MMCPageHostWndInterface mMMC = null;
        private DisplayRestoreTask mRestoreTask = null;
        /// <summary>
        /// Created on each show of an unfinished task and disposed on hide; null while no timer is
        /// running.
        /// </summary>
        private Timer mTimer = null;
        /// <summary>
        /// Stays the same instance for the page's life while bound to the running list, so
        /// LoadRunningTasks edits it in place instead of replacing the ItemsSource.
        /// </summary>
        private ObservableCollection<GladBackupSubRunningTask> mRunningTasks = new ObservableCollection<GladBackupSubRunningTask>();
        public RestoreProcessPage(DisplayRestoreTask rt)
        {
            InitializeComponent();
            // The task is the binding source for the summary fields, and it is kept in
            // mRestoreTask for the request calls.
            this.DataContext = rt;
            mRestoreTask = rt;
            // The task's own running list is shown at first; OnBeforePageShow switches to
            // mRunningTasks when the task is not completed.
            RunningTasks.ItemsSource = rt.RunningTasks;

            // A completed task has nothing running, pending or awaiting retry, so only the summary
            // and audit tabs remain.
            if (mRestoreTask.TaskStatus == RestoreTaskStaus.Completed)
            {
                RunningPanel.Visibility = Visibility.Collapsed;
                PendingPanel.Visibility = Visibility.Collapsed;
                FailedPanel.Visibility = Visibility.Collapsed;
            }

            LocalizePage();
        }

        void LocalizePage()
        {
            // Each text comes from BrandingMgr.GetUIString, given a text and a numeric id; the
            // three Refresh tooltips share one string.
            SummaryHeader.Header = BrandingMgr.GetUIString("Summary", 82);
            RunningPanel.Header = BrandingMgr.GetUIString("Running", 83);
            PendingPanel.Header = BrandingMgr.GetUIString("Pending Tasks", 582);
            FailedPanel.Header = BrandingMgr.GetUIString("Pending Retry Tasks", 583);
            EmptyAuditsRefreshBtn.Content = BrandingMgr.GetUIString("Refresh", 89);
            BtnPse.Content = BrandingMgr.GetUIString("Pause", 91);
            BtnRes.Content = BrandingMgr.GetUIString("Resume", 93);
            RefreshBtnTipHeader.Text = BrandingMgr.GetUIString("Refresh", 89);
            RefreshFailedBtnTipHeader.Text = BrandingMgr.GetUIString("Refresh", 89);
            RefreshAuditsBtnTipHeader.Text = BrandingMgr.GetUIString("Refresh", 89);

        }
        #region "-- MMCPpageInterface --"

        public void OnBeforePageShow()
        {
            // Checked again here because the task may have finished between construction and this
            // show.
            if (mRestoreTask.TaskStatus == RestoreTaskStaus.Completed)
            {
                RunningPanel.Visibility = Visibility.Collapsed;
                PendingPanel.Visibility = Visibility.Collapsed;
                FailedPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                RunningTasks.ItemsSource = mRunningTasks;
                // Ticks every 1000 ms with AutoReset, so OnTimedEvent repeats until the timer is
                // disabled on completion or disposed on hide.
                mTimer = new System.Timers.Timer(1000);
                mTimer.Elapsed += OnTimedEvent;
                mTimer.AutoReset = true;
                mTimer.Enabled = true;
            }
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
            // Nulling the field after disposal makes a tick already queued on the dispatcher skip
            // its mTimer access.
            if (mTimer != null)
            {
                mTimer.Enabled = false;
                mTimer.Dispose();
                mTimer = null;
            }
        }


        public void SetParent(MMCPageHostWndInterface p)
        {
            mMMC = p;
        }

        #endregion

        private void RefreshPendingBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadPendingTask();
        }

        private void Panel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the lists inside the tabs; only a change raised by
            // the tab control itself, where the original source is the sender, picks a tab to
            // load.
            if (e.OriginalSource != sender)
                return;
            // Only the newly selected tab is loaded; the summary tab needs no load because it is
            // bound to the task.
            if (PendingPanel.IsSelected)
                LoadPendingTask();
            else if (FailedPanel.IsSelected)
                LoadFailedTask();
            else if (AuditPanel.IsSelected)
                LoadProcessAudit();
            else if (RunningPanel.IsSelected)
                LoadRunningTasks();
        }

        private void RetyNow_Click(object sender, RoutedEventArgs e)
        {
            // Retry returns a result with Success and Reason; on failure the reason is shown, on
            // success the bindings are told to reread the task's display properties.
            var ret = mRestoreTask.Retry();
            if (!ret.Success)
            {
                CYNOTIAMsgBox.Show("Retry failed", "failed to retry:" + mRestoreTask.DisplayName + "," + ret.Reason, CYNOTIAMsgBoxButton.OK, "@always");
            }
            else
                mRestoreTask.ForceNotifyDisplayPropertyChange();
        }


        private void RefreshAuditBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadProcessAudit();
        }

        private void RefreshFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadFailedTask();
        }
        private void DeletePendingBtn_Click(object sender, RoutedEventArgs e)
        {
            // Finds the subtask of the row whose Delete button was clicked; a click outside any
            // row does nothing.
            var subtask = GetEventPendingSubTask(e);
            if (subtask == null)
                return;

            // The delete request and the reload are passed to the confirm dialog as its action,
            // and the subtask's name and Para1 are shown in the message.
            PopupHelpers.Confirm(mMMC.GetMMCWindow(), 
                    PopupHelpers.PopupAlertTypes.question, 
                    BrandingMgr.GetUIString("Are You Sure?", 376),
                    BrandingMgr.GetUIString("Do you really want to delete the backup task?", 676) + "\n\n" + subtask.TaskName + "   " + subtask.Para1,
                    BrandingMgr.GetUIString("Delete", 149),
                    BrandingMgr.GetUIString("Cancel", 8), 
                    () =>
                    {
                        ClientRequest.DeleteRestoreSubTask(mRestoreTask.TaskId.ToString(), subtask.Index);
                        LoadPendingTask();
                    });
        }
        private void DeleteFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same as deleting a pending subtask, but the failed list is reloaded afterwards.
            var subtask = GetEventPendingSubTask(e);
            if (subtask == null)
                return;

            PopupHelpers.Confirm(mMMC.GetMMCWindow(),
                    PopupHelpers.PopupAlertTypes.question,
                    BrandingMgr.GetUIString("Are You Sure?", 376),
                    BrandingMgr.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + subtask.TaskName + "   " + subtask.Para1,
                    BrandingMgr.GetUIString("Delete", 149),
                    BrandingMgr.GetUIString("Cancel", 8),
                    () =>
                    {
                        ClientRequest.DeleteRestoreSubTask(mRestoreTask.TaskId.ToString(), subtask.Index);
                        LoadFailedTask();
                    });
        }

        void LoadPendingTask()
        {
            // The list and its total come from two requests: the list holds what the server
            // returns for the pending status, while the total counts all pending subtasks, so the
            // label can read, for example, 40 of 250 pending task(s).
            var subtasks = ClientRequest.GetRestorePendingSubTasks(mRestoreTask.mRT.TaskId.ToString(), SubtaskStatus.pending.ToString(), 100);
            PendingTasks.ItemsSource = subtasks;
            long total = ClientRequest.GetRestoreSubTaskCountByStatus(mRestoreTask.mRT.TaskId.ToString(), SubtaskStatus.pending.ToString());
            // Placeholders are replaced in the localized template, so a translation can place [N]
            // and [X] anywhere.
            PendingTaskCountLabel.Content = BrandingMgr.GetUIString("[N] of [X] pending task(s)", 614).Replace("[N]", subtasks.Count.ToString()).Replace("[X]", total.ToString());
            // An empty result swaps the list for the empty-state panel.
            if (subtasks.Count == 0)
            {
                EmptyPendingPanel.Visibility = Visibility.Visible;
                PendingTasks.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyPendingPanel.Visibility = Visibility.Collapsed;
                PendingTasks.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Merges the latest running items into mRunningTasks instead of replacing it: new subtask
        /// ids are appended, vanished ones removed, and existing entries take the fresh status and
        /// progress.
        /// </summary>
        void LoadRunningTasks()
        {
            var tasks = ClientRequest.GetRestoreRunningTasks(mRestoreTask.TaskId.ToString());
            // A null or empty result clears the shown list and skips the merge.
            if (tasks == null || tasks.Count == 0)
            {
                mRunningTasks.Clear();
                return;
            }

            // Index of the fresh items by subtask id; Add throws on a repeated id and the catch
            // skips it, so the first item with that id is kept.
            Dictionary<long, GladBackupSubRunningTask> tempdic = new Dictionary<long, GladBackupSubRunningTask>();
            foreach (var ti in tasks)
            {
                try
                {
                    tempdic.Add(ti.SubtaskId, ti);
                }
                catch (Exception ex2)
                {
                }
            }


            // Index of the items already shown, taken before any are added, used to tell new ids
            // from known ones.
            Dictionary<long, GladBackupSubRunningTask> tempdic2 = new Dictionary<long, GladBackupSubRunningTask>();
            foreach (var ti2 in mRunningTasks)
            {
                try
                {
                    tempdic2.Add(ti2.SubtaskId, ti2);
                }
                catch (Exception ex2)
                {
                }
            }
            List<GladBackupSubRunningTask> plist = new List<GladBackupSubRunningTask>();

            //3, update the list add new
            foreach (GladBackupSubRunningTask nt in tasks)
            {
                try
                {
                    // Known ids update the shown object in place, keeping the same row object;
                    // unknown ids are appended. Example: shown 1,2,3 and fresh 2,3,4 gives 4
                    // appended and 2,3 updated.
                    if (!tempdic2.ContainsKey(nt.SubtaskId))
                        mRunningTasks.Add(nt);
                    else
                    {
                        var shown = tempdic2[nt.SubtaskId];
                        shown.Status = nt.Status;
                        shown.ProgressSize = nt.ProgressSize;
                        shown.TotalSize = nt.TotalSize;
                    }
                }
                catch (Exception ex2)
                {
                }
            }

            // Shown items whose id is absent from the fresh result are collected first and removed
            // in a second loop, since removing from an ObservableCollection during its own foreach
            // throws. In the example, id 1 is removed, leaving 2,3,4.
            foreach (GladBackupSubRunningTask t in mRunningTasks)
            {
                try
                {
                    if (!tempdic.ContainsKey(t.SubtaskId))
                        plist.Add(t);
                }
                catch (Exception ex2)
                {
                }
            }
            foreach (var t in plist)
            {
                try
                {
                    mRunningTasks.Remove(t);
                }
                catch (Exception ex2)
                {
                }
            }


        }
        void LoadFailedTask()
        {
            // Same as LoadPendingTask with the failed status, shown as the pending retry list.
            var subtasks = ClientRequest.GetRestorePendingSubTasks(mRestoreTask.mRT.TaskId.ToString(), SubtaskStatus.failed.ToString(), 100);
            FailedTasks.ItemsSource = subtasks;

            long total = ClientRequest.GetRestoreSubTaskCountByStatus(mRestoreTask.mRT.TaskId.ToString(), SubtaskStatus.failed.ToString());
            FailedTaskCountLabel.Content = BrandingMgr.GetUIString("[N] of [X] pending retry task(s)", 615).Replace("[N]", subtasks.Count.ToString()).Replace("[X]", total.ToString());
            if (subtasks.Count == 0)
            {
                EmptyFailedPanel.Visibility = Visibility.Visible;
                FailedTasks.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyFailedPanel.Visibility = Visibility.Collapsed;
                FailedTasks.Visibility = Visibility.Visible;
            }
        }

        void LoadProcessAudit()
        {
            // On a null or empty result the count label is cleared and the empty-state panel
            // shown; otherwise the audits are bound as returned.
            var audits = ClientRequest.GetRestoreTaskAudits(mRestoreTask.mRT.TaskId.ToString(), 0, 1000);
            if (audits == null || audits.Count == 0)
            {
                AuditCountLabel.Content = "";
                EmptyAuditsPanel.Visibility = Visibility.Visible;
                AuditsList.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyAuditsPanel.Visibility = Visibility.Collapsed;
                AuditsList.Visibility = Visibility.Visible;
                AuditsList.ItemsSource = audits;
            }
        }
        SubTask GetEventPendingSubTask(RoutedEventArgs e)
        {
            // Walks up the visual tree from the clicked element to the nearest ListViewItem and
            // returns its content as a SubTask; returns null if there is no such ancestor or the
            // content is not a SubTask.
            DependencyObject dep = e.OriginalSource as DependencyObject;
            if (dep != null)
            {
                for (DependencyObject item = dep; item != null; item = VisualTreeHelper.GetParent(item))
                {
                    if (item is ListViewItem)
                    {
                        ListViewItem item2 = item as ListViewItem;
                        return item2.Content as SubTask;
                    }
                }
            }
            return null;
        }
        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // The service runs the task: it is paused there, and the page shows the task it reports.
            ClientRequest.PauseRestoreTask(mRestoreTask.TaskId.ToString());
            // Refresh reads the task's new state, then the notify makes the bindings reread it;
            // resume uses the same order.
            mRestoreTask.Refresh();
            mRestoreTask.ForceNotifyDisplayPropertyChange();
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors Pause_Click with the resume request.
            ClientRequest.ResumeRestoreTask(mRestoreTask.TaskId.ToString());
            mRestoreTask.Refresh();
            mRestoreTask.ForceNotifyDisplayPropertyChange();
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread, so the work is marshalled to the UI
            // dispatcher at Background priority before it touches controls or the bound task.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() =>
                {
                    //refresh overview
                    // The dashboard's timer, which refreshed the task, stops while this page shows.
                    mRestoreTask.Refresh();
                    // Once completed, the running, pending and retry tabs are hidden and the
                    // summary tab is selected so no hidden tab stays selected. The timer is
                    // disabled here and disposed later on hide.
                    if (mRestoreTask.TaskStatus == RestoreTaskStaus.Completed)
                    {
                        RunningPanel.Visibility = Visibility.Collapsed;
                        PendingPanel.Visibility = Visibility.Collapsed;
                        FailedPanel.Visibility = Visibility.Collapsed;

                        SummaryHeader.IsSelected = true;
                        if (mTimer != null)
                            mTimer.Enabled = false;
                    }
                    else if(RunningPanel.IsSelected)
                    {
                        LoadRunningTasks();
                    }
                    else if(PendingPanel.IsSelected || FailedPanel.IsSelected)
                    {
                    }
                    else
                    {
                        // On any other tab, only the task's display properties are renotified
                        // after the refresh above.
                        mRestoreTask.ForceNotifyDisplayPropertyChange();
                    }
                }
                ));
        }
    }
}
