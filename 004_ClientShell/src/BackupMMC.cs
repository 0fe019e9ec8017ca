/*
 * Turns the management console into a backup window with two sections, backup sets and restore. It
 * also supplies a page listing the sets, with buttons to add one or open one. Start keeps a single
 * BackupMMC in a static field, which is cleared on close so the next Start builds a new one. The
 * list page reads BackupMgr each time it is shown and opens a set's pages as second pages through
 * the MMCInterface its section hands it.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace ClientShell
{
    /// <summary>
    /// The backup window: the management console with the backup sets and the restore tasks.
    /// </summary>
    public class BackupMMC : ManagementConsole
    {
        /// <summary>
        /// The single backup console: null before the first Start and again after its window has
        /// closed.
        /// </summary>
        static BackupMMC mBackupConsole = null;

        BackupMMC()
        {
            Title = BrandingMgrWin.GetUIString("Backup", 0) + " - " + PelleNex.BrandingMgrBase.ProductName;
            Closed += (o, e) => mBackupConsole = null;
        }

        /// <summary>
        /// new hides the base class's static Start, so calling Start on BackupMMC runs this
        /// version.
        /// </summary>
        public static new void Start()
        {
            // A window that is still open is reused, so repeated calls open the same console.
            if (mBackupConsole == null)
                mBackupConsole = new BackupMMC();
            mBackupConsole.Open();
        }

        protected override void AddSections()
        {
            // Backup Sets is added first, so it is the section Start opens.
            AddSection(WebUtility.HtmlDecode("&#xc9;"), BrandingMgrWin.GetUIString("Backup Sets", 0), c => new BackupSetsPage(c));
            AddSection("=", BrandingMgrWin.GetUIString("Restore", 0), c => new RestoreDashboard(c));
        }
    }

    /// <summary>
    /// The backup sets (BackupMgr): add one with the wizard; open a set's progress, settings or
    /// snapshots.
    /// </summary>
    public class BackupSetsPage : Page, MMCPageInterface
    {
        readonly MMCInterface mMMC;
        /// <summary>
        /// DisplayMemberPath shows each item's SetName as its row text.
        /// </summary>
        readonly ListView mList = new ListView { DisplayMemberPath = "SetName" };

        public BackupSetsPage(MMCInterface mmc)
        {
            mMMC = mmc;
            DataContext = MMCStyleBase.StyleContext;
            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            bar.Children.Add(NewButton(BrandingMgrWin.GetUIString("Add", 673), Add_Click));
            // Each open button passes only a page factory; Open decides which set the page is
            // built for.
            bar.Children.Add(NewButton(BrandingMgrWin.GetUIString("Progress", 0), (s, e) => Open(bs => new BackupSetProcessPage(mMMC, bs))));
            bar.Children.Add(NewButton(BrandingMgrWin.GetUIString("Settings", 0), (s, e) => Open(bs => new ConfigBackupSetPage(mMMC, bs))));
            bar.Children.Add(NewButton(BrandingMgrWin.GetUIString("Snapshots", 0), (s, e) => Open(bs => new SnapshotsPage(mMMC, bs))));
            DockPanel dp = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            dp.Children.Add(bar);
            dp.Children.Add(mList);
            Content = dp;
        }

        static Button NewButton(string text, RoutedEventHandler click)
        {
            Button b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(8, 2, 8, 2) };
            b.Click += click;
            return b;
        }

        void Add_Click(object sender, RoutedEventArgs e)
        {
            // The list is reloaded only when ShowModal returns true.
            if (ModalWindow.ShowModal(WebUtility.HtmlDecode("&#xc9;"), BrandingMgrWin.GetUIString("Add", 673),
                new AddBackupSetWizard(mMMC), 600, 500, mMMC.GetMMCWindow()))
                Load();
        }

        void Open(Func<DisplayBackupSet, Page> create)
        {
            // The selected set is used. With nothing selected and exactly one set listed, that set
            // is used. With nothing selected among several sets, or an empty list, nothing opens.
            DisplayBackupSet bs = mList.SelectedItem as DisplayBackupSet;
            if (bs == null && mList.Items.Count == 1)
                bs = mList.Items[0] as DisplayBackupSet;
            if (bs != null)
                mMMC.SetSecondPage("=", bs.SetName, create(bs));
        }

        void Load()
        {
            // Reads the current sets from BackupMgr on every show and after a successful add.
            mList.ItemsSource = BackupMgr.GetAllBackupSets();
        }

        public void OnBeforePageShow()
        {
            Load();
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
    }
}
