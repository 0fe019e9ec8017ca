/*
 * Shows the sorted list of folders excluded from syncing and lets the user add or delete entries.
 * The list is rebuilt from AttachedFolders each time the page is shown, after a refresh, after a
 * confirmed delete and after a folder is picked. A delete button works out which entry it belongs
 * to by walking up the visual tree from the clicked element to its list row. In Windows dark mode,
 * branding replaces the default colours.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace ClientShell
{
    public partial class ExcludedFoldersPage : Page, MMCPageInterface
    {
        /// <summary>
        /// The defaults are near-black text on a white background, and BrandPage swaps both for the
        /// dark-mode brushes.
        /// </summary>
        public SolidColorBrush dynamicTextColor { get; set; }
        public SolidColorBrush dynamicBackgroundColor { get; set; }

        /// <summary>
        /// Looks up the localized "Delete" label again on every read.
        /// </summary>
        public static string StrDelete
        {
            get { return BrandingMgrWin.GetUIString("Delete", 149); }
        }

        ManagementConsole mMMC = null;
        public ExcludedFoldersPage(ManagementConsole mmc)
        {
            this.dynamicTextColor = new SolidColorBrush(Color.FromRgb(20, 20, 20));
            this.dynamicBackgroundColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            this.InitializeComponent();
            // These calls must come after InitializeComponent, because they set named controls
            // such as LblNotFnd that only exist once the XAML has loaded.
            this.BrandPage();
            this.LocalizePage();
        }

        private void BrandPage()
        {
            if (CommonUtils.IsWin10DarkMode())
            {
                this.dynamicTextColor = App.DarkModeLightest;
                this.dynamicBackgroundColor = App.DarkModeDarkest;
                this.LblNotFnd.Foreground = App.DarkModeLightest;
            }
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadExcludedFolders();
        }

        private void LocalizePage()
        {
            this.AddBtnTipHeader.Text = BrandingMgrWin.GetUIString("Add an Excluded Folder", 577);
            this.AddBtnTipHint.Text = BrandingMgrWin.GetUIString("Specify a sub-folder that should always be excluded from syncing to the cloud.", 578);
            this.LblNotFnd.Content = BrandingMgrWin.GetUIString("No excluded folders were found", 576);
            this.CheckoutBtn.Content = BrandingMgrWin.GetUIString("Add an Excluded Folder", 577);
        }

        private void LoadExcludedFolders()
        {
            List<string> excludedFolders = AttachedFolders.GetExcludedFolders("");
            List<user.NamedValue> folderList = new List<user.NamedValue>();
            foreach(string path in excludedFolders)
            {
                // The path is used as both Name and Value, so the row displays the path and the
                // delete handler removes by that same path.
                user.NamedValue newNV = new user.NamedValue();
                newNV.Name = path;
                newNV.Value = path;
                folderList.Add(newNV);
            }
            List<user.NamedValue> sortedList = new List<user.NamedValue>();
            // This is a plain string sort on the path, so "C:\b" and "C:\a" are listed with "C:\a"
            // first.
            sortedList = folderList.OrderBy(o =>o.Name).ToList();

            // The count comes from the unsorted list, which has the same length as the sorted one.
            ExcludedFolderLabel.Content = excludedFolders.Count + " " + BrandingMgrWin.GetUIString("Excluded Folder(s)", 508);
            ExcludedFolders.ItemsSource = sortedList;

            // With no entries, the empty-state panel replaces the list, and the reverse happens
            // otherwise.
            if (folderList.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                ExcludedFolders.Visibility = Visibility.Hidden; 
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Hidden;
                ExcludedFolders.Visibility = Visibility.Visible;
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // This is null when the click did not come from inside a list row, and the handler
            // then does nothing.
            user.NamedValue nv = GetEventExcludedFolder(e);
            if (null == nv) return;

            // The removal and reload are passed to PopupHelpers.Confirm as a callback rather than
            // being run here directly.
            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question,
                                 BrandingMgrWin.GetUIString("Are You Sure?", 376),
                                 "Do you really want to delete the excluded folder below?" + "\n\n" + nv.Name,
                                 BrandingMgrWin.GetUIString("Proceed", 381),
                                 BrandingMgrWin.GetUIString("Cancel", 8), () =>
            {
                // The list is reloaded straight away so the deleted folder disappears from view.
                AttachedFolders.RemoveExcludedFolder(nv.Name);
                LoadExcludedFolders();
            });
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the dialog. If the user cancels, nothing is added and the
            // list is left as it is.
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                CommonFileDialogResult result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    AttachedFolders.AddExcludFolder(dialog.FileName);
                    LoadExcludedFolders();
                }
            }
        }

        /// <summary>
        /// Returns the bound entry of the first ListViewItem found above the clicked element. It
        /// returns null if there is no such ancestor or if that row's content is not a NamedValue.
        /// </summary>
        private user.NamedValue GetEventExcludedFolder(RoutedEventArgs e)
        {
            DependencyObject dependencyObject = e.OriginalSource as DependencyObject;
            if (dependencyObject != null)
            {
                for (DependencyObject parent = dependencyObject; parent != null; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;
                        return item.Content as user.NamedValue;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reloading on every show means exclusions changed elsewhere appear when the page opens.
        /// </summary>
        public void OnBeforePageShow()
        {
            LoadExcludedFolders();
        }

        public void OnAfterPageShow()
        {
        }

        /// <summary>
        /// Always returns true, so hiding is never blocked.
        /// </summary>
        public bool OnBeforePageHide()
        {
            return true;
        }

        public void OnAfterPageHide()
        {
        }
    }
}
