using System;
using System.Collections.Generic;
using System.Windows.Media;
using Microsoft.Win32;
using PelleNex;

namespace ClientShell
{
    /// <summary>
    /// The Windows side of branding: DesktopAgent.BrandingMgr's labels, icons and colours, plus
    /// the numbered branding settings the server sends and the mounted drive's label and icon.
    /// </summary>
    public class BrandingMgrWin : DesktopAgent.BrandingMgr
    {
        /// <summary>
        /// Fixed colours, next to the main colour's shades.
        /// </summary>
        public enum EnumColors
        {
            Sky,
            White,
            Black,
            Red,
            Green,
            Gray
        }

        public static Color GetColor(EnumColors c)
        {
            switch (c)
            {
                case EnumColors.Sky: return Color.FromRgb(0x87, 0xCE, 0xEB);
                case EnumColors.White: return Colors.White;
                case EnumColors.Black: return Colors.Black;
                case EnumColors.Red: return Color.FromRgb(0xE8, 0x11, 0x23);
                case EnumColors.Green: return Color.FromRgb(0x10, 0x7C, 0x10);
                default: return Colors.Gray;
            }
        }

        // The numbered branding settings (e.g. 102 product name, 119 product icon, 219/220 SSO
        // label and link, 222 main colour, 813 drive icon). They are kept in the settings so
        // the ones read before sign-in hold the values of the last sign-in.
        static readonly string BrandingTag = "glad_branding";
        static readonly int[] IconSettings = { 119, 813 };
        static Dictionary<int, object> mSettings = null;
        static readonly object mLock = new object();

        static Dictionary<int, object> Settings
        {
            get
            {
                lock (mLock)
                {
                    if (mSettings == null)
                    {
                        mSettings = new Dictionary<int, object>();
                        try
                        {
                            foreach (user.NamedValue nv in CSSettings.GetSettings(BrandingTag))
                            {
                                int id;
                                if (int.TryParse(nv.Name, out id))
                                    mSettings[id] = ToValue(id, nv.Value);
                            }
                        }
                        catch (Exception ex)
                        {
                            GTrace.TraceException("[BrandingMgrWin][load]", ex);
                        }
                    }
                    return mSettings;
                }
            }
        }

        static object ToValue(int id, string value)
        {
            if (Array.IndexOf(IconSettings, id) < 0 || string.IsNullOrEmpty(value))
                return value;
            try
            {
                return Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// A string, or a byte[] for the icon settings; null when not set.
        /// </summary>
        public static object GetGladBrandingSetting(int id)
        {
            object v;
            lock (mLock)
            {
                return Settings.TryGetValue(id, out v) ? v : null;
            }
        }

        public static void AddGladBrandingSetting(int id, string value)
        {
            lock (mLock)
            {
                Settings[id] = ToValue(id, value);
            }
            try
            {
                CSSettings.AddOrUpdateSetting(id.ToString(), value, BrandingTag);
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BrandingMgrWin][add]", ex);
            }
        }

        /// <summary>
        /// Fetches the access point's branding settings and keeps them.
        /// </summary>
        public static void LoadGladBrandingSettings(string ap)
        {
            user.MetaResult mr = NamespaceAPIBase.GetBrandingSettings(ap, "");
            if (mr == null || !mr.Success || mr.MetaList == null)
                return;
            foreach (user.NamedValue nv in mr.MetaList)
            {
                int id;
                if (int.TryParse(nv.Name, out id))
                    AddGladBrandingSetting(id, nv.Value);
            }
        }

        /// <summary>
        /// "RRGGBB" or "#RRGGBB".
        /// </summary>
        public static void SetMainColor(string color)
        {
            if (string.IsNullOrEmpty(color))
                return;
            color = color.Trim().TrimStart('#');
            if (color.Length == 6)
                ProductColodCode = color;
        }

        static string DriveKey(string letter)
        {
            return @"Software\Classes\Applications\Explorer.exe\Drives\" + letter.Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Gives the mounted drive Explorer's label and icon of the brand.
        /// </summary>
        public static void BrandMountedDrive()
        {
            string letter = TraceCounter.GetDriveLetter();
            if (string.IsNullOrEmpty(letter))
                return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(DriveKey(letter) + @"\DefaultLabel"))
                    k.SetValue("", BrandingMgrBase.DriveLabel ?? "");
                string icon = GetGladBrandingSetting(213) as string;
                if (!string.IsNullOrEmpty(icon))
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(DriveKey(letter) + @"\DefaultIcon"))
                        k.SetValue("", icon);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BrandingMgrWin][drive]", ex);
            }
        }

        public static void RemoveDriveBranding()
        {
            string letter = TraceCounter.GetDriveLetter();
            if (string.IsNullOrEmpty(letter))
                return;
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(DriveKey(letter), false);
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[BrandingMgrWin][drive]", ex);
            }
        }
    }

    /// <summary>
    /// DesktopAgent's button with an icon glyph, under the name the ClientShell pages use.
    /// </summary>
    public class ButtonWithIcon : DesktopAgent.ButtonWithIcon
    {
    }

    /// <summary>
    /// Base of the bound list items: StyleContext's icon and colour properties.
    /// </summary>
    public class MMCStyleBase : DesktopAgent.BrandingMgr
    {
    }
}
