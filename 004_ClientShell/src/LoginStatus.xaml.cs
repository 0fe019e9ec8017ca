/*
 * Shows progress while the login runs and reacts to numeric shell commands through
 * ShellCmdHandlerInterface. OnCmd keeps the latest title and body text in fields and ends the host
 * on login_done. On login_failed it either opens LoginFailedPage or switches the host into
 * two-step configuration. A get_input command hands off to LoginGetInput with this page as the
 * receiver; OnGetInput then restores this page and sends the answer to the client as SetUserInput.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleNex;
using GladWinCoreLib;

namespace ClientShell
{
    /// <summary>
    /// LoginStatus.xaml 的交互逻辑
    /// </summary>
    public partial class LoginStatus : Page, ShellCmdHandlerInterface
    {
        IHostingWindow mMain;
        LoginUserNamePage mLoginPage;
        /// <summary>
        /// A localized default title, used when no msg_title arrives before login_failed.
        /// </summary>
        String mMsgTitle = BrandingMgrWin.GetUIString("Login Failed", 11);
        /// <summary>
        /// Empty until msg_body arrives; only the login_failed branch reads it.
        /// </summary>
        String mMsgBody = "";

        public LoginStatus(IHostingWindow mw, LoginUserNamePage ml)
        {
            InitializeComponent();
            this.mMain = mw;
            this.mLoginPage = ml;

            BrandPage();
            LocalizePage();
            ReplaceDefaultLogo();
        }


        public void OnCmd(int Cmd, String Para)
        {
            switch (Cmd)
            {
                // Commands arrive as numbers; msg_title and msg_body only store text, so they have to
                // come before the login_failed that uses it.
                case (int)ClientShellCmd.login_done:
                    mMain.OnExit();
                    break;

                case (int)ClientShellCmd.login_failed:
                    // A non-empty parameter is taken as the failure text itself, and the stored
                    // body is ignored.
                    if (!string.IsNullOrEmpty(Para))
                        mMain.SetPage(new LoginFailedPage(mMain, mLoginPage, mMsgTitle, Para, null));
                    else
                    {
                        // A body that begins with "###" marks a two-step setup request rather than
                        // an error, and the rest becomes the target: "###abc" sets Target to
                        // "abc". The host then reloads its command interface with MainCmd set to
                        // twostep_config.
                        if (mMsgBody.StartsWith("###"))
                        {
                            ClientSettings.MainCmd = ClientShellMainCmd.twostep_config;
                            ClientSettings.Target = mMsgBody.Substring(3);
                            ClientSettings.OperationTitle = BrandingMgrWin.GetUIString("Configure 2-Step Verification", 266);

                            this.mMain.LoadCommandInterface();
                        }
                        else
                        {
                            mMain.SetPage(new LoginFailedPage(mMain, mLoginPage, mMsgTitle, mMsgBody, null));
                        }
                    }
                    break;

                case (int)ClientShellCmd.msg_title:
                    mMsgTitle = Para;
                    break;

                case (int)ClientShellCmd.msg_body:
                    mMsgBody = Para;
                    break;

                case (int)ClientShellCmd.get_input:
                    // This page is passed along so that the input page can call OnGetInput with
                    // the answer.
                    mMain.SetPage(new LoginGetInput(mMain, mLoginPage, this, Para));
                    break;
            }
        }


        public void OnGetInput(String Id, String content)
        {
            // This page is shown again before the answer is sent. Id and content travel as one
            // string joined by a newline, so Id "code" with content "42" becomes "code\n42".
            mMain.SetPageNoStart(this);
            WindowsClientControl.ExecuteClientCmd(ClientCmd.SetUserInput, (Id + "\n" + content));
        }


        public void OnStartCmdPump()
        {
            // Sends StartingCmd with a fixed argument, and the result is not checked.
            WindowsClientControl.ExecuteClientCmd(ClientCmd.StartingCmd, "aa");
        }


        private void BrandPage()
        {
            string productName = "";
            if (PelleNex.BrandingMgrBase.ProductName != null)
            {
                productName = BrandingMgrBase.ProductName;
            }

            string rebrandProductName = CYNOTIASettings.GetString("WCProductName");
            if (!string.IsNullOrEmpty(rebrandProductName))
            {
                productName = rebrandProductName;
            }

            this.LoginLabel.Content = BrandingMgrWin.GetUIString("Log In to", 1) + " " + productName;

            BrandingMgr.SetProductIcon(LoginIcon);
            BrandingMgr.GetCachedAppIconFromLastLogin(LoginIcon);
            BrandingMgr.StyleSecondaryButton(CancelBtn);
            // The progress bar and the vector icon take the brand's main color. Only the Cancel
            // button is styled here, as a secondary button.
            ProgressBar.Foreground = new SolidColorBrush(BrandingMgr.MainColor);
            LoginIconVector.Foreground = new SolidColorBrush(BrandingMgr.MainColor);
            if (CommonUtils.IsWin10DarkMode())
            {
                MainGrid.Background = App.DarkModeDarkest;
                BrandingMgr.SetDarkModeStylesRecv(MainGrid.Children, false);
            }
        }

        private void LocalizePage()
        {
            this.ProgressLabel.Content = BrandingMgrWin.GetUIString("Logging in...", 267);
            this.CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
        }

        private void ReplaceDefaultLogo()
        {
            try
            {
                String code = BrandingMgr.GetDefaultVectorImageCode(LoginIcon.Source);
                if (!string.IsNullOrEmpty(code))
                {
                    LoginIcon.Visibility = Visibility.Collapsed;
                    LoginIconVector.Visibility = Visibility.Visible;
                    LoginIconVector.Text = code;
                }
            }
            catch (Exception e)
            {
                GTrace.TraceI("LoginFailedPage, ReplaceDefaultLogo excep: " + e.Message + "," + e.StackTrace);
            }
        }


        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves the outcome to the host's OnClose, even while the login is still
            // running.
            mMain.OnClose();
        }
    }
}
