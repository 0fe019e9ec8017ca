/*
 * A three-step WPF wizard page that builds one RestoreTask and passes it to RestoreManager. Step
 * one picks a device, a backup set and a snapshot, and the selection handlers copy ids and names
 * into mRestoreTask along the way. Step two shows the snapshot as a checkbox tree of
 * SnapshotTreeItem nodes that load lazily, using the BackupClientAPI and snapshot id that
 * FillRootNode stores. Step three reads the destination and duplicate-file choices, then walks the
 * tree to turn checked and unchecked nodes into restore items and exclusions. Each folder node
 * starts with one dummy child, and that child is replaced by the real contents the first time the
 * folder is expanded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.ComponentModel;
using PelleNex;
using GladBackupLib;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace ClientShell
{
	/// <summary>
	/// Interaction logic for AddRestoreTask.xaml
	/// </summary>
	public partial class AddRestoreTask : Page,MMCDialogPageInterface
	{
		private MMCInterface mMMC = null;
		/// <summary>
		/// mBC and mSnapshotId are set only by FillRootNode and read by TreeViewItem_Expanded, so
		/// they stay null until step two has been entered.
		/// </summary>
		private BackupClientAPI mBC = null;
		private String mSnapshotId = null;
		/// <summary>
		/// A single task per page instance, filled in piece by piece by the handlers; its TaskId is
		/// stamped on every RestoreItem created for it.
		/// </summary>
		private RestoreTask mRestoreTask = new RestoreTask();
		/// <summary>
		/// Set both when a backup set is selected and in FillRootNode; while it is null,
		/// DiscoverOriginalPath leaves items unmapped.
		/// </summary>
		private DisplayBackupSet mDBS = null;
		private ModalWindow mModal;

		public AddRestoreTask(MMCInterface mmc)
		{
			InitializeComponent();
			DataContext = MMCStyleBase.StyleContext;
			mMMC = mmc;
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
		/// The order of each list is part of the contract: Step3ContinueBtn_Click maps
		/// SelectedIndex 0 to 3 onto enum values, and LocationList_SelectionChanged treats index 3
		/// as the custom-folder case. Defaults are Downloads (1) and renaming the existing file
		/// (0).
		/// </summary>
		public void OnBeforePageShow()
		{
			LoadDeviceList();
			List<user.NamedValue> locList = new List<user.NamedValue>();
			locList.Add(new user.NamedValue("Original location", ""));
			locList.Add(new user.NamedValue("Downloads", ""));
			locList.Add(new user.NamedValue("Desktop", ""));
			locList.Add(new user.NamedValue("Other location", ""));
			LocationList.ItemsSource = locList;
			LocationList.SelectedIndex = 1;
			List<user.NamedValue> dupList = new List<user.NamedValue>();
			dupList.Add(new user.NamedValue("Rename existing file", ""));
			dupList.Add(new user.NamedValue("Rename retored file", ""));
			dupList.Add(new user.NamedValue("Overwrite", ""));
			dupList.Add(new user.NamedValue("Skip", ""));
			DupActionList.ItemsSource = dupList;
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


		/// <summary>
		/// TreeView item expanded event.If the snapshot tree item's data hasn't been 
		/// loaded yet,call LoadTree method.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
		{
			// OriginalSource is the item that was actually expanded, not an ancestor the routed
			// event passed through.
			TreeViewItem source = e.OriginalSource as TreeViewItem;
			SnapshotTreeItem stitem = null;
			if (source != null)
			{
				stitem = source.DataContext as SnapshotTreeItem;
			} 
			
			// LoadTree returns early once the children are loaded, so expanding the same folder
			// again does not fetch it twice.
			if (stitem!=null) 
				stitem.LoadTree(mBC,mSnapshotId);
		}

		/// <summary>
		/// The event handler for CheckBox checked event.This event will check down the check mark
		/// to all its children when its check mark is checked.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Folder_Included(object sender, RoutedEventArgs e)
		{
			// Only children already loaded are updated; children loaded later pick up the parent's
			// Included value through LoadTree.
			SnapshotTreeItem folderItem = GetEventTreeFolderItem(e);
			if (folderItem == null) return;

			folderItem.IncludeChild();
		}

		/// <summary>
		/// The event handler for CheckBox Unchecked event.This event will uncheck all check marks of
		/// all of its children.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Folder_Excluded(object sender, RoutedEventArgs e)
		{
			SnapshotTreeItem folderItem = GetEventTreeFolderItem(e);
			 if (folderItem == null) return;

			 folderItem.ExcludChild();
		}

		/// <summary>
		/// Walks up the visual tree from the element that raised the event, such as the CheckBox,
		/// to the nearest TreeViewItem and returns its bound item. Returns null if there is no
		/// TreeViewItem ancestor.
		/// </summary>
		private SnapshotTreeItem GetEventTreeFolderItem(RoutedEventArgs e)
		{
			DependencyObject source = e.OriginalSource as DependencyObject;
			if(source == null) return null;
			for (DependencyObject dp = source;dp != null;dp = VisualTreeHelper.GetParent(dp))
			{
				if (dp is TreeViewItem)
				{
					TreeViewItem item = dp as TreeViewItem;
					return item.DataContext as SnapshotTreeItem;
				}
			}
			return null;
		}

		private void BrowseFldButton_Click(object sender, RoutedEventArgs e)
		{
			// The chosen folder only goes into LocalPath, which step three copies into
			// OtherLocation.
			using (CommonOpenFileDialog dialog = new CommonOpenFileDialog())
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
		/// FillRootNode clears and rebuilds the tree, so going back to step one and continuing
		/// again discards any checkbox choices.
		/// </summary>
		private void Step1ContinueBtn_Click(object sender, RoutedEventArgs e)
		{
			FolderTree.Visibility = Visibility.Visible;
			Page2Btns.Visibility = Visibility.Visible;

			Page1Btns.Visibility = Visibility.Hidden;
			Page1.Visibility = Visibility.Hidden;
			FillRootNode();
		}
		private void Step2ContinueBtn_Click(object sender, RoutedEventArgs e)
		{
			Page3.Visibility = Visibility.Visible;	
			FolderTree.Visibility = Visibility.Hidden;		
			Page3Btns.Visibility = Visibility.Visible;

			Page2Btns.Visibility = Visibility.Hidden;	
		}
		private void Step2BackBtn_Click(object sender, RoutedEventArgs e)
		{
			Page1.Visibility = Visibility.Visible;	
			Page1Btns.Visibility = Visibility.Visible;
			FolderTree.Visibility = Visibility.Hidden;	

			Page2Btns.Visibility = Visibility.Hidden;	
		}

		private void Step3ContinueBtn_Click(object sender, RoutedEventArgs e)
		{
			// An index outside 0 to 3, such as -1 with nothing selected, leaves the task's current
			// LocationType unchanged; the same holds for RestoreOption below.
			switch (LocationList.SelectedIndex)
			{
				case 0:
					mRestoreTask.LocationType = RestoreLocationType.OriginalLocation;
					break;
				case 1:
					mRestoreTask.LocationType = RestoreLocationType.Downloads;
					break;
				case 2:
					mRestoreTask.LocationType = RestoreLocationType.Desktop;
					break;
				case 3:
					mRestoreTask.LocationType = RestoreLocationType.OtherLocation;
					break;
			}
			switch (DupActionList.SelectedIndex)
			{
				case 0:
					mRestoreTask.RestoreOption = RestoreExistFileOption.RenameExist;
					break;
				case 1:
					mRestoreTask.RestoreOption = RestoreExistFileOption.RenameRestore;
					break;
				case 2:
					mRestoreTask.RestoreOption = RestoreExistFileOption.Overwrite;
					break;
				case 3:
					mRestoreTask.RestoreOption = RestoreExistFileOption.Skip;
					break;
			}
			// Each top-level node starts a walk with no enclosing restore item.
			foreach (SnapshotTreeItem stree in FolderTree.Items)
			{
				DiscoverRestoreItems(mRestoreTask.RestoreItemList, null, stree, null);
			}
			// Copied whatever location type was chosen.
			mRestoreTask.OtherLocation = LocalPath.Text;
			RestoreManager.AddRestoreTask(mRestoreTask, false);
			ParentModal.DialogResult = true;
		}

		/// <summary>
		/// Maps a snapshot path back to the source machine by matching its first segment against
		/// the last segment of each target folder root. Example with a backslash separator: root
		/// "C:\Data\Docs" ends in "Docs"; item "Docs/a/b.txt" becomes "Docs\a\b.txt", matches the
		/// prefix "Docs\" and maps to "C:\Data\Docs\a\b.txt", while the item "Docs" alone maps to
		/// the root. The first match wins, and with no match OriginalPath is left as it was.
		/// </summary>
		private void DiscoverOriginalPath(RestoreItem ri)
		{
			if (mDBS == null)
				return;

			foreach (TargetFolder tf in mDBS.TargetFolders)
			{
				string[] paths = tf.TargetFolderRoot.Split(LocalOSFileSys.PathSeperatorChar);
				string path = ri.ItemPath.Replace("/", "\\");
				// The exact-name test ignores case; the prefix test below is case-sensitive.
				if (String.Compare(path, paths[paths.Length - 1], true) == 0)
				{
					ri.OriginalPath = tf.TargetFolderRoot;
					return;
				}
				else  if (path.StartsWith(paths[paths.Length - 1]+LocalOSFileSys.PathSeperatorChar.ToString()))
				{
					ri.OriginalPath = tf.TargetFolderRoot + path.Substring(paths[paths.Length - 1].Length);
					return;
				}
			}
		}

		/// <summary>
		/// ctf is the restore item of the nearest checked ancestor. The first checked node on a
		/// path becomes a new RestoreItem, and checked nodes beneath it add nothing because the
		/// ancestor already covers them. Unchecked nodes with no checked ancestor are only
		/// descended into, so a checked file under an unchecked folder still becomes an item of its
		/// own. Dummy and disabled nodes cut off their whole subtree.
		/// </summary>
		private void DiscoverRestoreItems(List<RestoreItem> tfs, RestoreItem ctf, SnapshotTreeItem current, SnapshotTreeItem parent)
		{
			if (current.IsDummy) return;
			if (!current.EnableSelect) 
				return;
			if (current.Included)
			{
				if (ctf == null)
				{
					ctf = new RestoreItem(current.OriginalPath, current.IsFolder,this.mRestoreTask.TaskId.ToString());
					DiscoverOriginalPath(ctf);
					tfs.Add(ctf);
				}
			}
			else if (ctf != null)
			{
				// An unchecked node under a checked ancestor becomes an exclusion. Its descendants
				// keep the same ctf, so checked nodes below it are not listed separately.
				ctf.ExcludedItems.Add(new RestoreItem(current.OriginalPath, current.IsFolder,this.mRestoreTask.TaskId.ToString()));
			}
			if (current.Items != null)
				foreach (SnapshotTreeItem stree in current.Items)
					DiscoverRestoreItems(tfs, ctf, stree, current);
		}

		private void Step3BackBtn_Click(object sender, RoutedEventArgs e)
		{
			FolderTree.Visibility = Visibility.Visible;
			Page2Btns.Visibility = Visibility.Visible;
			Page3.Visibility = Visibility.Hidden;	

			Page3Btns.Visibility = Visibility.Hidden;	
		}

		private void LoadDeviceList()
		{
			// A null result and a failed result each show a message and leave DeviceList unbound.
			user.EnumDeviceResult eDevResult = NamespaceAPIBase.XAGetOwnDevices();
			if (eDevResult == null)
			{
				MessageBox.Show("Failed to load device list");
				return;
			}
			if (!eDevResult.Success)
			{
				MessageBox.Show("Failed to load device list:" + eDevResult.Reason);
				return;
			}
			DeviceList.ItemsSource = eDevResult.DeviceList;
		}

		private void LocationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (LocationList.SelectedIndex == 3)
				FolderPickPanel.Visibility = Visibility.Visible;
			else
				FolderPickPanel.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Changing the device hides and empties the snapshot list, because its entries belonged to
		/// the previous device's backup set.
		/// </summary>
		private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			user.GladDBDeviceNode dNode = DeviceList.SelectedItem as user.GladDBDeviceNode;
			if (dNode == null) return;

			BackupSetPanel.Visibility = Visibility.Visible;
			SnapshotSetPanel.Visibility = Visibility.Collapsed;
			SnapshotList.ItemsSource = null;
			mRestoreTask.DeviceId = dNode.InstanceId;
			List<DisplayBackupSet> lvsi = BackupMgr.GetDeviceBackupSets(dNode.InstanceId);
			BackupSetList.ItemsSource = lvsi;
		}

		private void BackupSet_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			DisplayBackupSet selectedValue = BackupSetList.SelectedItem as DisplayBackupSet;
			if (selectedValue == null) return;

			mDBS = selectedValue;

			SnapshotSetPanel.Visibility = Visibility.Visible;
			mRestoreTask.SetId = selectedValue.SetId;
			mRestoreTask.SetName = selectedValue.SetName;

			// This client is used only to enumerate snapshots; FillRootNode creates its own client
			// for browsing.
			BackupClientAPI bc = new BackupClientAPI(ClientOSEnv.AccessPoint,ClientOSEnv.SessionToken,
				selectedValue.DeviceId, selectedValue.SetId.ToString(), selectedValue.SetName);
			user.Result	iResult = bc.Initialize();
			if (iResult == null)
			{
				MessageBox.Show("Failed to retrieve snapshot list");
				return;
			}
			else if (!iResult.Success)
			{
				MessageBox.Show("Failed to retrieve snapshot list:" + iResult.Reason);
				return;
			}

			user.EnumSnapshotResult eResult = bc.EnumerateSnapshots();
			if (eResult == null)
			{
				MessageBox.Show("Failed to retrieve snapshot list");
				return;
			}
			if (!eResult.Success)
			{
				MessageBox.Show("Failed to retrieve snapshot list:" + eResult.Reason);
				return;
			}
			// SortedList throws on equal keys by default; the comparer supplied here is what
			// allows snapshots with the same CreateTime to both be added. Entries are ordered by
			// CreateTime as that comparer defines.
			SortedList<DateTime, DisplaySnapshot> dsList = new SortedList<DateTime, DisplaySnapshot>(new DuplicateKeyComparer<DateTime>());
			foreach (user.Snapshot ss in eResult.Snapshots)
			{
				dsList.Add(ss.CreateTime, new DisplaySnapshot(ss));
			}
			SnapshotList.ItemsSource = dsList.Values;			
		}

		/// <summary>
		/// The tree is cleared first, so any early return (no backup set or snapshot selected, or a
		/// failed call) leaves step two with an empty tree. mBC and mSnapshotId are stored before
		/// Initialize runs.
		/// </summary>
		private void FillRootNode()
		{
			FolderTree.Items.Clear();
			DisplayBackupSet backupSet = BackupSetList.SelectedItem as DisplayBackupSet;
			if (backupSet == null) return;
			DisplaySnapshot selectedSnapshot = SnapshotList.SelectedItem as DisplaySnapshot;
			if (selectedSnapshot == null) return;

			this.mDBS = backupSet;

			BackupClientAPI bc = new BackupClientAPI(ClientOSEnv.AccessPoint,ClientOSEnv.SessionToken,backupSet.DeviceId, backupSet.SetId.ToString(),backupSet.SetName);
			mBC = bc;
			mSnapshotId = selectedSnapshot.SnapshotId;
			mRestoreTask.SnapshotId = selectedSnapshot.SnapshotId;
			mRestoreTask.Snapshotname = selectedSnapshot.SnapshotName;
			user.Result	iResult = bc.Initialize();
			if (iResult == null)
			{
				MessageBox.Show("Failed to browse snapshot");
				return;
			}
			else if (!iResult.Success)
			{
				MessageBox.Show("Failed to browse snapshot:" + iResult.Reason);
				return;
			}

			// An empty path lists the snapshot root. Each entry becomes an unchecked, non-root
			// node whose title, real path and original path are all its key; LoadTree then appends
			// "/" and a key for each deeper level.
			user.DirResult dResult = bc.ListSnapshotDir("", selectedSnapshot.SnapshotId, null, 0, false);
			if (dResult == null)
			{
				MessageBox.Show("Failed to browse snapshot");
				return;
			}
			if (!dResult.Success)
			{
				MessageBox.Show("Failed to browse snapshot:" + dResult.Reason);
				return;
			}
			foreach (user.FileNode dn in dResult.Contents)
			{
				FolderTree.Items.Add(new SnapshotTreeItem(dn.Key, dn.Key, false, false, dn.Key, dn.IsFolder));
			}

		}

	}

	/// <summary>
	/// Item of the tree used to display snapshot... View Model...
	/// </summary>
	public class SnapshotTreeItem : MMCStyleBase, INotifyPropertyChanged
	{
		private bool mIsRoot = false;
		private bool mDummy = true;
		private bool mIsFolder = true;
		/// <summary>
		/// Folders get exactly one dummy child so the tree shows an expander, and LoadTree looks
		/// for exactly that shape. Files get an empty Items collection, so LoadTree returns false
		/// for them.
		/// </summary>
		public SnapshotTreeItem(String title, String rpath, bool included, bool isroot, String opath,bool IsFolder)
		{
			mIsFolder = IsFolder;
			Items = new ObservableCollection<SnapshotTreeItem>();
			if (IsFolder)
				Items.Add(new SnapshotTreeItem());
			this.Title = title;
			this.RealPath = rpath;
			this.Included = included;
			mIsRoot = isroot;
			mDummy = false;
			OriginalPath = opath;
			EnableSelect = true;
		}

		public String ItemIcon
		{
			get
			{
				// Folders use a fixed marker; file icons are derived from the title.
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
		/// Builds the "Loading..." placeholder. Items stays null here, which works because
		/// DiscoverRestoreItems returns on dummies before reading Items, and IncludeChild and
		/// ExcludChild skip them.
		/// </summary>
		public SnapshotTreeItem()
		{
			mDummy = true;
			this.Title = BrandingMgrWin.GetUIString("Loading...",113);
			this.RealPath = "";
			this.Included = false;
			this.EnableSelect = true;
		}

		/// <summary>
		/// Recurses through loaded, non-dummy descendants; each Included change raises
		/// PropertyChanged so bound checkboxes refresh.
		/// </summary>
		public void ExcludChild()
		{
			foreach (SnapshotTreeItem item in Items)
			{
				if (!item.IsDummy)
				{
					item.Included = false;
					item.ExcludChild();
				}
			}
		}

		public void IncludeChild()
		{
			foreach (SnapshotTreeItem item in Items)
			{
				if (!item.IsDummy)
				{
					item.Included = true;
					item.IncludeChild();
				}
			}
		}

		/// <summary>
		/// Load the content of the snapshot
		/// </summary>
		/// <param name="bc"></param>
		/// <param name="SnapshotId"></param>
		/// <returns></returns>
		public bool LoadTree(BackupClientAPI bc, String SnapshotId)
		{
			// Runs only when the sole child is the dummy. The dummy is removed before the fetch,
			// so after a failure the folder stays empty, and later calls return false at once
			// because Count is 0. Example: RealPath "Docs" with child key "a" gives the child path
			// "Docs/a".
			if (this.Items.Count != 1) return false;
			if (!this.Items[0].IsDummy) return false;

			this.Items.RemoveAt(0);
			user.DirResult eResult = bc.ListSnapshotDir(RealPath, SnapshotId, null, 0,false);
			if (eResult == null)
			{
				return false;
			}
			if (!eResult.Success)
			{
				return false;
			}
			if (eResult.Contents==null||eResult.Contents.Count==0)
			{
				return true;
			}
			foreach (user.FileNode fn in eResult.Contents)
			{
				String rp = RealPath + "/" + fn.Key;
				// New children take the parent's Included value, so contents loaded under a
				// checked folder appear checked.
				SnapshotTreeItem sitem = new SnapshotTreeItem(fn.Key, rp, Included, false, rp, fn.IsFolder);
				Items.Add(sitem);
			}
			return true;
		}

		//Title for display...
		public String Title
		{
			get;
			set;
		}

		//Dir... Real Path for the server..
		public String RealPath
		{
			get;
			set;
		}

		public String OriginalPath
		{
			get;
			set;
		}

		public event PropertyChangedEventHandler PropertyChanged;
		//bind to checkbox IsChecked proprt...
		private bool mIncluded = true;
		public bool Included
		{
			get
			{
				return mIncluded;

			}

			set
			{
				// The event is raised only when the value actually changes, which stops redundant
				// checkbox updates.
				if (value != mIncluded)
				{
					mIncluded = value;
					NotifyPropertyChanged("Included");
				}
			}
		}

		//Root Dir don't want to show those check box
		public Visibility CheckVisible
		{
			// Every node built by FillRootNode and LoadTree passes false for isroot, so those
			// nodes show their checkbox.
			get
			{
				if (mIsRoot)
					return Visibility.Hidden;
				else
					return Visibility.Visible;
			}
		}

		//UI Dummy Node...
		public bool IsDummy
		{
			//UI Can Display the "Loading..."
			get
			{
				return mDummy;
			}

			set
			{
				mDummy = value;
			}
		}

		public bool EnableSelect
		{
			get;
			set;
		}




		//One Node collection...
		public ObservableCollection<SnapshotTreeItem> Items
		{
			get;
			set;
		}

		/// <summary>
		/// CallerMemberName fills in the property name when no argument is given; Included passes
		/// its name explicitly.
		/// </summary>
		private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
