/*
 * Models one node of a lazily filled folder tree with check states. A real node starts with a
 * single placeholder child so the tree shows it as expandable, and the first LoadTree call swaps
 * that placeholder for the subfolders listed by ClientShell.LocalFileSys.ListDir. IncludeChild and
 * ExcludChild push a check state down to children that are already loaded, or in edit mode rebuild
 * or clear the children instead. Included raises PropertyChanged so bound check controls follow
 * changes made in code.
 */
using GladBackupLib;
using PelleNex;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using user;

namespace DesktopAgent
{
    /// <summary>
    /// folder tree item
    /// </summary>
    public class FolderTreeItem : BrandingMgr, INotifyPropertyChanged
    {
        private bool mIsRoot = false;
        private bool mDummy = true;
        private bool mIncluded = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every real node gets one placeholder child, and LoadTree relies on exactly that shape to
        /// know the node has not been filled yet.
        /// </summary>
        public FolderTreeItem(string title, string rpath, bool included, bool isroot, string opath)
        {
            Items = new ObservableCollection<FolderTreeItem>();
            Items.Add(new FolderTreeItem());
            Title = title;
            RealPath = rpath;
            Included = included;
            mIsRoot = isroot;
            mDummy = false;
            OriginalPath = opath;
            EnableSelect = true;
        }

        /// <summary>
        /// Placeholder node: its Items stay null, so code that walks the tree checks IsDummy before
        /// touching Items.
        /// </summary>
        public FolderTreeItem()
        {
            mDummy = true;
            Title = BrandingMgr.GetUIString("Loading...", 113);
            RealPath = "";
            Included = false;
            EnableSelect = true;
        }

        /// <summary>
        /// In edit mode the children are dropped, placeholder included, so the node can no longer
        /// be filled and LoadTree returns false for it; otherwise each loaded child and its loaded
        /// descendants are unchecked.
        /// </summary>
        public void ExcludChild(bool EditMode)
        {
            if (EditMode)
            {
                Items.Clear();
            }
            else
            {
                foreach (FolderTreeItem itm in Items)
                {
                    if (!itm.IsDummy)
                    {
                        itm.Included = false;
                        itm.ExcludChild(EditMode);
                    }
                }
            }
        }

        /// <summary>
        /// In edit mode the children are replaced by a fresh listing of RealPath, with each new
        /// subfolder checked and holding its own placeholder; a failed or empty listing leaves no
        /// children. Otherwise loaded descendants are checked recursively.
        /// </summary>
        public void IncludeChild(bool EditMode)
        {
            if (EditMode)
            {
                Items.Clear();

                DirResult dr = ClientShell.LocalFileSys.ListDir(RealPath,null);
                Result r = new Result();

                if (!(dr != null && dr.Success && dr.Contents != null) || dr.Contents.Count == 0)
                    return;

                foreach (FileNode node in dr.Contents)
                {
                    string spath = RealPath + "\\" + node.Key;

                    if (node.IsFolder)
                    {
                        Items.Add(new FolderTreeItem(node.Key, spath, true, false, spath));
                    }
                }
            }
            else
            {
                foreach (FolderTreeItem item in Items)
                {
                    if (!item.IsDummy)
                    {
                        item.Included = true;
                        item.IncludeChild(EditMode);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only while the node holds exactly its one placeholder, so a second expansion
        /// returns false without listing again. Returns false when the listing is null or fails,
        /// and true for an empty folder or after subfolders are added.
        /// </summary>
        public bool LoadTree(TargetFolder tf, BackupSet bs)
        {
            if (Items.Count != 1)
                return false;

            if (!Items[0].IsDummy)
                return false;

            // The placeholder is removed before listing, so after a failure the node stays empty
            // and later calls stop at the count check.
            Items.RemoveAt(0);

            DirResult dr = ClientShell.LocalFileSys.ListDir(RealPath,null);
            Result r = new Result();

            if (dr == null)
            {
                return false;
            }

            if (!dr.Success)
            {
                return false;
            }

            if (dr.Contents == null || dr.Contents.Count == 0)
            {
                return true;
            }

            foreach (FileNode node in dr.Contents)
            {
                // Drive roots carry RealPath without a trailing backslash, so "C:" and "Windows"
                // join to "C:\Windows".
                string spath = RealPath + "\\" + node.Key;

                if (node.IsFolder)
                {
                    // A new child starts with its parent's check state.
                    FolderTreeItem fti = new FolderTreeItem(node.Key, spath, Included, false, spath);

                    Items.Add(fti);

                    // While a target folder is being edited, a folder already on its exclude list
                    // starts unchecked with its children cleared.
                    if (tf != null && tf.IsExcludedFolder(spath))
                    {
                        fti.Included = false;
                        fti.ExcludChild(true);
                    }

                    // When new targets are being chosen, a folder the backup set already holds as
                    // a target is shown checked, emptied and not selectable.
                    if (tf == null && bs != null && bs.IsIncludedAsTargetFolder(spath))
                    {
                        fti.Included = true;
                        fti.ExcludChild(true);
                        fti.EnableSelect = false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Collapsed only for the root node, which TargetFolderPage creates when a target folder is
        /// being edited.
        /// </summary>
        public System.Windows.Visibility CheckVisible
        {
            get
            {
                if (mIsRoot)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public string Title { set; get; }

        public string RealPath { set; get; }

        public string OriginalPath { set; get; }

        public bool Included
        {
            // Raises PropertyChanged only when the value actually changes.
            set { if(value!=mIncluded) { mIncluded = value; NotifyPropertyChanged("Included"); } }

            get
            {
                return mIncluded;
            }
        }
        public bool IsDummy
        {
            set { mDummy = value; }
            get { return mDummy; }
        }

        public bool EnableSelect { set; get; }

        // raise the property changed event 
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ObservableCollection<FolderTreeItem> Items { get; set; }
    }
}
