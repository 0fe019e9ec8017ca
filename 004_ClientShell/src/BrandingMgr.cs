/*
 * Applies product branding to the WPF client shell. It turns a six-hex-digit color code into a
 * main color and its alpha variants, loads and caches the product and drive icons from URLs or raw
 * bytes, and styles buttons, labels, windows and image controls with them. BrandClientShell reads
 * the stored branding settings and updates the product name, color and icons. It also writes icon
 * bytes to the profile cache and then rebuilds the Start menu and desktop shortcuts. The icon
 * getters share static cache fields and loaded flags, so an image set by SetProductIconImage or
 * SetDriveIconImage is returned instead of a URL load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using PelleNex;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

using System.Runtime.InteropServices;

using System.Reflection;

namespace ClientShell
{
    /// <summary>
    /// Extends BrandingMgrWin and reads and writes its inherited static members (ProductIcon,
    /// DriveIcon, ProductColodCode, mIconLoaded and the label properties). Every member here is
    /// static except the color-string properties.
    /// </summary>
    public class BrandingMgr : BrandingMgrWin
    {
        /// <summary>
        /// Cached drive icon, filled by the DriveIconImage getter or by SetDriveIconImage. Once
        /// mDriveIconLoaded is set it is returned as is, even when loading failed and it is still
        /// null.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage mDriveIconImage = null;
        /// <summary>
        /// Cached product icon shared by DefaultProductIcon, ProductIconImage and
        /// SetProductIconImage; the inherited mIconLoaded flag says whether it is current.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage mProductIconImage = null;

        /// <summary>
        /// Parses ProductColodCode as RRGGBB hex on every read, at full opacity. Example: "0078d7"
        /// gives R=0x00 (0), G=0x78 (120), B=0xd7 (215). A null, empty or wrong-length code falls
        /// back to that same color, while six characters that are not hex digits make
        /// Convert.ToByte throw FormatException to the caller.
        /// </summary>
        public static System.Windows.Media.Color MainColor
        {
            get
            {
                if (String.IsNullOrEmpty(ProductColodCode) || ProductColodCode.Length != 6)
                {
                    return System.Windows.Media.Color.FromArgb(255, 0, 0x78, 0xd7);
                }
                else
                {
                    // Two hex digits per channel, in red, green, blue order.
                    string s1 = ProductColodCode.Substring(0, 2);
                    string s2 = ProductColodCode.Substring(2, 2);
                    string s3 = ProductColodCode.Substring(4, 2);
                    return System.Windows.Media.Color.FromArgb(255, Convert.ToByte(s1, 16), Convert.ToByte(s2, 16), Convert.ToByte(s3, 16));
                }
            }
        }
        /// <summary>
        /// Fallback used by ProductIconImage when ProductIcon is empty: it first tries
        /// DefaultIconPath, then a logo under the default access point. A success stores the image
        /// and sets mIconLoaded so later reads skip this path. If both fail it returns null and
        /// leaves the flag unset, so the next read tries again.
        /// </summary>
        private static BitmapImage DefaultProductIcon
        {
            get
            {
                try
                {
                    BitmapImage b = new BitmapImage();
                    b.BeginInit();
                    b.UriSource = new Uri(DefaultIconPath);
                    b.EndInit();
                   
                    mProductIconImage = b;
                    mIconLoaded = true;
                    return mProductIconImage;
                }
                catch (Exception exp)
                {
                    // A bad path makes the Uri constructor or EndInit throw; the error is only
                    // traced and the access-point fallback below is tried.
                    GTrace.TraceI("[msg]load icon,excep:" + exp.Message + "," + DefaultIconPath);
                    
                }

            //try to set it by default environment.
            if (string.IsNullOrEmpty(ClientSettings.DefaultAccessPoint))
            {
                // Without an access point there is no URL to derive an icon from.
                GTrace.TraceI("[msg]no product icon set");
                return null;
            }

                try
                {
                    // Overwrites the shared ProductIcon setting with the derived URL: an access
                    // point A gives A + "/portal/images/logo64.png".
                    ProductIcon = ClientSettings.DefaultAccessPoint + "/portal/images/logo64.png";
                    BitmapImage b = new BitmapImage();

                    b.BeginInit();
                    b.UriSource = new Uri(ProductIcon);
                    b.EndInit();

                    mProductIconImage = b;
                    mIconLoaded = true;
                    return mProductIconImage;
                }
                catch (Exception rexp)
                {
                    GTrace.TraceI("[msg]load icon,excep:" + rexp.Message + "," + ProductIcon);
                }

                return null;
            }
        }

        /// <summary>
        /// Loads the drive icon lazily, once. If DriveIcon is empty it is derived from the default
        /// access point plus the teamdrive48.png path and stored back into DriveIcon. With no
        /// access point it returns null without setting mDriveIconLoaded, so a later call retries.
        /// After one load attempt the flag is set even on failure, so a failed load is not retried
        /// and null keeps being returned.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage DriveIconImage
        {
            get
            {
                if (String.IsNullOrEmpty(DriveIcon))
                {
                    if (String.IsNullOrEmpty(ClientSettings.DefaultAccessPoint))
                    {
                        GTrace.TraceI("[msg]no product icon set");
                        return null;
                    }
                    else
                    {
                        DriveIcon = ClientSettings.DefaultAccessPoint + "/portal/images/teamdrive48.png";
                    }
                }
                // Checked after the path is filled in, so DriveIcon is populated even when a
                // cached image is returned.
                if (mDriveIconLoaded)
                {
                    return mDriveIconImage;
                }

                //force loading icon.
                GTrace.TraceI("[msg]load drive icon:" + DriveIcon);
                try
                {
                    BitmapImage b = new BitmapImage();
                    
                    b.BeginInit();
                    b.UriSource = new Uri(DriveIcon);
                    b.EndInit();
                   
                    mDriveIconImage = b;
                }
                catch (Exception exp)
                {
                    GTrace.TraceI("[msg]load icon,excep:" + exp.Message + "," + DriveIcon);

                }

                // Set on both success and failure, which is what stops repeated load attempts.
                mDriveIconLoaded = true;
                return mDriveIconImage;
            }
        }


        /// <summary>
        /// Returns the cached product icon once mIconLoaded is set, whether by this getter,
        /// DefaultProductIcon or SetProductIconImage. Otherwise it loads from ProductIcon, or from
        /// DefaultProductIcon when ProductIcon is empty. A failed load leaves the flag false, so
        /// every later read retries the URL and returns whatever image was cached before, possibly
        /// null.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage ProductIconImage
        {
            get
            {
           

                // Checked first so that bytes supplied through SetProductIconImage take precedence
                // over the ProductIcon URL.
                if (BrandingMgrWin.mIconLoaded)
                {
                    GTrace.TraceI("load use loaded product icon");
                    return mProductIconImage;
                }


                if (String.IsNullOrEmpty(ProductIcon))
                {
                    GTrace.TraceI("use default icon");
                    return DefaultProductIcon;
                }

                GTrace.TraceI("load icon:" + ProductIcon);

                
                try
                {
                    BitmapImage b = new BitmapImage();
                    b.BeginInit();
                    b.UriSource = new Uri(ProductIcon);
                    b.EndInit();

                    mProductIconImage = b;
                    mIconLoaded = true;
                }
                catch (Exception exp)
                {
                    GTrace.TraceI("[msg]load icon,excep:" + exp.Message + "," + ProductIcon);

                }

            return mProductIconImage;


        }
    }

        /// <summary>
        /// Instance string form of the main color at alpha 128, as produced by Color.ToString; with
        /// the default color this is "#800078D7". The properties in this group differ only in the
        /// alpha they pass to GetColor.
        /// </summary>
        public string BorderCorlor
        {
            get
            {
                return BrandingMgr.GetColor(128).ToString();
            }
        }

        public string HightLightBorderColor
        {
            get
            {
                // Alpha 192 gives "#C00078D7" for the default color.
                return BrandingMgr.GetColor(192).ToString();
            }
        }


        public string FocusBGCorlor
        {
            get
            {
                return BrandingMgr.GetColor(128).ToString();
            }
        }

        public string LightBGColor
        {
            get
            {
                // Alpha 64, e.g. "#400078D7" for the default color.
                return BrandingMgr.GetColor(64).ToString();
            }
        }
        public string MainTextColor
        {
            get
            {
                // Full opacity, so this equals the main color itself, "#FF0078D7" by default.
                return BrandingMgr.GetColor(255).ToString();
            }
        }
        public string IconColor
        {
            get
            {
                return BrandingMgr.GetColor(128).ToString();
            }
        }
        /// <summary>
        /// Builds a new brush on each read from the current MainColor, so a color change shows on
        /// the next read.
        /// </summary>
        static public System.Windows.Media.SolidColorBrush IconColorBrush
        {
            get
            {
                return new System.Windows.Media.SolidColorBrush(MainColor);
            }
        }

        /// <summary>
        /// Copies the current MainColor into fresh brushes, so a control styled here keeps its
        /// colors if the main color changes later, unless it is styled again. Border thickness is
        /// zero, so BorderBrush has no visible effect until a thickness is set.
        /// </summary>
        public static void StylePrimaryButton(System.Windows.Controls.Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);
            b.BorderBrush = new System.Windows.Media.SolidColorBrush(MainColor);
            b.BorderThickness = new System.Windows.Thickness(0);
            b.FontSize = 20;
            b.FontWeight = System.Windows.FontWeights.Medium;
            b.Padding = new Thickness(5);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }
        /// <summary>
        /// Same as StylePrimaryButton but with font size 16, and the font weight is left as it was.
        /// </summary>
        public static void StylePrimaryButtonEx(System.Windows.Controls.Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);
            b.BorderBrush = new System.Windows.Media.SolidColorBrush(MainColor);
            b.BorderThickness = new System.Windows.Thickness(0);
            b.FontSize = 16;
            b.Padding = new Thickness(5);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }

        public static void StyleLinkButton(System.Windows.Controls.Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);
        }
        public static void StyleLinkButtonEx(System.Windows.Controls.Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }
        public static void StyleLable(System.Windows.Controls.Label b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);

            b.Background = System.Windows.Media.Brushes.Transparent;
        }
        /// <summary>
        /// Main color at alpha 220, slightly translucent.
        /// </summary>
        public static void StyleLinkButtonLight(System.Windows.Controls.Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(GetColor(220));
            b.Background = System.Windows.Media.Brushes.Transparent;
        }
        public static void StyleTextBox(System.Windows.Controls.TextBox b)
        {
            b.BorderBrush = System.Windows.Media.Brushes.Red;
        }

        /// <summary>
        /// Fixed grey colors that ignore the brand color.
        /// </summary>
        public static void StyleSecondaryButton(System.Windows.Controls.Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0x80,0x80,0x80));
            b.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255,0x60,0x5F,0x60));
            b.BorderThickness = new System.Windows.Thickness(0);
            b.FontSize = 20;
            b.FontWeight = System.Windows.FontWeights.Light;
            b.Padding = new Thickness(5);
            b.Background = System.Windows.Media.Brushes.Transparent;
            
        }
        /// <summary>
        /// Same as StyleSecondaryButton with font size 16.
        /// </summary>
        public static void StyleSecondaryButtonEx(System.Windows.Controls.Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0x80, 0x80, 0x80));
            b.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0x60, 0x5F, 0x60));
            b.BorderThickness = new System.Windows.Thickness(0);
            b.FontSize = 16;
            b.FontWeight = System.Windows.FontWeights.Light;
            b.Padding = new Thickness(5);
            b.Background = System.Windows.Media.Brushes.Transparent;

        }
        /// <summary>
        /// Reading ProductIconImage may trigger a load; when no icon can be produced the window
        /// keeps its current icon.
        /// </summary>
        public static void SetWindowIcon(System.Windows.Window ctrl)
        {
            if (ProductIconImage != null)
            {
                ctrl.Icon = (ImageSource)ProductIconImage;
            }
        }
        /// <summary>
        /// Prefers the drive icon and falls back to the product icon; if neither is available the
        /// window icon is left untouched.
        /// </summary>
        public static void SetWindowWithDriveIcon(System.Windows.Window ctrl)
        {
            if (DriveIconImage != null)
                ctrl.Icon = (ImageSource)DriveIconImage;
            else if (ProductIconImage != null)
                ctrl.Icon = (ImageSource)ProductIconImage;

        }
        /// <summary>
        /// Leaves the image's current source unchanged when no drive icon is available.
        /// </summary>
        public static void SetDriveIcon(Image ctrl)
        {
            if (DriveIconImage != null)
            {
                ctrl.Source = (ImageSource)DriveIconImage;
            }
        }
        public static void SetProductIcon(Image ctrl)
        {
            if (ProductIconImage != null)
            {
                ctrl.Source = (ImageSource)ProductIconImage;
            }
        }

        /// <summary>
        /// Pulls branding from the stored branding settings and applies it to the main window and
        /// the system. Order matters: terminal mode and ProductName are set before BrandShortcuts,
        /// which reads both. Each icon block has its own try, so a bad icon does not stop the rest;
        /// any other exception ends the pass and is only traced.
        /// </summary>
        public static void BrandClientShell(Window main)
        {
            try
            {
          
                // Only a case-insensitive "true" turns terminal mode on; a missing value compares
                // unequal and leaves it off. Terminal mode later suppresses shortcut creation.
                string modeS = CommonUtils.GetGladRegValue("TerminalServerMode") as string;
                if (String.Compare(modeS, "true", true) == 0)
                    TraceCounter.CYNOTIA_TERM_MODE = true;
                else
                    TraceCounter.CYNOTIA_TERM_MODE = false;


                // The value read here is used as the product name: it becomes the window title and
                // is saved under "WCProductName".
                string baseURLText = BrandingMgrWin.GetGladBrandingSetting(102) as string;
                if (!String.IsNullOrEmpty(baseURLText))
                {
                    PelleNex.BrandingMgrBase.ProductName = baseURLText;
                    
                    main.Title = baseURLText;
                    // Saving the name has its own catch, so a settings failure is traced while the
                    // color and icons below are still applied.
                    try
                    {

                        PelleNex.CYNOTIASettings.SetString("WCProductName", PelleNex.BrandingMgrBase.ProductName);
                    }
                    catch (Exception ex)
                    {
                        GTrace.TraceI("[cshell]BrandClientShell:ex" + ex.ToString().Replace("\n", "\n[cshell]"));
                    }

                }
                // A non-empty value is passed to SetMainColor; an empty one leaves the color
                // alone.
                baseURLText = BrandingMgrWin.GetGladBrandingSetting(222) as string;
                if (!String.IsNullOrEmpty(baseURLText))
                {
                    BrandingMgrWin.SetMainColor(baseURLText);
                }

                try
                {

                    // Raw icon bytes go to the cached product icon, the window, the tray icon and
                    // app_default.ico in the profile cache, whose path is recorded under setting
                    // 214. That file is the one GetCachedAppIconFromLastLogin reads.
                    byte[] d = BrandingMgrWin.GetGladBrandingSetting(119) as byte[];
                    if (d != null)
                    {
                        BrandingMgr.SetProductIconImage(d);
                        BrandingMgr.SetWindowIcon(main);

                        SystrayIcon.SetIcon(d);

                        File.WriteAllBytes(CYNOTIASystemInfo.ProfileCachePathRoot + @"\app_default.ico", d);
                        BrandingMgrWin.AddGladBrandingSetting(214, CYNOTIASystemInfo.ProfileCachePathRoot + @"\app_default.ico");
                    }
                }
                catch (Exception ec1)
                {
                    
                }

                try
                {

                    // Same flow for the drive icon bytes: they are cached through
                    // SetDriveIconImage, written to drive.ico, and that path is recorded under
                    // setting 213.
                    byte[] d = BrandingMgrWin.GetGladBrandingSetting(813) as byte[];
                    if (d != null)
                    {
                        BrandingMgr.SetDriveIconImage(d);
                        BrandingMgr.SetWindowIcon(main);

                        File.WriteAllBytes(CYNOTIASystemInfo.ProfileCachePathRoot + @"\drive.ico", d);

                        BrandingMgrWin.AddGladBrandingSetting(213, CYNOTIASystemInfo.ProfileCachePathRoot + @"\drive.ico");
                    }
                }
                catch (Exception ec1)
                {

                }

                // Only a non-empty stored value replaces DriveLabel.
                baseURLText = PelleNex.CYNOTIASettings.GetString("MyTallanorDrive");
                if (!string.IsNullOrEmpty(baseURLText))
                    PelleNex.BrandingMgrBase.DriveLabel = baseURLText;

                // Runs last because it reads the ProductName and terminal-mode values set above.
                BrandShortcuts();
            }
            catch (Exception ex)
            {
                GTrace.TraceI("BrandClientShell:ex" + ex.ToString().Replace("\n", "\n[cshell]"));
            }
        }


        /// <summary>
        /// Rebuilds the user's Start menu Programs and desktop shortcuts to the running executable.
        /// Old shortcuts are deleted by suffix first, and every name built here ends in "Windows
        /// Client.lnk". Each run therefore removes the previous run's shortcuts, including ones
        /// named after an earlier product name. New ones are made only outside terminal mode, and
        /// on the desktop only when AddShortCutToDesktop is true (the default). ProductName must
        /// not be null here, since Contains would throw into BrandClientShell's catch.
        /// </summary>
        private static void BrandShortcuts()
        {
            string programFolder = Environment.GetFolderPath(Environment.SpecialFolder.Programs);

            GTrace.TraceI("[BrandShortcuts]programs:" + programFolder);

            string containerFolder = programFolder;

            DeleteOldLinks(containerFolder, "Windows Client.lnk");
            DeleteOldLinks(containerFolder, "Management Console.lnk");
            if (!TraceCounter.CYNOTIA_TERM_MODE)
            {
                string ShortcutFile;

                // Avoids doubling the suffix: "Acme" becomes "Acme Windows Client.lnk", and "Acme
                // Windows Client" also becomes "Acme Windows Client.lnk".
                if (PelleNex.BrandingMgrBase.ProductName.Contains("Windows Client"))
                    ShortcutFile = containerFolder + @"\" + PelleNex.BrandingMgrBase.ProductName + ".lnk";
                else
                    ShortcutFile = containerFolder + @"\" + PelleNex.BrandingMgrBase.ProductName + " Windows Client.lnk";
                // Environment.ProcessPath is the full path of the running executable. If creation
                // fails, a fixed fallback name is tried once and its result is not checked.
                if (!CreateLinkEx(Environment.ProcessPath
                        , ShortcutFile
                        , ""))
                {
                    // The fallback name also ends in "Windows Client.lnk", so the next run's
                    // cleanup removes it as well.
                    ShortcutFile = containerFolder + @"\Cloud Windows Client.lnk";
                    CreateLinkEx(Environment.ProcessPath
                        , ShortcutFile
                        , "");
                }
            }

            string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            DeleteOldLinks(desktopFolder, "Windows Client.lnk");
            DeleteOldLinks(desktopFolder, "Management Console.lnk");

            // Terminal mode and the AddShortCutToDesktop setting (default true) both gate the
            // desktop shortcut, while the deletions above always run.
            if ((!TraceCounter.CYNOTIA_TERM_MODE) && (CYNOTIASettings.GetBoolean("AddShortCutToDesktop", true)))
            {
              
                string deskShortcutFile;

                if (PelleNex.BrandingMgrBase.ProductName.Contains("Windows Client"))
                    deskShortcutFile = desktopFolder + @"\" + PelleNex.BrandingMgrBase.ProductName + ".lnk";
                else
                    deskShortcutFile = desktopFolder + @"\" + PelleNex.BrandingMgrBase.ProductName + " Windows Client.lnk";

                if (!CreateLinkEx(Environment.ProcessPath
                            , deskShortcutFile
                            , ""))
                {
                    deskShortcutFile = desktopFolder + @"\Cloud Windows Client.lnk";
                    CreateLinkEx(Environment.ProcessPath
                        , deskShortcutFile
                        , "");
                }
            }
            
           

        }


        /// <summary>
        /// Creates a .lnk file through the WshShell COM object, instantiated from the CLSID given
        /// here. The icon is the profile app icon file when it exists, else brand.ico in the
        /// install folder; an error there is swallowed so the shortcut is still saved. Returns true
        /// only after Save succeeds and false on any exception, which callers use to try a fallback
        /// name.
        /// </summary>
        private static bool CreateLinkEx(string Target, string LinkFile, string Desc)
        {
            //Use Wscript.shell instead of using Shell32.shelllink

            try
            {
                Guid gIID_IWshShell_Class = new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8");
                IWshRuntimeLibrary.WshShell shell =
                    (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(gIID_IWshShell_Class));


                // CreateShortcut only builds the object in memory; nothing is written to disk
                // until Save.
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(LinkFile);


                shortcut.Description = Desc;

                try
                {
                    if (File.Exists(CYNOTIASystemInfo.ProfileAppIconFilePath))
                            shortcut.IconLocation = CYNOTIASystemInfo.ProfileAppIconFilePath;
                        else
                            shortcut.IconLocation = CYNOTIASystemInfo.InstallPath + "\\brand.ico";
                }
                catch (Exception exip)
                { 
                }
                
                shortcut.TargetPath = Target;
                
                shortcut.Save();
                return true;

            }
            catch (Exception em)
            {
                //if failed.. do noting.
            }
            return false;
        }

        /// <summary>
        /// Deletes every file directly in Container whose full path ends with Pattern, compared
        /// case-sensitively; e.g. "Acme Windows Client.lnk" matches "Windows Client.lnk".
        /// Subfolders are not searched, and a missing folder or a locked file throws to the caller.
        /// </summary>
        private static void DeleteOldLinks(string Container, string Pattern)
        {
            string[] fileArray = Directory.GetFiles(Container);
            if (fileArray == null)
                return;
            foreach (string file in fileArray)
            {
                // Skips entries that disappeared between listing and deletion.
                if (!File.Exists(file))
                    continue;
                if (!file.EndsWith(Pattern))
                {
                    
                    continue;
                }
                File.Delete(file);
                
            }
        }


        /// <summary>
        /// Runs once, before any static member of BrandingMgr is first used, and sets the default
        /// labels. The default color code matches the MainColor fallback. ProductIcon starts empty,
        /// so ProductIconImage goes to DefaultProductIcon until Configure or other code sets it.
        /// </summary>
        static BrandingMgr()
        {
            LoginLabel = "Sign in";

            ProductIcon = "";
            UserNameLabel = "User Name (Email)";
            AccessPointLabel = "Access Point http(s)://myhost.com";
            ProxySetupLabel = "Proxy Setup";
            SSOLabel = "Single Sign On";
            
            AutoLoginLabel = "Auto-login next time";
            SigninPasswordLabel = "Login";
            SigninUserNameLabel = "Continue";
            CancelLabel = "Cancel";
            PasswordLabel = "Password";

            ProductColodCode = "0078d7";
        }

        /// <summary>
        /// Copies recognized settings into the branding properties, matching names
        /// case-insensitively. Unknown names are ignored and a repeated name keeps its last value.
        /// A null Name compares unequal to every literal and matches nothing.
        /// </summary>
        public static void Configure(List<SettingValue> Settings)
        {

            foreach (SettingValue setting in Settings)
            {
                if (0 == String.Compare(setting.Name, "ProductIcon", true))
                {
                    ProductIcon = setting.Value;
                }

                else if (0 == String.Compare(setting.Name, "LoginLabel", true))
                {
                    LoginLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "DriveLabel", true))
                {
                    DriveLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "SupportURL", true))
                {
                    SupportURL = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "CompanyURL", true))
                {
                    CompanyURL = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "ProductName", true))
                {
                    ProductName = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "MainColor", true))
                {
                    try
                    {
                        // Only a six-character value is kept, and its hex digits are not checked
                        // here, so a bad value fails later when MainColor parses it. A null value
                        // throws on Length and is caught, leaving the color unchanged.
                        if (setting.Value.Length == 6)
                        {
                            ProductColodCode = setting.Value;
                        }
                    }
                    catch (Exception exp)
                    {
                        
                    }
                }
                else if (0 == String.Compare(setting.Name, "UserNameLabel", true))
                {
                    UserNameLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "AccessPointLabel", true))
                {
                    AccessPointLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "ProxySetupLabel", true))
                {
                    ProxySetupLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "SSOLabel", true))
                {
                    SSOLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "SSOLink", true))
                {
                    SSOLink = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "AutoLoginLabel", true))
                {
                    AutoLoginLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "SigninPasswordLabel", true))
                {
                    SigninPasswordLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "SigninUserNameLabel", true))
                {
                    SigninUserNameLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "CancelLabel", true))
                {
                    CancelLabel = setting.Value;
                }
                else if (0 == String.Compare(setting.Name, "PasswordLabel", true))
                {
                    PasswordLabel = setting.Value;
                }
            }
        }
        /// <summary>
        /// Decodes icon bytes into the shared product icon and sets mIconLoaded, so
        /// ProductIconImage returns it instead of loading a URL. The raw bytes are kept in
        /// ProductIconImageData. Null or undecodable data is traced and leaves the previous image
        /// and flag unchanged.
        /// </summary>
        public static void SetProductIconImage(byte[] data)
        {
            try
            {
                using (MemoryStream mstream = new MemoryStream(data))
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole image during EndInit, which is why the stream can
                    // be disposed when the using block ends.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = mstream;
                    image.EndInit();
                    mProductIconImage = image;
                    mIconLoaded = true;
                    ProductIconImageData = data;
                }
            }
            catch (Exception exp)
            {
                GTrace.TraceI("[msg]SetProductIconImage,excep:" + exp.Message + "," + ProductIcon);
            }

        }
        /// <summary>
        /// Same decoding for the drive icon, setting mDriveIconLoaded. Failures are ignored without
        /// a trace and keep the previous image.
        /// </summary>
        public static void SetDriveIconImage(byte[] data)
        {
            try
            {
                using (MemoryStream mstream = new MemoryStream(data))
                {
                    BitmapImage image = new BitmapImage();

                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = mstream;
                    image.EndInit();
                    mDriveIconImage = image;
                    mDriveIconLoaded = true;
                }
            }
            catch (Exception exp)
            {
            }

        }


        /// <summary>
        /// Main color with the given alpha; MainColor is re-parsed once per channel. Example: a=128
        /// with "0078d7" gives ARGB (128, 0, 120, 215).
        /// </summary>
        public static System.Windows.Media.Color GetColor(byte a)
        {
            return System.Windows.Media.Color.FromArgb(a, MainColor.R, MainColor.G, MainColor.B);
        }

        /// <summary>
        /// Shows the app_default.ico that BrandClientShell wrote to the profile cache, if present.
        /// A missing file is traced and the control is left unchanged, and load errors are traced.
        /// </summary>
        public static void GetCachedAppIconFromLastLogin(Image ImageControl)
        {
            try
            {
                string FilePath = CYNOTIASystemInfo.ProfileCachePathRoot + @"\app_default.ico";
                if (File.Exists(FilePath))
                {
                    GTrace.TraceI("[GetCachedAppIconFromLastLogin]exist:" + FilePath);
                    var img = new BitmapImage(new Uri(FilePath));
                    ImageControl.Source = img;
                }
                else
                    GTrace.TraceI("[GetCachedAppIconFromLastLogin]not exist:" + FilePath);
            }
            catch (Exception exp)
            {
                GTrace.TraceException("[GetCachedAppIconFromLastLogin]", exp);
            }
        }


        /// <summary>
        /// Maps an image to a glyph code string by the file-name suffix of the image source's
        /// lowercased ToString. Null and the teamdrive48/teamdrive48b drive icons give one code,
        /// brand.ico or cstack256.ico give one of two codes, and anything else gives an empty
        /// string.
        /// </summary>
        public static string GetDefaultVectorImageCode(ImageSource ImgSrc)
        {
            if(ImgSrc==null)
            {
                GTrace.TraceI("[GetDefaultVectorImageCode]ImgSrc null");
                return "\u0169";
            }
            string lowerName = "";
            if (PelleNex.BrandingMgrBase.ProductName != null)
            {
                lowerName= PelleNex.BrandingMgrBase.ProductName.ToLower();
            }

            GTrace.TraceI("[GetDefaultVectorImageCode]ImgSrc:" + ImgSrc.ToString().ToLower());

            string str = ImgSrc.ToString().ToLower();
            if (str.EndsWith("/teamdrive48.png")||str.EndsWith("/teamdrive48b.png"))
            {
                return "\u0169";
            }


            // Which of the two codes is returned depends on the path containing "/servo/" or the
            // lowercased product name equalling one fixed name.
            if (str.EndsWith("/brand.ico") || str.EndsWith("/cstack256.ico"))
            {
                bool searchForServo = str.Contains("/servo/")
                    || (lowerName == "triofox");

                if (searchForServo)
                {
                    return "\u015C";
                }
                else
                {
                    return "\u00E3";
                }
            }
            return "";


        }

        /// <summary>
        /// Recursively restyles child controls for dark mode, descending only into Grid and
        /// StackPanel. Types are matched exactly, so subclasses of the listed controls are skipped.
        /// Labels, check boxes, text boxes, password boxes and text blocks change when tagged
        /// "darkModable" or when onlyDarkModableTags is false. ButtonWithIcon changes only when
        /// tagged, whatever the flag.
        /// </summary>
        public static void SetDarkModeStylesRecv(UIElementCollection col, bool onlyDarkModableTags)
        {
            foreach (var ctrl in col)
            {
                Type curType = ctrl.GetType();
                if(curType == typeof(Label))
                {
                    Label lbl = (Label)ctrl;
                    // Equals on the string literal is true only when Tag is that exact string; a
                    // null Tag just fails the test.
                    if ("darkModable".Equals(lbl.Tag)||(!onlyDarkModableTags))
                    {
                        lbl.Foreground = App.DarkModeLightest;
                        lbl.Background = new SolidColorBrush(Colors.Transparent);
                    }
                }
                else if (curType == typeof(CheckBox))
                {
                    CheckBox chk = (CheckBox)ctrl;
                    if ("darkModable".Equals(chk.Tag) || (!onlyDarkModableTags))
                    {
                        chk.Foreground = App.DarkModeLightest;
                        chk.Background = new SolidColorBrush(Colors.Transparent);
                    }
                }
                else if (curType == typeof(TextBox))
                {
                    TextBox chk = (TextBox)ctrl;
                    if ("darkModable".Equals(chk.Tag) || (!onlyDarkModableTags))
                    {
                        chk.Foreground = App.DarkModeLightest;
                        // The caret uses the same light brush as the text.
                        chk.CaretBrush = App.DarkModeLightest;
                        chk.Background = new SolidColorBrush(Colors.Transparent);
                    }
                }
                else if (curType == typeof(PasswordBox))
                {
                    PasswordBox chk = (PasswordBox)ctrl;
                    if ("darkModable".Equals(chk.Tag) || (!onlyDarkModableTags))
                    {
                        chk.Foreground = App.DarkModeLightest;
                        chk.CaretBrush = App.DarkModeLightest;
                        chk.Background = new SolidColorBrush(Colors.Transparent);
                    }
                }
                else if (curType == typeof(TextBlock))
                {
                    TextBlock chk = (TextBlock)ctrl;
                    if ("darkModable".Equals(chk.Tag) || (!onlyDarkModableTags))
                    {
                        chk.Foreground = App.DarkModeLightest;
                        chk.Background = new SolidColorBrush(Colors.Transparent);
                    }
                }
                else if (curType == typeof(ButtonWithIcon))
                {
                    ButtonWithIcon bc = (ButtonWithIcon)ctrl;
                    if("darkModable".Equals(bc.Tag))
                    {
                        // Tagged icon buttons get the brand color as foreground on the darker
                        // dark-mode background.
                        bc.Foreground = new SolidColorBrush(MainColor);
                        bc.Background = App.DarkModeDarker;
                    }
                }
                else if (curType == typeof(Grid))
                {
                    Grid grid = (Grid)ctrl;
                    // Passes the same flag down, so the tag rule applies at every nesting depth.
                    SetDarkModeStylesRecv(grid.Children, onlyDarkModableTags);
                }
                else if(curType == typeof(StackPanel))
                {
                    var sp = (StackPanel)ctrl;
                    SetDarkModeStylesRecv(sp.Children, onlyDarkModableTags);
                }
            }
        }


    }

}
