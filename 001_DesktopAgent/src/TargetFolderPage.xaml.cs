/*
 * Dialog page that lets the user pick folders with a checkbox tree, in one of two modes chosen by
 * whether a TargetFolder was passed. With a TargetFolder, the tree has that folder as its single
 * root and Apply saves the unchecked subfolders as its exclusions. Without one, the roots are the
 * user's shell folders and the ready fixed drives, and Apply turns checked folders into new target
 * folders with their unchecked subfolders excluded. Subfolders load when a node expands, check
 * changes are pushed to loaded children, and Apply and Cancel finish by setting DialogResult on
 * ParentModal, which must be set before either button is clicked.
 */
using GladBackupLib;
using System;
using ClientShell;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using System.Windows.Controls;
using System.Windows.Documents;

using PelleNex;

namespace DesktopAgent
{
    /// <summary>
    /// TargetFolderPage.xaml 的交互逻辑
    /// </summary>
    public partial class TargetFolderPage : Page, MMCDialogPageInterface
    {
        private TargetFolder mTargetFolder = null;
        private ModalWindow mModal;
        private MMCPageHostWndInterface mMMC = null;
        private DisplayBackupSet mBackupSet = null;
        /// <summary>
        /// InitializeComponent must come first because FillRootNode adds to the FolderTree element
        /// it creates; bs must not be null in either mode, since it checks roots when picking and
        /// receives the result on Apply.
        /// </summary>
        public TargetFolderPage(TargetFolder tf, DisplayBackupSet bs)
        {
            InitializeComponent();
            this.DataContext = BrandingMgr.StyleContext;
            mTargetFolder = tf;
            mBackupSet = bs;
            FillRootNode();
            LocalizePage();
        }
        private void LocalizePage()
        {
            SaveBtn.Content = BrandingMgr.GetUIString("Apply", 279);
            CancelBtn.Content = BrandingMgr.GetUIString("Cancel", 8);
        }
        #region MMCDialogPageInterface Members
        public ModalWindow ParentModal
        {
            set { mModal = value; }
            get { return mModal; }
        }
        #endregion

        #region MMCPageInterface Members

        public void OnBeforePageShow()
        {
            return;
        }

        public void OnAfterPageShow()
        {
            return;
        }

        public bool OnBeforePageHide()
        {
            return true;
        }

        public void OnAfterPageHide()
        {
            return;
        }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mMMC = p;
        }
        #endregion	

        /// <summary>
        /// load sub-folders
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            // OriginalSource is used rather than sender so the item that actually expanded is
            // loaded; its FolderTreeItem fills only once, and later expansions do nothing.
            TreeViewItem item = e.OriginalSource as TreeViewItem;

            FolderTreeItem fitem = null;

            if (item != null)
            {
                fitem = item.DataContext as FolderTreeItem;
            }

            if (fitem != null)
                fitem.LoadTree(mTargetFolder, mBackupSet);
        }

        /// <summary>
        /// on folder included
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Folder_Included(object sender, RoutedEventArgs e)
        {
            FolderTreeItem fitem = GetEventTreeFolderItem(e);

            if (fitem == null)
                return;

            // Edit mode, meaning a target folder is being edited, makes IncludeChild relist the
            // folder with all children checked; otherwise loaded children are checked in place.
            fitem.IncludeChild(mTargetFolder != null);
        }

        /// <summary>
        /// on folder excluded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Folder_Excluded(object sender, RoutedEventArgs e)
        {
            FolderTreeItem fitem = GetEventTreeFolderItem(e);

            if (fitem == null)
                return;

            // In edit mode the children are removed, since the whole unchecked folder is excluded
            // on save; otherwise loaded children are unchecked.
            fitem.ExcludChild(mTargetFolder != null);
        }

        /// <summary>
        /// on cancel button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ParentModal.DialogResult = false;
        }

        /// <summary>
        /// on apply button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The mode set in the constructor decides which result Apply produces.
            if (mTargetFolder != null)
                SaveExcludedFolders();
            else
                AddTargetFolders();

            ParentModal.DialogResult = true;
        }

        /// <summary>
        /// fill root nodes
        /// </summary>
        private void FillRootNode()
        {
            // Picking mode: each shell-folder root keeps its real directory in RealPath and a
            // token such as "<Desktop>" in OriginalPath, and OriginalPath is what a new
            // TargetFolder is built from.
            if (mTargetFolder == null)
            {
                // no target folder provided, load from local

                FolderTree.Items.Add(new FolderTreeItem("Desktop Folder", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false, false, "<Desktop>"));

                FolderTree.Items.Add(new FolderTreeItem("Documents Folder", Environment.GetFolderPath(Environment.SpecialFolder.Personal), false, false, "<Document>"));

                FolderTree.Items.Add(new FolderTreeItem("Video Folder", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), false, false, "<Video>"));

                FolderTree.Items.Add(new FolderTreeItem("Music Folder", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), false, false, "<Music>"));

                FolderTree.Items.Add(new FolderTreeItem("Favorites Folder", Environment.GetFolderPath(Environment.SpecialFolder.Favorites), false, false, "<Fav>"));

                FolderTree.Items.Add(new FolderTreeItem("Picture Folder", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), false, false, "<Picture>"));

                DriveInfo[] drives = DriveInfo.GetDrives();

                foreach (DriveInfo di in drives)
                {
                    // Only fixed drives that are ready are listed; "C:\" is trimmed to "C:" for
                    // both name and path, giving the title "Drive C:".
                    if (di.IsReady && (di.DriveType == DriveType.Fixed))
                    {
                        string dName = string.Format("Drive {0}", di.Name.TrimEnd('\\'));
                        FolderTree.Items.Add(new FolderTreeItem(dName, di.Name.TrimEnd('\\'), false, false, di.Name.TrimEnd('\\')));
                    }
                }

                // Roots the backup set already holds as targets are shown checked, emptied and
                // disabled, so DiscoverTargetFolders skips them on Apply.
                foreach (FolderTreeItem fti in FolderTree.Items)
                {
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
                // Editing mode: one root with the target's real root as RealPath and its original
                // root as OriginalPath; isroot hides its check control, and it starts checked.
                FolderTree.Items.Add(new FolderTreeItem(mTargetFolder.DisplayName, mTargetFolder.TargetFolderRoot, true, true,mTargetFolder.OriginalTargetFolderRoot));
            }
        }

        /// <summary>
        /// get folder tree item from event
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private FolderTreeItem GetEventTreeFolderItem(RoutedEventArgs e)
        {
            // Walks up the visual tree from the element that raised the event to the nearest
            // TreeViewItem and returns its bound FolderTreeItem, or null if none is found or its
            // DataContext is another type.
            DependencyObject dObj = e.OriginalSource as DependencyObject;

            if (dObj != null)
            {
                for (DependencyObject parent = dObj; parent != null; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is TreeViewItem)
                    {
                        TreeViewItem item = parent as TreeViewItem;

                        FolderTreeItem fitem = item.DataContext as FolderTreeItem;

                        return fitem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// get tree view item from event
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private TreeViewItem GetEventTreeItem(RoutedEventArgs e)
        {
            // Same walk as GetEventTreeFolderItem, but returns the TreeViewItem container itself.
            DependencyObject dObj = e.OriginalSource as DependencyObject;

            if (dObj != null)
            {
                for (DependencyObject parent = dObj; parent != null; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is TreeViewItem)
                    {
                        TreeViewItem item = parent as TreeViewItem;

                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// add preset folders
        /// </summary>
        private void AddTargetFolders()
        {
            // Each root starts a walk with no enclosing target, and the backup set's
            // AddTargetFolders is called only when at least one folder was found.
            List<TargetFolder> targets = new List<TargetFolder>();

            foreach (FolderTreeItem fti in FolderTree.Items)
            {
                DiscoverTargetFolders(targets, null, fti,null);
            }

            if (targets.Count != 0)
                mBackupSet.AddTargetFolders(targets, false);
        }

        /// <summary>
        /// ctf is the target created for the nearest checked ancestor. A checked node with none
        /// starts a new target from its OriginalPath; an unchecked node under one is added to its
        /// excludes and passes null down, so checked folders inside it become separate targets. For
        /// C: checked, C:\Temp unchecked and C:\Temp\Keep checked, the result is target C:
        /// excluding C:\Temp, plus target C:\Temp\Keep. Placeholders, disabled nodes and their
        /// subtrees are skipped.
        /// </summary>
        private void DiscoverTargetFolders(List<TargetFolder> tfs, TargetFolder ctf, FolderTreeItem current, FolderTreeItem parent)
        {
            if (current.IsDummy)
                return;

            if (!current.EnableSelect)
                return;

            if (current.Included)
            {
                if (ctf == null)
                {
                    ctf = new TargetFolder(current.OriginalPath, mBackupSet);
                    tfs.Add(ctf);
                }
            }
            else
            {
                if (ctf != null)
                {
                    ctf.AddExcludeFolder(current.OriginalPath);
                    // Clearing ctf affects only this call and its children; siblings still get the
                    // caller's value.
                    ctf = null;
                }
            }

            if (current.Items == null)
                return;

            foreach (FolderTreeItem fti in current.Items)
                DiscoverTargetFolders(tfs, ctf, fti,current);
        }

        /// <summary>
        /// save excluded folders
        /// </summary>
        private void SaveExcludedFolders()
        {
            // The single root is the edited target folder, and its unchecked descendants form the
            // new exclude list handed to the backup set for that target.
            List<string> excludedList = new List<string>();

            FolderTreeItem fti = FolderTree.Items[0] as FolderTreeItem;

            if (fti != null)
            {
                GetExcludedFolders(fti, excludedList);
                mBackupSet.SetExcludeFolderList(mTargetFolder, excludedList);
            }
        }

        /// <summary>
        /// Records the RealPath of each unchecked loaded child without looking inside it, since its
        /// whole subtree is excluded, and searches checked children further. Folders that were
        /// never loaded are not in the tree and add nothing.
        /// </summary>
        private void GetExcludedFolders(FolderTreeItem fti, List<string> efs)
        {
            foreach (FolderTreeItem sti in fti.Items)
            {
                if (sti.IsDummy)
                    continue;

                if (sti.Included)
                {
                    GetExcludedFolders(sti, efs);
                    continue;
                }

                efs.Add(sti.RealPath);
            }
        }

    }
}
