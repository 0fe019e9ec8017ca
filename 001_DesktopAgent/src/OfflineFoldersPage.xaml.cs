/*
 * Shows the offline folders in a list and lets the user refresh it, open a web page to add a
 * folder, force a folder to sync, or remove a folder from offline access. The host calls
 * SetParent, and each OnBeforePageShow reloads the list from ClientRequest. Row buttons find their
 * folder by walking up the visual tree to the row that contains them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for OfflineFoldersPage.xaml
    /// </summary>
    public partial class OfflineFoldersPage : Page, MMCPageInterface
    {
        public static string StrForceDownload { get { return BrandingMgr.GetUIString("Force Download", 571); } }
        public static string StrDelete { get { return BrandingMgr.GetUIString("Delete", 149); } }

        /// <summary>
        /// Host window given through SetParent; it stays null until then, so the add-folder button
        /// needs SetParent to have been called first.
        /// </summary>
        private MMCPageHostWndInterface mParent = null;

        public OfflineFoldersPage()
        {
            InitializeComponent();
            // Makes the page itself the source for any bindings in its markup that name no other
            // source.
            DataContext = this;
            LocalizePage();
        }

        void LocalizePage()
        {
            RefreshBtnTipHeader.Text = BrandingMgr.GetUIString("Refresh", 89);
            AddOfflineFolderBtnTipHeader.Text = BrandingMgr.GetUIString("Enable offline access for a folder", 570);
            LblNotFoundMessage.Content = BrandingMgr.GetUIString("No offline-accessible folders were found", 569);
            BrowseFldBtn.Content = BrandingMgr.GetUIString("Enable offline access for a folder", 570);
        }

        #region Buttons events

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadOfflineFolders();
        }

        private void AddOfflineFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the add-folder web page as a second page in the host and passes the current
            // session's instance id in the query string.
            mParent.SetSecondPage("=", "Enable Offline Access", new WebBrowserPage("/management/AddOfflineFolder.aspx?lu=1&id=" + CurrentSession.InstanceId));
        }

        private void ForceDownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            // Returns null when the click did not come from inside a list row, and in that case
            // nothing is shown.
            user.NamedValue selected = GetEventOfflineFolder(e);
            if (selected == null)
            {
                return;
            }
            PopupHelpers.Alert(
                      PopupHelpers.PopupAlertTypes.info,
                      BrandingMgr.GetUIString("Success", 376),
                      BrandingMgr.GetUIString("Force sync has been activated. Please use the Sync Status screen to monitor its progress.", 564),
                      BrandingMgr.GetUIString("OK", 40),
                      () => ClientRequest.ForceSyncFolder(selected.Name)
                      );
        }

        private void RemoveFromOfflineBtn_Click(object sender, RoutedEventArgs e)
        {
            user.NamedValue selected = GetEventOfflineFolder(e);
            if (selected == null)
            {
                return;
            }
            PopupHelpers.Confirm(
                     PopupHelpers.PopupAlertTypes.question,
                     BrandingMgr.GetUIString("Are You Sure?", 376),
                     BrandingMgr.GetUIString("This action will convert this offline folder to sync-on-demand. The downloaded offline content will not be deleted.", 562),
                     BrandingMgr.GetUIString("Remove from Offline", 561),
                     BrandingMgr.GetUIString("Cancel", 8),
                     () =>
                     {
                         // Builds the path in the form the request takes: a folder named
                         // Docs/Reports becomes m:Docs\Reports once the slashes are turned into
                         // backslashes.
                         String folderName = "m:" + selected.Name;
                         ClientRequest.DisableOfflineFolder(folderName.Replace("/", "\\"));
                         // Reloads the list so the page shows the folder's new state.
                         LoadOfflineFolders();
                     }
                     );
        }

        #endregion

        #region MMCPageInterface members

        public void OnBeforePageShow()
        {
            LoadOfflineFolders();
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
            this.mParent = p;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Gets the offline folder attached to the button pressed.
        /// </summary>
        private user.NamedValue GetEventOfflineFolder(RoutedEventArgs e)
        {
            DependencyObject hit = e.OriginalSource as DependencyObject;
            if (hit != null)
            {
                // Climbs from the clicked element, usually a button inside a row template, through
                // its visual parents until it reaches the row's ListViewItem.
                for (DependencyObject elem = hit; elem != null; elem = VisualTreeHelper.GetParent(elem))
                {
                    if (elem is ListViewItem)
                    {
                        ListViewItem item = elem as ListViewItem;
                        // Gives null if the row's data item is not a NamedValue; the loop stops at
                        // the first ListViewItem it finds, so only the nearest row counts.
                        return item.Content as user.NamedValue;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the offline folders list.
        /// </summary>
        private void LoadOfflineFolders()
        {
            AddOfflineFolderBtn.Visibility = Visibility.Visible;
            BrowseFldBtn.Visibility = Visibility.Visible;
            List<user.NamedValue> tmp = ClientRequest.GetOfflineFolders();
            // Rows are shown in descending name order, so folders A, C, B are listed as C, B, A.
            List<user.NamedValue> sorted = tmp.OrderByDescending(o => o.Name).ToList();
            OfflineFoldersCountLabel.Content = tmp.Count + " " + BrandingMgr.GetUIString("Force Download", 517);
            OfflineFoldersList.ItemsSource = sorted;
            if (tmp.Count == 0)
            {
                // With no folders the message panel takes the list's place; Hidden keeps the
                // list's layout space.
                EmptyPanel.Visibility = System.Windows.Visibility.Visible;
                OfflineFoldersList.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                EmptyPanel.Visibility = System.Windows.Visibility.Hidden;
                OfflineFoldersList.Visibility = System.Windows.Visibility.Visible;
            }
        }
        #endregion
    }
}
