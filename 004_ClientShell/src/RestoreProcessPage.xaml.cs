/*
 * Shows the progress of one restore task in a tabbed page: a summary, the running subtasks, the
 * pending and retry subtasks, and an audit trace. The host calls OnBeforePageShow, which for an
 * unfinished task binds the running list to a page-owned collection and starts a one-second timer;
 * OnAfterPageHide stops and disposes that timer. Each tick moves to the UI dispatcher and does one
 * of three things until the task reports Completed: it refreshes the running list, leaves the
 * pending and retry tabs alone, or re-raises display notifications on the task. Tab changes and
 * the refresh, delete, retry, pause and resume buttons call the task's BaseTask and mRT objects
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using GladBackupLib;
using PelleNex;
using GladWinCoreLib;
using System.Timers;

namespace ClientShell
{
    public partial class RestoreProcessPage : Page, MMCPageInterface
    {
        MMCInterface mMMC = null;
        DisplayRestoreTask mRestoreTask = null;

        /// <summary>
        /// Created on each show of an unfinished task, and disposed and set to null on hide, so it
        /// is null whenever no timer exists.
        /// </summary>
        private Timer mTimer = null;
        /// <summary>
        /// Page-owned running list. LoadRunningTasks edits it in place, so rows that are still
        /// running keep their objects and only changed rows are added or removed.
        /// </summary>
        ObservableCollection<GladBackupSubRunningTask> mRunningTasks = new ObservableCollection<GladBackupSubRunningTask>();
        public RestoreProcessPage(MMCInterface mmc, DisplayRestoreTask rt)
        {
            InitializeComponent();
            DataContext = rt;
            mMMC = mmc;
            mRestoreTask = rt;
            DisplayRestoreTask dispRT = rt;
            // Binds to the task's own running collection at first. OnBeforePageShow replaces this
            // with mRunningTasks when the task is not finished.
            RunningTasks.ItemsSource = dispRT.RunningTasks;

            // A task that is already Completed gets its three live tabs hidden, leaving the
            // summary and audit tabs.
            if (mRestoreTask.TaskStatus == RestoreTaskStaus.Completed)
            {
                RunningPanel.Visibility = Visibility.Collapsed;
                PendingPanel.Visibility = Visibility.Collapsed;
                FailedPanel.Visibility = Visibility.Collapsed;
            }

            LocalizePage();
        }

        private void LocalizePage()
        {
            SummaryHeader.Header = BrandingMgrWin.GetUIString("Summary", 82);
            RunningPanel.Header = BrandingMgrWin.GetUIString("Running", 83);
            PendingPanel.Header = BrandingMgrWin.GetUIString("Pending Tasks", 582);
            FailedPanel.Header = BrandingMgrWin.GetUIString("Pending Retry Tasks", 583);

            EmptyAuditsRefreshBtn.Content = BrandingMgrWin.GetUIString("Refresh", 89);

            BtnPse.Content = BrandingMgrWin.GetUIString("Pause", 91);
            BtnRes.Content = BrandingMgrWin.GetUIString("Resume", 93);

            RefreshBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
            RefreshFailedBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
            RefreshAuditsBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
        }

        public void OnBeforePageShow()
        {
            if (mRestoreTask.TaskStatus == RestoreTaskStaus.Completed)
            { 
                RunningPanel.Visibility = Visibility.Collapsed;
                PendingPanel.Visibility = Visibility.Collapsed;
                FailedPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
                // OnTimedEvent marshals its work to the dispatcher. AutoReset makes it fire every
                // 1000 ms.
                RunningTasks.ItemsSource = mRunningTasks;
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
            // Disabling before Dispose and clearing the field lets a later OnBeforePageShow start
            // a fresh timer.
            if (mTimer != null)
            {
                mTimer.Enabled = false;
                mTimer.Dispose();
                mTimer = null;
            }
        }

        private void RefreshPendingBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadPendingTask();
        }

        private void Panel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from the list views inside the tabs. Only the tab
            // control's own change, where the source is the sender, should trigger a reload.
            if (e.OriginalSource != sender)
                return;
            if (PendingPanel.IsSelected)
                LoadPendingTask();
            else if (FailedPanel.IsSelected)
                LoadFailedTask();
            else if (AuditPanel.IsSelected)
                LoadProcessAudit();
            else if(RunningPanel.IsSelected)
                LoadRunningTasks();
        }

        private void RetyNow_Click(object sender, RoutedEventArgs e)
        {
            user.Result result = mRestoreTask.Retry();
            // On failure the task's Reason is shown. On success the display properties are
            // re-raised so bound status text updates.
            if (!result.Success)
            {
                CYNOTIAMsgBox.Show("Retry failed", "failed to retry:" + mRestoreTask.DisplayName + "," + result.Reason, CYNOTIAMsgBoxButton.OK, "@always");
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
            // Finds the SubTask of the row whose button was clicked. A click outside any row, or
            // on a row whose content is not a SubTask, does nothing.
            SubTask obj = GetEventPendingSubTask(e);
            if (obj == null)
                return;

            PopupHelpers.Confirm(mMMC.GetMMCWindow(), PopupHelpers.PopupAlertTypes.question,
                BrandingMgrWin.GetUIString("Are You Sure?", 376),
                BrandingMgrWin.GetUIString("Do you really want to delete the backup task?", 676) + "\n\n" + obj.TaskName + "   " + obj.Para1,
                BrandingMgrWin.GetUIString("Delete", 149),
                BrandingMgrWin.GetUIString("Cancel", 8),
                () =>
                {
                    // Deletes by the subtask's Index and then reloads, so the row disappears and
                    // the count label is recomputed.
                    mRestoreTask.BaseTask.DeleteSubTask(obj.Index);
                    LoadPendingTask();
                });
        }

        private void DeleteFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            SubTask obj = GetEventPendingSubTask(e);
            if (obj == null)
                return;

            PopupHelpers.Confirm(mMMC.GetMMCWindow(), PopupHelpers.PopupAlertTypes.question,
                BrandingMgrWin.GetUIString("Are You Sure?", 376),
                BrandingMgrWin.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + obj.TaskName + "   " + obj.Para1,
                BrandingMgrWin.GetUIString("Delete", 149),
                BrandingMgrWin.GetUIString("Cancel", 8),
                () =>
                {
                    // Same steps as the pending delete, but the retry list is reloaded instead.
                    mRestoreTask.BaseTask.DeleteSubTask(obj.Index);
                    LoadFailedTask();
                });
        }

        private void LoadPendingTask()
        {
            // Shows at most 100 NOT_START subtasks but counts all of them. With 250 waiting, the
            // label reads "100 of 250 pending task(s)".
            List<SubTask> pendingSubTasks = mRestoreTask.BaseTask.GetDisplayPendingSubTasks(user.SubtaskStatus.NOT_START.ToString(), 100);
            PendingTasks.ItemsSource = pendingSubTasks;

            long totalCount = mRestoreTask.BaseTask.GetSubTaskCountByStatus(user.SubtaskStatus.NOT_START.ToString());
            PendingTaskCountLabel.Content = BrandingMgrWin.GetUIString("[N] of [X] pending task(s)", 614).Replace("[N]", pendingSubTasks.Count.ToString()).Replace("[X]", totalCount.ToString());

            // An empty result swaps the list for the empty-state panel, and the other way round.
            if (pendingSubTasks.Count == 0)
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

        private void LoadRunningTasks()
        {
            List<GladBackupSubRunningTask> runningTasks = mRestoreTask.BaseTask.GetRunningTasks();
            // A null or empty result clears the shown rows outright.
            if ((runningTasks == null) || (runningTasks.Count == 0))
            {
                mRunningTasks.Clear();
                return;
            }

            // Indexes the fresh list by SubtaskId. A repeated id makes Dictionary.Add throw; the
            // exception is swallowed, so the first entry with that id wins.
            Dictionary<long, GladBackupSubRunningTask> dNewKeys = new Dictionary<long, GladBackupSubRunningTask>();
            foreach (GladBackupSubRunningTask t in runningTasks)
            {
                try
                {
                    dNewKeys.Add(t.SubtaskId, t);
                }
                catch (Exception)
                { }
            }

            Dictionary<long, GladBackupSubRunningTask> dCurrentKeys = new Dictionary<long, GladBackupSubRunningTask>();
            foreach (GladBackupSubRunningTask t in mRunningTasks)
            {
                try
                {
                    dCurrentKeys.Add(t.SubtaskId, t);
                }
                catch (Exception)
                { }
            }

            //remove the task from the running list. 
            List<GladBackupSubRunningTask> toremove = new List<GladBackupSubRunningTask>();
            //add the task to current status.
            foreach (var k in runningTasks)
            {
                try
                {
                    // Only ids not already shown are appended. A subtask already on screen keeps
                    // its existing object rather than the fresh one.
                    if (!dCurrentKeys.ContainsKey(k.SubtaskId))
                        mRunningTasks.Add(k);
                }
                catch (Exception)
                { }
            }//add the task to current status.

            // Removals are collected first because removing from mRunningTasks while enumerating
            // it would throw. Example: current ids {1,2} and fresh ids {2,3} give add 3, then
            // remove 1, leaving {2,3}.
            foreach (var k in mRunningTasks)
            {
                try
                {
                    if (!dNewKeys.ContainsKey(k.SubtaskId))
                        toremove.Add(k);
                }
                catch (Exception)
                { }
            }//remove the task from the running list. 
            foreach (var s in toremove)
            {
                try
                {
                    mRunningTasks.Remove(s);
                }
                catch (Exception)
                { }
            }

        }

        private void LoadFailedTask()
        {
            // Same scheme as LoadPendingTask, using the RETRY status: at most 100 rows, plus the
            // full count in the label.
            List<SubTask> failedSubTasks = mRestoreTask.BaseTask.GetDisplayPendingSubTasks(user.SubtaskStatus.RETRY.ToString(), 100);
            FailedTasks.ItemsSource = failedSubTasks;

            long totalCount = mRestoreTask.BaseTask.GetSubTaskCountByStatus(user.SubtaskStatus.RETRY.ToString());
            FailedTaskCountLabel.Content = BrandingMgrWin.GetUIString("[N] of [X] pending retry task(s)", 615).Replace("[N]", failedSubTasks.Count.ToString()).Replace("[X]", totalCount.ToString());

            if (failedSubTasks.Count == 0)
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

        private void LoadProcessAudit()
        {
            List<TaskProcessAuditEntrty> audits = mRestoreTask.mRT.GetAuditTrace(0, 1000);
            // When there are no entries, the previous ItemsSource stays bound but is hidden behind
            // the empty panel, and the count label is cleared.
            if ((audits == null) || (audits.Count == 0))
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

        private SubTask GetEventPendingSubTask(RoutedEventArgs e)
        {
            // Walks up the visual tree from the clicked element to the enclosing ListViewItem.
            // Without one the result is null.
            DependencyObject clickedElement = e.OriginalSource as DependencyObject;
            if (clickedElement == null)
                return null;

            DependencyObject control;
            for (control = clickedElement; control != null; control = VisualTreeHelper.GetParent(control))
            {
                if (control as ListViewItem != null)
                {
                    ListViewItem selectedForRemoval = control as ListViewItem;
                    return selectedForRemoval.Content as SubTask;
                }
            }
            return null;
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // Re-raising the display properties after the call lets bound state and buttons
            // reflect the pause.
            mRestoreTask.mRT.PauseRestore();
            mRestoreTask.ForceNotifyDisplayPropertyChange();
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            mRestoreTask.mRT.PesumeRestore();
            mRestoreTask.ForceNotifyDisplayPropertyChange();
        }
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Background priority runs the refresh after pending input and rendering work on the
            // UI thread.
            Application.Current.Dispatcher.BeginInvoke(
               System.Windows.Threading.DispatcherPriority.Background,
               new Action(
                   () =>
                   {
                       // When the task finishes, the live tabs are hidden, the summary tab is
                       // selected and the timer is stopped. The timer is disposed only later, by
                       // OnAfterPageHide.
                       if (mRestoreTask.TaskStatus == RestoreTaskStaus.Completed)
                       {
                           RunningPanel.Visibility = Visibility.Collapsed;
                           PendingPanel.Visibility = Visibility.Collapsed;
                           FailedPanel.Visibility = Visibility.Collapsed;
                           SummaryHeader.IsSelected = true;
                           if (mTimer != null)
                               mTimer.Enabled = false;
                           return;
                       }
                       else if (RunningPanel.IsSelected)
                       {
                           LoadRunningTasks();
                           return;
                       }
                       else if (PendingPanel.IsSelected || FailedPanel.IsSelected)
                       {
                           return;
                       }

                       // Reached on the summary or audit tab, where re-raised notifications update
                       // the bound progress fields.
                       mRestoreTask.ForceNotifyDisplayPropertyChange();
                   }
               ));
            
        }
    }
}
