/*
 * Page shown after a failed web login. It brands and localizes its controls, shows the given error
 * title and body, and swaps the bitmap logo for a vector glyph when one is available. Cancel
 * closes the hosting window, and Back replaces this page with a new web login page.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace ClientShell
{
    /// <summary>
    /// Interaction logic for WebLoginFailedPage.xaml
    /// </summary>
    public partial class WebLoginFailedPage : Page
    {
        private IHostingWindow mMain;

        public WebLoginFailedPage(IHostingWindow mw, string ErrorTitle, string Body)
        {
            this.InitializeComponent();
            mMain = mw;
            this.BrandPage();
            this.LocalizePage();
            ErrorSubject.Text = ErrorTitle;
            ErrorText.Text = Body;

            // vector logo support
            this.ReplaceDefaultLogo();
        }

        private void BrandPage()
        {
            LoginLabel.Content = PelleNex.BrandingMgrBase.ProductName;
            BrandingMgr.SetProductIcon(LoginIcon);
            BrandingMgr.StyleSecondaryButton(CancelBtn);
            BrandingMgr.StylePrimaryButton(BackBtn);
        }

        private void LocalizePage()
        {
            CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
            BackBtn.Content = BrandingMgrWin.GetUIString("Back", 264);
        }

        /// <summary>
        /// When the branding code yields a vector glyph for the current icon, the bitmap is hidden
        /// and the glyph text is shown. Any failure is traced, and the bitmap stays visible.
        /// </summary>
        private void ReplaceDefaultLogo()
        {
            try
            {
                string mVectorImageCode = BrandingMgr.GetDefaultVectorImageCode(LoginIcon.Source);

                if (!String.IsNullOrEmpty(mVectorImageCode))
                {
                    LoginIcon.Visibility = Visibility.Hidden;
                    LoginIconVector.Visibility = Visibility.Visible;
                    LoginIconVector.Text = mVectorImageCode;
                }
            }
            catch (Exception e)
            {
                PelleNex.GTrace.TraceI("mmc, ReplaceDefaultLogo excep: " + e.Message + "," + e.StackTrace);
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.OnClose();
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            // Builds a new WebLoginPage on every click, passing null as its second argument.
            mMain.SetPage(new WebLoginPage(mMain, null));
        }
    }
}
