/*
 * Lists the snapshots of a backup set, newest first, and opens a browse page for the snapshot
 * whose row button is clicked. LoadSnapshots runs on every show. It wraps each snapshot in
 * DisplaySnapshot for binding and orders them in a SortedList keyed by creation time, using
 * DuplicateKeyComparer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using PelleNex;
using GladWinCoreLib;

namespace ClientShell
{
    /// <summary>
    /// Sorts keys in descending order and never reports two keys as equal. A SortedList using it
    /// therefore accepts snapshots with identical creation times instead of throwing on Add.
    /// </summary>
    public class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable 
    {
        public int Compare(TKey x, TKey y)
        {
            // The swapped operands reverse the order. When x is earlier than y the result is
            // positive, so later times come first.
            int result = y.CompareTo(x);

            if (result == 0)
                return 1;   // Handle equality as beeing greater
            else
                return result;
        }
    }

    public class DisplaySnapshot : user.Snapshot
    {
        public DisplaySnapshot(user.Snapshot s)
        {
            // Copies the snapshot's fields into this bindable subclass.
            CreateTime= s.CreateTime;
            SnapshotId= s.SnapshotId;
            // An unnamed snapshot is shown under the localized "Current" caption.
            if (String.IsNullOrEmpty(s.SnapshotName))
                SnapshotName = BrandingMgrWin.GetUIString("Current", 668);
            else
                SnapshotName = s.SnapshotName;
            CreatorId = s.CreatorId;
            StorageUsed = s.StorageUsed;
            DirCount = s.DirCount;
            FileCount= s.FileCount;

            // The relative time text is computed once here, so it stays fixed until the list is
            // reloaded.
            CreateTimeDisplay = CommonUtilsShared.GetRelativeTimeString(CreateTime);
        }
        /// <summary>
        /// Evaluated each time a binding reads it, so it follows the current style.
        /// </summary>
        public string IconColor
        {
            get
            {
                return MMCStyleBase.StyleContext.IconColor;
            }
        }

        public string BtnColor
        {
            get
            {
                return BrandingMgr.GetColor(128).ToString();
            }
        }
    }
    public partial class SnapshotsPage : Page , MMCPageInterface
    {
        MMCInterface mMMC =null;
        DisplayBackupSet mBackupSet = null;
        public static string StrCreationTime { get { return BrandingMgrWin.GetUIString("Creation Time", 639); } }
        public static string StrFolders { get { return BrandingMgrWin.GetUIString("Folders", 599); } }
        public static string StrFiles { get { return BrandingMgrWin.GetUIString("Files", 640); } }
        public static string StrBrowse { get { return BrandingMgrWin.GetUIString("Browse", 362); } }
        
        public SnapshotsPage(MMCInterface mmc, DisplayBackupSet bs)
        {
            InitializeComponent();
            mMMC = mmc;
            mBackupSet = bs;

        }
       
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

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject clickedElement = e.OriginalSource as DependencyObject;
            if (clickedElement == null)
                return;
            // Walks up from the clicked element to the ListViewItem that holds the
            // DisplaySnapshot.
            for (DependencyObject control = clickedElement; control != null; control = VisualTreeHelper.GetParent(control))
            {
                if (control as ListViewItem != null)
                {
                    ListViewItem selectedForRemoval = control as ListViewItem;
                    DisplaySnapshot selectedSnap = selectedForRemoval.Content as DisplaySnapshot;
                    // Opens the snapshot in a BrowseSnapshotPage as the third page, titled with
                    // its display name, which may be the "Current" caption.
                    mMMC.SetThirdPage("=", selectedSnap.SnapshotName, new BrowseSnapshotPage(mMMC, mBackupSet, selectedSnap));

                    return;
                }
            }
        }


        private void LoadSnapshots()
        {
            List<user.Snapshot> snapshots = mBackupSet.TaskProcessor.EnumerateSnapshots();
            // A null result empties the list and leaves the count label unchanged.
            if (snapshots == null)
            {
                BackupSnapshots.ItemsSource = snapshots;
                return;
            }

            SortedList<DateTime, DisplaySnapshot> sorted = new SortedList<DateTime, DisplaySnapshot>(new DuplicateKeyComparer<DateTime>());
            foreach (user.Snapshot s in snapshots)
            {
                sorted.Add(s.CreateTime, new DisplaySnapshot(s));
            }

            // Values follow the comparer, so the newest snapshot is listed first.
            BackupSnapshots.ItemsSource = sorted.Values;

            if (snapshots != null)
                SnapsshotsCountLabel.Content = BrandingMgrWin.GetUIString("[N] snapshot(s)", 667).Replace("[N]", snapshots.Count.ToString());
        }
    }
}
