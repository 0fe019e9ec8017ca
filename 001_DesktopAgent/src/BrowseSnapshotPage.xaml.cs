/*
 * Lets the user browse the folder tree of one snapshot of a backup set and schedule downloads of
 * single items. The page keeps the current folder as a slash-joined relative path. Opening a
 * folder appends to that path and clicking a breadcrumb replaces it, and both then call
 * BrowseSnapshot, which rebuilds the breadcrumb and relists the folder with folders ahead of
 * files. Download requests are built as line-based text, encoded as base64 of its UTF-8 bytes and
 * posted to the local client.
 */
using System;
using ClientShell;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNex;

namespace DesktopAgent
{
    /// <summary>
    /// One breadcrumb segment: DisplayName is the segment shown, Value is the cumulative path it
    /// leads to, and ArrowVisibility is Collapsed for the root and Visible for every deeper segment
    /// as built by SetBreadCrumb.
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
    /// Read-only view of a snapshot FileNode for the list template; every property is computed from
    /// the wrapped node each time it is read.
    /// </summary>
    public class FileNodeDisplay : MMCStyleBase
    {
        user.FileNode mFn = null;
        public FileNodeDisplay(user.FileNode fn)
        {
            mFn = fn;
        }

        public string FileTypeIcon
        {
            get
            {
                // Folders get one fixed icon string, while files get an icon chosen from their
                // key.
                if (mFn.IsFolder == true)
                    return "#";
                else
                    return CommonUtilsShared.GetFileIcon(Key);
            }
        }

        public string Key
        {
            get
            {
                return mFn.Key;
            }
        }

        /// <summary>
        /// Only folders show a relative modified time; files, and any LastModified value that fails
        /// to parse, yield an empty string because the exception is swallowed.
        /// </summary>
        public string FileInfo
        {
            get
            {
                try
                {
                    if (mFn.IsFolder == true)
                        return CommonUtilsShared.GetRelativeTimeString(DateTime.Parse(mFn.LastModified));
                }
                catch (Exception) { }
                return "";
            }
        }

        /// <summary>
        /// This and FileLabelVisibility are opposites for true and false, switching the template
        /// between the folder controls and the file label.
        /// </summary>
        public Visibility FolderControlVisibility
        {
            get
            {
                return mFn.IsFolder == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility FileLabelVisibility
        {
            get
            {
                return mFn.IsFolder == false ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }


    /// <summary>
    /// Interaction logic for BrowseSnapshotPage.xaml
    /// </summary>
    public partial class BrowseSnapshotPage : Page, MMCPageInterface
    {
        private MMCPageHostWndInterface mMMC = null;
        DisplayBackupSet mBackupSet = null;
        DisplaySnapshot mSnapshot = null;

   
        /// <summary>
        /// Field initializers run before this body, so the first BrowseSnapshot call lists the
        /// snapshot root.
        /// </summary>
        public BrowseSnapshotPage(DisplayBackupSet bs, DisplaySnapshot ss)
        {
            InitializeComponent();
            mBackupSet = bs;
            mSnapshot = ss;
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

        public void SetParent(MMCPageHostWndInterface p)
        {
            mMMC = p;
        }

        /// <summary>
        /// Asks the client for a restore task of the clicked item into the Downloads folder, in
        /// AddRestoreTask's form: device, set, snapshot, location and option, then the item path.
        /// </summary>
        private void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            FileNodeDisplay file = GetEventFileNode(e);
            if (file == null)
                return;

            // The item path is relative to the snapshot root: in folder docs, file a.txt gives
            // docs/a.txt, and at the root the path is just the key.
            string itemName;
            if (string.IsNullOrEmpty(mCurrentFolder))
                itemName = file.Key;
            else
                itemName = mCurrentFolder + "/" + file.Key;

            // Each AppendLine ends one field with a line break; the location line carries the
            // Downloads location and the AskToReplace option as integers, followed by a trailing
            // separator.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(mBackupSet.DeviceId);
            sb.AppendLine(mBackupSet.SetId + "|" + mBackupSet.SetName);
            sb.AppendLine(mSnapshot.SnapshotId + "|" + mSnapshot.SnapshotName);
            sb.AppendLine(((int)GladBackupLib.RestoreLocationType.Downloads) + "|" + ((int)GladBackupLib.RestoreExistFileOption.AskToReplace) + "|");
            sb.AppendLine(itemName);
            // A null result is reported as the client not running; any other non-success code
            // shows the reason the client returned.
            WebResult r = ClientRequest.PostRequest("/clientctrl/addrestoretask", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
            if (r == null || r.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
                MessageBox.Show("Failed to schedule the download:" + (r == null ? "Client is not running" : r.Reason));
            else
                MessageBox.Show("A download task is scheduled");
        }

        private void BreadCrumbBtn_Click(object sender, RoutedEventArgs e)
        {
            FolderBreadCrumbEntry fbce = GetEventCrumbEntry(e);
            if (fbce == null)
                return;

            // Breadcrumb values are stored without surrounding slashes, so the root crumb's value
            // / becomes the empty string, which BrowseSnapshot treats as the root.
            mCurrentFolder = fbce.Value.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' });
            BrowseSnapshot();
        }

        private void BrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            FileNodeDisplay fn = GetEventFileNode(e);
            if (fn == null)
                return;

            // Opening a folder appends its key, so from docs, opening photos gives docs/photos.
            if (string.IsNullOrEmpty(mCurrentFolder) == true)
                mCurrentFolder = fn.Key;
            else
                mCurrentFolder = mCurrentFolder + "/" + fn.Key;

            BrowseSnapshot();
        }

        /// <summary>
        /// Current folder relative to the snapshot root, with segments joined by / and the empty
        /// string meaning the root; only the browse and breadcrumb handlers change it.
        /// </summary>
        string mCurrentFolder = "";
        public void BrowseSnapshot()
        {
            // The breadcrumb is rebuilt before listing, so it follows mCurrentFolder even when the
            // listing fails and the previous contents stay on screen.
            SetBreadCrumb();

            user.DirResult dr = mBackupSet.ListSnapshotDir(mCurrentFolder, mSnapshot.SnapshotId, null, 0, false);
            if (dr == null)
            {
                ErrorMsg.Content = BrandingMgr.GetUIString("Failed to enumerate", 675);
            }
            else if (dr.Success == false)
            {
                ErrorMsg.Content = BrandingMgr.GetUIString("Failed to enumerate", 675) + ": " + dr.Reason;
            }
            else
            {
                // Two passes over the listing put all folders first and then all files, each group
                // kept in the order returned.
                List<FileNodeDisplay> rt = new List<FileNodeDisplay>();
                foreach (user.FileNode item in dr.Contents)
                {
                    if (item.IsFolder == true)
                        rt.Add(new FileNodeDisplay(item));
                }
                foreach (user.FileNode item in dr.Contents)
                {
                    if (item.IsFolder == false)
                        rt.Add(new FileNodeDisplay(item));
                }
                FolderContents.ItemsSource = rt;
            }
        }

        /// <summary>
        /// For mCurrentFolder a/b the crumbs are / with value /, a with value a, and b with value
        /// a/b, so clicking a crumb jumps straight to that prefix.
        /// </summary>
        private void SetBreadCrumb()
        {
            List<FolderBreadCrumbEntry> bc = new List<FolderBreadCrumbEntry>();
            bc.Add(new FolderBreadCrumbEntry("/", "/", Visibility.Collapsed));

            if (string.IsNullOrEmpty(mCurrentFolder) == false)
            {
                string[] folders = mCurrentFolder.Split(new char[] { '/' });
                string cumulativePath = null;
                foreach (string s in folders)
                {
                    if (cumulativePath == null)
                        cumulativePath = s;
                    else
                        cumulativePath = cumulativePath + "/" + s;
                    bc.Add(new FolderBreadCrumbEntry(s, cumulativePath, Visibility.Visible));
                }
            }
            
            FoldersBread.ItemsSource = bc;
        }

        /// <summary>
        /// Finds the clicked row by walking up the visual parents to the first ListViewItem;
        /// returns null when there is none or when it holds no FileNodeDisplay.
        /// </summary>
        private FileNodeDisplay GetEventFileNode(RoutedEventArgs e)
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
                        return lvi.Content as FileNodeDisplay;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same walk, but it stops at the first ListBoxItem; because ListViewItem derives from
        /// ListBoxItem, a list row would also stop the search, and the cast then gives null.
        /// </summary>
        private FolderBreadCrumbEntry GetEventCrumbEntry(RoutedEventArgs e)
        {
            if (e.OriginalSource is DependencyObject)
            {
                for (DependencyObject parent = e.OriginalSource as DependencyObject;
                        parent != null;
                        parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is ListBoxItem)
                    {
                        ListBoxItem lbi = parent as ListBoxItem;
                        return lbi.Content as FolderBreadCrumbEntry;
                    }
                }
            }
            return null;
        }
    }
}
