/*
 * First sign-in step: collects the access point and user name, stores them in CurrentSession and
 * moves the host on to the password page. The constructor fills both fields from CurrentSession.
 * If the access point is still empty, it then tries to derive one from the installer file name
 * recorded in the registry. Branding sets the button styles and product icon, and decides whether
 * the access point and SSO controls show. Cancel hands control back to App.mController; the proxy
 * and SSO buttons do nothing when clicked.
 */
#pragma warning disable 1591

namespace DesktopAgent {
    
    
    public partial class LoginUserNamePage : System.Windows.Controls.Page, MMCPageInterface {
        
        

//MMC
        MMCPageHostWndInterface mParent = null;

        /// <summary>
        /// Order matters: controls must exist before branding and localization write to them, and
        /// HandleInitialBranding runs late because it only acts on an empty access point.
        /// </summary>
        public LoginUserNamePage() { 
            this.InitializeComponent();
            this.DataContext = BrandingMgr.StyleContext;
            BrandPage();
            LocalizePage();
            if (string.IsNullOrEmpty(CurrentSession.AccessPoint) == false )
                this.AccessPoint.Text = CurrentSession.AccessPoint;
            if (string.IsNullOrEmpty(CurrentSession.UserName) == false)
                this.UserName.Text = CurrentSession.UserName;
            // Focus starts in the user name box, and making SaveBtn the default button lets Enter
            // submit.
            System.Windows.Input.FocusManager.SetFocusedElement(this, this.UserName);
            this.SaveBtn.IsDefault = true;
            HandleInitialBranding();
            ReplaceDefaultLogo();
        }

        void HandleInitialBranding()
        {
            //"Cloud Desktop-Setup(1_1_demo.example)_v3.msi"
            try
            {
                if (string.IsNullOrEmpty(this.AccessPoint.Text) == false)
                    return;

                string MsiPath = GetGladRegValue("MsiPath") as string;
                if (string.IsNullOrEmpty(MsiPath))
                {
                    PelleNex.GTrace.TraceI("[DA][HandleInitialBranding]no msi path");
                    return;
                }

                string FileName = System.IO.Path.GetFileName(MsiPath).Replace("(", "");
                PelleNex.GTrace.TraceI("[DA][HandleInitialBranding]" + FileName);

                // For example, with "Agent(7_0_host).msi", removing "(" gives
                // "Agent7_0_host).msi". The part before ")" is "Agent7_0_host", and splitting on
                // "_" gives ["Agent7", "0", "host"]. The second field picks the scheme and the
                // third is the host, so this yields the http scheme with host.
                string[] tmp = FileName.Split(')');
                tmp = tmp[0].Split('_');
                if (tmp.Length < 3)
                {
                    PelleNex.GTrace.TraceI("[DA][HandleInitialBranding]invalid:" + FileName);
                    return;
                }

                // Only the exact value "1" selects https; any other value gives http.
                if (tmp[1] == "1")
                    this.AccessPoint.Text = "https://" + tmp[2];
                else
                    this.AccessPoint.Text = "http://" + tmp[2];
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Reads from the 32-bit registry view of HKEY_LOCAL_MACHINE, so a 64-bit process sees the
        /// same entries as a 32-bit one. It returns null when the key or value is absent or the
        /// read throws, and callers cast the result themselves.
        /// </summary>
        public static object GetGladRegValue(string Name)
        {
            try
            {
                PelleNex.GTrace.TraceI("[CommonUtils]GetUserDatabase, get reg db from 32");

                using (Microsoft.Win32.RegistryKey key32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                {
                    if (key32 != null)
                    {
                        using (Microsoft.Win32.RegistryKey subKey = key32.OpenSubKey(@"SOFTWARE\Tallanor"))
                        {
                            if (subKey != null)
                            {
                                return subKey.GetValue(Name);
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                PelleNex.GTrace.TraceI("[GladDatabaseMgr]GetUserDatabase, get reg db:" + e.Message);
            }
            return null;
        }

        void BrandPage()
        {
            LoginLabel.Content = BrandingMgr.LoginLabel;
            BrandingMgr.StylePrimaryButton(this.SaveBtn);
            BrandingMgr.StyleSecondaryButton(this.CancelBtn);
            BrandingMgr.StyleLinkButton(this.ProxyBtn);
            BrandingMgr.StyleLinkButton(this.SSOBtn);
            BrandingMgr.SetProductIcon(this.LoginIcon);
            
            // Without an SSO link the SSO button is Hidden, not Collapsed, so it still takes up
            // layout space; the access point pair is hidden the same way.
            if (string.IsNullOrEmpty(BrandingMgr.SSOLink))
                this.SSOBtn.Visibility = System.Windows.Visibility.Hidden;

            if (BrandingMgr.ShowAccessPoint)
            {
                this.AccessPointLabel.Visibility = System.Windows.Visibility.Visible;
                this.AccessPoint.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.AccessPointLabel.Visibility = System.Windows.Visibility.Hidden;
                this.AccessPoint.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        void LocalizePage()
        {
            this.UserNameLabel.Content = BrandingMgr.UserNameLabel;
            this.AccessPointLabel.Content = BrandingMgr.AccessPointLabel;                        
            this.ProxyBtn.Content = BrandingMgr.ProxySetupLabel;
            this.SSOBtn.Content = BrandingMgr.SSOLabel;
            this.CancelBtn.Content = BrandingMgr.CancelLabel;
            this.SaveBtn.Content = BrandingMgr.SigninUserNameLabel;
            this.AccessPoint.Text = CurrentSession.AccessPoint;
            this.UserName.Text = CurrentSession.UserName;
        }

        private void ProxyBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {            
        }
        private void CancelBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            App.mController.OnLoginCancel();
        }

        /// <summary>
        /// The user name is checked first, then the access point after trailing slashes are
        /// trimmed, so an entry of only slashes counts as missing; the trimmed text is written back
        /// to the box.
        /// </summary>
        private void SaveBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if( string.IsNullOrEmpty( UserName.Text) )
            {
                ErrorMsg.Visibility = System.Windows.Visibility.Visible;
                ErrorMsg.Content = BrandingMgr.GetUIString("Missing user name", 257);
                return;
            }

            AccessPoint.Text = this.AccessPoint.Text.TrimEnd(new char[] { '/' });

            if( string.IsNullOrEmpty( AccessPoint.Text ) )
            {
                ErrorMsg.Visibility = System.Windows.Visibility.Visible;
                ErrorMsg.Content = BrandingMgr.GetUIString("Missing access point", 332);
                return;
            }

            ErrorMsg.Visibility = System.Windows.Visibility.Hidden;

            // Both values are saved to CurrentSession before switching pages; mParent must have
            // been set by SetParent.
            CurrentSession.AccessPoint = AccessPoint.Text;
            CurrentSession.UserName = UserName.Text;

            mParent.SetPage(new LoginPasswordPage());
        }
        private void SSOBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {            
        }

        void ReplaceDefaultLogo()
        {
        }
        #region MMC

        public void OnBeforePageShow()
        {
        }

        public void OnAfterPageShow()
        {
        }

        /// <summary>
        /// Always allows the page to be hidden.
        /// </summary>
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

#pragma warning restore 1591
