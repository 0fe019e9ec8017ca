/*
 * A three-step WPF wizard page that builds a restore job from a backup snapshot and posts it to
 * the client control endpoint. Step 1 picks a device, one of its backup sets and one of the set's
 * snapshots; each selection loads the choices for the next. Step 2 shows the snapshot's top-level
 * entries as SnapshotTreeItem nodes, loads each folder's contents the first time it is expanded,
 * and cascades include/exclude choices down the tree. Step 3 sets the target location and how
 * existing files are handled, then walks the tree into restore items, serializes the job and
 * closes the dialog. mRestoreTask collects fields across all three steps, and FillRootNode must
 * run before any folder expansion because it sets mBC and mSnapshotId.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using ClientShell;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using user;
using PelleNex;
using GladBackupLib;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace DesktopAgent
{
    /// <summary>
    /// addrestoretask.xaml 的交互逻辑
    /// </summary>
    public partial class AddRestoreTask : Page, MMCDialogPageInterface
    {
        private MMCPageHostWndInterface mMMC = null;
        private ModalWindow mModal;
        /// <summary>
        /// Set by FillRootNode when step 2 opens; TreeViewItem_Expanded passes both to LoadTree, so
        /// folder expansion depends on FillRootNode having run first.
        /// </summary>
        private BackupClientAPI mBC = null;
        private string mSnapshotId = null;
        /// <summary>
        /// Filled piecewise: DeviceId when a device is selected, SetId/SetName when a backup set is
        /// selected, snapshot id and name in FillRootNode, and options, items and other location in
        /// Step3ContinueBtn_Click.
        /// </summary>
        RestoreTask mRestoreTask = new RestoreTask();
        /// <summary>
        /// The selected backup set; DiscoverOriginalPath uses its TargetFolders to map snapshot
        /// paths back to source paths.
        /// </summary>
        private DisplayBackupSet mDBS = null;

        public AddRestoreTask()
        {
            InitializeComponent();
            DataContext = BrandingMgr.StyleContext;
        }

        public ModalWindow ParentModal
        {
            get
            {
                return mModal;
            }
            set
            {
                mModal = value;
            }
        }

        /// <summary>
        /// Reloads devices and rebuilds both option lists each time the page is shown. The entry
        /// order matters: Step3ContinueBtn_Click maps the selected index to enum values, and
        /// LocationList_SelectionChanged treats index 1 as the folder-picking choice.
        /// </summary>
        public void OnBeforePageShow()
        {
            LoadDeviceList();

            List<NamedValue> src = new List<NamedValue>();
            src.Add(new NamedValue("Original location", ""));
            src.Add(new NamedValue("Other location", ""));
            LocationList.ItemsSource = src;
            LocationList.SelectedIndex = 0;

            List<NamedValue> dup = new List<NamedValue>();
            dup.Add(new NamedValue("Rename existing file", ""));
            dup.Add(new NamedValue("Rename retored file", ""));
            dup.Add(new NamedValue("Overwrite", ""));
            dup.Add(new NamedValue("Skip", ""));
            DupActionList.ItemsSource = dup;
            DupActionList.SelectedIndex = 0;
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
        /// Expanded is a routed event that bubbles through the nested items, so OriginalSource, not
        /// sender, identifies the folder actually expanded. LoadTree returns without a request once
        /// the folder's dummy child has been replaced, so re-expanding is cheap.
        /// </summary>
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            var originalSource = e.OriginalSource as TreeViewItem;
            SnapshotTreeItem eti = null;
            if (originalSource != null)
            {
                eti = originalSource.DataContext as SnapshotTreeItem;
            }
            if (eti != null)
                eti.LoadTree(mBC, mSnapshotId);
        }

        /// <summary>
        /// Only the descendants of the clicked node are changed here; the node's own Included value
        /// is not set by this handler.
        /// </summary>
        private void Folder_Included(object sender, RoutedEventArgs e)
        {
            SnapshotTreeItem p = GetEventTreeFolderItem(e);
            if (p == null)
                return;

            p.IncludeChild();
        }

        private void Folder_Excluded(object sender, RoutedEventArgs e)
        {
            SnapshotTreeItem p = GetEventTreeFolderItem(e);
            if (p == null)
                return;
            p.ExcludChild();
        }

        /// <summary>
        /// Walks up the visual tree from the element that raised the event to the nearest enclosing
        /// TreeViewItem and returns its data item. Returns null when there is no such ancestor or
        /// its DataContext is not a SnapshotTreeItem.
        /// </summary>
        private SnapshotTreeItem GetEventTreeFolderItem(RoutedEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            if (originalSource != null)
            {
                for (DependencyObject snd = originalSource; snd != null; snd = VisualTreeHelper.GetParent(snd))
                {
                    if (snd is TreeViewItem)
                    {
                        TreeViewItem tp = snd as TreeViewItem;
                        return tp.DataContext as SnapshotTreeItem;
                    }
                }
            }

            return null;
        }

        private void BrowseFldButton_Click(object sender, RoutedEventArgs e)
        {
            // Folder picker from the Windows API Code Pack; cancelling leaves LocalPath unchanged.
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                CommonFileDialogResult result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    LocalPath.Text = dialog.FileName;
                }
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ParentModal.DialogResult = false;
        }

        /// <summary>
        /// FillRootNode clears and rebuilds the tree on every call, so going back to step 1 and
        /// continuing again discards earlier include/exclude choices.
        /// </summary>
        private void Step1ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            FolderTree.Visibility = Visibility.Visible;
            Page2Btns.Visibility = Visibility.Visible;
            Page1Btns.Visibility = Visibility.Collapsed;
            Page1.Visibility = Visibility.Collapsed;

            FillRootNode();
        }

        private void Step2ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            Page3.Visibility = Visibility.Visible;
            FolderTree.Visibility = Visibility.Collapsed;
            Page3Btns.Visibility = Visibility.Visible;
            Page2Btns.Visibility = Visibility.Collapsed;
        }

        private void Step2BackBtn_Click(object sender, RoutedEventArgs e)
        {
            Page1.Visibility = Visibility.Visible;
            Page1Btns.Visibility = Visibility.Visible;
            FolderTree.Visibility = Visibility.Collapsed;
            Page2Btns.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Maps list positions to enum values; for example, DupActionList index 2 becomes
        /// Overwrite. An index not listed in a switch leaves the previous value on mRestoreTask.
        /// </summary>
        private void Step3ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            switch (LocationList.SelectedIndex)
            {
                case 0:
                    mRestoreTask.LocationType = RestoreLocationType.Original;
                    break;
                case 1:
                    mRestoreTask.LocationType = RestoreLocationType.Other;
                    break;
                case 2:
                    mRestoreTask.LocationType = RestoreLocationType.NewFolder;
                    break;
                case 3:
                    mRestoreTask.LocationType = RestoreLocationType.Other;
                    break;
            }

            switch (DupActionList.SelectedIndex)
            {
                case 0:
                    mRestoreTask.RestoreOption = RestoreExistFileOption.RenameOldFile;
                    break;
                case 1:
                    mRestoreTask.RestoreOption = RestoreExistFileOption.RenameNewFile;
                    break;
                case 2:
                    mRestoreTask.RestoreOption = RestoreExistFileOption.Overwrite;
                    break;
                case 3:
                    mRestoreTask.RestoreOption = RestoreExistFileOption.Skip;
                    break;
            }

            // Each top-level node starts a walk with no enclosing restore item.
            foreach (SnapshotTreeItem p in FolderTree.Items)
            {
                DiscoverRestoreItems(mRestoreTask.RestoreItemList, null, p, null);
            }

            // Copied whatever location type was chosen.
            mRestoreTask.OtherLocation = LocalPath.Text;
            // The job is sent as lines: device id, then "set id|set name", then "snapshot
            // id|snapshot name", then "location type|existing-file option|other location", then
            // one line per restore item. Each item line holds its path, '|' and its original path,
            // then '|' and each excluded path.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(mRestoreTask.DeviceId);
            sb.AppendLine(mRestoreTask.SetId + "|" + mRestoreTask.SetName);
            sb.AppendLine(mRestoreTask.SnapshotId + "|" + mRestoreTask.Snapshotname);
            // The enum members go out as their integer values, not their names, so the receiving
            // side depends on the enums' numbering.
            sb.AppendLine(((int)mRestoreTask.LocationType) + "|" + ((int)mRestoreTask.RestoreOption) + "|" + mRestoreTask.OtherLocation);
            foreach (RestoreItem ri in mRestoreTask.RestoreItemList)
            {
                // Example line: "Docs/Reports|C:\Users\Docs\Reports|Docs/Reports/tmp" for one item
                // with one excluded path.
                sb.Append(ri.ItemPath);
                sb.Append("|" + ri.OriginalPath);
                foreach (RestoreItem excludedRi in ri.ExcludedItems)
                {
                    sb.Append("|" + excludedRi.ItemPath);
                }
                sb.AppendLine("");
            }


            // Base64 over UTF-8 bytes carries the line breaks and any non-ASCII path characters as
            // plain ASCII text in the request body.
            string content = Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));

            ClientRequest.PostRequest("/clientctrl/addrestoretask", content);
            ParentModal.DialogResult = true;
        }

        /// <summary>
        /// For each target folder, compares the item path, with '/' turned into '\', against the
        /// last segment of the folder root. Example: root "C:\Users\Docs" has the segment "Docs";
        /// item "Docs/Reports/a.txt" becomes "Docs\Reports\a.txt", starts with "Docs\", and maps to
        /// "C:\Users\Docs\Reports\a.txt". An item equal to the segment, ignoring case, maps to the
        /// root itself. The first match wins; with no match OriginalPath is left as it was.
        /// </summary>
        private void DiscoverOriginalPath(RestoreItem ri)
        {
            if (mDBS == null || mDBS.TargetFolders == null)
                return;

            foreach (TargetFolder tf in mDBS.TargetFolders)
            {
                var ar = tf.TargetFolderRoot.Split(new char[] { '\\' });
                string rword = ri.ItemPath.Replace("/", "\\");
                if (String.Compare(rword, ar[ar.Length - 1], true) == 0)
                {
                    // Backed item is one of the split root
                    ri.OriginalPath = tf.TargetFolderRoot;
                    return;
                }

                // Unlike the equality test above, this prefix test does not ignore case.
                if (rword.StartsWith(ar[ar.Length - 1] + "\\"))
                {
                    ri.OriginalPath = tf.TargetFolderRoot + rword.Substring(ar[ar.Length - 1].Length);
                    return;
                }
            }
        }

        /// <summary>
        /// Depth-first walk in which ctf is the restore item of the nearest included ancestor. An
        /// included node without one becomes a new top-level item; included nodes under it are
        /// covered by it. Excluded nodes under it are recorded as its exclusions. Excluded nodes
        /// without one add nothing, but their children are still visited. Example: X excluded, X/Y
        /// included, X/Y/Z excluded gives one item X/Y with the exclusion X/Y/Z.
        /// </summary>
        private void DiscoverRestoreItems(List<RestoreItem> tfs, RestoreItem ctf, SnapshotTreeItem current, SnapshotTreeItem parent)
        {
            // Dummy children and non-selectable nodes are skipped together with their whole
            // subtree; dummies have no Items collection anyway.
            if (current.IsDummy || current.EnableSelect == false)
                return;

            if (current.Included)
            {
                if (ctf == null)
                {
                    ctf = new RestoreItem(current.OriginalPath,
                        current.IsFolder, mRestoreTask.TaskId.ToString());
                    DiscoverOriginalPath(ctf);
                    tfs.Add(ctf);
                }
            }
            else
            {
                if (ctf != null)
                {
                    ctf.ExcludedItems.Add(new RestoreItem(current.OriginalPath,
                        current.IsFolder, mRestoreTask.TaskId.ToString()));
                }
            }

            if (current.Items == null)
                return;

            foreach (SnapshotTreeItem ti in current.Items)
                DiscoverRestoreItems(tfs, ctf, ti, current);
        }

        private void Step3BackBtn_Click(object sender, RoutedEventArgs e)
        {
            FolderTree.Visibility = Visibility.Visible;
            Page2Btns.Visibility = Visibility.Visible;
            Page3.Visibility = Visibility.Collapsed;
            Page3Btns.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A null result means the request itself failed; an unsuccessful result carries a reason.
        /// In either case the device list keeps its previous contents.
        /// </summary>
        private void LoadDeviceList()
        {
            EnumDeviceResult result = ClientRequest.GetOwnDevices();

            if (result == null)
            {
                MessageBox.Show("Failed to load device list");
            }
            else if (!result.Success)
            {
                MessageBox.Show("Failed to load device list:" + result.Reason);
            }
            else
                DeviceList.ItemsSource = result.DeviceList;
        }

        /// <summary>
        /// Index 1 is "Other location", the only choice that needs a target folder.
        /// </summary>
        private void LocationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LocationList.SelectedIndex == 1)
                FolderPickPanel.Visibility = Visibility.Visible;
            else
                FolderPickPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the snapshot panel and clears its list so snapshots of the previously chosen
        /// device cannot stay visible while the new device's backup sets load.
        /// </summary>
        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GladDBDeviceNode device = DeviceList.SelectedItem as GladDBDeviceNode;
            if (device == null)
                return;

            BackupSetPanel.Visibility = Visibility.Visible;
            SnapshotSetPanel.Visibility = Visibility.Hidden;

            SnapshotList.ItemsSource = null;
            mRestoreTask.DeviceId = device.InstanceId;
            List<DisplayBackupSet> lst = BackupMgr.GetDeviceBackupSets(device.InstanceId);
            BackupSetList.ItemsSource = lst;

        }

        /// <summary>
        /// Records the set on mRestoreTask and lists its snapshots ordered by creation time.
        /// SortedList.Add throws when the comparer reports a key equal to an existing one, so
        /// handling of equal CreateTime values rests on DuplicateKeyComparer.
        /// </summary>
        private void BackupSet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DisplayBackupSet instance = BackupSetList.SelectedItem as DisplayBackupSet;
            if (instance == null)
                return;
            mDBS = instance;
            SnapshotSetPanel.Visibility = Visibility.Visible;

            mRestoreTask.SetId = instance.SetId;
            mRestoreTask.SetName = instance.SetName;
            List<Snapshot> r = ClientRequest.GetDeviceBackupSetSnapshots(instance.DeviceId,instance.SetId.ToString(),
                instance.SetName);
            if (r == null)
            {
                MessageBox.Show("Failed to retrieve snapshot list");
                return;
            }

            SortedList<DateTime, DisplaySnapshot> snapshots = new SortedList<DateTime, DisplaySnapshot>(new DuplicateKeyComparer<DateTime>());

            foreach (Snapshot snap in r)
            {
                snapshots.Add(snap.CreateTime, new DisplaySnapshot(snap));
            }
            SnapshotList.ItemsSource = snapshots.Values;
        }


        /// <summary>
        /// Clears the tree first, then lists the root of the selected snapshot (empty path) and
        /// adds one node per entry. If no backup set or snapshot is selected, the tree stays empty
        /// and mBC keeps any earlier value.
        /// </summary>
        private void FillRootNode()
        {
            FolderTree.Items.Clear();

            DisplayBackupSet instance = BackupSetList.SelectedItem as DisplayBackupSet;
            if (instance == null)
                return;

            DisplaySnapshot snap = SnapshotList.SelectedItem as DisplaySnapshot;
            if (snap == null)
                return;

            mDBS = instance;
            BackupClientAPI bc = new BackupClientAPI("", "", instance.DeviceId, instance.SetId.ToString(),
                instance.SetName);
            mBC = bc;
            mSnapshotId = snap.SnapshotId;
            mRestoreTask.SnapshotId = snap.SnapshotId;
            mRestoreTask.Snapshotname = snap.SnapshotName;

            DirResult r = ClientRequest.ListDeviecSnapshotDir(mBC.mInstanceId,
                mBC.mSetId, mBC.mSetName, "", snap.SnapshotId, null,0, false);
            if (r == null)
            {
                MessageBox.Show("Failed to browse snapshot");
                return;
            }

            if (!r.Success)
            {
                MessageBox.Show("Failed to browse snapshot:" + r.Reason);
                return;
            }

            foreach (FileNode fn in r.Contents)
            {
                // Top-level nodes use the entry key as title, real path and original path, start
                // unchecked, and pass isroot false, so their checkboxes are shown.
                FolderTree.Items.Add(new SnapshotTreeItem(fn.Key, fn.Key, false, false, fn.Key, fn.IsFolder));
            }
        }
    }

    /// <summary>
    /// Model for the treeview on add restore task page.
    /// </summary>
    public class SnapshotTreeItem : BrandingMgr, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A root node hides its checkbox through CheckVisible.
        /// </summary>
        private bool mIsRoot = false;
        /// <summary>
        /// True only for the placeholder child created by the parameterless constructor; the full
        /// constructor sets it to false.
        /// </summary>
        private bool mDummy = true;
        private bool mIsFolder = true;
        private bool mIncluded = true;
        /// <summary>
        /// A folder gets a single dummy child so the tree shows an expander before its contents are
        /// known; LoadTree swaps that child for the real entries.
        /// </summary>
        public SnapshotTreeItem(string title, string rpath, bool included, bool isroot,string opath, bool IsFolder)
        {
            mIsFolder = IsFolder;
            Items = new ObservableCollection<SnapshotTreeItem>();
            if (IsFolder)
                Items.Add(new SnapshotTreeItem());

            Title = title;
            RealPath = rpath;
            Included = included;
            mIsRoot = isroot;
            mDummy = false;
            OriginalPath = opath;
            EnableSelect = true;
        }

        /// <summary>
        /// Dummy node shown as a localized loading label. Its Items stays null, which is why
        /// ExcludChild, IncludeChild and DiscoverRestoreItems check IsDummy before touching
        /// children.
        /// </summary>
        public SnapshotTreeItem()
        {
            mDummy = true;
            Title = GetUIString("Loading...", 113);
            RealPath = "";
            Included = false;
            EnableSelect = true;
        }

        /// <summary>
        /// Folders get a fixed glyph string; files get an icon chosen from their name by
        /// CommonUtilsShared.GetFileIcon.
        /// </summary>
        public string ItemIcon
        {
            get
            {
                if (mIsFolder)
                    return "#";
                else
                    return CommonUtilsShared.GetFileIcon(Title);
            }
        }

        public bool IsFolder
        {
            get
            {
                return mIsFolder;
            }
        }

        /// <summary>
        /// Recursively unchecks every loaded descendant. A folder that was never expanded still
        /// holds only its dummy, and its real children take the parent's Included value when
        /// LoadTree creates them later.
        /// </summary>
        public void ExcludChild()
        {
            foreach (SnapshotTreeItem ti in Items)
            {
                if (!ti.IsDummy)
                {
                    ti.Included = false;
                    ti.ExcludChild();
                }
            }
        }

        public void IncludeChild()
        {
            foreach (SnapshotTreeItem ti in Items)
            {
                if (!ti.IsDummy)
                {
                    ti.Included = true;
                    ti.IncludeChild();
                }
            }
        }

        /// <summary>
        /// Loads only while the single child is the dummy, which in practice means the first
        /// expansion. The dummy is removed before the request, so after a failed request the folder
        /// is left with no children and later expansions do not retry, because the count check no
        /// longer passes.
        /// </summary>
        public bool LoadTree(BackupClientAPI bc, string SnapshotId)
        {
            if (Items.Count != 1)
                return false;
            if (!Items[0].IsDummy)
                return false;
            Items.RemoveAt(0);

            DirResult r = ClientRequest.ListDeviecSnapshotDir(bc.mInstanceId,
                bc.mSetId, bc.mSetName, RealPath, SnapshotId, null, 0, false);
            Result result = new Result();

            if (r == null)
            {
                return false;
            }
            if (!r.Success)
            {
                return false;
            }

            // An empty folder still counts as loaded, with no children and no expander content.
            if (r.Contents == null || r.Contents.Count == 0)
            {
                return true;
            }

            foreach (FileNode fn in r.Contents)
            {
                // Paths are joined with '/'. For example, "Docs" plus "a.txt" gives "Docs/a.txt",
                // used as both real and original path, and children inherit the parent's current
                // Included state.
                string rpath = RealPath + "/" + fn.Key;
                SnapshotTreeItem ti = new SnapshotTreeItem(fn.Key, rpath, Included,false,rpath,fn.IsFolder);
                Items.Add(ti);
            }

            return true;
        }

        public string Title
        {
            get; set;
        }

        public string RealPath
        {
            get; set;
        }

        public string OriginalPath
        {
            get;set;
        }

        /// <summary>
        /// Raises PropertyChanged only on an actual change, so bound checkboxes update when
        /// ExcludChild or IncludeChild flips descendants.
        /// </summary>
        public bool Included
        {
            get
            {
                return mIncluded;
            }
            set
            {
                if (value != mIncluded)
                {
                    mIncluded = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public Visibility CheckVisible
        {
            get
            {
                if (mIsRoot)
                    return Visibility.Collapsed;
                else return Visibility.Visible;
            }
        }

        public bool IsDummy
        {
            get
            {
                return mDummy;
            }set
            {
                mDummy = value;
            }
        }

        public bool EnableSelect
        {
            get; set;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, "Included" here, without a string
        /// literal.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Observable so the tree view updates as LoadTree removes the dummy and adds children;
        /// null only on dummy nodes.
        /// </summary>
        public ObservableCollection<SnapshotTreeItem> Items
        {
            get; set;
        }
    }
}
