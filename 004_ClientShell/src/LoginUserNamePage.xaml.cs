/*
 * First page of the command-driven login: it gathers the user name and access point and hands them
 * to the client. The constructor stores the host before it calls BrandPage, because BrandPage sets
 * the host window's icon; it then localizes the labels and pre-fills the fields. Continue checks
 * both fields, sends SetUserName and then SetAccessPoint, and on success opens LoginPasswordPage
 * with this instance, so later pages can return to it. Proxy setup and single sign-on are left to
 * the host, and GetWidth and GetHeight report a fixed page size.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelleNex;
using GladWinCoreLib;

namespace ClientShell
{
    /// <summary>
    /// 使用CC登录时，输入登录用户名的窗口
    /// </summary>
    public partial class LoginUserNamePage : Page, MainPage
    {
        IHostingWindow mMain;
        public LoginUserNamePage(IHostingWindow mw)
        {
            InitializeComponent();
            this.mMain = mw;

            this.DataContext = MMCStyleBase.StyleContext;

            BrandPage();
            LocalizePage();

            FocusManager.SetFocusedElement(this, UserName);

            SaveBtn.IsDefault = true;

            ReplaceDefaultLogo();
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

            // Triofox的色值若为默认值0078d7，则更换为f48c26
            bool isTriofox = productName.ToLower() == "triofox";
            if (isTriofox)
            {
                // The comparison ignores case. The override writes a shared static, so it stays in
                // effect for other pages, and it happens before the button styling below.
                if (BrandingMgrBase.ProductColodCode.ToLower() == "0078d7")
                {
                    BrandingMgrBase.ProductColodCode = "f48c26";
                }
            }

            BrandingMgr.StylePrimaryButton(SaveBtn);
            BrandingMgr.StyleSecondaryButton(CancelBtn);
            BrandingMgr.StyleLinkButton(ProxyBtn);
            BrandingMgr.StyleLinkButton(SSOBtn);

            // Hidden rather than Collapsed, so the button keeps its place in the layout when no
            // SSO link is set.
            if (String.IsNullOrEmpty(BrandingMgrBase.SSOLink))
                SSOBtn.Visibility = Visibility.Hidden;

            if (ClientSettings.ShowAccessPoint)
            {
                AccessPointLabel.Visibility = Visibility.Visible;
                AccessPoint.Visibility = Visibility.Visible;
            }
            else
            {
                AccessPointLabel.Visibility = Visibility.Hidden;
                AccessPoint.Visibility = Visibility.Hidden;
            }

            // This needs mMain, which the constructor assigns before it calls BrandPage.
            BrandingMgr.SetWindowIcon(mMain.GetWindow());

            if (CommonUtils.IsWin10DarkMode())
            {
                MainGrid.Background = App.DarkModeDarkest;
                BrandingMgr.SetDarkModeStylesRecv(MainGrid.Children, false);
            }
        }

        private void LocalizePage()
        {
            this.UserNameLabel.Content = BrandingMgrWin.GetUIString("User Name (email):", 2);
            this.AccessPointLabel.Content = BrandingMgrWin.GetUIString("Access Point (Sign-in URL, http(s)://example.com)", 4);
            this.ProxyBtn.Content = BrandingMgrWin.GetUIString("Proxy Setup", 5);
            this.SSOBtn.Content = BrandingMgrWin.GetUIString("Single Sign-On", 329);
            this.CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
            this.SaveBtn.Content = BrandingMgrWin.GetUIString("Continue", 330);

            // In client mode the fields are filled from the current session, but only with values
            // that are non-empty. Otherwise the configured default access point is used, even when
            // that default is empty.
            if (ClientSettings.RunasClient)
            {
                if (!string.IsNullOrEmpty(ClientCtrl.AccessPoint))
                    AccessPoint.Text = ClientCtrl.AccessPoint;
                if (!string.IsNullOrEmpty(ClientCtrl.SessionUserName))
                    UserName.Text = ClientCtrl.SessionUserName;
            }
            else
            {
                AccessPoint.Text = ClientSettings.DefaultAccessPoint;
            }
        }


        private void ProxyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Proxy configuration is left entirely to the host.
            mMain.ConfigProxy();
        }


        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.OnClose();
        }


        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(UserName.Text))
            {
                this.ErrorMsg.Visibility = Visibility.Visible;
                this.ErrorMsg.Content = BrandingMgrWin.GetUIString("Missing user name", 257);
            }
            else
            {
                AccessPoint.Text = AccessPoint.Text.TrimEnd(new char[] { '/' });
                if (string.IsNullOrEmpty(AccessPoint.Text))
                {
                    this.ErrorMsg.Visibility = Visibility.Visible;
                    this.ErrorMsg.Content = BrandingMgrWin.GetUIString("Missing access point", 332);
                }
                else
                {
                    this.ErrorMsg.Visibility = Visibility.Hidden;
                    // The user name is sent first, and the access point only after the user name
                    // succeeds. SessionClosed at either step closes the host window instead of
                    // showing an error.
                    ClientCmdResult ret = WindowsClientControl.ExecuteClientCmd(ClientCmd.SetUserName, UserName.Text);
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
                    {
                        ret = WindowsClientControl.ExecuteClientCmd(ClientCmd.SetAccessPoint, AccessPoint.Text);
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
                        else mMain.SetPage(new LoginPasswordPage(mMain, this));
                    }
                }
            }
        }


        private void SSOBtn_Click(object sender, RoutedEventArgs e)
        {
            // Single sign-on is delegated to the host's web login.
            mMain.OnWebLogin();
        }


        private void ReplaceDefaultLogo()
        {
            try
            {
                // The glyph replaces the bitmap only when a code comes back, and any exception is
                // only traced.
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
                GTrace.TraceI("LoginUserNamePage, ReplaceDefaultLogo excep: " + e.Message + "," + e.StackTrace);
            }
        }


        public int GetWidth()
        {
            // A constant width and height are reported through MainPage, whatever the page holds.
            return 520;
        }


        public int GetHeight()
        {
            return 620;
        }
    }
}
