/*
 * Shows a progress page while the client finishes a web login for one session id, and reacts to
 * shell commands about the result. When the command pump starts, it asks the client to run
 * CmdDoWebLogin with that id. Later commands can set the title and body of a failure message, show
 * the failure page or close the host. The Cancel button closes the host window.
 */
using PelleNex;
using System;
using System.Windows;
using System.Windows.Controls;
using GladWinCoreLib;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for WebLoginStatus.xaml
    /// </summary>
    public partial class WebLoginStatus : Page, ShellCmdHandlerInterface
    {
        private IHostingWindow mMain;
        /// <summary>
        /// Defaults for a show-error command that brings no text of its own; earlier set-title and
        /// set-body commands replace them.
        /// </summary>
        private String mMsgTitle = BrandingMgrWin.GetUIString("Login Failed", 11);
        private String mMsgBody = "";
        private String mSessionId = "";

        public WebLoginStatus( IHostingWindow mw, String sid)
        {
            InitializeComponent();
            mMain = mw;
            mSessionId = sid;
            BrandPage();
            LocalizePage();
            ReplaceDefaultLogo();
        }

        public void OnCmd(int Cmd, string Para)
        {
            // Command values not listed below are ignored.
            switch (Cmd)
            {
                case (int)ClientShellCmd.CmdClose:   /* CmdClose        = 2001 */
                    mMain.OnExit();
                    break;
                
                case (int)ClientShellCmd.CmdShowError: /* CmdShowError    = 2002  */
                    // A non-empty Para replaces the stored body for this error only; the stored
                    // title is always used.
                    if (!String.IsNullOrEmpty(Para))
                        mMain.SetPage(new WebLoginFailedPage(mMain,mMsgTitle, Para));
                    else
                        mMain.SetPage(new WebLoginFailedPage(mMain, mMsgTitle, mMsgBody));

                    break;
                case (int)ClientShellCmd.CmdSetMsgTitle:/* CmdSetMsgTitle  = 2003  */
                   mMsgTitle = Para;
                   break;
                case (int)ClientShellCmd.CmdSetMsgBody:/* CmdSetMsgBody   = 2004  */
                    mMsgBody = Para;
                    break;
            }
        }

        public void OnStartCmdPump()
        {
            // The session id received from WebLoginPage goes to the client as the command
            // parameter.
            WindowsClientControl.ExecuteClientCmd(ClientCmd.CmdDoWebLogin, mSessionId);
        }

        private void BrandPage()
        {
            LoginLabel.Content = BrandingMgrBase.ProductName;
            BrandingMgr.SetProductIcon(LoginIcon);
        }

        private void LocalizePage()
        {
            ProgressLabel.Content = BrandingMgrWin.GetUIString("Logging in...", 267);
            CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
        }

        /// <summary>
        /// When branding supplies vector image code for the current icon, the bitmap is hidden and
        /// the vector text is shown; on an exception the bitmap stays and the error is traced.
        /// </summary>
        private void ReplaceDefaultLogo()
        {
            try
            {
                string vectorImageCode = BrandingMgr.GetDefaultVectorImageCode(this.LoginIcon.Source);
                if (!string.IsNullOrEmpty(vectorImageCode))
                {
                    this.LoginIcon.Visibility = Visibility.Hidden;
                    this.LoginIconVector.Visibility = Visibility.Visible;

                    this.LoginIconVector.Text = vectorImageCode;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("mmc, ReplaceDefaultLogo excep: " + ex.Message + "," + ex.StackTrace);
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.OnClose();
        }
    }
}
