/*
 * Provides the dialog page that attaches a local folder to the cloud under a name the user
 * supplies. One constructor serves a wizard, where the path arrives as a parameter and the name is
 * derived from it. The other serves the management console, where the user types or browses for
 * the path. After branding and localization, Attach checks the inputs and calls
 * FileServer.AttachLocalFolder. Both buttons then either set DialogResult on the hosting
 * ModalWindow, when ParentModal was set, or close the main window given to the wizard constructor.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using Microsoft.WindowsAPICodePack.Dialogs;
using PelleNex;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for AttachLocalFolderPage.xaml
    /// </summary>
    public partial class AttachLocalFolderPage : Page, MMCPageInterface, MMCDialogPageInterface
    {
        /// <summary>
        /// Wizard host window, closed by Attach or Cancel when no modal host was assigned.
        /// </summary>
        private Window mMain = null;
        /// <summary>
        /// Hosting modal window, assigned through ParentModal; when set, the buttons report their
        /// outcome through its DialogResult instead of closing mMain.
        /// </summary>
        private ModalWindow mModal = null;
        /// <summary>
        /// UI constructor for wizard
        /// </summary>
        public AttachLocalFolderPage(Window mw, string LPath)
        {
            this.InitializeComponent();     // used to find controls defined within xaml
            mMain = mw;

            // Binds XAML style bindings to the shared branding context.
            this.DataContext = MMCStyleBase.StyleContext;

            BrandPage();
            LocalizePage();
            
            System.Windows.Input.FocusManager.SetFocusedElement(this, this.CloudName);
            this.AtachBtn.IsDefault = true;

            // In the wizard the path comes from the caller, so browsing is hidden.
            this.BrowseFldBtn.Visibility = Visibility.Collapsed;

            // Must run after LocalizePage: it overwrites the main, help and button texts with the
            // wizard variants (for example string 238 replaces 281 on the main label).
            DecodeParameter(LPath);
            ReplaceDefaultLogo();
        }


        /// <summary>
        /// UI constructor for MMC page
        /// </summary>
        public AttachLocalFolderPage()
        {
            this.InitializeComponent();   // used to find controls defined within xaml
            this.DataContext = MMCStyleBase.StyleContext;

            BrandPage();
            LocalizePage();

            // The console variant has no preset path, so focus starts on the path box and the name
            // stays empty until a folder is browsed.
            System.Windows.Input.FocusManager.SetFocusedElement(this, this.LocalPath);
            this.AtachBtn.IsDefault = true;

            this.LogoPanel.Visibility = Visibility.Collapsed;
        }


        public ModalWindow ParentModal
        {
            get { return mModal; }
            set { mModal = value; }
        }

        private void DecodeParameter(string LPath)
        {
            // A non-empty path is locked against editing, so the derived name below keeps matching
            // it.
            LocalPath.Text = LPath;
            if (!string.IsNullOrEmpty(LocalPath.Text))
                this.LocalPath.IsEnabled = false;
            
            MainLabel.Content = BrandingMgrWin.GetUIString("Attach Local Folder To Cloud", 238);
            this.HelpLabel.Text = BrandingMgrWin.GetUIString("Attaching a local folder to your Cloud enables anywhere access and cloud versioning to protect your files.", 239);
            this.LocalLabel.Content = BrandingMgrWin.GetUIString("Please enter the location of a local folder you want to add.", 240);
            this.CloudNameLabel.Content = BrandingMgrWin.GetUIString("Please specify a name for the local folder.", 241);
            // The default cloud name is the last backslash-separated segment plus the host name,
            // e.g. "C:\Users\Docs" gives "Docs (MYPC)"; a path ending in a backslash yields an
            // empty segment, giving " (MYPC)".
            string[] strParts = LPath.Split('\\');
            CloudName.Text = strParts[strParts.Length - 1] + " (" + System.Net.Dns.GetHostName() + ")";
            this.AtachBtn.Content = BrandingMgrWin.GetUIString("Attach", 242);
            CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
        }
        /// <summary>
        /// Branding
        /// </summary>
        private void BrandPage()
        {
            //Styles
            BrandingMgr.StylePrimaryButton(AtachBtn);           //flat, colors from branding file
            BrandingMgr.StyleSecondaryButton(CancelBtn);        //transparent, colors from branding file
            BrandingMgr.SetProductIcon(this.LoginIcon);         //set 16 pixel icon

            // Dark mode recolors the grid and then restyles its children; the false argument is
            // passed through unchanged.
            if (CommonUtils.IsWin10DarkMode())
            {
                this.MainGrid.Background = App.DarkModeDarkest;
                BrandingMgr.SetDarkModeStylesRecv(MainGrid.Children, false);
            }
        }
        /// <summary>
        /// Localization
        /// </summary>
        private void LocalizePage()
        {
            this.MainLabel.Content = BrandingMgrWin.GetUIString("Attach a Local Folder to the Cloud", 281);
            this.LocalLabel.Content = BrandingMgrWin.GetUIString("Please enter the location of a local folder you want to add.", 240);
            this.CloudNameLabel.Content = BrandingMgrWin.GetUIString("Please specify a name for the local folder.", 241);
            this.HelpLabel.Text = BrandingMgrWin.GetUIString("Attaching a local folder to your Cloud enables access from anywhere and cloud versioning to protect your files", 286);
            this.AtachBtn.Content = BrandingMgrWin.GetUIString("Attach", 242);
            this.CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
        }

        /// <summary>
        /// Removes default customer logo and replace it with a vector one, from a vector string
        /// </summary>
        private void ReplaceDefaultLogo()
        {
            try
            {
                // Looks up a vector replacement for the current bitmap icon; when one is found,
                // the bitmap is hidden and the vector text is shown instead.
                string vectorImage = BrandingMgr.GetDefaultVectorImageCode(this.LoginIcon.Source);
                if (!string.IsNullOrEmpty(vectorImage))
                {
                    this.LoginIcon.Visibility = System.Windows.Visibility.Collapsed;
                    this.LoginIconVector.Visibility = System.Windows.Visibility.Visible;
                    this.LoginIconVector.Text = vectorImage;
                }
            }
            catch (Exception e)
            {
                // Failures are only traced, so the page keeps its bitmap icon.
                GTrace.TraceI("mmc, ReplaceDefaultLogo excep: " + e.Message + "," + e.StackTrace);
            }
        }
        private void BrowseFldButton_Click(object sender, RoutedEventArgs e)
        {
            // The picker is disposed when the block exits; Cancel leaves the current path and name
            // untouched.
            using (CommonOpenFileDialog dlg = new CommonOpenFileDialog())
            {
                dlg.IsFolderPicker = true;
                CommonFileDialogResult result = dlg.ShowDialog();

                if (result == CommonFileDialogResult.Ok)
                {
                    LocalPath.Text = dlg.FileName;
                    // Re-running DecodeParameter regenerates the default name from the chosen
                    // folder and disables the path box.
                    DecodeParameter(LocalPath.Text);
                }
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Reports cancellation to the modal host; otherwise the wizard window is closed.
            if (null != mModal)
            {
                mModal.DialogResult = false;
            }
            else
                mMain.Close();
        }
        private void AttachBtn_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order and stop at the first failure, showing its message in
            // ErrorMsg.
            if (string.IsNullOrEmpty(LocalPath.Text))
            {
                ErrorMsg.Visibility = Visibility.Visible;
                ErrorMsg.Content = BrandingMgrWin.GetUIString("Missing local folder", 282);
                return;
            }

            if (string.IsNullOrEmpty(CloudName.Text))
            {
                ErrorMsg.Visibility = Visibility.Visible;
                ErrorMsg.Content = BrandingMgrWin.GetUIString("Missing name for the attached local folder", 283);
                return;
            }

            string n = CloudName.Text;
            // An exact, case-sensitive comparison; a name that only differs in case from the path
            // passes.
            if (n == LocalPath.Text)
            {
                ErrorMsg.Visibility = Visibility.Visible;
                ErrorMsg.Content = BrandingMgrWin.GetUIString("The folder name cannot be the same as its path", 699);
                return;
            }

            // Rejects any name containing one of the twelve listed characters; every character is
            // tested, including the double quote.
            if (!(n.IndexOf('\'') == -1
                                        && n.IndexOf('#') == -1
                                        && n.IndexOf('&') == -1
                                        && n.IndexOf(':') == -1
                                        && n.IndexOf('/') == -1
                                        && n.IndexOf('\\') == -1
                                        && n.IndexOf('+') == -1
                                        && n.IndexOf('|') == -1
                                        && n.IndexOf('@') == -1
                                        && n.IndexOf('"') == -1
                                        && n.IndexOf('<') == -1
                                        && n.IndexOf('>') == -1
                )
              )
            {
                ErrorMsg.Visibility = Visibility.Visible;
                ErrorMsg.Content = BrandingMgrWin.GetUIString("The name cannot contain the characters: : & # ' / \\ + | @ < >\"", 700);
                return;
            }


            // On failure the reason is shown in a message box and the dialog stays open so the
            // user can change the inputs.
            WOSRESULT r = FileServer.AttachLocalFolder(CloudName.Text, LocalPath.Text);
            if (!r.Success)
            {
                MessageBox.Show("Failed to attach:" + r.Reason);
                return;
            }
            // A true DialogResult signals success to the modal host; in the wizard the main window
            // is closed instead.
            if (null != mModal)
            {
                mModal.DialogResult = true;
            }
            else
                mMain.Close();
        }
        #region MMCPageInterface Members

        //fired before page is to be displayed
        public void OnBeforePageShow()
        {

        }

        //fired after page is displayed
        public void OnAfterPageShow()
        {

        }

        //fired before page is to be hidden
        //return true to allow navigation
        public bool OnBeforePageHide()
        {
            // The page holds no unsaved state, so navigation is never blocked.
            return true;  //allow navigation
        }

        //fired after page is hidden
        public void OnAfterPageHide()
        {

        }

        #endregion

    }
}
