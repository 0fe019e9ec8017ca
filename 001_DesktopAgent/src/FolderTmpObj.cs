/*
 * Holds one folder row for list binding: a full path, a display name, a folder type and a check
 * state, either passed in directly or parsed from a tab-separated record. The string getters never
 * return null. A null path or name comes back as an empty string and an empty type as "Versioned",
 * and each such default is written back into its field.
 */
using System;
using System.Linq;

namespace DesktopAgent
{
    public class FolderTmpObj
    {
        bool _isChecked = false;
        string _fullPath = "";
        string _displayName = "";
        string _folderType = "";

        public FolderTmpObj(string fullPath, string displayName)
        {
            _fullPath = fullPath;
            _displayName = displayName;
            _folderType = "";
            _isChecked = false ;
        }

        /// <summary>
        /// Takes fields 0, 1 and 3 of a tab-separated record and ignores field 2; for example,
        /// "C:\A&lt;tab&gt;A&lt;tab&gt;x&lt;tab&gt;Sync" gives FullPath C:\A, DisplayName A and
        /// FolderType Sync. Null or empty input, or a tabbed record with fewer than four fields,
        /// leaves every string empty. Text with no tab at all yields "ERROR" for both path and
        /// name.
        /// </summary>
        public FolderTmpObj(string DBValue)
        {
            _fullPath = "";
            _displayName = "";
            _folderType = "";
            _isChecked = false;
            if (string.IsNullOrEmpty(DBValue) == false)
            {
                String[] split = new string[1];
                if (DBValue.Contains("\t"))
                {
                    split = DBValue.Split('\t');
                    if (split.Length >= 4)
                    {
                        _fullPath = split[0];
                        _displayName = split[1];
                        _folderType = split[3];
                    }
                }
                else
                {
                    _fullPath = "ERROR";
                    _displayName = "ERROR";
                    _folderType = "Versioned";
                }
            }
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
            }
        }

        public string FullPath
        {
            get
            {
                if (_fullPath == null)
                {
                    _fullPath = "";
                }
                return _fullPath;
            }
            set { _fullPath = value; }
        }

        public string DisplayName
        {
            get
            {
                if (_displayName == null)
                {
                    _displayName = "";
                }
                return _displayName;
            }
            set { _displayName = value; }
        }

        public string FolderType
        {
            get
            {
                if (string.IsNullOrEmpty(_folderType) == true)
                {
                    _folderType = "Versioned";
                }
                return _folderType;
            }
            set { _folderType = value; }
        }

        /// <summary>
        /// The same tooltip texts as the page's static properties, exposed on each item and fetched
        /// from BrandingMgr on every read.
        /// </summary>
        public string FiltersBtnTip
        {
            get
            {
                return DesktopAgent.BrandingMgr.GetUIString("Show items not synced", 503);
            }
        }
        public string StopSynBtnTip
        {
            get
            {
                return DesktopAgent.BrandingMgr.GetUIString("Stop sync", 504);
            }
        }
        public string DeleteBtnTip
        {
            get
            {
                return DesktopAgent.BrandingMgr.GetUIString("Delete", 149);
            }
        }

    }
}
