/*
 * Collects a local folder path and a display name, then asks the running client to attach that
 * folder through ClientRequest.AttachFolder. The two-argument constructor takes the host window
 * and a preset path, hides the browse button and derives the name from the path. The parameterless
 * constructor leaves the path to the user and hides the logo panel. Cancel and a successful attach
 * both close the page: through the ModalWindow in ParentModal when one is set, otherwise by
 * closing the window from the first constructor.
 */
using PelleNex;
using ClientShell;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;

namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for AttachLocalFolderPage.xaml
    /// </summary>
    public partial class AttachLocalFolderPage : Page, MMCPageInterface, MMCDialogPageInterface
    {
        /// <summary>
        /// Host window that is closed on cancel or success when no modal is set; only the
        /// two-argument constructor assigns it.
        /// </summary>
        Window mMain = null;
        /// <summary>
        /// When set, the page closes by setting its DialogResult: false on cancel, true after a
        /// successful attach.
        /// </summary>
        ModalWindow mModal = null;

        /// <summary>
        /// Used when the folder is already known, so focus goes to the name box rather than the
        /// path box.
        /// </summary>
        public AttachLocalFolderPage(Window mw, string LPath)
        {
            InitializeComponent();
            this.mMain = mw;
            DataContext = BrandingMgr.StyleContext;

            BrandPage();
            LocalizePage();
            FocusManager.SetFocusedElement(this, CloudName);
            AtachBtn.IsDefault = true;
            BrowseFldBtn.Visibility = Visibility.Hidden;   // We have a parameter, so we need not browsing the field now

            // Runs after LocalizePage, so its label texts replace the ones LocalizePage set; for
            // example, the main label ends up with string 238 instead of 281.
            DecodeParameter(LPath);
            ReplaceDefaultLogo();
        }

        public AttachLocalFolderPage()
        {
            InitializeComponent();
            DataContext = BrandingMgr.StyleContext;

            BrandPage();
            LocalizePage();
            FocusManager.SetFocusedElement(this, LocalPath);
            AtachBtn.IsDefault = true;
            LogoPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Set by the host after construction; it decides how CancelBtn_Click and AttachBtn_Click
        /// close the page.
        /// </summary>
        public ModalWindow ParentModal
        {
            set { mModal = value; }
            get { return mModal; }

        }

        /// <summary>
        /// Shared by the path constructor and the browse handler: it puts the path in the box,
        /// relabels the page and overwrites the name box with a derived name.
        /// </summary>
        private void DecodeParameter(string LPath)
        {
             LocalPath.Text = LPath;
             // Locks the box for any non-empty path, so after a browse the user can no longer type
             // into it either.
             if(!string.IsNullOrEmpty(LocalPath.Text)) LocalPath.IsEnabled = false;  // user should not change the path
        
             MainLabel.Content = BrandingMgr.GetUIString("Attach Local Folder To Cloud", 238);
             HelpLabel.Text = BrandingMgr.GetUIString("Attaching a local folder to your Cloud enables anywhere access and cloud versioning to protect your files.", 239);
             LocalLabel.Content = BrandingMgr.GetUIString("Please enter the location of a local folder you want to add.", 240);
             CloudNameLabel.Content = BrandingMgr.GetUIString("Please specify a name for the local folder.", 241);

             // The name is the last backslash-separated segment plus the host name, e.g.
             // C:\Users\Docs on host PC1 gives "Docs (PC1)".
             string[] arr = LPath.Split('\\');
             CloudName.Text = arr[arr.Length - 1] + " (" + Dns.GetHostName() + ")";

             AtachBtn.Content = BrandingMgr.GetUIString("Attach", 242);
             CancelBtn.Content = BrandingMgr.GetUIString("Cancel", 8);
        }

        private void BrandPage()
        {
            BrandingMgr.StylePrimaryButton(AtachBtn);
            BrandingMgr.StyleSecondaryButton(CancelBtn);
            BrandingMgr.SetProductIcon(LoginIcon);
        }

        private void LocalizePage()
        {
            MainLabel.Content = BrandingMgr.GetUIString("Attach a Local Folder to the Cloud", 281);
            LocalLabel.Content = BrandingMgr.GetUIString("Please enter the location of a local folder you want to add.", 240);
            CloudNameLabel.Content = BrandingMgr.GetUIString("Please specify a name for the local folder.", 241);
            HelpLabel.Text = BrandingMgr.GetUIString("Attaching a local folder to your Cloud enables access from anywhere and cloud versioning to protect your files", 286);
            AtachBtn.Content = BrandingMgr.GetUIString("Attach", 242);
            CancelBtn.Content = BrandingMgr.GetUIString("Cancel", 8);
        }

        private void ReplaceDefaultLogo()
        {
        }

        #region MMCPageInterface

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
        { }

        public void SetParent(MMCPageHostWndInterface p)
        {
           // not used
        }
        #endregion //MMCPageInterface

        /// <summary>
        /// Opens a folder picker; on OK the chosen path goes through DecodeParameter, which also
        /// replaces any name typed earlier. A cancelled dialog leaves both boxes unchanged.
        /// </summary>
        private void BrowseFldButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true; // this is what actually shows the folder selection!
                CommonFileDialogResult result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    this.LocalPath.Text = dialog.FileName;
                    DecodeParameter(LocalPath.Text);
                }
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (mModal != null)
            {
                mModal.DialogResult = false;
            }
            else
                mMain.Close();
        }

        /// <summary>
        /// The path is checked before the name, so when both are empty only the missing-folder
        /// message is shown; the request is sent only after both checks pass.
        /// </summary>
        private void AttachBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(LocalPath.Text))
            {
                ErrorMsg.Visibility = Visibility.Visible;
                ErrorMsg.Content = BrandingMgr.GetUIString("Missing local folder", 282);
                return;
            }
            if (string.IsNullOrEmpty(CloudName.Text))
            {
                ErrorMsg.Visibility = Visibility.Visible;
                ErrorMsg.Content = BrandingMgr.GetUIString("Missing name for the attached local folder", 283);
                return;
            }
            WebResult ret = ClientRequest.AttachFolder(CloudName.Text.Trim(), LocalPath.Text.Trim());
            // No reply or any non-zero result code counts as failure; the page stays open so the
            // user can retry.
            if (ret == null || ret.ResultCode != ResultCode.SCLOUD_RETCODE_SUCCESS)
            {
                MessageBox.Show("Failed to attach:" + (ret == null ? "Client is not running" : ret.Reason));
                return;
            }

            if (mModal != null)
            {
                mModal.DialogResult = true;
            }
            else
                mMain.Close();
        }
    }
}
