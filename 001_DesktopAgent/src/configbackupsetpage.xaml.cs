/*
 * A WPF page that edits one backup set: its name, its snapshot schedule and its list of target
 * folders. The host calls OnBeforePageShow, which builds the schedule dropdowns, applies the set's
 * stored schedule on top of the defaults and binds the folder list. Edits to schedule controls
 * reveal ChangedPanel until the user saves or cancels. Schedule choices are stored as dropdown
 * indexes, so the order in which LoadSettings adds items is what the saved integers mean. Renaming
 * uses an inline edit panel, and adding or editing a folder opens TargetFolderPage in a modal
 * window and then reloads the list.
 */
using System;
using ClientShell;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GladBackupLib;
using user;

namespace DesktopAgent
{

    /// <summary>
    /// Interaction logic for ConfigBackupSetPage.xaml
    /// </summary>
    public partial class ConfigBackupSetPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Localized captions, looked up from BrandingMgr by default text and numeric id on every
        /// read; nothing is cached here.
        /// </summary>
        public static string StrExcludedFolders { get { return BrandingMgr.GetUIString("Excluded Folders", 606); } }
        public static string StrAddFolder { get { return BrandingMgr.GetUIString("Add Folder", 693); } }
        public static string StrEdit { get { return BrandingMgr.GetUIString("Edit", 692); } }
        public static string StrDelete { get { return BrandingMgr.GetUIString("Delete", 149); } }

        /// <summary>
        /// Host window given through SetParent. Add and edit folder use it as the modal owner, so
        /// SetParent must have run before those buttons are clicked or mMMC is still null.
        /// </summary>
        private MMCPageHostWndInterface mMMC = null;

        /// <summary>
        /// Backup set this page edits; every load and save goes through it.
        /// </summary>
        private DisplayBackupSet mBackupSet = null;

        /// <summary>
        /// bs must not be null, since its name is read at once. The dropdowns stay empty until
        /// OnBeforePageShow calls LoadSettings.
        /// </summary>
        public ConfigBackupSetPage(DisplayBackupSet bs)
        {
            InitializeComponent();
            this.DataContext = BrandingMgr.StyleContext;
            mBackupSet = bs;
            this.BSName.Text = bs.SetName;
            this.BSNameLabel.Content = bs.SetName;
            ChangedPanel.Visibility = Visibility.Hidden;
            LocalizePage();
        }

        private void LocalizePage()
        {
            SummaryHeader.Header = BrandingMgr.GetUIString("General", 597);
            ScheduleTab.Header = BrandingMgr.GetUIString("Scheduling", 598);
            TargetsTab.Header = BrandingMgr.GetUIString("Folders", 599);
            LblBkpSetNme.Content = BrandingMgr.GetUIString("Backup Set Name", 626);
            SaveBtn.Content = BrandingMgr.GetUIString("Save", 383);
            CancelSettingsBtn.Content = BrandingMgr.GetUIString("Cancel", 8);
            SaveSettingsBtn.Content = BrandingMgr.GetUIString("Save", 383);
            LblWhnToTkeSnp.Content = BrandingMgr.GetUIString("When to take a snapshot", 627);
            CBIEvrDay.Content = BrandingMgr.GetUIString("Every Day", 628);
            CBIEvrWek.Content = BrandingMgr.GetUIString("Every Week", 629);
            CBIEvrMth.Content = BrandingMgr.GetUIString("Every Month", 630);
            CBICnt.Content = BrandingMgr.GetUIString("Continuously", 631);
            LblStrTme.Content = BrandingMgr.GetUIString("Start Time", 632);
            LblEndTme.Content = BrandingMgr.GetUIString("End Time", 633);
            LblIvl.Content = BrandingMgr.GetUIString("Interval", 634);
            RealTimeSync.Content = BrandingMgr.GetUIString("Backup file changes continuously", 635);
            LblBkpCntHlp.Content = BrandingMgr.GetUIString("Changed files will be backed-up continuously between snapshots", 636);
            // The trailing space here and the leading space below keep these two labels from
            // running into the value placed between them.
            LblUpdChgEvr.Content = BrandingMgr.GetUIString("Upload changes every", 637) + " ";
            LblSec.Content = " " + BrandingMgr.GetUIString("seconds", 638);
        }
        /// <summary>
        /// Items.Refresh makes the view re-read the collection, in case ItemsSource is being set
        /// again to the same instance after DeleteTargetFolder or the modal page changed it.
        /// </summary>
        private void LoadTargetFolders()
        {
            TargetFolders.ItemsSource = mBackupSet.TargetFolders;
            TargetFolders.Items.Refresh();
        }

        /// <summary>
        /// Each list item's value equals its index, and the selected indexes are what
        /// SaveSettingsBtn_Click stores. Defaults are set first, LoadBackupSetScheduleSettings then
        /// overwrites them when the set has settings, and SetSubSettings runs last so panel
        /// visibility matches the final schedule type.
        /// </summary>
        private void LoadSettings()
        {
            // Add selection list to ComboBox
            ScheduleType.SelectedIndex = 0;

            var items = new System.Collections.Generic.List<DropdownItem>();
            items.Add(new DropdownItem(BrandingMgr.GetUIString("Sunday", 643), 0));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("Monday", 644), 1));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("Tuesday", 645), 2));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("Wednesday", 646), 3));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("Thursday", 647), 4));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("Friday", 648), 5));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("Saturday", 649), 6));
            this.WeekDayList.ItemsSource = items;
            this.WeekDayList.SelectedIndex = 0;

            // Month days: index i stands for day i+1. For example, i=3 in the loop gives "4th day"
            // with value 3. The list has 31 items, indexes 0 to 30.
            items = new System.Collections.Generic.List<DropdownItem>();
            items.Add(new DropdownItem(BrandingMgr.GetUIString("1st day", 650), 0));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("2nd day", 651), 1));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("3rd day", 652), 2));
            for(int i=3; i <= 30; i ++)
            {
                items.Add(new DropdownItem(BrandingMgr.GetUIString("[N]th day", 653).Replace("[N]", (i+1).ToString()), i));
            }
            this.MonthDayList.ItemsSource = items;
            this.MonthDayList.SelectedIndex = 0;

            // Start hours: 24 items whose index is the hour of day. Indexes 0 to 11 read "00 AM"
            // to "11 AM", 12 is "12 PM", and 13 to 23 read "01 PM" to "11 PM". For example, index
            // 18 comes from i=6 in the second loop and reads "06 PM".
            items = new System.Collections.Generic.List<DropdownItem>();
            for(int i = 0; i < 12; i ++)
            {
                items.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgr.GetUIString("AM", 654), i));
            }
            items.Add(new DropdownItem("12 " + BrandingMgr.GetUIString("PM", 655), 12));
            for(int i = 1; i < 12; i ++)
            {
                items.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgr.GetUIString("PM", 655), 12 + i));
            }
            this.StartTimeList.ItemsSource = items;
            this.StartTimeList.SelectedIndex = 18; // Default 6PM start time

            // Same 24-item layout as the start list, so index 23 reads "11 PM".
            items = new System.Collections.Generic.List<DropdownItem>();
            for(int i = 0; i < 12; i ++)
            {
                items.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgr.GetUIString("AM", 654), i));
            }
            items.Add(new DropdownItem("12 " + BrandingMgr.GetUIString("PM", 655), 12));
            for(int i = 1; i < 12; i ++)
            {
                items.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgr.GetUIString("PM", 655), 12 + i));
            }
            this.EndTimeList.ItemsSource = items;
            this.EndTimeList.SelectedIndex = 23; // Default 11PM end time

            // Interval unit: index 0 means minutes, 1 means hours.
            items = new System.Collections.Generic.List<DropdownItem>();
            items.Add(new DropdownItem(BrandingMgr.GetUIString("minutes", 656), 0));
            items.Add(new DropdownItem(BrandingMgr.GetUIString("hours", 657), 1));
            this.TimeTypeList.ItemsSource = items;

            this.TimeTypeList.SelectedIndex = 0;

            LoadBackupSetScheduleSettings();
            SetSubSettings();
        }

        /// <summary>
        /// When the set has no settings object, the defaults from LoadSettings stay in place.
        /// Stored integers are used directly as dropdown indexes. The two interval numbers are
        /// shown as text and parsed back when saving.
        /// </summary>
        private void LoadBackupSetScheduleSettings()
        {
            var settings = mBackupSet.ScheduleSettings;
            if (settings == null) return;

            this.ScheduleType.SelectedIndex = settings.ScheduleType;
            this.WeekDayList.SelectedIndex = settings.WeekDay;
            this.MonthDayList.SelectedIndex = settings.MonthDay;
            this.StartTimeList.SelectedIndex = settings.StartTime;
            this.EndTimeList.SelectedIndex = settings.EndTime;
            this.BackupInterval.Text = settings.BackupInterval.ToString();
            this.TimeTypeList.SelectedIndex = settings.IntervalType;
            this.RealTimeSync.IsChecked = settings.RealTimeSync;
            this.SyncupInterval.Text = settings.SyncupInterval.ToString();
        }
        /// <summary>
        /// Every optional panel is collapsed first, and then only the ones the chosen schedule type
        /// needs are shown. An index outside 0 to 3, such as -1 for no selection, leaves all of
        /// them collapsed.
        /// </summary>
        private void SetSubSettings()
        {
            WeekDayList.Visibility = Visibility.Collapsed;
            MonthDayList.Visibility = Visibility.Collapsed;
            StartPanel.Visibility = Visibility.Collapsed;
            EndPanel.Visibility = Visibility.Collapsed;
            IntervalPanel.Visibility = Visibility.Collapsed;
            switch (ScheduleType.SelectedIndex)
            {
                case 0: // Every day
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 1: // Every week
                    WeekDayList.Visibility = Visibility.Visible;
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 2: // Every month
                    MonthDayList.Visibility = Visibility.Visible;
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 3: // Continuously
                    IntervalPanel.Visibility = Visibility.Visible;
                    break;
            }
        }
        /// <summary>
        /// Builds a new brush from branding colour slot 32 on every read.
        /// </summary>
        public SolidColorBrush TabItemBGColor
        {
            get
            {
                return new SolidColorBrush(BrandingMgr.GetColor(32));
            }
        }
        /// <summary>
        /// Runs on each show, so the lists are rebuilt and refilled from the set's stored settings.
        /// Any unsaved control edits are lost when the page is shown again.
        /// </summary>
        public void OnBeforePageShow()
        {
            LoadSettings();
            LoadTargetFolders();
        }

        /// <summary>
        /// Hides ChangedPanel after the page is shown, so selection changes made while loading do
        /// not leave it visible.
        /// </summary>
        public void OnAfterPageShow()
        {
            ChangedPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Never blocks hiding the page, even while unsaved schedule changes are showing.
        /// </summary>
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


        /// <summary>
        /// Marks the page as changed and then updates which panels the new schedule type shows.
        /// </summary>
        private void ScheduleType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnSettingsChanged();
            this.SetSubSettings();
        }

        private void ScheduleSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnSettingsChanged();
        }


        /// <summary>
        /// Returns to the read-only name view. BSName keeps whatever was typed, so the next edit
        /// starts from that text. SaveBtn_Click also reuses this method after a successful rename.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.BSNameLabel.Visibility = Visibility.Visible;
            this.EditNameBtn.Visibility = Visibility.Visible;
            this.EditPanel.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// An empty name is rejected here before reaching the set. A null result and a failed
        /// result show different messages, and only the failed one includes r.Reason. On success,
        /// the label shows mBackupSet.SetName rather than the textbox, so it reflects the name the
        /// set actually holds.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(BSName.Text))
            {
                this.ShowError(BrandingMgr.GetUIString("Name cannot be empty", 669));
                return;
            }

            user.Result r = mBackupSet.SetSetName(this.BSName.Text);
            if (r == null)
            {
                this.ShowError(BrandingMgr.GetUIString("Failed to change backup set name", 670));
                return;
            }
            if (!r.Success)
            {
                this.ShowError(BrandingMgr.GetUIString("Failed to change backup set name", 670) + ": " + r.Reason);
                return;
            }
            this.BSNameLabel.Content = this.mBackupSet.SetName;

            CancelBtn_Click(sender, e);
        }
        /// <summary>
        /// The button is Hidden rather than Collapsed, so it keeps its layout space while the label
        /// collapses. Selecting all and focusing means typing replaces the current name.
        /// </summary>
        private void EditName_Click(object sender, RoutedEventArgs e)
        {
            this.BSNameLabel.Visibility = Visibility.Collapsed;
            this.EditNameBtn.Visibility = Visibility.Hidden;
            this.EditPanel.Visibility = Visibility.Visible;

            this.BSName.SelectAll();
            this.BSName.Focus();
        }


        /// <summary>
        /// The folder comes from the row whose button was clicked. Only a return value of 1 from
        /// the confirmation box goes on to delete; any other value aborts. The list is reloaded
        /// after DeleteTargetFolder.
        /// </summary>
        private void DeleteTargetFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = GetEventTargetFolder(e);
            if (folder == null)
            {
                MessageBox.Show(BrandingMgr.GetUIString("Please select a folder", 671));
                return;
            }

            if (CYNOTIAMsgBox.Show(BrandingMgr.GetUIString("Delete", 149), BrandingMgr.GetUIString("Please confirm the deletion of the selected target folder:", 672) + " " + folder.DisplayName, CYNOTIAMsgBoxButton.YESNO, "@always") != 1) return;
            mBackupSet.DeleteTargetFolder(folder);
            LoadTargetFolders();

        }
        /// <summary>
        /// The list is reloaded only when the modal page returns true.
        /// </summary>
        private void EditTargetFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = GetEventTargetFolder(e);

            if (folder == null)
            {
                MessageBox.Show(BrandingMgr.GetUIString("Please select a folder", 671));
                return;
            }

            bool edit_result = ModalWindow.ShowModal("c", folder.DisplayName, new TargetFolderPage(folder, mBackupSet), 600, 500, mMMC.GetMMCWindow());
            if (!edit_result) return;
            LoadTargetFolders();

        }
        /// <summary>
        /// Opens the same TargetFolderPage as editing, but with no folder, for the same backup set.
        /// </summary>
        private void AddTargetFolder_Click(object sender, RoutedEventArgs e)
        {

            bool add_result = ModalWindow.ShowModal("#", BrandingMgr.GetUIString("Add", 673), new TargetFolderPage(null, mBackupSet), 600, 500, mMMC.GetMMCWindow());
            if (!add_result) return;
            LoadTargetFolders();

        }

        /// <summary>
        /// Shared handler for changes that only need to mark the page as changed.
        /// </summary>
        private void Setting_Changed(object sender, EventArgs e)
        {
            OnSettingsChanged();
        }


        /// <summary>
        /// Only hides the panel. The controls keep their edited values until the next
        /// OnBeforePageShow reloads them from the set.
        /// </summary>
        private void CancelSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            ChangedPanel.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Writes the control values into the set's settings object in place, then calls
        /// SaveScheduleSetting. Non-numeric interval text such as "abc" makes int.Parse throw, and
        /// so does a null IsChecked. The exception text is then shown and ChangedPanel stays
        /// visible. Fields assigned before the throw remain changed on the object, but
        /// SaveScheduleSetting is not called.
        /// </summary>
        private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            var settings = mBackupSet.ScheduleSettings;
            if (settings == null)
            {
                this.ShowError(BrandingMgr.GetUIString("Failed to retrieve the settings object", 674));
                return;
            }

            try
            {
                settings.ScheduleType = ScheduleType.SelectedIndex;
                settings.WeekDay = WeekDayList.SelectedIndex;
                settings.MonthDay = MonthDayList.SelectedIndex;
                settings.StartTime = StartTimeList.SelectedIndex;
                settings.EndTime = EndTimeList.SelectedIndex;
                settings.BackupInterval = int.Parse(this.BackupInterval.Text);
                settings.IntervalType = TimeTypeList.SelectedIndex;
                settings.RealTimeSync = RealTimeSync.IsChecked.Value;
                settings.SyncupInterval = int.Parse(this.SyncupInterval.Text);
                mBackupSet.SaveScheduleSetting();
            }
            catch(Exception ex)
            {
                this.ShowError(ex.ToString());
                return;
            }

            ChangedPanel.Visibility = Visibility.Hidden;


        }
        /// <summary>
        /// Walks up the visual tree from the element that raised the event to the first
        /// ListViewItem and returns its Content as a TargetFolder. It returns null when the click
        /// was outside any row or when that Content is not a TargetFolder.
        /// </summary>
        private TargetFolder GetEventTargetFolder(RoutedEventArgs e)
        {
            DependencyObject dep = e.OriginalSource as DependencyObject;
            if (dep != null)
            {
                for (DependencyObject parent = dep; parent != null; parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
                {
                    if (parent is ListViewItem)
                    {
                        ListViewItem item = parent as ListViewItem;
                        TargetFolder f = item.Content as TargetFolder;
                        return f;

                    }
                }
            }
            return null;

        }

        /// <summary>
        /// Shows the save/cancel panel for the schedule settings.
        /// </summary>
        private void OnSettingsChanged()
        {
            ChangedPanel.Visibility = Visibility.Visible;
        }

        private void ShowError(string err)
        {
            MessageBox.Show(err);
        }
    }

    /// <summary>
    /// Pairs display text with a value for dropdown lists. This page always uses the item's list
    /// index as its value.
    /// </summary>
    public class DropdownItem
    {
        private string mDisplay = "";
        private object mValue = null;
        public DropdownItem(string name, object v)
        {
            mDisplay = name;
            mValue = v;
        }
        public string DisplayName
        {
            get
            {
                return mDisplay;
            }
        }
        public object ItemValue
        {
            get
            {
                return mValue;
            }
        }
    }
}
