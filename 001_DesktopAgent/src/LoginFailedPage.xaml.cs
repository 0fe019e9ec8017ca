/*
 * Shows a sign-in failure with the given title and message and offers two ways out. Back replaces
 * the host's page with a new LoginUserNamePage, and Cancel hands control to
 * App.mController.OnLoginCancel. SetParent must have run before Back is clicked, since
 * BackBtn_Click uses mParent.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopAgent
{
    /// <summary>
    /// Shown when the client service refuses the sign-in: the reason, then back to the user name
    /// page or cancel.
    /// </summary>
    public partial class LoginFailedPage : Page, MMCPageInterface
    {
        MMCPageHostWndInterface mParent = null;

        public LoginFailedPage(string Title, string Msg)
        {
            InitializeComponent();
            this.DataContext = BrandingMgr.StyleContext;

            LoginLabel.Content = BrandingMgr.LoginLabel;
            ErrorSubject.Text = Title;
            ErrorText.Text = Msg;
            CancelBtn.Content = BrandingMgr.CancelLabel;
            BackBtn.Content = "Back";
            BrandingMgr.StylePrimaryButtonEx(BackBtn);
            BrandingMgr.StyleSecondaryButtonEx(CancelBtn);
            BrandingMgr.SetProductIcon(LoginIcon);
            // Back is the default button, so pressing Enter returns to the user name page.
            BackBtn.IsDefault = true;
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            // A new user name page is built each time, so sign-in starts over from its first step.
            mParent.SetPage(new LoginUserNamePage());
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            App.mController.OnLoginCancel();
        }

        #region MMC

        public void OnBeforePageShow()
        {
        }

        public void OnAfterPageShow()
        {
        }

        public bool OnBeforePageHide()
        {
            return true;
        }

        public void OnAfterPageHide()
        {
        }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mParent = p;
        }

        #endregion
    }
}
