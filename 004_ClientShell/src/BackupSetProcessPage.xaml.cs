/*
 * Shows the state of one backup set and lets the user act on it. The running-task list is bound
 * once when the page is built, while the pending, pending-retry and past-run lists are filled only
 * when their tab is selected or a refresh button is clicked. Pause, resume, start-now and snapshot
 * buttons pass straight to the DisplayBackupSet. Between OnBeforePageShow and OnAfterPageHide a
 * one-second timer asks the backup set to raise its property-change notifications on the UI
 * thread, which keeps the bound summary fields current. Deletions of sub-tasks go through a
 * confirmation popup and then reload the affected list.
 */
using PelleNex;
using System;
using System.Windows;
using System.Windows.Controls;
using user;
using System.Collections.Generic;
using System.Net;
using System.Windows.Media;
using GladBackupLib;
using System.Timers;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for BackupSetProcessPage.xaml
    /// </summary>
    public partial class BackupSetProcessPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Host interface; supplies the owner window for popups and is passed on to the snapshot
        /// page.
        /// </summary>
        MMCInterface mMMC = null;
        DisplayBackupSet mBackupSet = null;
        /// <summary>
        /// Exists only while the page is shown: created in OnBeforePageShow, disposed and set back
        /// to null in OnAfterPageHide.
        /// </summary>
        Timer mTimer = null;

        public BackupSetProcessPage(MMCInterface mmc, DisplayBackupSet bs)
        {
            InitializeComponent();
            // Making the backup set the DataContext lets the XAML bind summary fields directly to
            // it, so raising its change notifications refreshes them.
            DataContext = bs;

            mMMC = mmc;
            mBackupSet = bs;            
            // Bound to the backup set's own collection, unlike the other lists, which get a new
            // list on each load.
            RunningTasks.ItemsSource = bs.RunningTasks;
            LocalizePage();
        }

        /// <summary>
        /// Each call passes a default English text together with a string id.
        /// </summary>
        private void LocalizePage()
        {
            SummaryHeader.Header = BrandingMgrWin.GetUIString("Summary", 82);
            RunningHeader.Header = BrandingMgrWin.GetUIString("Running", 83);
            PendingPanel.Header = BrandingMgrWin.GetUIString("Pending Tasks", 582);
            FailedPanel.Header = BrandingMgrWin.GetUIString("Pending Retry Tasks", 583);
            PastTaskRunPanel.Header = BrandingMgrWin.GetUIString("Past Backup Runs", 590);
            LblNoBkpRunFnd.Content = BrandingMgrWin.GetUIString("No past backup runs were found", 591);
            EmptyPastTaskRuns.Content = BrandingMgrWin.GetUIString("Refresh", 89);


            LblNxtBkpStrTme.Content = BrandingMgrWin.GetUIString("Next Backup Start Time:", 592);
            LblTotChg.Content = BrandingMgrWin.GetUIString("Total Changes:", 593);
            LblChgPrc.Content = BrandingMgrWin.GetUIString("Changes Processed:", 594);
            LblFld.Content = BrandingMgrWin.GetUIString("Failed:", 595);

            BtnStrNow.Content = BrandingMgrWin.GetUIString("Start Now", 90);
            BtnTkeSnp.Content = BrandingMgrWin.GetUIString("Take a Snapshot", 596);
            BtnPse.Content = BrandingMgrWin.GetUIString("Pause", 91);
            BtnRes.Content = BrandingMgrWin.GetUIString("Resume", 93);

            RefreshBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
            RefreshFailedBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
            PastTaskRunsBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
        }

        public void OnBeforePageShow()
        {
            // A new timer on every show, firing every 1000 ms. With AutoReset it repeats, and
            // Elapsed runs on a thread-pool thread, not the UI thread.
            mTimer = new Timer(1000);
            mTimer.Elapsed += OnTimedEvent;
            mTimer.AutoReset = true;
            mTimer.Enabled = true;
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
            // The null check lets hiding run when no timer was created or after it was already
            // released.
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
            // SelectionChanged bubbles up from the ListViews inside the tabs, so events not raised
            // by the tab control itself are ignored here.
            if (e.OriginalSource != sender)
                return;
            // Only the newly selected tab's list is loaded; the summary and running tabs load
            // nothing here.
            if (PendingPanel.IsSelected)
                LoadPendingTask();            
            else if (FailedPanel.IsSelected)
                LoadFailedTask();
            else if (PastTaskRunPanel.IsSelected)
                LoadBackupTaskRuns();
        }

        private void RefreshPastTaskRunsBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadBackupTaskRuns();
        }

        private void RefreshFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadFailedTask();
        }

        private void DeletePendingBtn_Click(object sender, RoutedEventArgs e)
        {
            SubTask subTask = GetEventPendingSubTask(e);
            if (subTask == null)
                return;

            // The delete and reload run only if the user confirms; Cancel leaves the list as it
            // was.
            PopupHelpers.Confirm(mMMC.GetMMCWindow(), PopupHelpers.PopupAlertTypes.question,
                BrandingMgrWin.GetUIString("Are You Sure?", 376),
                BrandingMgrWin.GetUIString("Do you really want to delete the backup task?", 676) + "\n\n" + subTask.TaskName + "   " + subTask.Para1,
                BrandingMgrWin.GetUIString("Delete", 149),
                BrandingMgrWin.GetUIString("Cancel", 8), () =>
                {
                    mBackupSet.DeleteSubTask(subTask.Index);
                    LoadPendingTask();
                });
        }

        private void DeleteFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            // The helper returns whatever SubTask the clicked row holds, so it serves the retry
            // list as well.
            SubTask subTask = GetEventPendingSubTask(e);
            if (subTask == null)
                return;

            PopupHelpers.Confirm(mMMC.GetMMCWindow(), PopupHelpers.PopupAlertTypes.question,
                BrandingMgrWin.GetUIString("Are You Sure?", 376),
                BrandingMgrWin.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + subTask.TaskName + "   " + subTask.Para1,
                BrandingMgrWin.GetUIString("Delete", 149),
                BrandingMgrWin.GetUIString("Cancel", 8), () =>
                {
                    // Deletes by the sub-task's Index, then reloads so the removed row disappears.
                    mBackupSet.DeleteSubTask(subTask.Index);
                    LoadFailedTask();
                });
        }

        private void LoadPendingTask()
        {
            // Asks for at most 100 rows, while the count query returns the full total, so the
            // label can show both. For example, 100 shown of 250 gives "100 of 250 pending
            // task(s)".
            List<SubTask> subtaskList = mBackupSet.GetDisplayPendingSubTasks(SubtaskStatus.Pending.ToString(), 100);
            PendingTasks.ItemsSource = subtaskList;

            long subtaskCount = mBackupSet.GetSubTaskCountByStatus(SubtaskStatus.Pending.ToString());

            PendingTaskCountLabel.Content = BrandingMgrWin.GetUIString("[N] of [X] pending task(s)", 614)
                .Replace("[N]", subtaskList.Count.ToString())
                .Replace("[X]", subtaskCount.ToString());

            // An empty result swaps the list for its placeholder panel, and the reverse otherwise.
            if (subtaskList.Count == 0)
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

        private void LoadFailedTask()
        {
            List<SubTask> subtaskList = mBackupSet.GetDisplayPendingSubTasks(SubtaskStatus.Failed.ToString(), 100);
            FailedTasks.ItemsSource = subtaskList;

            long subtaskCount = mBackupSet.GetSubTaskCountByStatus(SubtaskStatus.Failed.ToString());

            FailedTaskCountLabel.Content = BrandingMgrWin.GetUIString("[N] of [X] pending retry task(s)", 615)
                .Replace("[N]", subtaskList.Count.ToString())
                .Replace("[X]", subtaskCount.ToString());

            if (subtaskList.Count == 0)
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

        private void LoadBackupTaskRuns()
        {
            // Past runs are not capped, so the label shows a single count.
            List<BackupTaskRun> taskList = mBackupSet.GetPastBackupRuns();
            PastTaskRuns.ItemsSource = taskList;

            PastTaskRunCountLabel.Content = BrandingMgrWin.GetUIString("[N] backup run(s)", 677).Replace("[N]", taskList.Count.ToString());

            if (taskList.Count == 0)
            {
                // PastTaskRunsPanel is the empty-state placeholder for this tab.
                PastTaskRunsPanel.Visibility = Visibility.Visible;
                PastTaskRuns.Visibility = Visibility.Collapsed;
            }
            else
            {
                PastTaskRunsPanel.Visibility = Visibility.Collapsed;
                PastTaskRuns.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Walks up the visual tree from the clicked element, such as a button inside a row
        /// template, to the first ListViewItem. It returns null if there is no such row or its
        /// content is not a SubTask.
        /// </summary>
        SubTask GetEventPendingSubTask(RoutedEventArgs e)
        {
            DependencyObject depO = e.OriginalSource as DependencyObject;
            if (depO != null)
            {
                for (DependencyObject d = depO; d != null; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is ListViewItem)
                    {
                        ListViewItem li = d as ListViewItem;
                        return li.Content as SubTask;
                    }
                }
            }

            return null;
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            mBackupSet.Pause(false);
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            mBackupSet.Resume(false);
        }

        private void StartNow_Click(object sender, RoutedEventArgs e)
        {
            mBackupSet.ForceStart();
        }

        private void AddSnapshot_Click(object sender, RoutedEventArgs e)
        {
            // Shows the snapshot page as a 550 by 400 modal owned by the host window; a false
            // result skips the refresh.
            if (!ModalWindow.ShowModal(WebUtility.HtmlDecode("&#xc9;"), BrandingMgrWin.GetUIString("New Snapshot", 678),
                new TakeSnapshotPage(mMMC, mBackupSet), 550, 400, this.mMMC.GetMMCWindow()))
                return;

            // Raises the change notifications so bound fields reflect the new snapshot without
            // waiting for the timer.
            mBackupSet.ForceNotifyDisplayPropertyChange();
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // UI elements and bound objects may only be touched on the dispatcher thread, so the
            // work is queued at Background priority rather than run on the timer thread.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // While either task-list tab is selected, no notification is raised on the tick.
                if (PendingPanel.IsSelected || FailedPanel.IsSelected)
                    return;

                mBackupSet.ForceNotifyDisplayPropertyChange();
            }));
        }

    }

}
