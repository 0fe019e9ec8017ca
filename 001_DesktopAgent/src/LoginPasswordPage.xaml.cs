/*
 * Collects the password for the user named in CurrentSession and starts the sign-in. SaveBtn_Click
 * locks Save and Back, shows a status line and queues an AsyncLoginWorker on App.mController,
 * passing the host and the password. No code on this page re-enables those buttons. Back restarts
 * at a new user name page, and Cancel goes to OnLoginCancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopAgent
{
    /// <summary>
    /// Second sign-in step: the password for the user name and access point of the first step,
    /// sent by AsyncLoginWorker to the client service.
    /// </summary>
    public partial class LoginPasswordPage : Page, MMCPageInterface
    {
        MMCPageHostWndInterface mParent = null;

        public LoginPasswordPage()
        {
            InitializeComponent();
            this.DataContext = BrandingMgr.StyleContext;

            LoginLabel.Content = BrandingMgr.LoginLabel;
            UserNameLabel.Content = CurrentSession.UserName;
            PasswordLabel.Content = BrandingMgr.PasswordLabel;
            SaveBtn.Content = BrandingMgr.SigninPasswordLabel;
            CancelBtn.Content = BrandingMgr.CancelLabel;
            BackBtn.Content = "Back";
            BrandingMgr.StylePrimaryButton(SaveBtn);
            BrandingMgr.StyleSecondaryButton(BackBtn);
            BrandingMgr.StyleSecondaryButton(CancelBtn);
            BrandingMgr.SetProductIcon(LoginIcon);

            // Focus starts in the password box, and because Save is the default button, Enter
            // submits straight away.
            System.Windows.Input.FocusManager.SetFocusedElement(this, Password);
            SaveBtn.IsDefault = true;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabling Save and Back stops a second click from queuing another worker or leaving
            // the page while the sign-in is pending; Cancel stays enabled.
            SaveBtn.IsEnabled = false;
            BackBtn.IsEnabled = false;
            ErrorMsg.Content = "Signing in...";
            ErrorMsg.Visibility = Visibility.Visible;
            // The worker gets mParent, which SetParent must already have set, and the password
            // text as it reads at this moment.
            App.mController.AddTaskItem(new AsyncLoginWorker(mParent, Password.Password));
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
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
