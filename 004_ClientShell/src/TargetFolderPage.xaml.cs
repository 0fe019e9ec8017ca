/*
 * A dialog page with two modes, chosen by whether a TargetFolder was passed in. Without one, it
 * lists user folders and ready fixed drives, and Apply turns the checked folders into new target
 * folders of the backup set. With one, it shows only that target's root, and Apply replaces the
 * target's exclude list with the unchecked folders. Expanding a node loads its subfolders, and the
 * check and uncheck handlers pass the new state down. Each handler passes mTargetFolder != null as
 * EditMode, so the tree rules match the mode.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNex;

namespace ClientShell
{
    public partial class TargetFolderPage : Page, MMCDialogPageInterface
    {
        // ----------------------------------------
        // variables
        // ----------------------------------------
        private GladBackupLib.TargetFolder mTargetFolder = null;
        private ModalWindow mModal = null;
        private MMCInterface mMMC = null;
        private GladBackupLib.BackupSet mBackupSet = null;

        // ----------------------------------------
        // constructor / destructor
        // ----------------------------------------
        public TargetFolderPage(MMCInterface mmc, GladBackupLib.TargetFolder tf, GladBackupLib.BackupSet bs)
        {
            InitializeComponent();
            this.DataContext = MMCStyleBase.StyleContext;
            mTargetFolder = tf;
            mMMC = mmc;
            mBackupSet = bs;
            FillRootNode();
            LocalizePage();
        }

        private void LocalizePage()
        {
            SaveBtn.Content = BrandingMgrWin.GetUIString("Apply", 279);
            CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
        }


        // ----------------------------------------
        // Property accessors
        // ----------------------------------------
        public ModalWindow ParentModal
        {
            set { this.mModal = value; }
            get { return this.mModal; }
        }

        // ----------------------------------------
        // Standard callbacks
        // ----------------------------------------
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

        
        // ----------------------------------------
        // Tree callbacks
        // ----------------------------------------
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded bubbles, so this one handler also sees nested items, and OriginalSource is
            // the item that was actually expanded.
            TreeViewItem tvi = e.OriginalSource as TreeViewItem;
            FolderTreeItem fti = null;

            if (tvi != null)
                fti = tvi.DataContext as FolderTreeItem;
            if (fti != null)
                fti.LoadTree(mTargetFolder, mBackupSet);
        }

        private void Folder_Included(object sender, RoutedEventArgs e)
        {
            FolderTreeItem fti = GetEventTreeFolderItem(e);
            if (fti == null) return;
            // In edit mode the children are rebuilt from disk as all included; when adding
            // targets, only the loaded children are checked.
            fti.IncludeChild(mTargetFolder != null);
        }

        private void Folder_Excluded(object sender, RoutedEventArgs e)
        {
            FolderTreeItem fti = GetEventTreeFolderItem(e);
            if (fti == null) return;
            // In edit mode the children are removed; when adding targets, the loaded children are
            // unchecked one by one.
            fti.ExcludChild(mTargetFolder != null);
        }

        // ----------------------------------------
        // Button callback
        // ----------------------------------------
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ParentModal.DialogResult = false;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The mode set in the constructor decides which of the two saves runs, and
            // DialogResult closes the window afterwards.
            if (mTargetFolder != null)
                SaveExcludedFolders();
            else
                AddTargetFolders();
            ParentModal.DialogResult = true;
        }


        // ----------------------------------------
        // Internal methods
        // ----------------------------------------
        private void FillRootNode()
        {
            if (mTargetFolder == null)
            {
                // RealPath is the resolved folder, but OriginalPath holds a literal token that
                // becomes the target's path in DiscoverTargetFolders.
                FolderTree.Items.Add(new FolderTreeItem("Desktop Folder", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false, false, "<Desktop>"));
                FolderTree.Items.Add(new FolderTreeItem("Documents Folder", Environment.GetFolderPath(Environment.SpecialFolder.Personal), false, false, "<Document>"));
                FolderTree.Items.Add(new FolderTreeItem("Video Folder", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), false, false, "<Video>"));
                FolderTree.Items.Add(new FolderTreeItem("Music Folder", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), false, false, "<Music>"));
                FolderTree.Items.Add(new FolderTreeItem("Favorites Folder", Environment.GetFolderPath(Environment.SpecialFolder.Favorites), false, false, "<Fav>"));
                FolderTree.Items.Add(new FolderTreeItem("Picture Folder", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), false, false, "<Picture>"));

                // for creating backup set
                // list drives instead
                System.IO.DriveInfo[] df = System.IO.DriveInfo.GetDrives();
                foreach (System.IO.DriveInfo drive in df)
                {
                    if (drive.IsReady == true && drive.DriveType == System.IO.DriveType.Fixed)
                    {
                        // Drive names lose their trailing backslash, so "C:\" gives title "Drive
                        // C:" and path "C:", and children join as "C:\Users".
                        string t = string.Format("Drive {0}", drive.Name.TrimEnd('\\'));
                        FolderTree.Items.Add(new FolderTreeItem(t, drive.Name.TrimEnd('\\'), false, false, drive.Name.TrimEnd('\\')));
                    }
                }
                // update its status according to the target folders
                foreach (FolderTreeItem fti in FolderTree.Items)
                {
                    // mBackupSet must be non-null in this mode; roots that are already targets are
                    // shown checked, emptied and locked.
                    if (mBackupSet.IsIncludedAsTargetFolder(fti.RealPath))
                    {
                        fti.Included = true;
                        fti.ExcludChild(true);
                        fti.EnableSelect = false;
                    }
                }
            }
            else
            {
                // The single root is created with isroot true, so its checkbox is hidden and it
                // cannot be unchecked as a whole.
                FolderTree.Items.Add(new FolderTreeItem(mTargetFolder.DisplayName, mTargetFolder.TargetFolderRoot, true, true, mTargetFolder.OriginalTargetFolderRoot));
            }
        }

        private FolderTreeItem GetEventTreeFolderItem(RoutedEventArgs e)
        {
            // get tree folder item
            DependencyObject o = e.OriginalSource as DependencyObject;
            if (o != null)
            {
                // The walk climbs the visual tree from the clicked element, such as a checkbox, to
                // the nearest TreeViewItem, whose DataContext is the node.
                for (DependencyObject s = o; s != null; s = VisualTreeHelper.GetParent(s))
                {
                    if (s is TreeViewItem)
                    {
                        TreeViewItem tvi = s as TreeViewItem;
                        return tvi.DataContext as FolderTreeItem;
                    }
                }
            }
            return null;
        }

        private TreeViewItem GetEventTreeItem(RoutedEventArgs e)
        {
            // get tree folder item
            DependencyObject o = e.OriginalSource as DependencyObject;
            if (o != null)
            {
                // This is the same climb as GetEventTreeFolderItem, but it returns the
                // TreeViewItem itself instead of its data.
                for (DependencyObject s = o; s != null; s = VisualTreeHelper.GetParent(s))
                {
                    if (s is TreeViewItem)
                    {
                        return s as TreeViewItem;
                    }
                }
            }
            return null;
        }

        private void AddTargetFolders()
        {
            List<GladBackupLib.TargetFolder> tfs = new List<GladBackupLib.TargetFolder>();
            foreach (FolderTreeItem fti in FolderTree.Items)
            {
                DiscoverTargetFolders(tfs, null, fti, null);
            }
            // AddTargetFolders on the backup set is called only when at least one checked folder
            // was found.
            if (tfs.Count != 0)
                mBackupSet.AddTargetFolders(tfs, false);
        }

        /// <summary>
        /// This is a depth-first walk. ctf is the TargetFolder of the nearest included ancestor.
        /// The first included item on a path creates one, and unchecked items below it become its
        /// excludes. Unchecked items with no included ancestor add nothing. So does an included
        /// item under a target, unless it lies beneath an excluded one: that starts a target of
        /// its own. Dummies, locked items and their subtrees are skipped.
        /// </summary>
        private void DiscoverTargetFolders(List<GladBackupLib.TargetFolder> tfs, GladBackupLib.TargetFolder ctf, FolderTreeItem current, FolderTreeItem parent)
        {
            if (current.IsDummy || !current.EnableSelect)
                return;
            // For example, checked Documents, unchecked Documents\Old and checked
            // Documents\Old\Keep give a target Documents that excludes Old, plus a target Keep.
            if (current.Included)
            {
                if (ctf == null)
                {
                    ctf = new GladBackupLib.TargetFolder(current.OriginalPath, mBackupSet);
                    tfs.Add(ctf);
                }
            }
            else
            {
                if (ctf != null)
                    ctf.AddExcludeFolder(current.OriginalPath);
                // Clearing ctf makes checked folders below this one start their own targets
                // instead of joining the outer one.
                ctf = null;
            }
            if (current.Items == null)
                return;
            foreach (FolderTreeItem fti in current.Items)
                DiscoverTargetFolders(tfs, ctf, fti, current);
        }

        private void SaveExcludedFolders()
        {
            List<string> efs = new List<string>();

            // The edit-mode tree has exactly one root, added by FillRootNode, so index zero is the
            // target's root.
            FolderTreeItem rootfti = FolderTree.Items[0] as FolderTreeItem;
            if (rootfti != null)
            {
                GetExcludedFolders(rootfti, efs);
                // The whole exclude list is replaced, so folders that were checked again drop out
                // of it.
                mTargetFolder.SetExcludeFolderList(efs);
            }
        }

        private void GetExcludedFolders(FolderTreeItem fti, List<string> efs)
        {
            // Only checked folders are descended into; an unchecked folder is recorded by RealPath
            // and its subtree is not searched, and a folder that was never expanded adds nothing.
            foreach (FolderTreeItem f in fti.Items)
            {
                if (f.IsDummy)
                    continue;
                else if (f.Included)
                    GetExcludedFolders(f, efs);
                else
                    // exclude
                    efs.Add(f.RealPath);
            }
        }
    }
}
