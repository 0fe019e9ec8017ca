/*
 * Supplies the branding for the agent's WPF windows: a main color parsed from a six-digit hex
 * code, alpha-varied shades of it, the product icon, default label texts and helpers that style
 * buttons, labels and images. MainColor is parsed again on every read, and GetColor reuses it with
 * a caller-chosen alpha, so every brush and color string follows whatever ProductColodCode holds
 * at the moment of the call. The product icon is loaded on first request, from ProductIcon or else
 * brand.ico beside the assembly, and is kept in static fields. ButtonWithIcon adds an icon string
 * property to Button and exposes selected-state brushes built from the same shades.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNex;

namespace DesktopAgent
{
    /// <summary>
    /// button
    /// </summary>
    public class ButtonWithIcon : Button
    {
        /// <summary>
        /// Registered as a dependency property so IconContent can be the target of bindings and
        /// styles; its default is null until a value is set.
        /// </summary>
        public static readonly DependencyProperty IconContentProperty =
            DependencyProperty.Register("IconContent",
                                typeof(string),
                                typeof(ButtonWithIcon),
                                new PropertyMetadata(null)
                                );

        public string IconContent
        {
            get { return (string)GetValue(IconContentProperty); }

            set { SetValue(IconContentProperty, value); }
        }

        /// <summary>
        /// Each read builds a new brush from the main color at alpha 250 of 255, so a change one
        /// caller makes to its brush does not reach another caller.
        /// </summary>
        public static SolidColorBrush ButtonSelectedTextColor
        {
            get
            {
                SolidColorBrush brush = new SolidColorBrush(BrandingMgr.GetColor(250));
                brush.Opacity = 1.0;

                return brush;

            }
        }

        /// <summary>
        /// Same shade as ButtonSelectedTextColor, but with brush Opacity 0.35, which WPF multiplies
        /// with the color's own alpha to give the dimmer disabled text.
        /// </summary>
        public static SolidColorBrush ButtonSelectedTextColorDisabled
        {
            get
            {
                SolidColorBrush brush = new SolidColorBrush(BrandingMgr.GetColor(250));
                brush.Opacity = 0.35;

                return brush;
            }
        }

        public static SolidColorBrush ButtonSelectedBackgroundColor
        {
            get
            {
                return new SolidColorBrush(BrandingMgr.GetColor(64));
            }
        }

        /// <summary>
        /// Gives the bare Color of the selected background, the main color at alpha 64; for the
        /// code "0078d7" that is ARGB 64, 0, 120, 215.
        /// </summary>
        public static Color ButtonSelectedBackgroundColorAsColor
        {
            get
            {
                return new SolidColorBrush(BrandingMgr.GetColor(64)).Color;
            }
        }
    }
    /// <summary>
    /// branding
    /// </summary>
    public class BrandingMgr
    {
        /// <summary>
        /// Shared instance for data binding: the instance properties below (icon glyphs and color
        /// strings) can only be read through an object, and TargetFolderPage uses this one as its
        /// DataContext.
        /// </summary>
        public static BrandingMgr StyleContext = new BrandingMgr();
        private static BitmapImage mDriveIconImage = null;
        private static BitmapImage mProductIconImage = null;
        public static byte[] ProductIconImageData = null;
        protected static bool mDriveIconLoaded = false;
        /// <summary>
        /// Set only after an icon image has been built; while it is false, every read of
        /// ProductIconImage tries to load the icon again.
        /// </summary>
        protected static bool mIconLoaded = false;
        public static bool ShowAccessPoint { get; set; }
        // ProductName, DriveLabel, CompanyURL, SSOLink and ProductColodCode are the core's
        // BrandingMgrBase values, so the core and both programs read one value.
        public static string ProductName { set { BrandingMgrBase.ProductName = value; } get { return BrandingMgrBase.ProductName; } }
        public static string DriveLabel { set { BrandingMgrBase.DriveLabel = value; } get { return BrandingMgrBase.DriveLabel; } }
        public static string CompanyURL { set { BrandingMgrBase.CompanyURL = value; } get { return BrandingMgrBase.CompanyURL; } }
        public static string SupportURL { set; get; }
        public static string LoginLabel { set; get; }
        public static string UserNameLabel { set; get; }
        public static string AccessPointLabel { set; get; }
        public static string PasswordLabel { set; get; }
        public static string ProxySetupLabel { set; get; }
        public static string SSOLabel { set; get; }
        public static string SSOLink { set { BrandingMgrBase.SSOLink = value; } get { return BrandingMgrBase.SSOLink; } }
        public static string AutoLoginLabel { set; get; }
        public static string SigninPasswordLabel { set; get; }
        public static string SigninUserNameLabel { set; get; }
        public static string CancelLabel { set; get; }
        public static string ProductIcon { set; get; }
        public static string DriveIcon { set; get; }
        public static string ProductColodCode { get { return BrandingMgrBase.ProductColodCode; } set { BrandingMgrBase.ProductColodCode = value; } }

        /// <summary>
        /// Runs before the first use of any BrandingMgr member and sets the default texts; because
        /// ProductColodCode writes through to BrandingMgrBase, that shared value is reset to
        /// "0078d7" at this point even if it was set there earlier.
        /// </summary>
        static BrandingMgr()
        {
            LoginLabel = "Sign in";
            // An empty ProductIcon makes ProductIconImage fall back to brand.ico in the assembly
            // directory.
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
            ShowAccessPoint = true;
            ProductColodCode = "0078d7";
        }

        /// <summary>
        /// Joins AssemblyDirectory and brand.ico, adding a backslash only when the directory lacks
        /// one; a drive root such as C:\ already ends with one.
        /// </summary>
        public static string DefaultIconPath
        {
            get
            {
                string path = AssemblyDirectory;

                if(!path.EndsWith("\\"))
                    path+="\\";


                return path+"brand.ico";
            }
        }

        /// <summary>
        /// Turns the assembly's CodeBase URI into a local directory: UriBuilder gives the escaped
        /// path part, UnescapeDataString turns sequences such as %20 back into characters, and
        /// GetDirectoryName drops the file name.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return System.IO.Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Builds a BitmapImage from DefaultIconPath and, on success, stores it as the cached
        /// product icon and marks it loaded; if building throws, the error is traced and null is
        /// returned with the cache unchanged, so a later read tries again.
        /// </summary>
        private static BitmapImage DefaultProductIcon
        {
            get
            {
                try
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(DefaultIconPath);
                    image.EndInit();
                    mProductIconImage = image;
                    mIconLoaded = true;
                    return mProductIconImage;
                }
                catch (Exception e)
                {
                    GTrace.TraceI("[msg]load icon,excep:" + e.Message + "," + DefaultIconPath);
                    return null;
                }
            }
        }

        /// <summary>
        /// Resolution order: the cached image if one was loaded, else the default icon when
        /// ProductIcon is empty, else an image from the ProductIcon URI. Every call writes a trace
        /// line.
        /// </summary>
        public static BitmapImage ProductIconImage
        {
            get
            {
                if (mIconLoaded)
                {
                    GTrace.TraceI("load use loaded product icon");
                    return mProductIconImage;
                }

                if(string.IsNullOrEmpty(ProductIcon))
                {
                    GTrace.TraceI("use default icon");
                    return DefaultProductIcon;
                }

                GTrace.TraceI("load icon:" + ProductIcon);

                try
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // new Uri accepts an absolute URI or a rooted file path but throws
                    // UriFormatException for a relative path, which the catch below logs.
                    image.UriSource = new Uri(ProductIcon);
                    image.EndInit();
                    mProductIconImage = image;
                    mIconLoaded = true;
                }
                catch (Exception e)
                {
                    GTrace.TraceI("[msg]load icon,excep:" + e.Message + "," + ProductIcon);
                }

                // On failure this returns null, because the cache is only filled together with
                // mIconLoaded, and the flag stays false so the next call retries.
                return mProductIconImage;
            }
        }

        /// <summary>
        /// Parses ProductColodCode as RRGGBB hex: "0078d7" gives R 0x00 = 0, G 0x78 = 120 and B
        /// 0xd7 = 215 at full alpha. A null, empty or non-six-character code falls back to that
        /// same color; only the length is checked, and Convert.ToByte throws FormatException if a
        /// pair is not hex.
        /// </summary>
        public static Color MainColor
        {
            get
            {
                if (string.IsNullOrEmpty(ProductColodCode) || ProductColodCode.Length != 6)
                    return Color.FromArgb(255, 0, 120, 215);

                string sR = ProductColodCode.Substring(0,2);
                string sG = ProductColodCode.Substring(2, 2);
                string sB = ProductColodCode.Substring(4, 2);

                return Color.FromArgb(255, Convert.ToByte(sR,16), Convert.ToByte(sG,16), Convert.ToByte(sB,16));
            }
        }
        /// <summary>
        /// Glyph strings for icon-font text: HtmlDecode turns each numeric character reference into
        /// the single character it names, and the plain-letter getters below return their
        /// characters directly.
        /// </summary>
        public string SetIcon
        {
            get
            {
                return System.Net.WebUtility.HtmlDecode("&#x139;");
            }
        }
        public string CheckIcon
        {
            get
            {
                return System.Net.WebUtility.HtmlDecode("&#xF9;");
            }
        }
        public string FolderIcon
        {
            set { }
            get
            {
                return "#";
            }
        }
        public string ArrowIcon
        {
            get
            {
                return System.Net.WebUtility.HtmlDecode("&#xDD;");
            }
        }
        public string SnapshotsIcon
        {
            get
            {
                return System.Net.WebUtility.HtmlDecode("&#x150;");
            }
        }
        public string TargetIcon
        {
            get
            {
                return System.Net.WebUtility.HtmlDecode("&#xAB;");
            }
        }
        public string EditIcon
        {
            get
            {
                return "c";
            }
        }
        public string DeleteIcon
        {
            get
            {
                return "n";
            }
        }
        /// <summary>
        /// The color getters return Color.ToString() text in #AARRGGBB form; with the default code,
        /// alpha 128 gives "#800078D7" and alpha 8 gives "#080078D7".
        /// </summary>
        public string IconColor
        {
            get { return GetColor(255).ToString(); }
        }
        public string BtnColor
        {
            get { return GetColor(255).ToString(); }
        }
        public string BorderCorlor
        {
            get { return GetColor(128).ToString(); }
        }
        public string HightLightBorderColor
        {
            get { return GetColor(192).ToString(); }
        }
        public string FocusBGCorlor
        {
            get { return GetColor(128).ToString(); }
        }
        public string LightBGColor
        {
            get { return GetColor(64).ToString(); }
        }
        public string MiddleLightBGColor
        {
            get { return GetColor(24).ToString(); }
        }
        public string ExtraLightBGColor
        {
            get { return GetColor(8).ToString(); }
        }
        public string MainTextColor
        {
            get { return GetColor(255).ToString(); }
        }
        /// <summary>
        /// Reads ProductIconImage twice, so a first call may load the icon during the null check
        /// and then receive the cached image; nothing is assigned when no icon could be loaded.
        /// </summary>
        public static void SetWindowIcon(Window ctrl)
        {
            if (ProductIconImage != null)
            {
                ctrl.Icon = ProductIconImage;
            }
        }

        /// <summary>
        /// Primary style: brand-colored text on a transparent background, no border, size 20 at
        /// medium weight; StylePrimaryButtonEx differs only in size 16 and in leaving FontWeight as
        /// it is.
        /// </summary>
        public static void StylePrimaryButton(Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);

            b.BorderBrush = new System.Windows.Media.SolidColorBrush(MainColor);

            b.BorderThickness = new Thickness(0);
            b.FontSize = 20;
            b.FontWeight = System.Windows.FontWeights.Medium;
            b.Padding = new Thickness(5);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }

        public static void StylePrimaryButtonEx(Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);

            b.BorderBrush = new System.Windows.Media.SolidColorBrush(MainColor);

            b.BorderThickness = new Thickness(0);
            b.FontSize = 16;
            b.Padding = new Thickness(5);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// The link and label helpers only set the foreground and, in the Ex, label and light
        /// forms, a transparent background; StyleLinkButtonLight uses the main color at alpha 220.
        /// </summary>
        public static void StyleLinkButton(Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);
        }

        public static void StyleLinkButtonEx(Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }

        public static void StyleLable(Label b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(MainColor);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }


        public static void StyleLinkButtonLight(Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(GetColor(220));
            b.Background = System.Windows.Media.Brushes.Transparent;
        }

        public static void StyleTextBox(TextBox b)
        {
            b.BorderBrush = System.Windows.Media.Brushes.Red;
        }

        /// <summary>
        /// Secondary buttons use fixed grey text and border regardless of branding, at size 20 and
        /// light weight; the Ex form uses size 16.
        /// </summary>
        public static void StyleSecondaryButton(Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 128, 128, 128));
            b.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 96, 95, 96));
            b.BorderThickness = new Thickness(0);
            b.FontSize = 20;
            b.FontWeight = System.Windows.FontWeights.Light;
            b.Padding = new Thickness(5);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }

        public static void StyleSecondaryButtonEx(Button b)
        {
            b.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 128, 128, 128));
            b.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 96, 95, 96));
            b.BorderThickness = new Thickness(0);
            b.FontSize = 16;
            b.FontWeight = System.Windows.FontWeights.Light;
            b.Padding = new Thickness(5);
            b.Background = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Leaves the Image's Source untouched when no product icon could be loaded.
        /// </summary>
        public static void SetProductIcon(System.Windows.Controls.Image ctrl)
        {
            if (ProductIconImage != null)
                ctrl.Source = ProductIconImage;
        }

        /// <summary>
        /// Returns the given default text with each &amp;quot; entity replaced by a double quote
        /// character, so Say &amp;quot;Hi&amp;quot; becomes Say "Hi".
        /// </summary>
        public static string GetUIString(string def, int index)
        {
            string val = def;

            return val.Replace("&quot;", "\"");
        }

        /// <summary>
        /// Combines the caller's alpha with the main color's RGB, and each MainColor access parses
        /// the code again; GetColor(64) with "0078d7" gives ARGB 64, 0, 120, 215.
        /// </summary>
        public static Color GetColor(byte a)
        {
            Color c = Color.FromArgb(a, MainColor.R, MainColor.G, MainColor.B);

            return c;
        }
    }
}
