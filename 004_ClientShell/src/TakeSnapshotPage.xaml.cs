/*
 * A dialog page that asks for a snapshot name and a full-snapshot flag, checks the name, and asks
 * the DisplayBackupSet to take the snapshot. It runs inside ModalWindow, which sets ParentModal
 * before the page is shown, and it ends the dialog by setting DialogResult on that window. Its
 * show and hide hooks do nothing and let the page hide at any time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelleNex;


namespace ClientShell
{
    public partial class TakeSnapshotPage : Page, MMCDialogPageInterface
      {
        // ----------------------------------------
        // variables
        // ----------------------------------------
        private ModalWindow mModal = null;
        private MMCInterface mMMC = null;
        private DisplayBackupSet mBs = null;

        // ----------------------------------------
        // constructor / destructor
        // ----------------------------------------
        public TakeSnapshotPage(MMCInterface mmc, DisplayBackupSet bs)
        {
            InitializeComponent();
            this.DataContext = MMCStyleBase.StyleContext;
            BrandingMgr.StyleTextBox(SnapshotName);
            mMMC = mmc;
            // Focus is set before the page is shown, so the name box is meant to hold keyboard
            // focus as soon as the dialog appears.
            SnapshotName.Focus();
            mBs = bs;
            LocalizePage();
        }

        private void LocalizePage()
        {
            LblSnpNme.Content  = BrandingMgrWin.GetUIString("Snapshot Name", 600);
            FullSnapshot.Content = BrandingMgrWin.GetUIString("Full snapshot", 601);
            BtnCnl.Content = BrandingMgrWin.GetUIString("Cancel", 8);
            BtnCommit.Content = BrandingMgrWin.GetUIString("Commit", 641);
        }

        public ModalWindow ParentModal
         {
            set { this.mModal = value; }
            get { return this.mModal; }
         }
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

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false closes the modal window and makes ShowModal return
            // false, and no snapshot is taken.
            ParentModal.DialogResult = false;
        }

        /// <summary>
        /// The checks run in order: empty, then longer than 64 characters, then forbidden
        /// characters. A failed check leaves the dialog open for a new name; only a name that
        /// passes all three reaches TakeSnapshot and closes the dialog as done.
        /// </summary>
        private void Commit_Click(object sender, RoutedEventArgs e)
        {
            // For example, "Weekly 1" passes all three checks, a 65-character name stops at the
            // length check, and "Weekly/1" stops at the character check.
            if (string.IsNullOrEmpty(SnapshotName.Text))
            {
                MessageBox.Show("snapshot name is missing");
            }
            else if (SnapshotName.Text.Length > 64)
            {
                MessageBox.Show("snapshot name exceeding 64 chars");
            }
            else if (SnapshotName.Text.IndexOf("'") != -1 || SnapshotName.Text.IndexOf('#') != -1 ||
                SnapshotName.Text.IndexOf(':') != -1 || SnapshotName.Text.IndexOf('/') != -1 || SnapshotName.Text.IndexOf('\\') != -1 ||
                SnapshotName.Text.IndexOf('+') != -1 || SnapshotName.Text.IndexOf('|') != -1 || SnapshotName.Text.IndexOf('@') != -1 ||
                SnapshotName.Text.IndexOf('"') != -1 || SnapshotName.Text.IndexOf('<') != -1 || SnapshotName.Text.IndexOf('>') != -1)
            {
                MessageBox.Show("snapshot name can not contain: '#:/\\+<>\"@");
            }
            else
            {
                // The snapshot request is made before the dialog closes, so ShowModal returns true
                // only after TakeSnapshot has been called.
                mBs.TakeSnapshot(SnapshotName.Text, FullSnapshot.IsChecked.Value);
                ParentModal.DialogResult = true;
            }
        }
    }
}
