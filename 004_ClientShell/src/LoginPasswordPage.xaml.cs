/*
 * Collects the password as the second step of a command-driven login, after the user-name page has
 * been submitted. The constructor brands and localizes the page, focuses the password box, makes
 * Log In the default button and shows or hides the forgot-password link from the HideFogetPwd
 * setting. Log In sends SetPassword and then SetPersist through WindowsClientControl, and the host
 * shows LoginStatus only when both succeed. The user-name page instance passed in is kept so that
 * Back, and the pages after this one, return to it with its entries still in place.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelleNex;
using GladWinCoreLib;

namespace ClientShell
{
    /// <summary>
    /// 登录时，输入用户密码的窗口
    /// </summary>
    public partial class LoginPasswordPage : Page
    {
        /// <summary>
        /// Host that swaps pages and closes the window; every navigation on this page goes through
        /// it.
        /// </summary>
        IHostingWindow mMain;
        /// <summary>
        /// The page that created this one; it is handed on to LoginStatus and restored by Back.
        /// </summary>
        LoginUserNamePage mLoginPage;
        public LoginPasswordPage(IHostingWindow mw, LoginUserNamePage ml)
        {
            InitializeComponent();
            mMain = mw;
            mLoginPage = ml;

            this.DataContext = MMCStyleBase.StyleContext;

            // BrandPage sets LoginIcon's source, which ReplaceDefaultLogo reads later, so
            // BrandPage has to run first.
            BrandPage();
            LocalizePage();

            FocusManager.SetFocusedElement(this, Password);

            // Pressing Enter anywhere on the page triggers SaveBtn_Click.
            SaveBtn.IsDefault = true;

            ReplaceDefaultLogo();

            bool hideFogetPwd = CYNOTIASettings.GetBoolean("HideFogetPwd", false);
            if (hideFogetPwd)
            {
                this.ForgotPwdBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.ForgotPwdBtn.Visibility = Visibility.Visible;
            }

            // The checkbox restyling waits for Loaded, because the visual tree it walks is filled
            // in only once the page is loaded.
            this.Loaded += this.MainWindow_Loaded;
        }


        private void BrandPage()
        {
            AutoLogin.IsChecked = ClientSettings.AutoLogin;
            if (!ClientSettings.ShowAutoLogin) AutoLogin.Visibility = Visibility.Hidden;

            // The label name falls back in order: empty, then the brand ProductName, then a
            // non-empty WCProductName setting. For example, ProductName "A" with WCProductName "B"
            // gives "Log In to B".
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

            BrandingMgr.StylePrimaryButton(SaveBtn);
            BrandingMgr.StyleSecondaryButton(CancelBtn);
            BrandingMgr.StyleSecondaryButton(BackBtn);

            if (CommonUtils.IsWin10DarkMode())
            {
                MainGrid.Background = App.DarkModeDarkest;
                BrandingMgr.SetDarkModeStylesRecv(MainGrid.Children, false);
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyCustomCheckBoxStyle();
        }

        private void ApplyCustomCheckBoxStyle()
        {
            foreach (var checkBox in FindVisualChildren<CheckBox>(this))
            {
                checkBox.Background = Brushes.LightGray;
            }
        }


        /// <summary>
        /// Walks the tree depth-first in pre-order: each matching child is yielded before its own
        /// descendants, matches nested inside matches are returned too, and a null root yields
        /// nothing. As an iterator, it only walks as far as the caller enumerates.
        /// </summary>
        static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }


        private void LocalizePage()
        {
            this.PasswordLabel.Content = BrandingMgrWin.GetUIString("Password", 210);
            this.AutoLogin.Content = BrandingMgrWin.GetUIString("Auto-log-in next time", 6);
            this.ForgotPwdBtn.Content = BrandingMgrWin.GetUIString("Forgot your password?", 701);
            this.CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
            this.SaveBtn.Content = BrandingMgrWin.GetUIString("Log In", 7);
            this.BackBtn.Content = BrandingMgrWin.GetUIString("Back", 264);
        }


        private void ForgotPwdBtn_Click(object sender, RoutedEventArgs e)
        {
            // Passes this page so that the forgot-password page can come back to it.
            mMain.SetPage(new WebForgotPwdPage(mMain, this));
        }


        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.OnClose();
        }


        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // An empty box is rejected on the page, and no client command is sent.
            if (string.IsNullOrEmpty(Password.Password))
            {
                this.ErrorMsg.Visibility = Visibility.Visible;
                this.ErrorMsg.Content = BrandingMgrWin.GetUIString("Missing user password", 259);
            }
            else
            {
                this.ErrorMsg.Visibility = Visibility.Hidden;
                // The password goes to the client first, and persistence is set only after the
                // password is accepted.
                ClientCmdResult ret = WindowsClientControl.ExecuteClientCmd(ClientCmd.SetPassword, Password.Password);
                if (ret != ClientCmdResult.Success)
                {
                    // SessionClosed closes the host window instead of showing an error, and the
                    // return skips every later step.
                    if (ret == ClientCmdResult.SessionClosed)
                    {
                        mMain.Close();
                        return;
                    }

                    this.ErrorMsg.Visibility = Visibility.Visible;
                    // Other failures show the raw enum name, not a localized message.
                    this.ErrorMsg.Content = ret.ToString();
                }
                else
                {
                    // For a bool?, ToString gives "True" or "False", or an empty string when the
                    // box is indeterminate.
                    ret = WindowsClientControl.ExecuteClientCmd(ClientCmd.SetPersist, this.AutoLogin.IsChecked.ToString());
                    if (ret != ClientCmdResult.Success)
                    {
                        if (ret == ClientCmdResult.SessionClosed)
                        {
                            mMain.Close();
                            return;
                        }

                        this.ErrorMsg.Visibility = Visibility.Visible;
                        this.ErrorMsg.Content = ret.ToString();
                    }
                    else
                        mMain.SetPage(new LoginStatus(mMain, mLoginPage));
                }
            }
        }


        private void ReplaceDefaultLogo()
        {
            try
            {
                // When branding supplies a vector glyph for the current icon source, the bitmap is
                // hidden and the glyph text is shown. Any exception is only traced, and the bitmap
                // stays as it was.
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
                GTrace.TraceI("LoginPasswordPage, ReplaceDefaultLogo excep: " + e.Message + "," + e.StackTrace);
            }
        }


        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the same instance, so the user name and access point already typed are
            // still there.
            mMain.SetPage(mLoginPage);
        }
    }
}
