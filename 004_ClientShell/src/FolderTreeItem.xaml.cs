/*
 * A node in a folder tree that the WPF view binds to and fills from disk only when needed. Each
 * real node starts with one placeholder child, and LoadTree swaps it for the listed subfolders the
 * first time it runs. Included holds the check state and raises PropertyChanged so bound
 * checkboxes follow it. IncludeChild and ExcludChild pass a new state down the tree: in edit mode
 * they rebuild the children from disk or discard them, and otherwise they walk the children
 * already loaded.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using PelleNex;

namespace ClientShell
{
    public class FolderTreeItem : MMCStyleBase , INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private bool mIsRoot = false;
        private bool mDummy = true;
        private bool mIncluded = true;

        // for real item
        public FolderTreeItem(string title, string rpath, bool included, bool isroot, string opath)
        {
            // A new real node always holds exactly one placeholder, which lets the view show an
            // expander before any disk access; LoadTree checks for it to tell that the folder was
            // never listed.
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

        // for item to be filled
        public FolderTreeItem()
        {
            // A placeholder never gets an Items collection, so it stays null; every walk over
            // children skips IsDummy items before reaching their Items.
            mDummy = true;
            Title = BrandingMgrWin.GetUIString("Loading...", 113);
            RealPath = "";
            Included = false;
            EnableSelect = true;
        }

        // ----------------------------------------
        // Actions
        // ----------------------------------------
        public void ExcludChild(bool EditMode)
        {
            if (EditMode)
            {
                // This also drops the placeholder, so a later LoadTree finds a count of zero and
                // returns false, and the excluded node stays empty.
                Items.Clear();
            }
            else
            {
                // Only loaded children change here; an unexpanded child is just a skipped
                // placeholder and takes the parent's state when LoadTree later lists it.
                foreach (FolderTreeItem fti in Items)
                {
                    if (fti.IsDummy)
                        continue;
                    fti.Included = false;
                    fti.ExcludChild(EditMode);
                }
            }
        }

        public void IncludeChild(bool EditMode)
        {
            if (EditMode)
            {
                Items.Clear();
                // Subfolders come back as new included nodes, each with its own placeholder; a
                // failed or empty listing leaves this node with no children.
                user.DirResult r = LocalFileSys.ListDir(RealPath, null);
                user.Result ret = new user.Result();
                if (r == null || !r.Success || r.Contents == null || r.Contents.Count == 0)
                    return;
                foreach (user.FileNode node in r.Contents)
                {
                    // Paths join with a backslash: RealPath "C:" and key "Users" give "C:\Users",
                    // used as both RealPath and OriginalPath.
                    string realpath = RealPath + "\\" + node.Key;
                    if (node.IsFolder)
                    {
                        Items.Add(new FolderTreeItem(node.Key, realpath, true, false, realpath));
                    }
                }
            }
            else
            {
                foreach (FolderTreeItem fti in Items)
                {
                    if (fti.IsDummy)
                        continue;
                    fti.Included = true;
                    fti.IncludeChild(EditMode);
                }
            }
        }

        public bool LoadTree(GladBackupLib.TargetFolder tf, GladBackupLib.BackupSet bs)
        {
            // just make sure that tree should have been loaded once
            if (Items.Count != 1) return false;
            // Any other state means the node was already loaded or its children were cleared or
            // rebuilt, so repeated expansions do nothing.
            if (Items[0].IsDummy == false) return false;

            // this will remove the dummy
            Items.RemoveAt(0);

            // now proceed to loading treeitem
            user.DirResult r = LocalFileSys.ListDir(RealPath, null);
            user.Result ret = new user.Result();
            // The placeholder is already removed, so after a failed listing the node stays empty
            // and later calls stop at the count check.
            if (r == null)
            {
                return false;
            }
            else if (r.Success == false)
            {
                return false;
            }
            else if (r.Contents == null || r.Contents.Count == 0)
            {
                return true;
            }

            foreach (user.FileNode node in r.Contents)
            {
                string realpath = RealPath + "\\" + node.Key;
                if (node.IsFolder)
                {
                    // with specified TF, we need to check those that are TF's exclude folders
                    FolderTreeItem c = new FolderTreeItem(node.Key, realpath, Included, false, realpath);

                    // The child inherits this node's Included value; the checks below override it
                    // for excluded folders and existing targets.
                    Items.Add(c);

                    if (tf != null && tf.IsExcludedFolder(realpath) == true)
                    {
                        c.Included = false;
                        c.ExcludChild(true);
                    }

                    // for creation wizard, the above is never gonna be true becos tf is null
                    // the following is purely figuring out those already included folder
                    if (tf == null && bs != null && bs.IsIncludedAsTargetFolder(realpath))
                    {
                        c.Included = true;
                        c.ExcludChild(true);
                        // An existing target of the backup set shows checked but locked, with no
                        // children, and DiscoverTargetFolders skips it.
                        c.EnableSelect = false;     // not selectable
                    }
                }
            }
            return true;
        }
        
        // ----------------------------------------
        // Property
        // ----------------------------------------
        public string Title { get; set; }
        public string RealPath { get; set; }
        public string OriginalPath { get; set; }
        public bool Included
        { 
            get { return mIncluded; }
            set
            {
                // Only a real change raises the event, so assigning the same value again does not
                // notify bound checkboxes.
                if (value != mIncluded)
                {
                    mIncluded = value;
                    NotifyPropertyChanged("Included");
                }
            }
        }
        public Visibility CheckVisible
        {
            get { if (mIsRoot) return Visibility.Collapsed; else return Visibility.Visible; }
        }
        public bool IsDummy
        {
            get { return mDummy; }
            set { mDummy = value; }
        }
        public bool EnableSelect { get; set; }


        // ----------------------------------------
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public ObservableCollection<FolderTreeItem> Items { get; set; }
    }

}
