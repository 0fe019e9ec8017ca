/*
 * Holds one entry for the folder picker: its path segment and its folder type, which defaults to
 * PlainFolder; the Path getter turns a null path into an empty string, so readers never get null.
 */
using System;
using ClientShell;

namespace DesktopAgent
{
    public class TreeItem
    {
        private string _path = "";
        private TreeItemType _folderType = TreeItemType.PlainFolder;

        public TreeItem(string path, TreeItemType folderType)
        {
            Path = path;            
            FolderType = folderType;
        }

        public string Path
        {
            get
            {
                if (String.IsNullOrEmpty(_path))
                {
                    _path = ""; 
                }

                return _path;
            }
            set
            {
                _path = value;
            }
        }

        public TreeItemType FolderType
        {
            get { return _folderType; }
            set { _folderType = value; }
        }
    }
}
