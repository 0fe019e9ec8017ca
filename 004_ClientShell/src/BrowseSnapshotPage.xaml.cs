/*
 * Browses one snapshot of a backup set folder by folder and queues downloads from it.
 * mCurrentFolder holds the path relative to the snapshot root, with '/' separators, no leading or
 * trailing slash, and empty at the root. Browsing into a folder appends its name, and a breadcrumb
 * click replaces the path with that crumb's prefix. BrowseSnapshot then rebuilds the breadcrumb
 * and the listing through ListSnapshotDir. FolderBreadCrumbEntry and FileNodeDisplay are the item
 * types the XAML lists bind to.
 */
using GladBackupLib;
using PelleNex;
using System;
using System.Windows;
using System.Windows.Controls;
using user;
using System.Collections.Generic;
using System.Windows.Media;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for BrowseSnapshotPage.xaml
    /// </summary>
    public partial class BrowseSnapshotPage : Page, MMCPageInterface
    {
        MMCInterface mMMC = null;
        DisplayBackupSet mBackupSet = null;
        DisplaySnapshot mSnapshot = null;
        /// <summary>
        /// Empty means the snapshot root; two levels down it would look like "Docs/2020".
        /// </summary>
        string mCurrentFolder = "";
        public BrowseSnapshotPage(MMCInterface mmc, DisplayBackupSet bs, DisplaySnapshot ss)
        {
            InitializeComponent();

            mMMC = mmc;
            mBackupSet = bs;
            mSnapshot = ss;

            // The root is listed as soon as the page is built.
            BrowseSnapshot();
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

        private void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            FileNodeDisplay file = GetEventFileNode(e);
            if (file == null)
                return;

            string itemName;
            // At the root the key is used alone; otherwise it is joined to the current path, for
            // example "Docs" + "/" + "a.txt".
            if (String.IsNullOrEmpty(mCurrentFolder))
                itemName = file.Key;
            else
                itemName = mCurrentFolder + "/" + file.Key;

            // The task names the device, set and snapshot, and carries exactly one item: the
            // clicked file or folder.
            GladBackupLib.RestoreTask rt = new GladBackupLib.RestoreTask();
            rt.DeviceId = mBackupSet.DeviceId;
            rt.SetId = mBackupSet.SetId;
            rt.SetName = mBackupSet.SetName;
            rt.SnapshotId = mSnapshot.SnapshotId;

            // The item is flagged as a folder or file from the node, and tied to the task by its
            // TaskId as a string.
            RestoreItem item = new RestoreItem(itemName, file.mFn.IsFolder, rt.TaskId.ToString());
            // Restores to a download folder and asks before replacing existing files.
            rt.LocationType = RestoreLocationType.DownloadToFolder;
            rt.RestoreOption = RestoreExistFileOption.AskToReplace;
            rt.RestoreItemList.Add(item);
            RestoreManager.AddRestoreTask(rt, false);

            MessageBox.Show("A download task is scheduled");
        }
        private void BreadCrumbBtn_Click(object sender, RoutedEventArgs e)
        {
            FolderBreadCrumbEntry entry = GetEventCrumbEntry(e);
            if (entry == null)
                return;

            // Trimming slashes turns the root crumb's "/" into the empty root path; other crumb
            // values such as "Docs/2020" pass through unchanged.
            mCurrentFolder = entry.Value.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' });
            BrowseSnapshot();
        }

        private void BrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            FileNodeDisplay file = GetEventFileNode(e);
            if (file == null)
                return;

            // Descends one level into the clicked folder.
            if (String.IsNullOrEmpty(mCurrentFolder))
                mCurrentFolder = file.Key;
            else
                mCurrentFolder = mCurrentFolder + "/" + file.Key;
            BrowseSnapshot();
        }

        public void BrowseSnapshot()
        {
            SetBreadCrumb();
            DirResult results = mBackupSet.ListSnapshotDir(mCurrentFolder, mSnapshot.SnapshotId, null, 0, false);
            // A null result and an unsuccessful one both show an error and leave the previous
            // listing in place.
            if (results == null)
            {
                ErrorMsg.Content = BrandingMgrWin.GetUIString("Failed to enumerate", 675);
                return;
            }

            if (!results.Success)
            {
                ErrorMsg.Content = BrandingMgrWin.GetUIString("Failed to enumerate", 675) + ": " + results.Reason;
                return;
            }

            // Two passes put all folders before all files, each group in the order returned.
            List<FileNodeDisplay> folderContents = new List<FileNodeDisplay>();

            foreach (user.FileNode fn in results.Contents)
            {
                if (fn.IsFolder)
                {
                    folderContents.Add(new FileNodeDisplay(fn));
                }
            }
            foreach (user.FileNode fn in results.Contents)
            {
                if (!fn.IsFolder)
                {
                    folderContents.Add(new FileNodeDisplay(fn));
                }
            }

            FolderContents.ItemsSource = folderContents;
        }

        void SetBreadCrumb()
        {
            List<FolderBreadCrumbEntry> breadcrumbs = new List<FolderBreadCrumbEntry>();
            // The root crumb always comes first, with its arrow hidden; every later crumb shows
            // one.
            breadcrumbs.Add(new FolderBreadCrumbEntry("/","/", Visibility.Collapsed));
            if (!String.IsNullOrEmpty(mCurrentFolder))
            {
                // Each crumb gets the cumulative path as its Value. For "Docs/2020" this gives
                // ("Docs", "Docs") and ("2020", "Docs/2020").
                string[] comps = mCurrentFolder.Split(new char[] { '/' });
                string value = null;
                foreach (string s in comps)
                {
                    if (value == null)
                        value = s;
                    else
                        value = value + "/" + s;
                    breadcrumbs.Add(new FolderBreadCrumbEntry(s, value, Visibility.Visible));
                }
            }
            FoldersBread.ItemsSource = breadcrumbs;
            
        }

        FileNodeDisplay GetEventFileNode(RoutedEventArgs e)
        {
            DependencyObject depO = e.OriginalSource as DependencyObject;
            if (depO != null)
            {
                for (DependencyObject d = depO; d != null; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is ListViewItem)
                    {
                        ListViewItem li = d as ListViewItem;
                        return li.Content as FileNodeDisplay;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Breadcrumbs are hosted in ListBoxItems rather than ListViewItems, so this walk looks for
        /// that container type.
        /// </summary>
        FolderBreadCrumbEntry GetEventCrumbEntry(RoutedEventArgs e)
        {
            DependencyObject depO = e.OriginalSource as DependencyObject;
            if (depO != null)
            {
                for (DependencyObject d = depO; d != null; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is ListBoxItem)
                    {
                        ListBoxItem li = d as ListBoxItem;
                        return li.Content as FolderBreadCrumbEntry;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// One breadcrumb: the text shown, the path it navigates to, and whether its separator arrow is
    /// visible.
    /// </summary>
    public class FolderBreadCrumbEntry : MMCStyleBase
    {
        public FolderBreadCrumbEntry(string Name, string V, Visibility av = Visibility.Collapsed)
        {
            DisplayName = Name;
            Value = V;
            ArrowVisibility = av;
        }

        public string DisplayName { get; set; }
        public string Value { get; set; }

        public Visibility ArrowVisibility { get; set; }
    }

    /// <summary>
    /// Wraps a FileNode and exposes read-only properties computed from it for the listing template.
    /// </summary>
    public class FileNodeDisplay : MMCStyleBase
    {
        public FileNode mFn = null;
        public FileNodeDisplay(FileNode fn)
        {
            mFn = fn;
        }

        public string FileTypeIcon
        {
            get
            {
                // Folders get a fixed icon string, while files get an icon chosen from their name.
                if (mFn.IsFolder)
                {
                    return "#";
                }
                else
                {
                    return PelleNex.CommonUtilsShared.GetFileIcon(Key);
                }
            }
        }
        public string Key
        {
            get
            {
                return mFn.Key;
            }
        }
        public string FileInfo
        {
            get
            {
                // Only folders show a relative modified time; an unparsable date falls through to
                // the empty string, as do files.
                if (mFn.IsFolder)
                {
                    try
                    {
                        return CommonUtilsShared.GetRelativeTimeString(DateTime.Parse(mFn.LastModified));
                    }
                    catch (Exception)
                    {

                    }
                }

                return "";
            }
        }

        public Visibility FolderControlVisibility
        {
            get
            {
                // Complements FileLabelVisibility, so each row shows either its folder-only
                // controls or its file label, never both.
                if (mFn.IsFolder)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility FileLabelVisibility
        {
            get
            {
                if (!mFn.IsFolder)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
    }
}
