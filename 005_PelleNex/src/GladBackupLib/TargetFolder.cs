using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GladBackupLib
{
    /// <summary>
    /// One folder a backup set copies, with the sub-folders it leaves out. OriginalTargetFolderRoot
    /// is what the user picked: a path or a tag such as "&lt;Desktop&gt;" that stands for a known
    /// folder; TargetFolderRoot is the path it means on the set's device. The excluded folders
    /// travel in Parameter, one path a line.
    /// </summary>
    public class TargetFolder : GladBackupSetBase
    {
        List<string> mExcludeFolders = new List<string>();

        public TargetFolder()
        {
        }

        public TargetFolder(string OriginalPath, BackupSet bs)
        {
            OriginalTargetFolderRoot = OriginalPath;
            TargetFolderRoot = ResolveRoot(OriginalPath);
            BackupSet = bs;
        }

        public string OriginalTargetFolderRoot { get; set; }

        public string TargetFolderRoot { get; set; }

        public string Parameter { get; set; }

        [JsonIgnore]
        public BackupSet BackupSet { get; set; }

        /// <summary>
        /// The folder's own name; it is also the top folder of its files in the set's cloud folder
        /// and in its snapshots. A drive root "C:" keeps its name.
        /// </summary>
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                string root = (TargetFolderRoot ?? "").TrimEnd('\\', '/');
                int i = root.LastIndexOfAny(new char[] { '\\', '/' });
                return i < 0 ? root : root.Substring(i + 1);
            }
        }

        [JsonIgnore]
        public List<string> ExcludeFolders
        {
            get { return mExcludeFolders; }
        }

        public void AddExcludeFolder(string Folder)
        {
            string f = ResolveRoot(Folder);
            if (!IsExcludedFolder(f))
                mExcludeFolders.Add(f);
            EncodeParameter();
        }

        /// <summary>
        /// True for an excluded folder and for anything below one.
        /// </summary>
        public bool IsExcludedFolder(string Folder)
        {
            foreach (string e in mExcludeFolders)
            {
                if (IsSameOrUnder(Folder, e))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the exclusions and saves the set.
        /// </summary>
        public void SetExcludeFolderList(List<string> Folders)
        {
            ClientSetExcludeFolderList(Folders);
            if (BackupSet != null)
                BackupSet.Save(false);
        }

        /// <summary>
        /// Replaces the exclusions of this copy only.
        /// </summary>
        public void ClientSetExcludeFolderList(List<string> Folders)
        {
            mExcludeFolders = new List<string>();
            foreach (string f in Folders)
                mExcludeFolders.Add(ResolveRoot(f));
            EncodeParameter();
        }

        /// <summary>
        /// Reads the exclusions back from Parameter after the folder came from its string form.
        /// </summary>
        public void DecodeParameter()
        {
            mExcludeFolders = new List<string>();
            if (string.IsNullOrEmpty(Parameter))
                return;
            foreach (string l in Parameter.Split('\n'))
            {
                if (l.Length != 0)
                    mExcludeFolders.Add(l);
            }
        }

        void EncodeParameter()
        {
            Parameter = string.Join("\n", mExcludeFolders);
        }

        /// <summary>
        /// "C:\A" is the same as or under "C:\a", "C:\A\B" is under it, "C:\AB" is not.
        /// </summary>
        public static bool IsSameOrUnder(string Path, string Root)
        {
            if (string.IsNullOrEmpty(Path) || string.IsNullOrEmpty(Root))
                return false;
            string p = Path.TrimEnd('\\', '/');
            string r = Root.TrimEnd('\\', '/');
            if (string.Compare(p, r, true) == 0)
                return true;
            return p.Length > r.Length && string.Compare(p.Substring(0, r.Length), r, true) == 0
                && (p[r.Length] == '\\' || p[r.Length] == '/');
        }

        /// <summary>
        /// The tags the folder pickers use for known folders, resolved on this device.
        /// </summary>
        public static string ResolveRoot(string OriginalPath)
        {
            switch (OriginalPath)
            {
                case "<Desktop>": return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case "<Document>": return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                case "<Video>": return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                case "<Music>": return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                case "<Fav>": return Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
                case "<Picture>": return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            return OriginalPath;
        }
    }
}
