using System;
using System.IO;

namespace ClientShell
{
    /// <summary>
    /// Where the client keeps its files: the profile folder (per Windows user, under local or
    /// roaming application data) and the install folder.
    /// </summary>
    public static class CYNOTIASystemInfo
    {
        public static bool IsServer { get; set; }
        public static bool RoamingProfile { get; set; }
        public static string ProfilePathName { get; set; } = "gteamclient";

        static string Ensure(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
            }
            return path;
        }

        public static string ProfilePathRoot
        {
            get
            {
                Environment.SpecialFolder f = RoamingProfile ? Environment.SpecialFolder.ApplicationData
                    : Environment.SpecialFolder.LocalApplicationData;
                return Ensure(Path.Combine(Environment.GetFolderPath(f), ProfilePathName));
            }
        }

        public static string ProfileCachePathRoot
        {
            get { return Ensure(Path.Combine(ProfilePathRoot, "cache")); }
        }

        public static string InstallPath
        {
            get { return AppContext.BaseDirectory.TrimEnd('\\', '/'); }
        }

        public static string ProfileAppIconFilePath
        {
            get { return Path.Combine(ProfileCachePathRoot, "app_default.ico"); }
        }

        /// <summary>
        /// A folder of the given name under the profile; made when Create is set.
        /// </summary>
        public static string GetLocalUserHomePath(string Name, bool Create)
        {
            string p = Path.Combine(ProfilePathRoot, Name);
            return Create ? Ensure(p) : p;
        }
    }
}
