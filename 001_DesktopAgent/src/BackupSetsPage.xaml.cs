/*
 * Lists the device's backup sets and keeps the list current. LoadSets refreshes BackupMgr, rebinds
 * the list only when a different collection comes back, and shows EmptyLabel when there are none.
 * The timer calls LoadSets every 3 seconds, but it runs only between OnBeforePageShow and
 * OnBeforePageHide, so a hidden page does no polling. Row buttons find their set through GetSet,
 * then either open a second page through the host given to SetParent, or act on the set and
 * reload. The console calls SetParent before the page is shown, and the Add and open handlers
 * depend on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ClientShell;

namespace DesktopAgent
{
    /// <summary>
    /// The backup sets of this device (BackupMgr's list), refreshed every 3 seconds while shown:
    /// add one with the wizard, open its run, configuration or snapshots, pause, resume or delete it.
    /// </summary>
    public partial class BackupSetsPage : Page, MMCPageInterface
    {
        /// <summary>
        /// The hosting console. It stays null until SetParent runs, and the Add, Details, Configure
        /// and Snapshots handlers dereference it.
        /// </summary>
        MMCPageHostWndInterface mMMC = null;
        DispatcherTimer mTimer;

        public BackupSetsPage()
        {
            InitializeComponent();
            DataContext = BrandingMgr.StyleContext;
            BackupSetList.ItemsSource = BackupMgr.GetAllBackupSets();
            // The timer is created stopped. A DispatcherTimer made on the UI thread ticks on that
            // thread, so LoadSets can touch the controls directly.
            mTimer = new DispatcherTimer();
            mTimer.Interval = new TimeSpan(0, 0, 3);
            mTimer.Tick += (s, e) => LoadSets();
        }

        void LoadSets()
        {
            // BackupMgr is refreshed first, so the read that follows sees its new state.
            BackupMgr.Refresh();
            var sets = BackupMgr.GetAllBackupSets();
            // A fresh ItemsSource rebinds the whole list. It is assigned only when
            // GetAllBackupSets hands back a different collection object, so the 3-second poll
            // doesn't rebind an unchanged list.
            if (BackupSetList.ItemsSource != sets)
                BackupSetList.ItemsSource = sets;
            // A null result and an empty one both show the empty label; Count is read only after
            // the null test.
            EmptyLabel.Visibility = sets == null || sets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Elements inside a list row inherit that row's DataContext, so the clicked element's
        /// context is the row's DisplayBackupSet. The result is null when the source isn't a
        /// FrameworkElement or its context is another type.
        /// </summary>
        DisplayBackupSet GetSet(RoutedEventArgs e)
        {
            FrameworkElement fe = e.OriginalSource as FrameworkElement;
            return fe == null ? null : fe.DataContext as DisplayBackupSet;
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadSets();
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            // The wizard gets the host console, and the list is reloaded only when ShowModal
            // returns true.
            if (ModalWindow.ShowModal("É", "Add Backup Set", new AddBackupSetWizard(mMMC), 600, 600, mMMC.GetMMCWindow()))
                LoadSets();
        }

        private void Details_Click(object sender, RoutedEventArgs e)
        {
            DisplayBackupSet bs = GetSet(e);
            if (bs != null)
                mMMC.SetSecondPage("É", bs.SetName, new BackupSetProcessPage(bs));
        }

        private void Configure_Click(object sender, RoutedEventArgs e)
        {
            DisplayBackupSet bs = GetSet(e);
            if (bs != null)
                mMMC.SetSecondPage("c", bs.SetName, new ConfigBackupSetPage(bs));
        }

        private void Snapshots_Click(object sender, RoutedEventArgs e)
        {
            DisplayBackupSet bs = GetSet(e);
            if (bs != null)
                mMMC.SetSecondPage("=", bs.SetName, new SnapshotsPage(bs));
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            DisplayBackupSet bs = GetSet(e);
            if (bs == null)
                return;
            bs.Pause();
            LoadSets();
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            DisplayBackupSet bs = GetSet(e);
            if (bs == null)
                return;
            bs.Resume();
            LoadSets();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DisplayBackupSet bs = GetSet(e);
            if (bs == null)
                return;
            // Only a return of 1 from the message box goes on to delete; any other answer leaves
            // the set untouched.
            if (CYNOTIAMsgBox.Show(BrandingMgr.GetUIString("Delete", 149), "Please confirm the deletion of the backup set: " + bs.SetName, CYNOTIAMsgBoxButton.YESNO, "@always") != 1)
                return;
            BackupMgr.DeleteBackupSet(bs);
            LoadSets();
        }

        #region MMC

        public void OnBeforePageShow()
        {
            LoadSets();
            // The list is loaded before the timer starts, so the page doesn't wait 3 seconds for
            // its first data.
            mTimer.Start();
        }

        public void OnAfterPageShow()
        {
        }

        public bool OnBeforePageHide()
        {
            // Stopping here ends polling while another page is shown; returning true never blocks
            // the console from leaving this page.
            mTimer.Stop();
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
    }
}
