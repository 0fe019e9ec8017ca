/*
 * Edits one backup set in a WPF page: its name, its snapshot schedule and its list of target
 * folders. The host calls OnBeforePageShow, which fills the schedule dropdowns with fixed lists,
 * copies the set's stored schedule indices onto them and binds the folder list. A change to a
 * schedule control shows ChangedPanel, and SaveSettingsBtn_Click writes the selected indices and
 * the parsed interval numbers back into the settings object and saves it. Name edits go through
 * SetSetName on their own, and adding, editing or deleting a folder opens a dialog or confirm box
 * and then rebinds the list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PelleNex;
using GladBackupLib;

namespace ClientShell
{
    public partial class ConfigBackupSetPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Each read calls GetUIString again rather than caching the text, passing the fallback
        /// text together with its numeric id.
        /// </summary>
        public static string StrExcludedFolders
        {
            get { return BrandingMgrWin.GetUIString("Excluded Folders", 606); }
        }

        public static string StrAddFolder
        {
            get { return BrandingMgrWin.GetUIString("Add Folder", 693); }
        }

        public static string StrEdit
        {
            get { return BrandingMgrWin.GetUIString("Edit", 692); }
        }

        public static string StrDelete
        {
            get { return BrandingMgrWin.GetUIString("Delete", 149); }
        }

        /// <summary>
        /// mMMC supplies the owner window for modal dialogs and is passed on to TargetFolderPage;
        /// mBackupSet is the one set that every handler reads and writes.
        /// </summary>
        MMCInterface mMMC = null;
        DisplayBackupSet mBackupSet = null;

        /// <summary>
        /// The constructor shows only the name; schedule controls and folders are filled later by
        /// OnBeforePageShow, and the unsaved-changes panel starts hidden.
        /// </summary>
        public ConfigBackupSetPage(MMCInterface mmc, DisplayBackupSet bs)
        {
            InitializeComponent();

            // Bindings in the page's XAML resolve against the shared style context, not against
            // the backup set.
            DataContext = MMCStyleBase.StyleContext;
            mMMC = mmc;
            mBackupSet = bs;

            BSName.Text = bs.SetName;
            BSNameLabel.Content = bs.SetName;
            ChangedPanel.Visibility = Visibility.Hidden;

            LocalizePage();
        }

        private void LocalizePage()
        {
            SummaryHeader.Header = BrandingMgrWin.GetUIString("General", 597);
            ScheduleTab.Header = BrandingMgrWin.GetUIString("Scheduling", 598);
            TargetsTab.Header = BrandingMgrWin.GetUIString("Folders", 599);

            LblBkpSetNme.Content = BrandingMgrWin.GetUIString("Backup Set Name", 626);
            SaveBtn.Content = BrandingMgrWin.GetUIString("Save", 383);
            CancelSettingsBtn.Content = BrandingMgrWin.GetUIString("Cancel", 8);
            SaveSettingsBtn.Content = BrandingMgrWin.GetUIString("Save", 383);
            LblWhnToTkeSnp.Content = BrandingMgrWin.GetUIString("When to take a snapshot", 627);
            CBIEvrDay.Content = BrandingMgrWin.GetUIString("Every Day", 628);
            CBIEvrWek.Content = BrandingMgrWin.GetUIString("Every Week", 629);
            CBIEvrMth.Content = BrandingMgrWin.GetUIString("Every Month", 630);
            CBICnt.Content = BrandingMgrWin.GetUIString("Continuously", 631);
            LblStrTme.Content = BrandingMgrWin.GetUIString("Start Time", 632);

            LblEndTme.Content = BrandingMgrWin.GetUIString("End Time", 633);
            LblIvl.Content = BrandingMgrWin.GetUIString("Interval", 634);
            RealTimeSync.Content = BrandingMgrWin.GetUIString("Backup file changes continuously", 635);

            LblBkpCntHlp.Content = BrandingMgrWin.GetUIString("Changed files will be backed-up continuously between snapshots", 636);
            LblUpdChgEvr.Content = BrandingMgrWin.GetUIString("Upload changes every", 637) + " ";
            LblSec.Content = " " + BrandingMgrWin.GetUIString("seconds", 638);
        }
    #region BackupSet

        /// <summary>
        /// If TargetFolders returns the same collection each time, assigning it to ItemsSource
        /// again would not show additions or deletions, so Refresh makes the view re-read the
        /// items.
        /// </summary>
        private void LoadTargetFolders()
        {
            TargetFolders.ItemsSource = mBackupSet.TargetFolders;
            TargetFolders.Items.Refresh();
        }
    #endregion

    #region BackupSettings

        /// <summary>
        /// Every list built here gives each item an ItemValue equal to its position, and settings
        /// are stored and restored by SelectedIndex, so positions must stay in this order.
        /// </summary>
        private void LoadSettings()
        {
            // Daily is the default, and it stays selected when the set has no schedule settings.
            ScheduleType.SelectedIndex = 0;

            List<DropdownItem> lstWkdays = new List<DropdownItem>();
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("Sunday", 643), 0));
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("Monday", 644), 1));
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("Tuesday", 645), 2));
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("Wednesday", 646), 3));
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("Thursday", 647), 4));
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("Friday", 648), 5));
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("Saturday", 649), 6));
            WeekDayList.ItemsSource = lstWkdays;
            WeekDayList.SelectedIndex = 0;

            lstWkdays = new List<DropdownItem>();
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("1st day", 650), 0));
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("2nd day", 651), 1));
            lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("3rd day", 652), 2));
            // The first three days have their own labels; i from 3 to 30 fills the rest from one
            // template, e.g. i = 3 gives "4th day" with value 3, for 31 entries in all.
            for (int i = 3; i <= 30; i++)
            {
                lstWkdays.Add(new DropdownItem(BrandingMgrWin.GetUIString("[N]th day", 653).Replace("[N]", (i + 1).ToString()), i));
            }
            MonthDayList.ItemsSource = lstWkdays;
            MonthDayList.SelectedIndex = 0;

            // Builds 24 entries whose index is the hour of the day: 0 to 11 read "00 AM" to "11
            // AM", index 12 reads "12 PM", and index 13 reads "01 PM" with value 13.
            List<DropdownItem> lstHours = new List<DropdownItem>();
            for (int i = 0; i < 12; i++)
            {
                lstHours.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgrWin.GetUIString("AM", 654), i));
            }
            lstHours.Add(new DropdownItem("12 " + BrandingMgrWin.GetUIString("PM", 655), 12));
            for (int i = 1; i < 12; i++)
            {
                lstHours.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgrWin.GetUIString("PM", 655), i + 12));
            }

            StartTimeList.ItemsSource = lstHours;
            // Index 18 comes from the PM loop at i = 6, so the default start is "06 PM".
            StartTimeList.SelectedIndex = 18;

            // A second, separate list instance is built for EndTimeList, and its default index 23
            // is "11 PM".
            lstHours = new List<DropdownItem>();
            for (int i = 0; i < 12; i++)
            {
                lstHours.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgrWin.GetUIString("AM", 654), i));
            }
            lstHours.Add(new DropdownItem("12 " + BrandingMgrWin.GetUIString("PM", 655), 12));
            for (int i = 1; i < 12; i++)
            {
                lstHours.Add(new DropdownItem(string.Format("{0:00} ", i) + BrandingMgrWin.GetUIString("PM", 655), i + 12));
            }
            EndTimeList.ItemsSource = lstHours;
            EndTimeList.SelectedIndex = 23;

            // IntervalType 0 means minutes and 1 means hours in this list.
            lstHours = new List<DropdownItem>();
            lstHours.Add(new DropdownItem(BrandingMgrWin.GetUIString("minutes", 656), 0));
            lstHours.Add(new DropdownItem(BrandingMgrWin.GetUIString("hours", 657), 1));
            TimeTypeList.ItemsSource = lstHours;
            TimeTypeList.SelectedIndex = 0;

            // Stored indices are applied only after every list is filled, and SetSubSettings then
            // runs once for the final schedule type.
            LoadBackupSetScheduleSettings();
            SetSubSettings();
        }

        /// <summary>
        /// Stored values are copied into the controls as list indices with no range check; when the
        /// settings are null, the controls keep the defaults set above.
        /// </summary>
        private void LoadBackupSetScheduleSettings()
        {
            BackupScheduleSettings settings = mBackupSet.ScheduleSettings;
            if (settings == null) return;

            ScheduleType.SelectedIndex = settings.ScheduleType;
            WeekDayList.SelectedIndex = settings.WeekDay;
            MonthDayList.SelectedIndex = settings.MonthDay;
            StartTimeList.SelectedIndex = settings.StartTime;
            EndTimeList.SelectedIndex = settings.EndTime;
            BackupInterval.Text = settings.BackupInterval.ToString();
            TimeTypeList.SelectedIndex = settings.IntervalType;
            RealTimeSync.IsChecked = settings.RealTimeSync;
            SyncupInterval.Text = settings.SyncupInterval.ToString();
        }

        /// <summary>
        /// Everything is collapsed first and only the panels for the chosen type are shown, so a
        /// SelectedIndex outside 0 to 3, such as -1, leaves every sub-panel collapsed.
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
                case 0: //day
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 1: //wk
                    WeekDayList.Visibility = Visibility.Visible;
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 2: //month
                    MonthDayList.Visibility = Visibility.Visible;
                    StartPanel.Visibility = Visibility.Visible;
                    EndPanel.Visibility = Visibility.Visible;
                    break;
                case 3: //Continuously
                    IntervalPanel.Visibility = Visibility.Visible;
                    break;
            }
        }
    #endregion

    #region MMCPageInterface Members

        /// <summary>
        /// A new brush is created on every read.
        /// </summary>
        public System.Windows.Media.SolidColorBrush TabItemBGColor
        {
            get { return new System.Windows.Media.SolidColorBrush(BrandingMgr.GetColor(32)); }
        }

        /// <summary>
        /// Reloads from the backup set on every show, overwriting any unsaved edits in the schedule
        /// controls; ChangedPanel visibility is not reset here.
        /// </summary>
        public void OnBeforePageShow()
        {
            LoadSettings();
            LoadTargetFolders();
        }

        public void OnAfterPageShow()
        {
        }

        /// <summary>
        /// Hiding is always allowed, even while unsaved schedule changes are pending.
        /// </summary>
        public bool OnBeforePageHide()
        {
            return true;
        }

        public void OnAfterPageHide()
        {
        }

        #endregion

        /// <summary>
        /// Changing the schedule type both flags unsaved changes and re-evaluates which sub-panels
        /// are shown.
        /// </summary>
        private void ScheduleType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnSettingsChanged();
            SetSubSettings();
        }

        private void ScheduleSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnSettingsChanged();
        }

        /// <summary>
        /// Returns to the read-only name view without restoring BSName, so the text typed last is
        /// still there at the next edit.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            BSNameLabel.Visibility = Visibility.Visible;
            EditNameBtn.Visibility = Visibility.Visible;
            EditPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only null or empty text is rejected, so a name of spaces alone still reaches SetSetName.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(BSName.Text))
            {
                ShowError(BrandingMgrWin.GetUIString("Name cannot be empty", 669));
            }
            else
            {
                // A null result and an unsuccessful one are both shown as failures; only the
                // unsuccessful one adds its Reason.
                user.Result rst = mBackupSet.SetSetName(BSName.Text);
                if (rst == null)
                {
                    ShowError(BrandingMgrWin.GetUIString("Failed to change backup set name", 670));
                }
                else if (!rst.Success)
                {
                    ShowError(BrandingMgrWin.GetUIString("Failed to change backup set name", 670) + ": " + rst.Reason);
                }
                else
                {
                    // The label shows the set's own SetName after the change, not the text box,
                    // and CancelBtn_Click is reused to switch back to the read-only view.
                    BSNameLabel.Content = mBackupSet.SetName;
                    CancelBtn_Click(sender, e);
                }
            }
        }

        private void EditName_Click(object sender, RoutedEventArgs e)
        {
            BSNameLabel.Visibility = Visibility.Collapsed;
            // The edit button is Hidden rather than Collapsed, so it keeps its layout space while
            // the label collapses.
            EditNameBtn.Visibility = Visibility.Hidden;
            EditPanel.Visibility = Visibility.Visible;
            BSName.SelectAll();
            BSName.Focus();
        }

        /// <summary>
        /// The folder comes from the list row that holds the clicked control, not from the
        /// ListView's selection.
        /// </summary>
        private void DeleteTargetFolder_Click(object sender, RoutedEventArgs e)
        {
            TargetFolder folder = GetEventTargetFolder(e);
            if (folder == null)
            {
                MessageBox.Show(BrandingMgrWin.GetUIString("Please select a folder", 671));
                return;
            }

            // Deletion goes ahead only when the message box returns 1.
            if (1 == CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Delete", 149),
                BrandingMgrWin.GetUIString("Please confirm the deletion of the selected target folder:", 672) + " " +
                folder.DisplayName, 2, "@always"))
            {
                mBackupSet.DeleteTargetFolder(folder);
                LoadTargetFolders();
            }
        }

        private void EditTargetFolder_Click(object sender, RoutedEventArgs e)
        {
            TargetFolder folder = GetEventTargetFolder(e);
            if (folder == null)
            {
                MessageBox.Show(BrandingMgrWin.GetUIString("Please select a folder", 671));
                return;
            }

            // The list is reloaded only when ShowModal returns true.
            if (!ModalWindow.ShowModal("c", folder.DisplayName, new TargetFolderPage(mMMC, folder, mBackupSet), 600, 500, mMMC.GetMMCWindow()))
                return;

            LoadTargetFolders();
        }

        private void AddTargetFolder_Click(object sender, RoutedEventArgs e)
        {
            // Same dialog as Edit, but null is passed where Edit passes the existing folder.
            if (!ModalWindow.ShowModal("#", BrandingMgrWin.GetUIString("Add", 673), new TargetFolderPage(mMMC, null, mBackupSet), 600, 500, mMMC.GetMMCWindow()))
                return;

            LoadTargetFolders();
        }

        private void Setting_Changed(object sender, EventArgs e)
        {
            OnSettingsChanged();
        }

        /// <summary>
        /// Only hides the panel; the edited controls keep their values until the next
        /// OnBeforePageShow reloads them.
        /// </summary>
        private void CancelSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            ChangedPanel.Visibility = Visibility.Hidden;
        }

        private void SaveSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            BackupScheduleSettings settings = mBackupSet.ScheduleSettings;
            if (settings == null)
            {
                ShowError(BrandingMgrWin.GetUIString("Failed to retrieve the settings object", 674));
                return;
            }

            // Every field is written whatever the schedule type, including those on hidden panels.
            try
            {
                settings.ScheduleType = ScheduleType.SelectedIndex;
                settings.WeekDay = WeekDayList.SelectedIndex;
                settings.MonthDay = MonthDayList.SelectedIndex;
                settings.StartTime = StartTimeList.SelectedIndex;
                settings.EndTime = EndTimeList.SelectedIndex;
                // int.Parse throws on empty, non-numeric or overflowing text; the fields assigned
                // before that point are already changed on the settings object, but Save is not
                // reached.
                settings.BackupInterval = int.Parse(BackupInterval.Text);
                settings.IntervalType = TimeTypeList.SelectedIndex;
                // IsChecked.Value throws if the check box is in its null (indeterminate) state,
                // and that error is caught below like a parse failure.
                settings.RealTimeSync = RealTimeSync.IsChecked.Value;
                settings.SyncupInterval = int.Parse(SyncupInterval.Text);

                settings.Save(false);
            }
            catch (Exception ex)
            {
                // The full exception text is shown, and ChangedPanel stays visible because of the
                // early return.
                ShowError(ex.ToString());
                return;
            }
            ChangedPanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Walks up the visual tree from the element that raised the event to the first
        /// ListViewItem and returns its Content as a TargetFolder. It returns null when there is no
        /// such ancestor or the content is not a TargetFolder.
        /// </summary>
        private TargetFolder GetEventTargetFolder(RoutedEventArgs e)
        {
            DependencyObject dep = e.OriginalSource as DependencyObject;
            if (dep != null)
            {
                for (DependencyObject i = dep; i != null; i = System.Windows.Media.VisualTreeHelper.GetParent(i))
                {
                    if (i is ListViewItem)
                    {
                        ListViewItem item = i as ListViewItem;
                        return item.Content as TargetFolder;
                    }
                }
            }
            return null;
        }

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
    /// Pairs the display text of a dropdown entry with its value; both are fixed at construction
    /// and exposed read-only.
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
            get { return mDisplay; }
        }

        public object ItemValue
        {
            get { return mValue; }
        }
    }


}
