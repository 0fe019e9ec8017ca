using System;
using System.IO;

namespace PelleNex
{
    /// <summary>
    /// The brand's names and links, shared by the core and the programs.
    /// </summary>
    public static class BrandingMgrBase
    {
        public static string ProductName { get; set; } = "Tallanor Cloud Desktop";
        public static string DriveLabel { get; set; } = "Tallanor Cloud Desktop Drive";
        public static string CompanyURL { get; set; }
        public static string SSOLink { get; set; }
        public static string ProductColodCode { get; set; }
    }

    /// <summary>
    /// Text helpers shared by the core and the programs.
    /// </summary>
    public static class CommonUtilsShared
    {
        public static string GetShortString(string s, int max)
        {
            if (s == null || s.Length <= max)
                return s;
            return s.Substring(0, max - 3) + "...";
        }

        /// <summary>
        /// The icon-font glyph shown for a file, picked by its extension.
        /// </summary>
        public static string GetFileIcon(string fileName)
        {
            switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
            {
                case ".doc": case ".docx": case ".txt": case ".rtf": case ".pdf": return "D";
                case ".xls": case ".xlsx": case ".csv": return "X";
                case ".ppt": case ".pptx": return "P";
                case ".jpg": case ".jpeg": case ".png": case ".gif": case ".bmp": return "I";
                case ".zip": case ".rar": case ".7z": case ".gz": return "Z";
                default: return "J";
            }
        }

        public static string GetRelativeTimeString(DateTime t)
        {
            TimeSpan ts = DateTime.Now - t;
            if (ts.TotalSeconds < 60)
                return "just now";
            if (ts.TotalMinutes < 60)
                return (int)ts.TotalMinutes + " minutes ago";
            if (ts.TotalHours < 24)
                return (int)ts.TotalHours + " hours ago";
            if (ts.TotalDays < 30)
                return (int)ts.TotalDays + " days ago";
            return t.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// The cloud path of a local path: on the mounted drive ("M:\a\b") the path after the
        /// drive, inside an attached folder its cloud folder's path. A cloud path is kept.
        /// </summary>
        public static string LocalPathToCloudPath(string LocalPath)
        {
            if (string.IsNullOrEmpty(LocalPath))
                return LocalPath;
            if (LocalPath.StartsWith("/"))
                return LocalPath;
            string drive = TraceCounter.GetDriveLetter();
            if (!string.IsNullOrEmpty(drive) && LocalPath.Length >= 2 && LocalPath[1] == ':'
                && char.ToUpperInvariant(LocalPath[0]) == char.ToUpperInvariant(drive[0]))
                return "/" + LocalPath.Substring(2).Replace('\\', '/').Trim('/');
            return ClientShell.AttachedFolders.GetCloudPath(LocalPath);
        }

        public static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            while (v >= 1024 && i < units.Length - 1)
            {
                v /= 1024;
                i++;
            }
            return i == 0 ? bytes + " B" : v.ToString("0.##") + " " + units[i];
        }
    }
}
