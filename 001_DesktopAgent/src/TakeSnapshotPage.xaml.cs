/*
 * Dialog page that asks for a snapshot name and whether to take a full snapshot, then asks the
 * backup set to take it. The host must set ParentModal before a button is clicked, since both
 * buttons end by setting its DialogResult.
 */
namespace DesktopAgent {
    using System.Windows;
    using ClientShell;
    using System.Windows.Controls;

    /// <summary>
    /// The UI logic for TakeSnapshotPage
    /// </summary>
    public partial class TakeSnapshotPage : Page,MMCDialogPageInterface,MMCPageInterface
    {
        private ModalWindow mModal;
        private MMCPageHostWndInterface mMMC = null;
        private DisplayBackupSet mBs = null;

        public TakeSnapshotPage(DisplayBackupSet bs)
        {
            InitializeComponent();

            // Bindings read the branding style, and the name box gets the branded style and the
            // initial focus.
            this.DataContext = BrandingMgr.StyleContext;
            BrandingMgr.StyleTextBox(SnapshotName);
            SnapshotName.Focus();
            this.mBs = bs;
            LocalizePage();
        }

        private void LocalizePage()
        {
            LblSnpNme.Content = BrandingMgr.GetUIString("Snapshot Name", 600);
            FullSnapshot.Content = BrandingMgr.GetUIString("Full snapshot", 601);
            BtnCnl.Content = BrandingMgr.GetUIString("Cancel", 8);
            BtnCommit.Content = BrandingMgr.GetUIString("Commit", 641);
        }
        public ModalWindow ParentModal
        {
            get
            {
                return mModal;
            }
            set
            {
                mModal = value;
            }
        }

        #region "-- MMCPpageInterface --"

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
            mMMC = p;
        }

    #endregion

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel takes no snapshot and reports false to the modal window.
            ParentModal.DialogResult = false;
        }

        private void Commit_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and .Value assumes the checkbox is never in the
            // indeterminate state. The snapshot request is made before the dialog result is set.
            mBs.TakeSnapshot(SnapshotName.Text, FullSnapshot.IsChecked.Value);
            ParentModal.DialogResult = true;
        }



    }
}
