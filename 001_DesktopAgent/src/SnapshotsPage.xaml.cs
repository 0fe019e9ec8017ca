/*
 * Lists the snapshots of one backup set, newest first, and opens a browse page for the one whose
 * row is clicked. The list is reloaded each time the host shows the page. Each snapshot is wrapped
 * in DisplaySnapshot for display and sorted by creation time with DuplicateKeyComparer. Browsing
 * needs the host window passed to SetParent.
 */
namespace DesktopAgent {
    using GladBackupLib;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using PelleNex;
    using System.Windows.Media;
    using user;

    /// <summary>
    /// The UI logic for SnapshotsPage
    /// </summary>
    public partial class SnapshotsPage : Page,MMCPageInterface
    {
        private MMCPageHostWndInterface mMMC = null;
        private DisplayBackupSet mBackupSet = null;

        /// <summary>
        /// Localized labels, read from BrandingMgr on every get.
        /// </summary>
        public static string StrCreationTime { get { return BrandingMgr.GetUIString("Creation Time", 639); } }
        public static string StrFolders { get { return BrandingMgr.GetUIString("Folders", 599); } }
        public static string StrFiles { get { return BrandingMgr.GetUIString("Files", 640); } }
        public static string StrBrowse { get { return BrandingMgr.GetUIString("Browse", 362); } }

        public SnapshotsPage(DisplayBackupSet bs)
        {
            InitializeComponent();
            mBackupSet = bs;
        }

        #region "-- MMCPpageInterface --"

        public void OnBeforePageShow()
        {
            LoadSnapshots();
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


        #endregion

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // Walks up from the clicked element to the enclosing ListViewItem. Its DisplaySnapshot
            // and the backup set go to a new BrowseSnapshotPage, set as the host's third page and
            // titled with the snapshot name; a click outside any row does nothing.
            DependencyObject dep = e.OriginalSource as DependencyObject;
            if (dep != null)
            {
                for (DependencyObject item = dep; item != null; item = VisualTreeHelper.GetParent(item))
                {
                    if (item is ListViewItem)
                    {
                        ListViewItem item2 = item as ListViewItem;
                        DisplaySnapshot ss = item2.Content as DisplaySnapshot;
                        mMMC.SetThirdPage("=", ss.SnapshotName, new BrowseSnapshotPage(mBackupSet, ss));
                        return;
                    }
                }
            }
        }

        void LoadSnapshots()
        {
            var ss = mBackupSet.GetSnapshots();
            // A null result unbinds the list and leaves the count label unchanged.
            if (ss == null)
            {
                BackupSnapshots.ItemsSource = ss;
            }
            else
            {
                // With this comparer, equal creation times never collide and the order is
                // descending: times 10:00, 12:00, 12:00 are listed as 12:00, 12:00, 10:00.
                SortedList<DateTime, DisplaySnapshot> list = new SortedList<DateTime, DisplaySnapshot>(new DuplicateKeyComparer<DateTime>());
                foreach (var s in ss)
                {
                    list.Add(s.CreateTime, new DisplaySnapshot(s));
                }
                BackupSnapshots.ItemsSource = list.Values;

                if (ss != null)
                    SnapsshotsCountLabel.Content = BrandingMgr.GetUIString("[N] snapshot(s)", 667).Replace("[N]", ss.Count.ToString());
            }
        }
        
    }

    public class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable
    {
        public int Compare(TKey x, TKey y)
        {
            // Comparing y to x reverses the natural order, so a SortedList using it keeps the
            // largest key first.
            int result = y.CompareTo(x);
            if (result == 0)
                return 1;   // Handle equality as beeing greater. Note: this will break Remove(key) or
            else            // IndexOfKey(key) since the comparer never returns 0 to these comparisons.
                return result;
        }
    }

    public class DisplaySnapshot : Snapshot
    {
        public DisplaySnapshot(Snapshot s)
        {
            CreateTime = s.CreateTime;
            SnapshotId = s.SnapshotId;
            // A snapshot with a null or empty name is shown as the localized Current.
            if (string.IsNullOrEmpty(s.SnapshotName))
                SnapshotName = BrandingMgr.GetUIString("Current", 668);
            else
                SnapshotName = s.SnapshotName;
            CreatorId = s.CreatorId;
            StorageUsed = s.StorageUsed;
            DirCount = s.DirCount;
            FileCount = s.FileCount;
            // The relative time is computed once here, so it does not change while the page stays
            // open.
            CreateTimeDisplay = CommonUtilsShared.GetRelativeTimeString(CreateTime);
        }

        /// <summary>
        /// Colors are read from the branding settings at each access.
        /// </summary>
        public string IconColor { get { return BrandingMgr.StyleContext.IconColor; } }
        public string BtnColor { get { return BrandingMgr.GetColor(128).ToString(); } }
    }
}
