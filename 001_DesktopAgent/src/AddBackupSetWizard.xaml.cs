/*
 * A three-step WPF wizard page collects a backup set name, a snapshot schedule and a folder
 * selection, then registers a new backup set. The constructor fills the folder tree roots, fills
 * the schedule dropdowns with their defaults and sets localized labels through BrandingMgr. The
 * step buttons do not navigate to other pages; they show and hide the Page1, Page2 and Page3
 * panels and their button rows, and step one requires a non-empty name. On commit, dropdown
 * indices and parsed text boxes go into a BackupScheduleSettings, the tree is walked recursively
 * into TargetFolder entries with exclusions, and the set goes to BackupMgr.AddBackupSet before
 * ParentModal.DialogResult is set to true; Cancel sets it to false.
 */
using System;
using ClientShell;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.Generic;
using GladBackupLib;

namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for AddBackupSetWizard.xaml
    /// </summary>
    public partial class AddBackupSetWizard : Page, MMCDialogPageInterface
    {
        /// <summary>
        /// This modal window instance is passed in by the property sheet window to the set of pages
        /// in managing page navigation
        /// </summary>
        public ModalWindow ParentModal
        {
            get { return mModal; }
            set { mModal = value; }
        }

        // mmc instance of the property sheet
        private MMCPageHostWndInterface mMMC = null;

        /// <summary>
        /// Backing field for ParentModal. It is dereferenced by the Cancel and Commit handlers, so
        /// the host must assign it before the user can click either one.
        /// </summary>
        private ModalWindow mModal;
        
        /// <summary>
        /// Constructor called when the property page is created
        /// </summary>
        /// <param name="mmc"> Reference to the MMClight instance</param>
        public AddBackupSetWizard(MMCInterface mmc)
        {
            //
            // Required to initialize variables
            //
            InitializeComponent();
            // Asks for keyboard focus on the name box, which is the only input step one checks
            // before moving on.
            BSName.Focus();

            // Bind style resources
            this.DataContext = BrandingMgr.StyleContext;

            // Adds the top-level nodes of the folder tree that step three shows.
            FillRootNode();

            // Sets the default index of each schedule dropdown; Step3ContinueBtn_Click later reads
            // these indices directly.
            InitScheduleSetting();

            LocalizePage(); 
        }

        /// <summary>
        /// Each visible label and button gets its text from BrandingMgr, which takes an English
        /// default string and a numeric string id.
        /// </summary>
        private void LocalizePage()
        {
            Step1ContinueBtn.Content = BrandingMgr.GetUIString("Next", 642);
            CancelBtn.Content = BrandingMgr.GetUIString("Cancel", 8);
            CancelPage2Btn.Content = BrandingMgr.GetUIString("Cancel", 8);
            LblBkpSetNme.Content = BrandingMgr.GetUIString("Backup Set Name", 626);
            LblWhnToTkeSnp.Content = BrandingMgr.GetUIString("When to take a snapshot", 627);
            CBIEvrDay.Content = BrandingMgr.GetUIString("Every Day", 628);
            CBIEvrWek.Content = BrandingMgr.GetUIString("Every Week", 629);
            CBIEvrMth.Content = BrandingMgr.GetUIString("Every Month", 630);
            CBICnt.Content = BrandingMgr.GetUIString("Continuously", 631);
            LblStrTme.Content = BrandingMgr.GetUIString("Start Time", 632);
            LblEndTme.Content = BrandingMgr.GetUIString("End Time", 633);
            LblItl.Content = BrandingMgr.GetUIString("Interval", 634);
            RealTimeSync.Content = BrandingMgr.GetUIString("Backup file changes continuously", 635);
            LblChgFilBkpCnt.Content = BrandingMgr.GetUIString("Changed files will be backed-up continuously between snapshots", 636);
            LblUpdChgEvr.Content = BrandingMgr.GetUIString("Upload changes every", 637);
            LblSec.Content = BrandingMgr.GetUIString("second(s)", 682);
            Step2ContinueBtn.Content = BrandingMgr.GetUIString("Continue", 330);
            Step2BackBtn.Content = BrandingMgr.GetUIString("Back", 264);
            CancelPage3Btn.Content = BrandingMgr.GetUIString("Cancel", 8);
            Step3ContinueBtn.Content = BrandingMgr.GetUIString("Commit", 641);
            Step3BackBtn.Content = BrandingMgr.GetUIString("Back", 264);
        }

        /// <summary>
        /// Adds six special user folders, then one node for each ready fixed drive. Each
        /// FolderTreeItem gets a display label, the real path, two false flags and a tag, which is
        /// a token such as "&lt;Desktop&gt;" for the special folders or the trimmed drive root for
        /// drives.
        /// </summary>
        private void FillRootNode()
        {
            Page3.Items.Add(new FolderTreeItem(BrandingMgr.GetUIString("Desktop Folder", 660), System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), false, false, "<Desktop>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgr.GetUIString("Documents Folder", 661), System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), false, false, "<Document>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgr.GetUIString("Video Folder", 662), System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos), false, false, "<Video>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgr.GetUIString("Music Folder", 663), System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic), false, false, "<Music>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgr.GetUIString("Favorites Folder", 664), System.Environment.GetFolderPath(System.Environment.SpecialFolder.Favorites), false, false, "<Fav>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgr.GetUIString("Pictures Folder", 665), System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), false, false, "<Picture>"));
            DriveInfo[] driveInfoList = DriveInfo.GetDrives();

            foreach (DriveInfo d in driveInfoList)
            {
                // Removable, network and optical drives are skipped, and so is any drive that is
                // not ready.
                if (d.IsReady == true && d.DriveType == DriveType.Fixed)
                {
                    // The trailing backslash is trimmed, so "C:\" becomes "C:" and the label reads
                    // "Drive C:". The same trimmed value is used as both the path and the tag.
                    string nodeLabel = BrandingMgr.GetUIString("Drive", 666) + string.Format(" {0}", d.Name.TrimEnd(new char[] { '\\' }));
                    Page3.Items.Add(new FolderTreeItem(nodeLabel, d.Name.TrimEnd(new char[] { '\\' }), false, false, d.Name.TrimEnd(new char[] { '\\' })));
                }
            }
        }

        /// <summary>
        /// In every list built here, the value given to each DropdownItem equals its position. This
        /// matters because the commit handler stores SelectedIndex, not the item value, so
        /// reordering a list would change the saved meaning.
        /// </summary>
        private void InitScheduleSetting()
        {
            ScheduleType.SelectedIndex = 0;
            // week day
            List<DropdownItem> dil = new List<DropdownItem>();
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("Sunday", 643), 0));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("Monday", 644), 1));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("Tuesday", 645), 2));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("Wednesday", 646), 3));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("Thursday", 647), 4));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("Friday", 648), 5));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("Saturday", 649), 6));
            WeekDayList.ItemsSource = dil;
            WeekDayList.SelectedIndex = 0;

            // month
            dil = new List<DropdownItem>();
            // The first three days have their own strings. Days 4 to 31 come from the "[N]th day"
            // template, giving 31 entries with indices 0 to 30; for example, i = 3 yields "4th
            // day" with value 3.
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("1st day", 650), 0));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("2nd day", 651), 1));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("3rd day", 652), 2));
            for (int i = 3; i <= 30; ++i)
            {
                dil.Add(new DropdownItem(BrandingMgr.GetUIString("[N]th day", 653).Replace("[N]", (i + 1).ToString()), i));
            }
            MonthDayList.ItemsSource = dil;
            MonthDayList.SelectedIndex = 0;

            // start time
            dil = new List<DropdownItem>();
            // The hour list runs 00 to 11 AM (indices 0 to 11), then 12 PM (index 12), then 01 to
            // 11 PM (indices 13 to 23). Each index therefore equals the 24-hour clock hour.
            for (int i = 0; i < 12; ++i)
            {
                dil.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgr.GetUIString("AM", 654), i));
            }
            dil.Add(new DropdownItem("12 PM", 12));
            for (int i = 1; i < 12; ++i)
            {
                dil.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgr.GetUIString("PM", 655), 12 + i));
            }
            StartTimeList.ItemsSource = dil;
            // Index 18 is 06 PM, the default start of the snapshot window.
            StartTimeList.SelectedIndex = 18;
            // end time
            dil = new List<DropdownItem>();
            for (int i = 0; i < 12; ++i)
            {
                dil.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgr.GetUIString("AM", 654), i));
            }
            dil.Add(new DropdownItem("12 " + BrandingMgr.GetUIString("PM", 655), 12));
            for (int i = 1; i < 12; ++i)
            {
                dil.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgr.GetUIString("PM", 655), 12 + i));
            }
            EndTimeList.ItemsSource = dil;
            // Index 23 is 11 PM, the default end of the snapshot window.
            EndTimeList.SelectedIndex = 23;

            // interval type
            dil = new List<DropdownItem>();
            // Index 0 means the interval is counted in minutes and index 1 in hours; IntervalType
            // stores this index.
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("minutes", 656), 0));
            dil.Add(new DropdownItem(BrandingMgr.GetUIString("hours", 657), 1));
            TimeTypeList.ItemsSource = dil;
            TimeTypeList.SelectedIndex = 0;
        }

        #region MMCPageInterface Members


        /// <summary>
        /// Get and set the parent of this page, this should be the MMClight object
        /// </summary>
        /// <param name="p">MMClight instance</param>
        public void SetParent(MMCPageHostWndInterface p)
        {
            // Stores the host window reference given by the property sheet.
            this.mMMC = p;
        }

        #endregion

        #region MMCDialogPageInterface

        /// <summary>
        /// User is trying to navigate into this page
        /// </summary>
        public void OnBeforePageShow()
        {

        }

        /// <summary>
        /// User has navigated into this page
        /// </summary>
        public void OnAfterPageShow()
        {

        }

        /// <summary>
        /// User is trying to navigate out of this page
        /// </summary>
        /// <returns>
        /// false - stay on the same page, true - leave this page
        /// </returns>
        public bool OnBeforePageHide()
        {
            // Always lets the user leave the page; this page does no validation at this hook.
            return true;
        }

        /// <summary>
        /// User has navigated out of this page
        /// </summary>
        public void OnAfterPageHide()
        {

        }

        #endregion

        /// <summary>
        /// Expanded is a routed event that bubbles up through ancestor items. Using OriginalSource
        /// instead of sender picks out the nested item that actually expanded, and its bound
        /// FolderTreeItem is then asked to LoadTree.
        /// </summary>
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            FolderTreeItem t = null;
            if (null != item)
            {
                t = item.DataContext as FolderTreeItem;
            }
            if (t != null) t.LoadTree(null, null);
        }

        /// <summary>
        /// Finds the FolderTreeItem behind the clicked element and calls IncludeChild(false) on it.
        /// Events whose source has no enclosing tree item are ignored.
        /// </summary>
        private void Folder_Included(object sender, RoutedEventArgs e)
        {
            FolderTreeItem t = GetEventTreeFolderItem(e);
            if (t == null) return;
            t.IncludeChild(false);            
        }

        /// <summary>
        /// Mirrors Folder_Included, calling ExcludChild(false) on the FolderTreeItem behind the
        /// clicked element.
        /// </summary>
        private void Folder_Excluded(object sender, RoutedEventArgs e)
        {
            FolderTreeItem t = GetEventTreeFolderItem(e);
            if (t == null) return;
            t.ExcludChild(false);
        }

        /// <summary>
        /// Walks up the visual tree from the event source, such as a check box inside an item
        /// template, and stops at the first TreeViewItem. It returns that item's DataContext as a
        /// FolderTreeItem. It returns null when the source is not a DependencyObject, when no
        /// TreeViewItem ancestor exists, or when the nearest item's DataContext is some other type.
        /// </summary>
        private FolderTreeItem GetEventTreeFolderItem(RoutedEventArgs e)
        {
            DependencyObject dep = e.OriginalSource as DependencyObject;

            if (null != dep)
            {
                for (; dep != null; dep = VisualTreeHelper.GetParent(dep))
                {
                    if (dep is TreeViewItem)
                    {
                        TreeViewItem item = dep as TreeViewItem;
                        return item.DataContext as FolderTreeItem;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same upward walk but returns the TreeViewItem container itself instead of its
        /// data item.
        /// </summary>
        private TreeViewItem GetEventTreeItem(RoutedEventArgs e)
        {
            DependencyObject dep = e.OriginalSource as DependencyObject;

            if (null != dep)
            {
                for (; dep != null; dep = VisualTreeHelper.GetParent(dep))
                {
                    if (dep is TreeViewItem)
                    {
                        return dep as TreeViewItem;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Closes the wizard with a false result and saves nothing.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ParentModal.DialogResult = false;
        }
        private void Step1ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only a null or empty name is rejected; a name made only of spaces gets through.
            if (string.IsNullOrEmpty(BSName.Text))
            {
                MessageBox.Show(BrandingMgr.GetUIString("Backup set name is empty", 658));
                return;
            }
            // Step two is shown by swapping panel visibility inside this same page, so values
            // entered on step one are kept.
            Page2.Visibility = Visibility.Visible;
            Page2Btns.Visibility = Visibility.Visible;
            Page1Btns.Visibility = Visibility.Hidden;
            Page1.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Step two does no checks of its own; its values are parsed and checked only when the user
        /// commits.
        /// </summary>
        private void Step2ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            Page3.Visibility = Visibility.Visible;
            Page2.Visibility = Visibility.Hidden;
            Page3Btns.Visibility = Visibility.Visible;
            Page2Btns.Visibility = Visibility.Hidden;
        }

        private void Step2BackBtn_Click(object sender, RoutedEventArgs e)
        {
            Page1.Visibility = Visibility.Visible;            
            Page1Btns.Visibility = Visibility.Visible;
            Page2.Visibility = Visibility.Hidden;            
            Page2Btns.Visibility = Visibility.Hidden;
            // Focus goes back to the name box because it is the field step one checks.
            BSName.Focus();
        }

        /// <summary>
        /// Builds the backup set with a new Guid and then fills its schedule. If anything fails,
        /// the user stays on step three and no set is added.
        /// </summary>
        private void Step3ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            DisplayBackupSet db = new DisplayBackupSet(BSName.Text, Guid.NewGuid());
            GladBackupLib.BackupScheduleSettings setting = new GladBackupLib.BackupScheduleSettings(db);

            // Any exception here shows the localized message with the exception text and returns.
            // For example, int.Parse throws FormatException for "abc" or for empty text, and
            // OverflowException for values outside the int range.
            try
            {
                setting.ScheduleType = ScheduleType.SelectedIndex;

                setting.WeekDay = WeekDayList.SelectedIndex;

                setting.MonthDay = MonthDayList.SelectedIndex;

                setting.StartTime = StartTimeList.SelectedIndex;

                setting.EndTime = EndTimeList.SelectedIndex;

                setting.BackupInterval = int.Parse(BackupInterval.Text);

                setting.IntervalType = TimeTypeList.SelectedIndex;

                // IsChecked is a nullable bool, so this cast throws if the box is ever in its
                // indeterminate state; the catch below handles that too.
                setting.RealTimeSync = (bool)RealTimeSync.IsChecked;

                setting.SyncupInterval = int.Parse(SyncupInterval.Text);
            }
            catch (Exception err)
            {
                MessageBox.Show(BrandingMgr.GetUIString("Incorrect schedule settings: ", 659) + err.Message);
                return;
            }

            // Each root starts with no open target, so every included root becomes a new
            // TargetFolder of its own.
            List<TargetFolder> tfs = new List<TargetFolder>();

            foreach(FolderTreeItem t in Page3.Items)
            {
                DiscoverTargetFolders(db, tfs, null, t, null);
            }

            db.TargetFolders = tfs;
            db.ScheduleSettings = setting;
            // The set is registered only after its folders and schedule are attached, and only
            // then is the dialog given a true result.
            BackupMgr.AddBackupSet(db);            
            ParentModal.DialogResult = true;
        }

        private void Step3BackBtn_Click(object sender, RoutedEventArgs e)
        {
            Page2.Visibility = Visibility.Visible;
            Page2Btns.Visibility = Visibility.Visible;
            Page3.Visibility = Visibility.Hidden;
            Page3Btns.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Changing the schedule type re-runs the panel visibility rules.
        /// </summary>
        private void ScheduleType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetSubSettings();
        }

        private void ScheduleSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }


        /// <summary>
        /// First hides every optional control, then shows the ones that apply to the selected
        /// schedule type: 0 (every day) shows the start and end panels, 1 (every week) adds the
        /// weekday list, 2 (every month) adds the month-day list, and 3 (continuously) shows only
        /// the interval panel. Any other index, such as -1 when nothing is selected, leaves them
        /// all hidden.
        /// </summary>
        private void SetSubSettings()
        {
            WeekDayList.Visibility = Visibility.Hidden;
            MonthDayList.Visibility = Visibility.Hidden;
            StartPanel.Visibility = Visibility.Hidden;
            EndPanel.Visibility = Visibility.Hidden;
            IntervalPanel.Visibility = Visibility.Hidden;
            switch (ScheduleType.SelectedIndex)
            {
                case 0:
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 1:
                    WeekDayList.Visibility = Visibility.Visible;
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 2:
                    MonthDayList.Visibility = Visibility.Visible;
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 3:
                    IntervalPanel.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Recursively turns the tree into TargetFolder entries. ctf is the target opened by the
        /// nearest included ancestor, or null. Dummy or non-selectable nodes are skipped along with
        /// all their children. Example: C: included, C:\Temp not included, C:\Temp\Keep included
        /// gives a target for C: that excludes C:\Temp, plus a separate target for C:\Temp\Keep.
        /// </summary>
        private void DiscoverTargetFolders(DisplayBackupSet bs,  List<TargetFolder> tfs, TargetFolder ctf, FolderTreeItem current,FolderTreeItem parent)
        {
            if (current.IsDummy || !current.EnableSelect) return;
            if (current.Included)
            {
                // An included node under an open target just extends that target; only an included
                // node with no open target starts a new one.
                if ( null == ctf)
                {
                    ctf = new TargetFolder(current.OriginalPath, bs);
                    tfs.Add(ctf);                    
                }
            }
            else
            {
                if (null != ctf)
                {
                    ctf.AddExcludeFolder(current.OriginalPath);
                    // ctf is a by-value parameter, so clearing it affects only this node's
                    // children. Siblings still see the ancestor's target, and an included
                    // descendant of this node opens a target of its own.
                    ctf = null;
                }
            }

            // A node with null Items has no children to walk.
            if (current.Items == null) return;

            foreach (FolderTreeItem t in current.Items)
                DiscoverTargetFolders(bs, tfs, ctf, t, current);
        }
    }

}
