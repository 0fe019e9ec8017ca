/*
 * Shows a login failure screen whose body, and in one case also the title, is swapped for a
 * localized message when the body text matches a known server error. The constructor stores the
 * host window and the page to return to, applies branding and localized button text, picks the
 * message, then swaps the bitmap logo for a vector glyph when one is available. Back returns to
 * the stored login page through the host window, and Cancel closes it. An optional link shows an
 * extra button that opens the link through the shell.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClientShell
{
    public partial class LoginFailedPage : Page, MainPage
    {
        private IHostingWindow mMain;
        private LoginUserNamePage mLoginPage;

        /// <summary>
        /// BrandPage makes TwoFABtn visible only when this holds a non-empty value.
        /// </summary>
        private String mTwoFALink = null;
        public LoginFailedPage(IHostingWindow mw, LoginUserNamePage ml, string ErrorTitle, string Body, String TwoFALink = null)
        {
            InitializeComponent();
            mMain = mw;
            mLoginPage = ml;
            // Must be assigned before BrandPage runs, because BrandPage reads it to decide whether
            // TwoFABtn is shown.
            mTwoFALink = TwoFALink;
            BrandPage();
            LocalizePage();

            ErrorSubject.Text = ErrorTitle;
            ErrorText.Text = Body;
            // Lowercased copy for case-insensitive phrase checks; the code branches test Body
            // itself, so "NOT_FOUND" or "INVALID_TOKEN" match only in that exact casing.
            string bl = Body.ToLower();
            // Only the first matching branch applies, in this order. A body matching none keeps
            // the caller's title and text set above, and only the device-limit case replaces the
            // title too.
            if (Body.Contains("Too many devices"))
            {
                ErrorSubject.Text = BrandingMgrWin.GetUIString("Maximum devices or limit reached", 260);
                ErrorText.Text = BrandingMgrWin.GetUIString("if you need more devices, please contact support", 261);
            }
            else if (bl.Contains("user is disabled"))
            {
                ErrorText.Text = BrandingMgrWin.GetUIString("User was disabled by the Administrator.", 720);
            }
            else if (bl.Contains("tenant is disabled"))
            {
                ErrorText.Text = BrandingMgrWin.GetUIString("Tenant is disabled.", 721);
            }
            else if (bl.Contains("failed to get user") || Body.Contains("NOT_FOUND"))
            {
                ErrorText.Text = BrandingMgrWin.GetUIString("User was not found.", 722);
            }
            else if (bl.Contains("no autheticator is confgured"))
            {
                ErrorText.Text = BrandingMgrWin.GetUIString("Authenticator is not configured.", 723);
            }
            else if (Body.Contains("INVALID_TOKEN"))
            {
                ErrorText.Text = BrandingMgrWin.GetUIString("Invalid authentication token.", 724);
            }
            else if (Body.Contains("ACCESS_DENIED_SUSPENDED"))
            {
                ErrorText.Text = BrandingMgrWin.GetUIString("User account was suspended.", 725);
            }
            else if (Body.Contains("PAYMENT_PROFILE_NOT_ACTIVE"))
            {
                ErrorText.Text = BrandingMgrWin.GetUIString("Missing payment profile.", 726);
            }
            else if (bl.Contains("license violation detected"))
            {
                ErrorText.Text = BrandingMgrWin.GetUIString("Invalid license.", 727);
            }
            // Runs after BrandPage so LoginIcon.Source already holds whatever icon branding
            // applied.
            ReplaceDefaultLogo();
        }

        private void BrandPage()
        {
            // Stays empty when neither source supplies a name, leaving the label as the localized
            // prefix and a trailing space.
            string SessionName = "";
            if (PelleNex.BrandingMgrBase.ProductName != null)
            {
                SessionName = PelleNex.BrandingMgrBase.ProductName;
            }
            // A non-empty WCProductName setting takes precedence over the branding product name.
            string OverrideName = PelleNex.CYNOTIASettings.GetString("WCProductName");
            if (!string.IsNullOrEmpty(OverrideName))
            {
                SessionName = OverrideName;
            }
            LoginLabel.Content = BrandingMgrWin.GetUIString("Log In to", 1) + " " + SessionName;

            BrandingMgr.SetProductIcon(LoginIcon);
            // Runs after SetProductIcon, so anything it applies to LoginIcon comes last.
            BrandingMgr.GetCachedAppIconFromLastLogin(LoginIcon);
            BrandingMgr.StyleSecondaryButton(CancelBtn);
            BrandingMgr.StylePrimaryButton(BackBtn);
            BrandingMgr.StylePrimaryButton(TwoFABtn);
            if (!String.IsNullOrEmpty(mTwoFALink)) TwoFABtn.Visibility = Visibility.Visible;
            if (CommonUtils.IsWin10DarkMode())
            {
                MainGrid.Background = App.DarkModeDarkest;
                BrandingMgr.SetDarkModeStylesRecv(MainGrid.Children, false);
            }
        }
        private void LocalizePage()
        {
            CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
            BackBtn.Content = BrandingMgrWin.GetUIString("Back", 264);
        }
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.OnClose();
        }

        /// <summary>
        /// UseShellExecute hands mTwoFALink to the system's default handler, so a web address opens
        /// in the default browser.
        /// </summary>
        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.ProcessStartInfo StartInfo = new System.Diagnostics.ProcessStartInfo(mTwoFALink);
            StartInfo.UseShellExecute = true;
            System.Diagnostics.Process.Start(StartInfo);
        }

        private void ReplaceDefaultLogo()
        {
            // Any failure is traced with message and stack, and the bitmap icon simply stays
            // shown.
            try
            {
                String NewLogoVectorCode = BrandingMgr.GetDefaultVectorImageCode(LoginIcon.Source);
                if (!String.IsNullOrEmpty(NewLogoVectorCode))
                {
                    // Hidden rather than Collapsed, so the bitmap keeps its layout space and the
                    // glyph takes its place without shifting the page.
                    LoginIcon.Visibility = Visibility.Hidden;
                    LoginIconVector.Visibility = Visibility.Visible;
                    LoginIconVector.Text = NewLogoVectorCode;
                    LoginIconVector.Foreground = BrandingMgr.IconColorBrush;
                }
            }
            catch (Exception e)
            {
                PelleNex.GTrace.TraceI("LoginFailedPage, ReplaceDefaultLogo excep: " + e.Message + "," + e.StackTrace);
            }
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.SetPage(mLoginPage);
        }

        /// <summary>
        /// Fixed size the host uses for this page: 520 wide by 620 high.
        /// </summary>
        public int GetWidth()
        {
            return 520;
        }
        public int GetHeight()
        {
            return 620;
        }
    }
}
