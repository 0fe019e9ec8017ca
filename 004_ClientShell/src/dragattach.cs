/*
 * Asks the user what to do with a folder or file dropped onto the client: copy it once, attach it
 * to the cloud, or cancel. The constructor reads an id and a path from ClientSettings.Target, and
 * each button sends the id with a choice code through
 * CLIENT_CMD_DLG_DRAG_ATTACH_LOCAL_FOLDER_EX_IPC before closing the main window.
 */
using System.Windows.Controls;
using System.Windows;
using PelleNex;
using GladWinCoreLib;
using System;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for DragAttach.xaml
    /// </summary>
    public partial class DragAttach : Page
    {
        MainWindow mMain;
        string mId;
        string mPath;
        public DragAttach(MainWindow mw)
        {
            InitializeComponent();
            mMain = mw;
            // XAML bindings on this page resolve against MMCStyleBase.StyleContext.
            this.DataContext = MMCStyleBase.StyleContext;
            this.BrandPage();
            this.LocalizePage();
            // Pressing Enter triggers Attach.
            this.AttachBtn.IsDefault = true;
            DecodeParameter();
        }
        void DecodeParameter()
        {
            // Target holds the id and the path on separate lines; a Target with no newline throws
            // IndexOutOfRangeException from the constructor.
            string[] tokens = ClientSettings.Target.Split(new char[] { '\n' });
            mId = tokens[0];
            mPath = tokens[1];
        }
        void BrandPage()
        {
            BrandingMgr.StyleLinkButtonEx(this.OneTimeBtn);
            BrandingMgr.StyleSecondaryButton(this.CancelBtn);
            BrandingMgr.StyleLinkButtonEx(this.AttachBtn);
            BrandingMgr.SetProductIcon(this.LoginIcon);
        }
        void LocalizePage()
        {
            this.MainLabel.Content = BrandingMgrWin.GetUIString("Drag-and-Drop", IDS_UNIFIED.IDS_UNIFIED_DRAG_DIRECTORY_TITLE);
            
            this.OneTimeBtn.Content = BrandingMgrWin.GetUIString("One-Time Copy", IDS_REGION_DEFAULT.IDD_DLG_TENANT_ATTACH_ONCE_TITLE);
            this.AttachBtn.Content = BrandingMgrWin.GetUIString("Attach to Cloud", IDS_REGION_DEFAULT.IDD_DLG_TENANT_ATTACH_ONCE_ATTACH);
            this.CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", IDS_UNIFIED.IDS_DEFAULT_UNIFIED__Cancel);

            OneTimeHelp.Text = BrandingMgrWin.GetUIString("The application will copy the folder/file to the destination one time only.", IDS_REGION_DEFAULT.IDD_DLG_TENANT_ATTACH_ONCE_HELP);
            AttachHelp.Text = BrandingMgrWin.GetUIString("Attaching a local folder to your Cloud enables access from anywhere and cloud versioning to protect your files.", IDS_REGION_DEFAULT.IDD_DLG_TENANT_ATTACH_HELP);
        }
        /// <summary>
        /// Shows the branding's vector glyph in place of the icon image when one exists for the
        /// image source; failures are only traced.
        /// </summary>
        void ReplaceDefaultLogo()
        {
            try
            {
                string Code = BrandingMgr.GetDefaultVectorImageCode(this.LoginIcon.Source);
                if (!string.IsNullOrEmpty(Code))
                {
                    this.LoginIcon.Visibility = System.Windows.Visibility.Collapsed;
                    this.LoginIconVector.Visibility = System.Windows.Visibility.Visible;
                    this.LoginIconVector.Text = Code;
                }
            }
            catch (Exception e)
            {
                GTrace.TraceI("mmc, ReplaceDefaultLogo excep: " + e.Message + "," + e.StackTrace);
            }
        }
        /// <summary>
        /// The reply is the id, a newline and a choice code: 0 for cancel, 1 for one-time copy, 2
        /// for attach. It is sent asynchronously before the window closes.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CLIENT_CMD_DLG_DRAG_ATTACH_LOCAL_FOLDER_EX_IPC, mId + "\n0");
            mMain.OnClose();
        }

        private void AttachBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CLIENT_CMD_DLG_DRAG_ATTACH_LOCAL_FOLDER_EX_IPC, mId + "\n2");
            mMain.OnClose();
        }

        private void OneTime_Click(object sender, RoutedEventArgs e)
        {
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CLIENT_CMD_DLG_DRAG_ATTACH_LOCAL_FOLDER_EX_IPC, mId + "\n1");
            mMain.OnClose();
        }
    }
}
