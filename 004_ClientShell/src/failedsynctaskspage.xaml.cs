/*
 * Lists the system's failed sync subtasks, sorted by Para1 in descending order, and lets the user
 * delete them one at a time after confirming. The list is loaded when the page is shown, when
 * Refresh is clicked and again after each delete. A delete button finds its task by walking up the
 * visual tree to the enclosing list row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelleNex;

namespace ClientShell
{
    public partial class FailedSyncTasksPage : Page, MMCPageInterface
    {
        public SolidColorBrush dynamicTextColor { get; set; }

        ManagementConsole mMMC = null;
        /// <summary>
        /// InitializeComponent has to run before LocalizePage and the dark-mode colour change,
        /// because both of them set named labels.
        /// </summary>
        public FailedSyncTasksPage(ManagementConsole mmc)
        {
            this.dynamicTextColor = new SolidColorBrush(Color.FromRgb(40, 40, 40));
            this.InitializeComponent();
            this.mMMC = mmc;
            this.LocalizePage();

            if (CommonUtils.IsWin10DarkMode())
            {
                this.dynamicTextColor = App.DarkModeLightest;
                this.LblNotFoundMessage.Foreground = App.DarkModeLightest;
            }            
        }

        private void LocalizePage()
        {
            this.LblNotFoundMessage.Content = BrandingMgrWin.GetUIString("No failed sync tasks were found", 602);
            this.RefreshBtn2.Content = BrandingMgrWin.GetUIString("Refresh", 89);
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadFailedTasks();
        }        

        private void DeleteTask_Click(object sender, RoutedEventArgs e)
        {
            // This is null when the click did not come from inside a task row, and nothing happens
            // then.
            SubTask task = GetEventSubTask(e);
            if (null == task) return;

            // The confirmation text shows the task name and its Para1 value so the user can tell
            // which task will be deleted.
            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question,
                                 BrandingMgrWin.GetUIString("Are You Sure?", 376),
                                 BrandingMgrWin.GetUIString("Do you really want to delete the sync task?", 603)
                                 + "\n\n" + task.TaskName + "   " + task.Para1,
                                 BrandingMgrWin.GetUIString("Delete", 149),
                                 BrandingMgrWin.GetUIString("Cancel", 8), () =>
            {
                // A subtask is identified by the pair of its TaskId and Index. Reloading
                // afterwards drops the deleted task from the list.
                SubTaskMgr.DeleteSubTask(task.TaskId, task.Index);
                LoadFailedTasks();
            });
        }

        public void OnBeforePageShow()
        {
            LoadFailedTasks();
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


        /// <summary>
        /// Returns the SubTask bound to the nearest enclosing ListViewItem, or null when there is
        /// no such row.
        /// </summary>
        private SubTask GetEventSubTask(RoutedEventArgs e)
        {
            DependencyObject dependencyObject = e.OriginalSource as DependencyObject;
            if (dependencyObject != null)
            {
                for (DependencyObject parent = dependencyObject; parent != null; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;
                        return item.Content as SubTask;
                    }
                }
            }
            return null;
        }

        private void LoadFailedTasks()
        {
            List<SubTask> tasks = SubTaskMgr.GetSystemFailedTasks();         
            List<SubTask> sortedTasks = new List<SubTask>();
            // The sort is a descending string sort, so a task whose Para1 is "b" is listed before
            // one whose Para1 is "a".
            sortedTasks = tasks.OrderByDescending(o => o.Para1).ToList();

            // The "[N]" placeholder is replaced with the count, so 3 tasks give "3 Failed Sync
            // Task(s)".
            OfflineFoldersCountLabel.Content = BrandingMgrWin.GetUIString("[N] Failed Sync Task(s)", 604).Replace("[N]", sortedTasks.Count.ToString());
            FailedTasks.ItemsSource = sortedTasks;

            // With no tasks, the empty-state panel is shown instead of the list.
            if (tasks.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                FailedTasks.Visibility = Visibility.Hidden;
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Hidden;
                FailedTasks.Visibility = Visibility.Visible;
            }
        }
    }
}
