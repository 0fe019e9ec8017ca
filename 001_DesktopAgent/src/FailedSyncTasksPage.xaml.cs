/*
 * Lists the sync tasks the client reports as failed and lets the user delete them. LoadFailedTasks
 * fetches them with ClientRequest.GetSystemFailedTasks, orders them by Para1 descending, binds
 * them, fills the count label and toggles the empty panel. It runs before each show, on refresh
 * and after a confirmed delete. The delete handler finds the clicked row's SubTask by walking up
 * the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelleNex;

namespace DesktopAgent
{
    public partial class FailedSyncTasksPage : Page, MMCPageInterface
    {
        MMCPageHostWndInterface mParent = null;

        #region Functions
        public FailedSyncTasksPage()
        {
            InitializeComponent();
            LocalizePage();
        }

        #endregion

        #region private functions

        private void LocalizePage()
        {
            LblNotFoundMessage.Content = BrandingMgr.GetUIString("No failed sync tasks were found", 569); //569
            RefreshBtn2.Content = BrandingMgr.GetUIString("Refresh", 89); 
        }


        #endregion

        #region event handler
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadFailedTasks();
        }

        /// <summary>
        /// Asks for confirmation, showing the task name and Para1; the callback deletes by TaskId
        /// and Index and then reloads the list.
        /// </summary>
        private void DeleteTask_Click(object sender, RoutedEventArgs e)
        {
            SubTask st = GetEventSubTask(e);
            if (st == null) return;

            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question, 
                BrandingMgr.GetUIString("Are You Sure?", 376),
                BrandingMgr.GetUIString("Do you really want to delete the sync task?", 603) + "\n\n" + st.TaskName + "   " + st.Para1,
                BrandingMgr.GetUIString("Delete", 149), 
                BrandingMgr.GetUIString("Cancel", 8), 
                () =>
                {
                    ClientRequest.DeleteSubTask(st.TaskId, (int)st.Index);
                    LoadFailedTasks();
                }
            );
        }

        #endregion

        #region MMCPageInterface

        /// <summary>
        /// Fetches fresh data each time the page is about to be shown.
        /// </summary>
        public void OnBeforePageShow()
        {
            LoadFailedTasks();
        }

        public void OnAfterPageShow()
        { }

        public bool OnBeforePageHide()
        { return true; }

        public void OnAfterPageHide()
        { }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mParent = p;
        }

        /// <summary>
        /// Climbs from the clicked element to the first ListViewItem and returns its content as a
        /// SubTask; it returns null when no row is found or the content is another type.
        /// </summary>
        SubTask GetEventSubTask(RoutedEventArgs e)
        {
            DependencyObject dep = e.OriginalSource as DependencyObject;
            if (dep != null)
            {
                for (DependencyObject d = dep; d != null; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is ListViewItem)
                    {
                        ListViewItem item = d as ListViewItem;
                        return item.Content as SubTask;
                    }
                }
            }
            return null;
        }

        #endregion //MMCPageInterface        

        #region Functions
        /// <summary>
        /// The count is written into the localized text by replacing [N], so three tasks give "3
        /// Failed Sync Task(s)"; the label uses the sorted list's count, which equals the fetched
        /// count.
        /// </summary>
        private void LoadFailedTasks()
        {
           List<SubTask> tasks = ClientRequest.GetSystemFailedTasks();

            List<SubTask> filteredData = new List<SubTask>();
            filteredData = (from o in tasks orderby o.Para1 descending select o).ToList(); 

            OfflineFoldersCountLabel.Content = BrandingMgr.GetUIString("[N] Failed Sync Task(s)", 604).Replace("[N]", filteredData.Count.ToString());
            FailedTasks.ItemsSource = filteredData;

            // With no tasks, the list is hidden and the not-found panel is shown; the label then
            // reads 0.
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
        
        #endregion
    }
}
