/*
 * Shows the folders the client excludes from syncing and lets the user add or remove them.
 * LoadExcludedFolders fetches the paths with ClientRequest.GetExcludedFolders, wraps each in a
 * user.NamedValue, sorts them, binds them to the list and switches between the list and the empty
 * panel. It runs whenever the page is about to be shown, on refresh and after each add or
 * confirmed delete, so the view follows the client's state after every change. OfflineFolderObj
 * pairs a full path with a checked flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelleNex;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace DesktopAgent
{
    #region OfflineFolderViewModel
    /// <summary>
    /// A path with a check state; both properties can be changed after construction.
    /// </summary>
    public class OfflineFolderObj
    {
        public OfflineFolderObj(string fullPath, bool isChecked)
        {
            FullPath = fullPath;
            IsChecked = isChecked;
        }

        public string FullPath { get; set; }
        public bool IsChecked { get; set; }
    }

    #endregion

    public partial class ExcludedFoldersPage : Page, MMCPageInterface
    {

        #region variables and properties

        /// <summary>
        /// Looked up on every read, so it returns whatever BrandingMgr gives for id 149 at that
        /// moment.
        /// </summary>
        public static string StrDelete { get { return BrandingMgr.GetUIString("Delete", 149); } }
        MMCPageHostWndInterface mParent = null;
        #endregion

        #region public functions
        /// <summary>
        /// Only localizes; the list is first loaded in OnBeforePageShow.
        /// </summary>
        public ExcludedFoldersPage()
        {
            InitializeComponent();
            LocalizePage();
        }

        #endregion

        #region event processing
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadExcludedFolders();
        }

        #endregion

        #region private functions

        private void LocalizePage()
        {
            AddBtnTipHeader.Text = BrandingMgr.GetUIString("Add an Excluded Folder", 577);
            AddBtnTipHint.Text = BrandingMgr.GetUIString("Specify a sub-folder that should always be excluded from syncing to the cloud.", 578);
            LblNotFnd.Content = BrandingMgr.GetUIString("No excluded folders were found", 576); 
            CheckoutBtn.Content = BrandingMgr.GetUIString("Add an Excluded Folder", 577);
        }


        /// <summary>
        /// Each path becomes both Name and Value of its entry, and the entries are ordered by Name;
        /// e.g. D:\b and C:\a are shown as C:\a then D:\b under the label "2 Excluded Folder(s)".
        /// </summary>
        private void LoadExcludedFolders()
        {
            List<string> excludedFolders = ClientRequest.GetExcludedFolders();
            List<user.NamedValue> nvList = new List<user.NamedValue>();
            foreach(string s in excludedFolders)
            {
                user.NamedValue nv = new user.NamedValue();
                nv.Name = s;
                nv.Value = s;
                nvList.Add(nv);
            }

            List<user.NamedValue> filteredNvList = new List<user.NamedValue>();
            filteredNvList = (from o in nvList orderby o.Name select o).ToList();

            ExcludedFolderLabel.Content = excludedFolders.Count + " " + BrandingMgr.GetUIString("Excluded Folder(s)", 508);
            ExcludedFolders.ItemsSource = filteredNvList;
            // With no entries the list is hidden and the not-found panel is shown instead; the
            // count label still reads 0.
            if (nvList.Count == 0)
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

        /// <summary>
        /// The removal and the reload both run inside the confirmation callback, with the entry's
        /// Name as the path sent to the client.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            user.NamedValue nv = GetEventExcludedFolder(e);
            if (nv == null) return;

            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question,
               BrandingMgr.GetUIString("Are You Sure?", 376),
               "Do you really want to delete the excluded folder below?" + "\n\n" + nv.Name,
               BrandingMgr.GetUIString("Proceed", 381),
               BrandingMgr.GetUIString("Cancel", 8),
               () =>
               {
                   ClientRequest.RemoveExcludedFolder(nv.Name);
                   LoadExcludedFolders();
               }
            );
        }

        /// <summary>
        /// Adds the picked folder and reloads; a dialog closed without OK makes no request.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {

            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true; // this is what actually shows the folder selection!
                CommonFileDialogResult result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    ClientRequest.AddExcludedFolder(dialog.FileName);
                    LoadExcludedFolders();
                }
            }

        }

        /// <summary>
        /// Walks from the clicked element up the visual tree to the first ListViewItem and returns
        /// its bound entry; it returns null when there is no such item or its content is not a
        /// user.NamedValue, and the caller then does nothing.
        /// </summary>
        private user.NamedValue GetEventExcludedFolder(RoutedEventArgs e)
        {
            DependencyObject dep = e.OriginalSource as DependencyObject;
            if (dep != null)
            {
                for (DependencyObject d = dep; d != null; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is ListViewItem)
                    {
                        ListViewItem item = d as ListViewItem;
                        return item.Content as user.NamedValue;
                    }
                }
            }
            return null;
        }
        #endregion

        #region MMCPageInterface

        /// <summary>
        /// Reloads on every show, so changes made elsewhere appear when the page is revisited.
        /// </summary>
        public void OnBeforePageShow()
        {
            LoadExcludedFolders();
        }

        public void OnAfterPageShow()
        {}

        public bool OnBeforePageHide()
        {
            return true;
        }

        public void OnAfterPageHide()
        { }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mParent = p;
        }

        #endregion //MMCPageInterface
    }
}
