/*
 * Shows and manages the folders kept available offline on the mounted drive. Every load runs
 * through LoadOfflineFolders, which is called when the page is about to be shown, on Refresh and
 * after each enable or remove action. It reads the stored folders, sorts them, fills the list and
 * the count label, and switches between the list and the empty panel. The row buttons find their
 * folder by walking up from the clicked element to its list row, so a single handler serves every
 * row. Adding a folder goes through a folder picker and a confirmation before offline access is
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelleNex;
using System.Windows.Media;
using GladWinCoreLib;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using user;
using System.Windows.Resources;

namespace ClientShell
{
    public partial class OfflineFoldersPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Expression-bodied, so each read calls GetUIString again instead of keeping the caption.
        /// </summary>
        public static string StrForceDownload => BrandingMgrWin.GetUIString("Force Download", 571);
        public static string StrDelete => BrandingMgrWin.GetUIString("Delete", 149);

        /// <summary>
        /// Dark grey text, RGB 40,40,40, which the constructor replaces with App.DarkModeLightest
        /// when Windows dark mode is on.
        /// </summary>
        public SolidColorBrush dynamicTextColor { get; set; } = new SolidColorBrush(Color.FromRgb(40, 40, 40));
        private ManagementConsole mMMC = null;
        public OfflineFoldersPage(ManagementConsole mmc)
        {
            InitializeComponent();
            mMMC = mmc;
            // Pointing DataContext at the page itself lets XAML bindings resolve against the
            // page's own public properties, such as dynamicTextColor.
            DataContext = this;
            LocalizePage();
            // Dark mode is checked only once, at construction, and the not-found label is
            // recoloured directly because it is a named control.
            if (CommonUtils.IsWin10DarkMode())
            {
                dynamicTextColor = App.DarkModeLightest;
                LblNotFoundMessage.Foreground = App.DarkModeLightest;
            }
        }

        private void LocalizePage()
        {
            RefreshBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
            AddOfflineFolderBtnTipHeader.Text = BrandingMgrWin.GetUIString("Enable offline access for a folder", 570);

            LblNotFoundMessage.Content = BrandingMgrWin.GetUIString("No offline-accessible folders were found", 569);
            BrowseFldBtn.Content = BrandingMgrWin.GetUIString("Enable offline access for a folder", 570);

        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadOfflineFolders();
        }
       
        private void AddOfflineFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            using (CommonOpenFileDialog dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                // Opens at the root of the mounted drive, for example "M:\"; LoadOfflineFolders
                // hides both add buttons when GetDriveLetter returns null or empty.
                dialog.InitialDirectory = TraceCounter.GetDriveLetter() + ":\\";

                CommonFileDialogResult result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    // Enabling offline access and reloading the list are handed over as the
                    // confirmation's action, after the Proceed and Cancel captions.
                    PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question,
                        BrandingMgrWin.GetUIString("Enable Offline Access", 233), 
                        BrandingMgrWin.GetUIString("When offline access is enabled, an initial download will occur. Then a background task will keep the folder content up-to-date. Do you want to continue?", 232), 
                        BrandingMgrWin.GetUIString("Proceed", 381), BrandingMgrWin.GetUIString("Cancel", 8), () =>
                        {
                            FileServer.EnableOfflineEx(dialog.FileName);
                            LoadOfflineFolders();
                        });
                }
            }

        }
        private void ForceDownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            // Null means the click did not come from inside a list row whose item is a NamedValue,
            // and the handler then does nothing.
            NamedValue nv = GetEventOfflineFolder(e);
            if (nv == null) return;

            // The folder is passed to ForceSyncFolder in its stored form, with forward slashes and
            // no drive, unlike removal, which first builds a drive path.
            PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.info, BrandingMgrWin.GetUIString("Success", 538), BrandingMgrWin.GetUIString("Force sync has been activated. Please use the Sync Status screen to monitor its progress.", 564), BrandingMgrWin.GetUIString("OK", 40), () =>
            {
                FileServer.ForceSyncFolder(nv.Name);
            }); 
        }
        
        private void RemoveFromOfflineBtn_Click(object sender, RoutedEventArgs e)
        {
            NamedValue nv = GetEventOfflineFolder(e);
            if (nv == null) return;

            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question, BrandingMgrWin.GetUIString("Are You Sure?", 376), BrandingMgrWin.GetUIString("This action will convert this offline folder to sync-on-demand. The downloaded offline content will not be deleted.", 562), BrandingMgrWin.GetUIString("Remove from Offline", 561), BrandingMgrWin.GetUIString("Cancel", 8), () =>
            {
                // The stored name uses forward slashes and has no drive. For example, "/Docs/Team"
                // becomes "M:\Docs\Team" on the drive mounted as M.
                var fld = TraceCounter.GetDriveLetter() + ":" + nv.Name;
                FileServer.DisableOffline(fld.Replace("/", "\\"));
                LoadOfflineFolders();
            });
        }
        #region MMCPageInterface Members

        /// <summary>
        /// Reloads every time the page is about to be shown, so the list reflects folders that were
        /// changed while the page was hidden.
        /// </summary>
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

        #endregion

        #region Helper 
        /// <summary>
        /// Climbs the visual tree from the clicked element to the first enclosing ListViewItem and
        /// returns its bound item as a NamedValue. It returns null when no row is found or when the
        /// row holds another type.
        /// </summary>
        private NamedValue GetEventOfflineFolder(RoutedEventArgs e)
        {
            var originalSource = e.OriginalSource as DependencyObject;
            if (originalSource != null)
            {
                for (DependencyObject obj = originalSource; obj != null; obj = VisualTreeHelper.GetParent(obj))
                {
                    if (obj is ListViewItem)
                    {
                        ListViewItem lv = obj as ListViewItem;
                        return lv.Content as NamedValue;
                    }
                }
            }

            return null;
        }
        private void LoadOfflineFolders()
        {
            // Without a drive letter no starting folder can be built for the picker, so both add
            // buttons are hidden.
            if (String.IsNullOrEmpty(TraceCounter.GetDriveLetter()))
            {
                AddOfflineFolderBtn.Visibility = Visibility.Collapsed;
                BrowseFldBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                AddOfflineFolderBtn.Visibility = Visibility.Visible;
                BrowseFldBtn.Visibility = Visibility.Visible;
            }

            List<NamedValue> addedOfflineFolders = FileSysDB.GetOfflineFolders();
            List<NamedValue> result = new List<NamedValue>();


            // Sorted in descending order by name, so "/Docs/Team" is listed before "/Docs".
            result = addedOfflineFolders.OrderByDescending(o => o.Name).ToList();
            OfflineFoldersCountLabel.Content = addedOfflineFolders.Count + " " + BrandingMgrWin.GetUIString("Force Download", 517);
            OfflineFoldersList.ItemsSource = result;
            // The count comes from the unsorted list, which has the same length as the sorted one.
            if (addedOfflineFolders.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                OfflineFoldersList.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                OfflineFoldersList.Visibility = Visibility.Visible;
            }
        }
        #endregion
    }
}
