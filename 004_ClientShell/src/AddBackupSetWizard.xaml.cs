/*
 * Runs a three-step WPF wizard that collects a backup set name, a schedule and a folder selection,
 * then builds a DisplayBackupSet and hands it to BackupMgr. The constructor fills the folder tree
 * roots and the schedule drop-downs, then sets the captions. The step buttons move between Page1,
 * Page2 and Page3 by toggling each page and its button row together. Commit copies the drop-down
 * indices and parsed text fields into BackupScheduleSettings and walks the tree through
 * DiscoverTargetFolders. Cancel and Commit both set DialogResult through ParentModal, so the host
 * must set that property before either button can be pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using PelleNex;
using GladBackupLib;

namespace ClientShell
{
	/// <summary>
	/// AddBackupSetWizard view : will directly add a new BackupSet if OK
	/// </summary>
	public partial class AddBackupSetWizard : Page, MMCDialogPageInterface
	{
        /// <summary>
        /// Backing field for ParentModal; Cancel and Commit write DialogResult on this window.
        /// </summary>
        ModalWindow mModal;
		MMCInterface mMMC = null;

        /// <summary>
		/// Constructor
		/// </summary>
		public AddBackupSetWizard(MMCInterface mmc)
		{
			// Must run first: it creates the named controls (BSName, Page3, the lists) that every
			// later constructor step uses.
			this.InitializeComponent();
			BSName.Focus();
			DataContext = MMCStyleBase.StyleContext;
			mMMC     = mmc;
			FillRootNode();
			InitScheduleSetting();
            LocalizePage();
		}

        /// <summary>
        /// Sets every caption on the three pages through BrandingMgrWin.GetUIString, one call per
        /// control, grouped by page.
        /// </summary>
        void LocalizePage()
        {
            // page1
            Step1ContinueBtn.Content = BrandingMgrWin.GetUIString("Next", 642);
            CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
            CancelPage2Btn.Content = BrandingMgrWin.GetUIString("Cancel", 8);

            LblBkpSetNme.Content = BrandingMgrWin.GetUIString("Backup Set Name", 626);

            // page2
            LblWhnToTkeSnp.Content = BrandingMgrWin.GetUIString("When to take a snapshot", 627);
            CBIEvrDay.Content = BrandingMgrWin.GetUIString("Every Day", 628);
            CBIEvrWek.Content = BrandingMgrWin.GetUIString("Every Week", 629);
            CBIEvrMth.Content = BrandingMgrWin.GetUIString("Every Month", 630);
            CBICnt.Content = BrandingMgrWin.GetUIString("Continuously", 631);

            LblStrTme.Content = BrandingMgrWin.GetUIString("Start Time", 632);
            LblEndTme.Content = BrandingMgrWin.GetUIString("End Time", 633);

            LblItl.Content = BrandingMgrWin.GetUIString("Interval", 634);
            RealTimeSync.Content = BrandingMgrWin.GetUIString("Backup file changes continuously", 635);
            LblChgFilBkpCnt.Content = BrandingMgrWin.GetUIString("Changed files will be backed-up continuously between snapshots", 636);
            LblUpdChgEvr.Content = BrandingMgrWin.GetUIString("Upload changes every", 637);
            LblSec.Content = BrandingMgrWin.GetUIString("second(s)", 682);

            Step2ContinueBtn.Content = BrandingMgrWin.GetUIString("Continue", 330);
            Step2BackBtn.Content = BrandingMgrWin.GetUIString("Back", 264);

            //page3
            CancelPage3Btn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
            Step3ContinueBtn.Content = BrandingMgrWin.GetUIString("Commit", 641);
            Step3BackBtn.Content = BrandingMgrWin.GetUIString("Back", 264);
        }

        /// <summary>
        /// Builds the root nodes of the Page3 folder tree: six special folders, then one node per
        /// fixed drive. For a drive named "C:\", TrimEnd gives "C:", so the label becomes the
        /// localized drive word followed by " C:" and the path is "C:".
        /// </summary>
        void FillRootNode()
        {
            Page3.Items.Add(new FolderTreeItem(BrandingMgrWin.GetUIString("Desktop Folder", 660), System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false, false, "<Desktop>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgrWin.GetUIString("Documents Folder", 661), System.Environment.GetFolderPath(Environment.SpecialFolder.Personal), false, false, "<Document>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgrWin.GetUIString("Video Folder", 662), System.Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), false, false, "<Video>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgrWin.GetUIString("Music Folder", 663), System.Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), false, false, "<Music>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgrWin.GetUIString("Favorites Folder", 664), System.Environment.GetFolderPath(Environment.SpecialFolder.Favorites), false, false, "<Fav>"));
            Page3.Items.Add(new FolderTreeItem(BrandingMgrWin.GetUIString("Pictures Folder", 665), System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), false, false, "<Picture>"));
            
            DriveInfo[] allDrives = DriveInfo.GetDrives();            
            foreach (DriveInfo d in allDrives)
            {
                // Drives that are not ready, and removable, network or optical drives, get no root
                // node.
                if (d.IsReady == true && d.DriveType == DriveType.Fixed)
                {
                    string nm = BrandingMgrWin.GetUIString("Drive", 666) + string.Format(" {0}", d.Name.TrimEnd('\\'));
                    Page3.Items.Add(new FolderTreeItem(nm, d.Name.TrimEnd('\\'), false, false, d.Name.TrimEnd('\\')));
                }
            }
        }

        /// <summary>
        /// Fills the schedule drop-downs. In every list, each item's value equals its position,
        /// which matters because Commit stores SelectedIndex rather than the item value.
        /// </summary>
        void InitScheduleSetting()
        {
            // Selects the first schedule type; SetSubSettings decides which panels that index
            // shows.
            ScheduleType.SelectedIndex = 0;

            List<DropdownItem> dis = new List<DropdownItem>();
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("Sunday", 643), 0));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("Monday", 644), 1));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("Tuesday", 645), 2));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("Wednesday", 646), 3));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("Thursday", 647), 4));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("Friday", 648), 5));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("Saturday", 649), 6));
            WeekDayList.ItemsSource = dis;
            WeekDayList.SelectedIndex = 0;

            dis = new List<DropdownItem>();
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("1st day", 650), 0));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("2nd day", 651), 1));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("3rd day", 652), 2));
            // Adds labels 4 to 31 by replacing [N] with i+1, for example i=3 gives "4th day" with
            // value 3, so the list holds 31 entries with indices 0 to 30.
            for (int i = 3; i <= 30; i++)
            {
                dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("[N]th day", 653).Replace("[N]", (i + 1).ToString()), i));
            }
            MonthDayList.ItemsSource = dis;
            MonthDayList.SelectedIndex = 0;

            dis = new List<DropdownItem>();
            // Hours 0 to 11 become "00 AM" to "11 AM", then "12 PM" has value 12, then "01 PM" to
            // "11 PM" have values 13 to 23: 24 entries, index equals the hour of day.
            for (int i = 0; i < 12; i++)
            {
                dis.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgrWin.GetUIString("AM", 654), i));
            }
            dis.Add(new DropdownItem("12 PM", 12));
            for (int i = 1; i < 12; i++)
            {
                dis.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgrWin.GetUIString("PM", 655), 12 + i));
            }
            StartTimeList.ItemsSource = dis;
            // Index 18 is the "06 PM" entry, hour 18.
            StartTimeList.SelectedIndex = 18;


            dis = new List<DropdownItem>();
            for (int i = 0; i < 12; i++)
            {
                dis.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgrWin.GetUIString("AM", 654), i));
            }
            dis.Add(new DropdownItem("12 " + BrandingMgrWin.GetUIString("PM", 655), 12));
            for (int i = 1; i < 12; i++)
            {
                dis.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgrWin.GetUIString("PM", 655), 12 + i));
            }
            EndTimeList.ItemsSource = dis;
            // Index 23 is the "11 PM" entry, hour 23.
            EndTimeList.SelectedIndex = 23;

            dis = new List<DropdownItem>();
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("minutes", 656), 0));
            dis.Add(new DropdownItem(BrandingMgrWin.GetUIString("hours", 657), 1));
            TimeTypeList.ItemsSource = dis;
            // Index 0 means minutes and 1 means hours; Commit stores this index as IntervalType.
            TimeTypeList.SelectedIndex = 0;
        }
        
        /// <summary>
		/// ParentModal property
		/// </summary>
		public ModalWindow ParentModal
		{
			get { return mModal; }
            set { mModal = value; }
		}

		/// <summary>
		/// Called before the new target on the right side frame is about to be shown
		/// Could be use to prepare/load the new view before it is shown
		/// </summary>
		public void OnBeforePageShow()
		{
		}

        /// <summary>
        /// Called after the new target on the right side frame has been displayed to
        /// user real. (HTML Page has been fully loaded in HTMLDisp case)
        /// Could be use to do some view initialization
        /// </summary>
        public void OnAfterPageShow()
        {
        }

		/// <summary>
		/// Called before the old target part on the right side frame is about to hidden
		/// Could be use to free some expansive resource
		/// NOTE : Return FALSE will make the (Menu/Tree/List) Item out of sync !!!
		/// </summary>
		public bool OnBeforePageHide()
		{
			// There is nothing to release, so hiding is never refused.
			return true;
		}

		/// <summary>
		/// Called after the old target part on the right side frame has been hidden
		/// Could be use to free some expansive resource
		/// </summary>
		public void OnAfterPageHide()
		{
		}

        /// <summary>
        /// Expanded is a routed event, so OriginalSource is the item actually expanded, which may
        /// be a nested node rather than the sender. Its FolderTreeItem then loads its children, and
        /// only loaded children are walked later by DiscoverTargetFolders.
        /// </summary>
        void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = e.OriginalSource as TreeViewItem;

            FolderTreeItem fti = null;
            if (item != null)
            {
                fti = item.DataContext as FolderTreeItem;
            }

            if (fti != null) fti.LoadTree(null, null);
        }

        /// <summary>
        /// Resolves the FolderTreeItem behind the clicked check control and calls IncludeChild on
        /// it. Clicks that resolve to no tree item are ignored.
        /// </summary>
        void Folder_Included(object sender, RoutedEventArgs e)
        {
            FolderTreeItem folderItem = GetEventTreeFolderItem(e);
            if (folderItem == null) return;
            folderItem.IncludeChild(false);
        }

        /// <summary>
        /// Mirror of Folder_Included, calling ExcludChild on the resolved node.
        /// </summary>
        void Folder_Excluded(object sender, RoutedEventArgs e)
        {
            FolderTreeItem fti = GetEventTreeFolderItem(e);
            if (fti == null) return;
            fti.ExcludChild(false);
        }
    
        /// <summary>
        /// Walks visual parents up from OriginalSource to the nearest TreeViewItem. Because that is
        /// the innermost container, a click in a nested node maps to that node and not to its root.
        /// Returns null when there is no such ancestor or its DataContext is not a FolderTreeItem.
        /// </summary>
        FolderTreeItem GetEventTreeFolderItem(RoutedEventArgs e)
        {
            var dependencyObj = e.OriginalSource as DependencyObject;

            if (dependencyObj != null)
            {
                for (var obj = dependencyObj; obj != null; obj = VisualTreeHelper.GetParent(obj))
                {
                    if (obj is TreeViewItem)
                    {
                        var item = obj as TreeViewItem;
                        return item.DataContext as FolderTreeItem;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same upward walk as GetEventTreeFolderItem, but returns the container itself.
        /// </summary>
        TreeViewItem GetEventTreeItem(RoutedEventArgs e)
        {
            var dependencyObj = e.OriginalSource as DependencyObject;

            if (dependencyObj != null)
            {
                for (var obj = dependencyObj; obj != null; obj = VisualTreeHelper.GetParent(obj))
                {
                    if (obj is TreeViewItem)
                    {
                        return obj as TreeViewItem;
                    }
                }
            }

            return null;
        }

        void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing has been added at this point, so closing with false leaves the backup
            // manager untouched.
            ParentModal.DialogResult = false;
        }

        void Step1ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only null or empty text is refused; a name of spaces alone passes.
            if (string.IsNullOrEmpty(BSName.Text))
            {
                MessageBox.Show(BrandingMgrWin.GetUIString("Backup set name is empty", 658));
                return;
            }
            {
                // Each page's content and its button row are toggled together, so every step
                // handler keeps both pairs in step.
                Page2.Visibility      = Visibility.Visible;
                Page2Btns.Visibility  = Visibility.Visible;
                Page1Btns.Visibility  = Visibility.Collapsed;
                Page1.Visibility      = Visibility.Collapsed;
            }
        }

        void Step2ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            Page3.Visibility      = Visibility.Visible;
            Page2.Visibility      = Visibility.Collapsed;
            Page3Btns.Visibility  = Visibility.Visible;
            Page2Btns.Visibility  = Visibility.Collapsed;
        }

        void Step2BackBtn_Click(object sender, RoutedEventArgs e)
        {
            Page1.Visibility      = Visibility.Visible;
            Page1Btns.Visibility  = Visibility.Visible;
            Page2.Visibility      = Visibility.Collapsed;
            Page2Btns.Visibility  = Visibility.Collapsed;
            // Returns focus to the name box when coming back to step one.
            BSName.Focus();
        }

        void Step3ContinueBtn_Click(object sender, RoutedEventArgs e)
        {
            // A fresh Guid is made on each Commit, so each commit builds a set with a new
            // identity.
            DisplayBackupSet bs = new DisplayBackupSet(BSName.Text, Guid.NewGuid());
            BackupScheduleSettings ss = new BackupScheduleSettings(bs);
            try
            {
                // The stored numbers are the raw list positions; their meaning depends on the list
                // order built in InitScheduleSetting. For example, StartTime 18 is 6 PM.
                ss.ScheduleType = ScheduleType.SelectedIndex;
                ss.WeekDay = WeekDayList.SelectedIndex;
                ss.MonthDay = MonthDayList.SelectedIndex;
                ss.StartTime = StartTimeList.SelectedIndex;
                ss.EndTime = EndTimeList.SelectedIndex;
                // Both text fields are parsed whatever the schedule type, so a hidden field must
                // still hold a whole number. Empty text, "12.5" or a value beyond int range
                // throws, and so does IsChecked.Value when the box is in its null state. The catch
                // below shows the message and stays on page three without adding anything.
                ss.BackupInterval = int.Parse(BackupInterval.Text);
                ss.IntervalType = TimeTypeList.SelectedIndex;
                ss.RealTimeSync = RealTimeSync.IsChecked.Value;
                ss.SyncupInterval = int.Parse(SyncupInterval.Text);
            }
            catch (Exception z)
            {
                MessageBox.Show(BrandingMgrWin.GetUIString("Incorrect schedule settings: ", 659) + z.Message);
                return;
            }

            // Each root is walked with no current target and no parent, so a target can start at
            // any level.
            List<TargetFolder> tfs = new List<TargetFolder>();
            foreach (FolderTreeItem child in Page3.Items)
            {
                DiscoverTargetFolders(bs, tfs, null, child, null);
            }

            bs.TargetFolders = tfs;
            bs.ScheduleSettings = ss;
            // The set is handed to the manager before the dialog result is set.
            BackupMgr.GetBackupMgr().AddBackupSet(bs);

            // True tells the host the set was created.
            ParentModal.DialogResult = true;
        }

        void Step3BackBtn_Click(object sender, RoutedEventArgs e)
        {
            Page2.Visibility      = Visibility.Visible;
            Page2Btns.Visibility  = Visibility.Visible;
            Page3.Visibility      = Visibility.Collapsed;
            Page3Btns.Visibility  = Visibility.Collapsed;
        }

        void ScheduleType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetSubSettings();
        }

        void ScheduleSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Collapses all optional panels, then shows only those the selected type needs. Index 0
        /// shows start and end; 1 adds the week day; 2 adds the month day; 3 shows only the
        /// interval. Any other index, such as -1, leaves all of them hidden.
        /// </summary>
        void SetSubSettings()
        {
            WeekDayList.Visibility    = Visibility.Collapsed;
            MonthDayList.Visibility   = Visibility.Collapsed;
            StartPanel.Visibility     = Visibility.Collapsed;
            EndPanel.Visibility       = Visibility.Collapsed;
            IntervalPanel.Visibility  = Visibility.Collapsed;
            switch (ScheduleType.SelectedIndex)
            {
                case 0: StartPanel.Visibility = EndPanel.Visibility = Visibility.Visible; break;
                case 1: WeekDayList.Visibility = Visibility.Visible; 
                        StartPanel.Visibility = EndPanel.Visibility = Visibility.Visible; break;
                case 2: MonthDayList.Visibility = Visibility.Visible;
                        StartPanel.Visibility = EndPanel.Visibility = Visibility.Visible; break;
                case 3: IntervalPanel.Visibility = Visibility.Visible; break;
            }
        }

        /// <summary>
        /// Walks one tree node and its loaded children and turns ticks into target folders. The
        /// first included node on a path starts a TargetFolder. Unticked nodes below it become its
        /// exclusions. Ticked nodes below an included node add nothing, since ctf is already set;
        /// below an excluded node ctf is cleared, so a ticked node there starts its own target.
        /// Unticked nodes with no included ancestor are dropped. For example, ticking C: and
        /// unticking C:\Temp gives one target "C:" that excludes "C:\Temp".
        /// </summary>
        void DiscoverTargetFolders(DisplayBackupSet bs, List<TargetFolder> tfs, TargetFolder ctf, FolderTreeItem current, FolderTreeItem parent)
        {
            // Skips the node and its whole subtree, so nothing beneath it can become a target or
            // an exclusion.
            if (current.IsDummy || !current.EnableSelect)
                 return;

            if (current.Included)
            {
                if (ctf == null)
                {
                    ctf = new TargetFolder(current.OriginalPath, bs);
                    tfs.Add(ctf);
                }
            }
            else if (ctf != null)
            {
                ctf.AddExcludeFolder(current.OriginalPath);
                // ctf is a by-value parameter, so clearing it affects only this node's subtree.
                // Siblings still receive the caller's target.
                ctf = null;
            }

            // A node with no Items collection ends the walk on that branch.
            if (current.Items == null)
                return;

            // Children receive ctf as this node left it: a new target, the inherited one, or null
            // after an exclusion.
            foreach (FolderTreeItem ctfi in current.Items) DiscoverTargetFolders(bs, tfs, ctf, ctfi, current);
        }
	}
}
