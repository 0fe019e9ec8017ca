/*
 * Lists the files that are checked out and waiting for check-in, and lets the user check files out
 * and back in. LoadPendingCheckins is the single refresh path: it runs when the page is about to
 * be shown, on Refresh and after each check-in or check-out. It fetches the pending files, sorts
 * them, replaces each file's FileExt with an icon code, then updates the count label and switches
 * between the list and the empty panel. Check-in finds its file by walking up from the clicked
 * button to the list row that holds it.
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
using System.IO;

namespace ClientShell
{
    /// <summary>
    /// A plain holder for one row's path, extension, icon glyph and checked state; the constructor
    /// only copies its four arguments into the properties.
    /// </summary>
    public class PendingCheckinFolderObj
    {
        public PendingCheckinFolderObj(string fullPath, string iconContent, string ext, bool isChecked)
        {
            FullPath = fullPath;
            Ext = ext;
            IconContent = iconContent;
            IsChecked = isChecked;
        }

        public string FullPath { get; set; }
        public string Ext { get; set; }
        public string IconContent { get; set; }
        public bool IsChecked { get; set; }
    }

    public partial class PendingCheckinPage : Page, MMCPageInterface
    {
        public static string StrCheckIn => BrandingMgrWin.GetUIString("Check-in", 568);


        public SolidColorBrush dynamicTextColor { get; set; } = new SolidColorBrush(Color.FromRgb(40, 40, 40));
        public PendingCheckinPage()
        {
            InitializeComponent();
            LocalizePage();
            if (CommonUtils.IsWin10DarkMode())
            {
                dynamicTextColor = App.DarkModeLightest;
                LblNotFnd.Foreground = App.DarkModeLightest;
            }
        }

        private void LocalizePage()
        {
            RefreshBtnTipHeader.Text = BrandingMgrWin.GetUIString("Refresh", 89);
            // The count shows zero until the first load; with the English text, "[N] Pending
            // Check-ins" reads "0 Pending Check-ins".
            PendingCheckinsCountLabel.Content = BrandingMgrWin.GetUIString("[N] Pending Check-ins", 556).Replace("[N]", "0");

            AddOfflineFolderBtnTipHeader.Text = BrandingMgrWin.GetUIString("Check-out a File", 572);
            CheckoutBtn.Content = BrandingMgrWin.GetUIString("Check-out a File", 572);
            LblNotFnd.Content = BrandingMgrWin.GetUIString("No files were checked-out", 575);

        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadPendingCheckins();
        }

        private void CheckinBtn_Click(object sender, RoutedEventArgs e)
        {
            // Null means the click was not inside a row holding a PendingCheckinFile, and nothing
            // happens.
            var pcf = GetEventCheckedInFile(e);
            if (pcf == null) return;

            // The file URI follows a blank line so the prompt names the exact file; the check-in
            // and the reload are handed over as the confirmation's action.
            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question, BrandingMgrWin.GetUIString("Are You Sure?", 376), BrandingMgrWin.GetUIString("This action will check-in the following file:", 567) + "\n\n" + pcf.FileUri, BrandingMgrWin.GetUIString("Proceed", 381), BrandingMgrWin.GetUIString("Cancel", 8), () =>
            {
                PendingCheckInMgr.CheckinFile(pcf.FileUri);
                LoadPendingCheckins();
            });
        }
        private void CheckoutFileBtn_Click(object sender, RoutedEventArgs e)
        {
            using (CommonOpenFileDialog dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = false;
                // Opens at the root of the mounted drive, for example "M:\"; only files can be
                // picked, since IsFolderPicker is false.
                dialog.InitialDirectory = TraceCounter.GetDriveLetter() + ":\\";
                CommonFileDialogResult result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    // Check-out happens as soon as a file is picked, with no confirmation step. The
                    // lock is taken on the picked file's cloud path.
                    PendingCheckInMgr.CheckoutFile(CommonUtilsShared.LocalPathToCloudPath(dialog.FileName));
                    LoadPendingCheckins();
                }

            }

        }

        #region MMCPageInterface Members

        public void OnBeforePageShow()
        {
            LoadPendingCheckins();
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
        /// Same visual-tree walk as on the offline folders page, but the row's item is cast to
        /// PendingCheckinFile, and the method returns null if there is no row or the item has
        /// another type.
        /// </summary>
        private PendingCheckinFile GetEventCheckedInFile(RoutedEventArgs e)
        {
            var originalSource = e.OriginalSource as DependencyObject;
            if (originalSource != null)
            {
                for (DependencyObject obj = originalSource; obj != null; obj = VisualTreeHelper.GetParent(obj))
                {
                    if (obj is ListViewItem)
                    {
                        ListViewItem lv = obj as ListViewItem;
                        return lv.Content as PendingCheckinFile;
                    }
                }
            }

            return null;
        }
        private void LoadPendingCheckins()
        {
            List<PendingCheckinFile> pendingCheckins = PendingCheckInMgr.GetAllPendingCheckinFiles();

            List<PendingCheckinFile> result = new List<PendingCheckinFile>();
            // An ascending ordinal-culture sort on FileUri keeps files that share a folder prefix
            // next to each other.
            result = pendingCheckins.OrderBy(o => o.FileUri).ToList();

            // FileExt is overwritten in place with an icon code, not an extension; for
            // "/Docs/a.txt" the icon lookup receives ".txt", and a file with no extension passes
            // "".
            foreach (PendingCheckinFile file in result)
            {
                FileIcon pficon = new FileIcon(System.IO.Path.GetExtension(file.FileUri));
                file.FileExt = pficon.IconCode;
            }

            // The "[N]" placeholder is replaced with the count of the unsorted list, which has the
            // same length as the sorted one.
            PendingCheckinsCountLabel.Content = BrandingMgrWin.GetUIString("[N] Pending Check-ins", 556).Replace("[N]", pendingCheckins.Count.ToString());
            PendingCheckinsList.ItemsSource = result;

            // An empty result hides the list and shows the empty panel, so only one of the two is
            // ever visible.
            if (pendingCheckins.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                PendingCheckinsList.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                PendingCheckinsList.Visibility = Visibility.Visible;
            }
        }
        #endregion

    }
}
