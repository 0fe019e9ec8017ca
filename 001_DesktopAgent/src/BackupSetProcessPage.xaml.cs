/*
 * Displays one backup set's activity in a tabbed page hosted by the MMC shell. The summary and
 * running list are bound directly to the set. The pending, pending-retry and past-run tabs are
 * queried from the set only when their tab is selected or refreshed. Button handlers forward
 * pause, resume, start-now and snapshot requests to the same DisplayBackupSet instance. Row delete
 * buttons find their SubTask by walking up the visual tree to the enclosing list row, confirm
 * through a popup, and then reload the affected list.
 */
using PelleNex;
using System;
using ClientShell;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for BackupSetProcessPage.xaml
    /// </summary>
    public partial class BackupSetProcessPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Host window interface set by SetParent; the delete confirmations and the snapshot dialog
        /// use its window as their owner, so they rely on SetParent having been called first.
        /// </summary>
        private MMCPageHostWndInterface mMMC = null;
        /// <summary>
        /// Backup set shared by every handler on this page; the same object is also the page's
        /// DataContext.
        /// </summary>
        DisplayBackupSet mBackupSet = null;

        public BackupSetProcessPage(DisplayBackupSet bs)
        {
            InitializeComponent();
            // Making the set the DataContext lets the XAML bindings for the summary fields resolve
            // against it.
            this.DataContext = bs;
            mBackupSet = bs;
            // Running tasks are bound to the set's own collection, while the pending, retry and
            // past-run lists are fetched on demand by the Load methods.
            RunningTasks.ItemsSource = bs.RunningTasks;

            // Captions are assigned after InitializeComponent because the named controls do not
            // exist before it runs.
            LocalizePage();
        }

        private void LocalizePage()
        {
            // Each caption comes from BrandingMgr, given a default text and a numeric id; the
            // three Refresh tooltips below share one string.
            SummaryHeader.Header = BrandingMgr.GetUIString("Summary", 82);
            RunningHeader.Header = BrandingMgr.GetUIString("Running", 83);
            PendingPanel.Header = BrandingMgr.GetUIString("Pending Tasks", 582);
            FailedPanel.Header = BrandingMgr.GetUIString("Pending Retry Tasks", 583);
            PastTaskRunPanel.Header = BrandingMgr.GetUIString("Past Backup Runs", 590);

            LblNoBkpRunFnd.Content = BrandingMgr.GetUIString("No past backup runs were found", 591);
            EmptyPastTaskRuns.Content = BrandingMgr.GetUIString("Refresh", 89);
            LblNxtBkpStrTme.Content = BrandingMgr.GetUIString("Next Backup Start Time:", 592);
            LblTotChg.Content = BrandingMgr.GetUIString("Total Changes:", 593);
            LblChgPrc.Content = BrandingMgr.GetUIString("Changes Processed:", 594);
            LblFld.Content = BrandingMgr.GetUIString("Failed:", 595);
            BtnStrNow.Content = BrandingMgr.GetUIString("Start Now", 90);
            BtnTkeSnp.Content = BrandingMgr.GetUIString("Take a Snapshot", 596);
            BtnPse.Content = BrandingMgr.GetUIString("Pause", 91);
            BtnRes.Content = BrandingMgr.GetUIString("Resume", 93);

            RefreshBtnTipHeader.Text = BrandingMgr.GetUIString("Refresh", 89);
            RefreshFailedBtnTipHeader.Text = BrandingMgr.GetUIString("Refresh", 89);
            PastTaskRunsBtnTipHeader.Text = BrandingMgr.GetUIString("Refresh", 89);
        }

        public void OnBeforePageShow()
        {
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
        }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mMMC = p;
        }

        private void RefreshPendingBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadPendingTask();
        }

        /// <summary>
        /// SelectionChanged bubbles, so selections inside the child lists also reach this handler;
        /// comparing OriginalSource with sender keeps only changes of the panel host itself, which
        /// would otherwise reload a list every time a row is clicked.
        /// </summary>
        private void Panel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != sender)
                return;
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

        /// <summary>
        /// The row's SubTask is captured before the popup opens, so the confirm delegate deletes by
        /// that task's Index and then reloads the pending list to show the new state.
        /// </summary>
        private void DeletePendingBtn_Click(object sender, RoutedEventArgs e)
        {
            SubTask s = GetEventPendingSubTask(e);
            if (s == null)
                return;

            // The delete runs only if the user confirms; choosing Cancel leaves the task and the
            // list unchanged.
            PopupHelpers.Confirm(mMMC.GetMMCWindow(), PopupHelpers.PopupAlertTypes.question, BrandingMgr.GetUIString("Are You Sure?", 376),
                                 BrandingMgr.GetUIString("Do you really want to delete the backup task?", 676) + "\n\n" + s.TaskName + "   " + s.Para1,
                                 BrandingMgr.GetUIString("Delete", 149),
                                 BrandingMgr.GetUIString("Cancel", 8),
                                delegate () {
                                    mBackupSet.DeleteSubTask(s.Index);
                                    LoadPendingTask();
                                });
        }

        /// <summary>
        /// Same flow as the pending delete, but it reloads the pending-retry list afterwards.
        /// </summary>
        private void DeleteFailedBtn_Click(object sender, RoutedEventArgs e)
        {
            SubTask s = GetEventPendingSubTask(e);
            if (s == null)
                return;

            PopupHelpers.Confirm(mMMC.GetMMCWindow(), PopupHelpers.PopupAlertTypes.question, BrandingMgr.GetUIString("Are You Sure?", 376),
                                 BrandingMgr.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + s.TaskName + "   " + s.Para1,
                                 BrandingMgr.GetUIString("Delete", 149),
                                 BrandingMgr.GetUIString("Cancel", 8),
                                delegate () {
                                    mBackupSet.DeleteSubTask(s.Index);
                                    LoadFailedTask();
                                });
        }

        /// <summary>
        /// Shows at most 100 tasks in PendingStart status, while the label reports the full count;
        /// with 250 pending tasks the label reads 100 of 250.
        /// </summary>
        private void LoadPendingTask()
        {
            List<SubTask> rt = mBackupSet.GetDisplayPendingSubTasks(user.SubtaskStatus.PendingStart.ToString(), 100);
            PendingTasks.ItemsSource = rt;
            long totalpending = mBackupSet.GetSubTaskCountByStatus(user.SubtaskStatus.PendingStart.ToString());
            PendingTaskCountLabel.Content = BrandingMgr.GetUIString("[N] of [X] pending task(s)", 614).Replace("[N]", rt.Count.ToString()).Replace("[X]", totalpending.ToString());

            // With no rows, the empty-state panel replaces the list, so exactly one of the two is
            // visible.
            if (rt.Count == 0)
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
        /// Counterpart of LoadPendingTask for tasks in PendingRetryStart status, with the same
        /// 100-row cap and N of X label.
        /// </summary>
        private void LoadFailedTask()
        {
            List<SubTask> rt = mBackupSet.GetDisplayPendingSubTasks(user.SubtaskStatus.PendingRetryStart.ToString(), 100);
            FailedTasks.ItemsSource = rt;
            long totalfailed = mBackupSet.GetSubTaskCountByStatus(user.SubtaskStatus.PendingRetryStart.ToString());
            FailedTaskCountLabel.Content = BrandingMgr.GetUIString("[N] of [X] pending retry task(s)", 615).Replace("[N]", rt.Count.ToString()).Replace("[X]", totalfailed.ToString());

            if (rt.Count == 0)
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

        /// <summary>
        /// Past runs are loaded without a cap, so the label carries only the run count.
        /// </summary>
        private void LoadBackupTaskRuns()
        {
            List<GladBackupLib.BackupTaskRun> rt = mBackupSet.GetPastBackupRuns();
            PastTaskRuns.ItemsSource = rt;
            PastTaskRunCountLabel.Content = BrandingMgr.GetUIString("[N] backup run(s)", 677).Replace("[N]", rt.Count.ToString());

            if (rt.Count == 0)
            {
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
        /// Walks up from the clicked element through its visual parents to the first ListViewItem
        /// and returns that row's Content as a SubTask. It returns null when no row is found or the
        /// row's content is not a SubTask, and callers treat that as nothing to delete.
        /// </summary>
        private SubTask GetEventPendingSubTask(RoutedEventArgs e)
        {
            if (e.OriginalSource is DependencyObject)
            {
                for (DependencyObject parent = e.OriginalSource as DependencyObject;
                        parent != null; 
                        parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem lvi = parent as ListViewItem;
                        return lvi.Content as SubTask;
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

        /// <summary>
        /// Opens the snapshot dialog modally over the host window. When the dialog result is false
        /// nothing more happens; otherwise the set raises its display change notification so the
        /// bound fields refresh.
        /// </summary>
        private void AddSnapshot_Click(object sender, RoutedEventArgs e)
        {
            if (ModalWindow.ShowModal("É", BrandingMgr.GetUIString("New Snapshot", 678), new TakeSnapshotPage(mBackupSet), 550, 400, mMMC.GetMMCWindow()) == false)
                return;

            mBackupSet.ForceNotifyDisplayPropertyChange();
        }
    }
}
