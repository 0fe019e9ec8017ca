/*
 * Shows the client's settings page: it reads the device policy settings into controls whose Tag
 * holds a policy name, and writes each edit back through ClientPolicySettings.SetPolicySetting.
 * Check boxes save "true" or "false", combo boxes save the selected item's Tag or Content, and
 * text boxes save their trimmed text. A text box's Tag may add a literal backslash-n and a regular
 * expression that the value must match. The settings sit in collapsible sections, and only one of
 * them is open at a time. A second view lists audit trace records filtered by count, date range
 * and text, and can save them as a tab-separated file. Showing the page runs ShowMainList, which
 * clears the _loadedSettings flag so that LoadSettings reads the policy settings again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.Globalization;


namespace ClientShell
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Set to true at the end of a full LoadSettings run so that later calls return at once.
        /// ShowMainList sets it back to false to force a fresh read. An early return inside
        /// LoadSettings leaves it false, so the next call tries again.
        /// </summary>
        private bool _loadedSettings = false;

        private string _sortBy = "Trace";
        private string _sortDir = "Asc";


        /// <summary>
        /// The console that hosts this page. Only ViewLogsBtn_Click uses it here, to set the
        /// second-page header.
        /// </summary>
        private ManagementConsole mMMC = null;
        public SettingsPage(ManagementConsole mmc)
        {
            // InitializeComponent must run first, because BrandPage and LocalizePage use named
            // XAML elements that do not exist until it has run.
            this.InitializeComponent();
            mMMC = mmc;

            this.BrandPage();
            this.LocalizePage();

            // Check box colouring waits for Loaded because FindVisualChildren walks the visual
            // tree, and that tree is only built once the page is loaded.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }

        /// <summary>
        /// Only in Windows dark mode: the dark styles are applied to every child of
        /// AllSettingsPanel. Otherwise the page keeps its XAML styling.
        /// </summary>
        private void BrandPage()
        {
            if (CommonUtils.IsWin10DarkMode())
            {
                BrandingMgr.SetDarkModeStylesRecv(this.AllSettingsPanel.Children, false);
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyCustomCheckBoxStyle();
        }

        /// <summary>
        /// Sets a light grey background on every CheckBox anywhere in the page's visual tree,
        /// including those in the audit trace view.
        /// </summary>
        private void ApplyCustomCheckBoxStyle()
        {
            foreach (var cb in FindVisualChildren<System.Windows.Controls.CheckBox>(this))
            {
                cb.Background = Brushes.LightGray;
            }
        }

        /// <summary>
        /// Lazy depth-first walk: each matching child is yielded before its own descendants, and a
        /// null start yields nothing. Because of yield return, the tree is read only while the
        /// caller enumerates.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    // The match test and the recursion are separate, so the walk still descends
                    // into matching elements and also into elements of other types, such as panels
                    // that hold check boxes.
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the scroll viewer exactly as tall as the page, so long sections scroll inside it
        /// rather than stretching the page.
        /// </summary>
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.ScrlVwrControl.Height = e.NewSize.Height;
        }

        /// <summary>
        /// Lets a click on a label named Lbl_X flip the check box named Chk_X. A disabled box is
        /// left as it is, so the labels also respect the locked state that LoadSettings sets. A
        /// sender that is not a Label makes lbl null, and the exception from reading its Name is
        /// caught and traced.
        /// </summary>
        public void ToggleCheckBox(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Controls.Label lbl = (sender as System.Windows.Controls.Label) as System.Windows.Controls.Label;

                // Replace changes every occurrence, so the name mapping relies on "Lbl_" appearing
                // only as the prefix.
                string checkboxName = lbl.Name.Replace("Lbl_", "Chk_");

                CheckBox chk = this.FindName(checkboxName) as CheckBox;
                if (chk != null)
                {
                    if (chk.IsEnabled)
                    {
                        // An indeterminate box (IsChecked null) takes the else branch and becomes
                        // checked.
                        if (chk.IsChecked == true)
                        {
                            chk.IsChecked = false;
                        }
                        else
                        {
                            chk.IsChecked = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PelleNex.GTrace.TraceI("[ToggleCheckBox]failed:" + ex.ToString());
            }
        }

        /// <summary>
        /// Accordion behaviour: a button named Btn_X opens or closes the panel named Pnl_X.
        /// Clicking the button of the open panel closes it, and clicking any other button closes
        /// everything else and opens its panel. If no panel matches the name, nothing changes.
        /// </summary>
        public void ToggleStackPanel(object sender, RoutedEventArgs e)
        {
            bool wasCollapsed = false;
            try
            {
                ButtonWithIcon btn = sender as ButtonWithIcon;

                string panelName = btn.Name.Replace("Btn_", "Pnl_");

                StackPanel pnl = this.FindName(panelName) as StackPanel;
                if (pnl != null)
                {
                    // The state is read before CollapseAll, because CollapseAll sets every listed
                    // panel to Collapsed and the original state would be lost. Hidden counts as
                    // not visible, so such a panel opens.
                    if (pnl.Visibility == Visibility.Visible)
                    {
                        wasCollapsed = false;
                    }
                    else
                    {
                        wasCollapsed = true;
                    }

                    // Closing all sections first means that, of the eleven panels listed in
                    // CollapseAll, at most one stays visible after the click.
                    CollapseAll();

                    if (wasCollapsed == true)
                    {
                        // if was collapsed, now expand
                        btn.IconContent = "Ú";
                        pnl.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // if was expanded, now collapse
                        btn.IconContent = "Ù";
                        pnl.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                PelleNex.GTrace.TraceI("[TogglePanel]failed:" + ex.ToString());
            }
        }

        /// <summary>
        /// Resets all eleven section buttons to the collapsed glyph and collapses their panels. A
        /// new section must be added here or it will stay open while another opens.
        /// </summary>
        private void CollapseAll()
        {
            this.Btn_SyncThrottle.IconContent = "Ù";
            this.Pnl_SyncThrottle.Visibility = Visibility.Collapsed;

            this.Btn_ScheduledSync.IconContent = "Ù";
            this.Pnl_ScheduledSync.Visibility = Visibility.Collapsed;

            this.Btn_MappedDriveControl.IconContent = "Ù";
            this.Pnl_MappedDriveControl.Visibility = Visibility.Collapsed;

            this.Btn_LargeFileUpload.IconContent = "Ù";
            this.Pnl_LargeFileUpload.Visibility = Visibility.Collapsed;

            this.Btn_BandwidthControl.IconContent = "Ù";
            this.Pnl_BandwidthControl.Visibility = Visibility.Collapsed;

            this.Btn_LocalCache.IconContent = "Ù";
            this.Pnl_LocalCache.Visibility = Visibility.Collapsed;

            this.Btn_OutlookPlugin.IconContent = "Ù";
            this.Pnl_OutlookPlugin.Visibility = Visibility.Collapsed;

            this.Btn_ClientScripts.IconContent = "Ù";
            this.Pnl_ClientScripts.Visibility = Visibility.Collapsed;

            this.Btn_Notifications.IconContent = "Ù";
            this.Pnl_Notifications.Visibility = Visibility.Collapsed;

            this.Btn_Advanced.IconContent = "Ù";
            this.Pnl_Advanced.Visibility = Visibility.Collapsed;

            this.Btn_Diagnostics.IconContent = "Ù";
            this.Pnl_Diagnostics.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Whatever the dialog's outcome, its SelectedPath is copied back into the text box,
        /// checked and then saved. The check only needs the DirectoryInfo constructor to accept the
        /// string, so a well-formed path that does not exist still passes and is saved. A blank
        /// path or one the constructor rejects shows the "Invalid path." alert, and the text box
        /// keeps the rejected text.
        /// </summary>
        private void BrowseCacheDirectoryBtn_Click(object sender, RoutedEventArgs e)
        {
            //Create a new instance of FolderBrowserDialog class
            System.Windows.Forms.FolderBrowserDialog FolderBrowser = new
            System.Windows.Forms.FolderBrowserDialog();
            // The dialog starts at the current cache directory, so it opens at the saved location.
            FolderBrowser.SelectedPath = TxtCacheDirectory.Text;
            FolderBrowser.ShowDialog();
            TxtCacheDirectory.Text = FolderBrowser.SelectedPath;

            //validate
            bool isValid = false;
            if (TxtCacheDirectory.Text.Trim() == "")
            {
                isValid = false;
            }
            else
            {
                try
                {
                    // A DirectoryInfo built with new is never null, so isValid becomes true
                    // exactly when the constructor does not throw.
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(TxtCacheDirectory.Text);
                    if (di != null)
                    {
                        isValid = true;
                    }
                }
                catch (Exception ex)
                {
                    PelleNex.GTrace.TraceE("[BrowseCacheDirectoryBtn_Click]failed:" + ex.ToString());
                    isValid = false;
                }
            }

            if (isValid)
            {
                SaveTextSetting(TxtCacheDirectory);
            }
            else
            {
                PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error, BrandingMgrWin.GetUIString("ERROR", 496), BrandingMgrWin.GetUIString("Invalid path.", 497), BrandingMgrWin.GetUIString("OK", 40));
            }
        }

        /// <summary>
        /// Only files that exist and have one of the listed script or installer extensions can be
        /// picked. Cancelling changes nothing. Picking a file stores its full path through the text
        /// box's Tag.
        /// </summary>
        private void BrowseStartUpScript_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.Filter = "Script Files|*.cmd;*.exe;*.bat;*.msi;*.vbs";
            if (dlg.ShowDialog() == true)
            {
                this.TxtStartUpScript.Text = dlg.FileName;
                // The Reset button is only ever enabled here. ResetStartUpScript_Click disables it
                // again.
                if (this.TxtStartUpScript.Text.Trim() != "")
                {
                    this.ResetStartUpScriptBtn.IsEnabled = true;
                }

                SaveTextSetting(this.TxtStartUpScript);
            }
        }

        /// <summary>
        /// Saving the now empty text box writes an empty string for the setting. SaveTextSetting
        /// skips any pattern check for an empty value, so clearing always reaches SetPolicySetting.
        /// </summary>
        private void ResetStartUpScript_Click(object sender, RoutedEventArgs e)
        {
            this.ResetStartUpScriptBtn.IsEnabled = false;
            this.TxtStartUpScript.Text = "";
            SaveTextSetting(this.TxtStartUpScript);
        }

        /// <summary>
        /// Mirrors BrowseStartUpScript_Click for the shut-down script text box and its Reset
        /// button.
        /// </summary>
        private void BrowseShutDownScript_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.Filter = "Script Files|*.cmd;*.exe;*.bat;*.msi;*.vbs";
            if (dlg.ShowDialog() == true)
            {
                this.TxtShutDownScript.Text = dlg.FileName;
                if (this.TxtShutDownScript.Text.Trim() != "")
                {
                    this.ResetShutDownScriptBtn.IsEnabled = true;
                }

                SaveTextSetting(this.TxtShutDownScript);
            }
        }

        /// <summary>
        /// Mirrors ResetStartUpScript_Click: it disables Reset, clears the path and saves the empty
        /// value.
        /// </summary>
        private void ResetShutDownScript_Click(object sender, RoutedEventArgs e)
        {
            this.ResetShutDownScriptBtn.IsEnabled = false;
            this.TxtShutDownScript.Text = "";
            SaveTextSetting(this.TxtShutDownScript);
        }

        /// <summary>
        /// The order matters: the box is flipped first, so the dependent controls read its new
        /// state and not the old one.
        /// </summary>
        private void ToggleCheckboxAndSyncThrottleControls(object sender, RoutedEventArgs e)
        {
            ToggleCheckBox(sender, e);
            ToggleSyncThrottleControls(sender, e);
        }

        /// <summary>
        /// Ignores sender and e and reads Chk_EnableSyncThrottle directly, so LoadSettings can call
        /// it with nulls. The two bandwidth boxes and the two hour pickers are usable only while
        /// throttling is checked.
        /// </summary>
        private void ToggleSyncThrottleControls(object sender, RoutedEventArgs e)
        {
            // An unchecked or indeterminate box both count as not checked.
            bool isChecked = this.Chk_EnableSyncThrottle.IsChecked == true ? true : false;

            this.TxtSyncThrottledUploadBandwidth.IsEnabled = isChecked;
            this.TxtSyncThrottledDownloadBandwidth.IsEnabled = isChecked;
            this.CmbFullSpeedSyncStartHour.IsEnabled = isChecked;
            this.CmbFullSpeedSyncStopHour.IsEnabled = isChecked;
        }

        /// <summary>
        /// Flips the label's check box first, then updates the pause-hour pickers from its new
        /// state, for the same reason as the sync throttle pair.
        /// </summary>
        private void ToggleCheckboxAndScheduledSyncControls(object sender, RoutedEventArgs e)
        {
            ToggleCheckBox(sender, e);
            ToggleScheduledSyncControls(sender, e);
        }

        /// <summary>
        /// Like ToggleSyncThrottleControls, this reads the check box directly and can be called
        /// with nulls. Both pause-hour pickers follow Chk_EnableScheduledSync.
        /// </summary>
        private void ToggleScheduledSyncControls(object sender, RoutedEventArgs e)
        {
            bool isChecked = this.Chk_EnableScheduledSync.IsChecked == true ? true : false;

            this.CmbPauseSyncStartHour.IsEnabled = isChecked;
            this.CmbPauseSyncEndHour.IsEnabled = isChecked;
        }

        /// <summary>
        /// Returns the policy name held in a CheckBox's Tag. A sender that is not a CheckBox, or
        /// one with a null or empty Tag, gives "" and writes a trace line. Callers treat "" as
        /// "save nothing".
        /// </summary>
        private String GetCheckboxTag(object sender)
        {
            CheckBox cb = sender as CheckBox;
            if ((cb != null) && (cb.Tag != null) && (cb.Tag.ToString() != ""))
            {
                return cb.Tag.ToString();
            }
            else
            {
                PelleNex.GTrace.TraceI("[GetSenderTag]failed: unknown type");
                return "";
            }
        }

        /// <summary>
        /// Writes the string "true" for the box's policy name. A null result and a result with
        /// Success false both show the localized failure alert, with {propertyname} replaced by the
        /// tag.
        /// </summary>
        private void EnableSetting(object sender, RoutedEventArgs e)
        {
            string tag = GetCheckboxTag(sender);
            if (tag != "")
            {
                user.Result result = PelleNex.ClientPolicySettings.SetPolicySetting(tag, "true");
                if ((result == null) || ((result != null) && (result.Success == false)))
                {
                    PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error, BrandingMgrWin.GetUIString("ERROR", 496), BrandingMgrWin.GetUIString("Failed to enable {propertyname} property.", 501).Replace("{propertyname}", tag), BrandingMgrWin.GetUIString("OK", 40));
                }
            }
        }

        /// <summary>
        /// Same as EnableSetting, but it writes "false" and uses the "disable" failure text.
        /// </summary>
        private void DisableSetting(object sender, RoutedEventArgs e)
        {
            string tag = GetCheckboxTag(sender);
            if (tag != "")
            {
                user.Result result = PelleNex.ClientPolicySettings.SetPolicySetting(tag, "false");
                if ((result == null) || ((result != null) && (result.Success == false)))
                {
                    PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error, BrandingMgrWin.GetUIString("ERROR", 496), BrandingMgrWin.GetUIString("Failed to disable {propertyname} property.", 498).Replace("{propertyname}", tag), BrandingMgrWin.GetUIString("OK", 40));
                }
            }
        }

        /// <summary>
        /// A sender that is not a TextBox arrives as null, and SaveTextSetting then does nothing.
        /// </summary>
        private void SaveOnLostFocusTextSetting(object sender, RoutedEventArgs e)
        {
            SaveTextSetting(sender as TextBox);
        }

        /// <summary>
        /// Only Enter saves, and every other key passes through untouched. Focus is cleared first
        /// so the caret leaves the box before the value is written.
        /// </summary>
        private void SaveOnEnterTextSetting(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Keyboard.ClearFocus();
                SaveTextSetting(sender as TextBox);
            }
        }

        /// <summary>
        /// Validates and saves one text box. The Tag is either a plain policy name or a name
        /// followed by a literal backslash-n and a pattern. For example, the Tag Name\n^[0-9]+$
        /// saves under Name, and the value "12" passes while "abc" fails. A failed match or an
        /// error on the TextObj shows an alert with "Invalid value:" and the text, and nothing is
        /// saved. Otherwise SetPolicySetting is called, and its failure shows the "text property"
        /// alert.
        /// </summary>
        private void SaveTextSetting(TextBox senderTextBox)
        {
            // A null box, or one with no usable Tag, is skipped without any alert.
            if ((senderTextBox != null) && (senderTextBox.Tag != null) && (senderTextBox.Tag.ToString() != ""))
            {
                string tag = senderTextBox.Tag.ToString();
                string newValue = senderTextBox.Text.Trim();

                String regexErrMsg = "";
                // The search is for the two characters backslash and n as they appear in a XAML
                // attribute, not for a newline.
                if (tag.Contains("\\n"))
                {
                    // The +2 skips the two-character separator. regexErrMsg first holds the
                    // pattern and then is reused as the failure flag.
                    regexErrMsg = tag.Substring(tag.IndexOf("\\n") + 2);
                    tag = tag.Substring(0, tag.IndexOf("\\n"));

                    // An empty value skips the pattern, so a patterned field can always be
                    // cleared.
                    if (!String.IsNullOrEmpty(newValue))
                    {
                        // Regex.Match searches anywhere in the value, and the match ignores case.
                        // A pattern without ^ and $ anchors accepts any value that contains a
                        // match.
                        Match m = Regex.Match(newValue, regexErrMsg, RegexOptions.IgnoreCase);

                        if (!m.Success)
                        {
                            regexErrMsg = "REGEX";
                        }
                        else
                        {
                            regexErrMsg = "";
                        }
                    }
                    else
                    {
                        regexErrMsg = "";
                    }
                }

                TextObj to = new TextObj(newValue, tag);
                if (!String.IsNullOrEmpty(regexErrMsg))
                {
                    to.ErrorMessage = BrandingMgrWin.GetUIString("Invalid value:", 695) + " " + newValue;
                }

                if (!String.IsNullOrEmpty(to.ErrorMessage))
                {

                    PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error, BrandingMgrWin.GetUIString("ERROR", 496), to.ErrorMessage, BrandingMgrWin.GetUIString("OK", 40));
                }
                else
                {
                    // The policy name saved here has the pattern part stripped off, and it is the
                    // same name LoadSettings matches on.
                    user.Result result = PelleNex.ClientPolicySettings.SetPolicySetting(tag, newValue);
                    if ((result == null) || ((result != null) && (result.Success == false)))
                    {
                        PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error, BrandingMgrWin.GetUIString("ERROR", 496), BrandingMgrWin.GetUIString("Failed to save {propertyname} text property.", 499).Replace("{propertyname}", tag), BrandingMgrWin.GetUIString("OK", 40));
                    }
                }
            }
        }

        /// <summary>
        /// Saves the selected item of a tagged ComboBox under the ComboBox's own Tag. A selection
        /// that is not a ComboBoxItem, or that gives an empty value, is ignored with no alert.
        /// </summary>
        private void SaveComboBoxSetting(object sender, EventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if ((cb != null) && (cb.Tag != null) && (cb.Tag.ToString() != ""))
            {
                string tag = cb.Tag.ToString();

                ComboBoxItem selectedItem = cb.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    string newValue = "";
                    // An item's Tag, when present, is the stored value. Otherwise the displayed
                    // Content is stored, and for items renamed in LocalizePage that is the
                    // localized text.
                    if ((selectedItem.Tag != null) && (selectedItem.Tag.ToString() != ""))
                    {
                        newValue = selectedItem.Tag.ToString();
                    }
                    else
                    {
                        newValue = selectedItem.Content.ToString();
                    }

                    if (newValue != "")
                    {
                        user.Result result = PelleNex.ClientPolicySettings.SetPolicySetting(tag, newValue);
                        if ((result == null) || ((result != null) && (result.Success == false)))
                        {
                            PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error, BrandingMgrWin.GetUIString("ERROR", 496), BrandingMgrWin.GetUIString("Failed to save {propertyname} drop-down property.", 500).Replace("{propertyname}", tag), BrandingMgrWin.GetUIString("OK", 40));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns from the audit trace view to the settings list and reloads the settings.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            ShowMainList();
        }

        /// <summary>
        /// Fills the audit list. The row count must be non-empty and contain only numeric
        /// characters; otherwise the click does nothing and the current list stays. GetRecords is
        /// called with that count, and the records are then filtered by the date pickers and the
        /// Containing text, so the list can show fewer rows than asked for.
        /// </summary>
        private void GetAuditTraceBtn_Click(object sender, RoutedEventArgs e)
        {
            //Create a new instance of AuditTraceTable
            if (TxtNumAuditTraceLines.Text != "" && TxtNumAuditTraceLines.Text.All(char.IsNumber))
            {
                int num = System.Convert.ToInt32(TxtNumAuditTraceLines.Text);
                // A count of 0 passes the numeric check but falls below 1, and the list is
                // cleared.
                if (num < 1)
                {
                    AuditTraceList.ItemsSource = null;
                }
                else
                {
                    PelleNex.AuditTraceTable auditTraceTable = new global::PelleNex.AuditTraceTable();
                    List<global::PelleNex.AuditTrace> elements = auditTraceTable.GetRecords(num);

                    List<AuditTraceObj> audittraces = new List<AuditTraceObj>();
                    for (int i = 0; i < elements.Count; i++)
                    {
                        // Each record's Dt must match this exact invariant-culture format for
                        // ParseExact to read it.
                        DateTime datetime = DateTime.ParseExact(elements[i].Dt, "yyyy-MM-dd HH:mm:ss fff", CultureInfo.InvariantCulture);
                        // A picker with no date gives DateTime.MinValue through
                        // Convert.ToDateTime, which removes the lower bound. An empty To picker
                        // gives a bound one second short of a day past MinValue, which excludes
                        // almost every record.
                        DateTime compareFrom = Convert.ToDateTime(DteAuditTraceFrom.SelectedDate);
                        DateTime compareTo = Convert.ToDateTime(DteAuditTraceTo.SelectedDate);
                        //Add a day to use the 'to' date as 'inclusive date'
                        compareTo = compareTo.AddSeconds(60 * 60 * 24 - 1);
                        // The To bound is moved 86399 seconds (one day less one second). A To date
                        // picked at midnight then covers records up to 23:59:59 of that day, and
                        // both ends are inclusive. The defaults from LocalizePage carry the
                        // current time of day, so a To of now reaches to one second short of 24
                        // hours later.
                        if (datetime >= compareFrom && datetime <= compareTo)
                        {
                            // The match is a case-sensitive ordinal Contains on the trace text. An
                            // empty Containing box keeps every record in the date range.
                            if (TxtAuditTraceContaining.Text == "" || (TxtAuditTraceContaining.Text != "" && elements[i].Trace.Contains(TxtAuditTraceContaining.Text)))
                            {
                                string strTypeIcon = "J";// 0 - XFA.Icon...Info
                                string strTypeName = BrandingMgrWin.GetUIString("OK", 40);
                                // Type 1 and type 2 both show the ERROR label and differ only by
                                // icon. Any other Type keeps the default icon and the OK label.
                                if (elements[i].Type == 1)
                                {
                                    strTypeIcon = "I"; //1 - XFA.Icon...Warn
                                    strTypeName = BrandingMgrWin.GetUIString("ERROR", 496);
                                }
                                else if (elements[i].Type == 2)
                                {
                                    strTypeIcon = "Ķ"; //2- XFA.Icon...Err
                                    strTypeName = BrandingMgrWin.GetUIString("ERROR", 496);
                                }

                                audittraces.Add(new AuditTraceObj(elements[i].Trace, strTypeIcon, strTypeName, elements[i].Dt));
                            }
                        }
                    }

                    //Populate datagrid with retrieved data
                    AuditTraceList.ItemsSource = audittraces;
                }
            }
        }

        /// <summary>
        /// Uses the same count check and the same date and text filters as GetAuditTraceBtn_Click,
        /// but writes a TYPE, TRACE, DATE tab-separated text file. A count of 0 shows the "No
        /// traces were found." notice instead. An empty result after filtering still produces a
        /// file with only the header.
        /// </summary>
        private void DownloadAuditTraceBtn_Click(object sender, RoutedEventArgs e)
        {
            //Create a new instance of AuditTraceTable
            if (TxtNumAuditTraceLines.Text != "" && TxtNumAuditTraceLines.Text.All(char.IsNumber))
            {
                int num = System.Convert.ToInt32(TxtNumAuditTraceLines.Text);
                if (num < 1)
                {
                    PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.info, BrandingMgrWin.GetUIString("Info", 135), BrandingMgrWin.GetUIString("No traces were found.", 522), BrandingMgrWin.GetUIString("OK", 40));
                }
                else
                {
                    PelleNex.AuditTraceTable auditTraceTable = new global::PelleNex.AuditTraceTable();
                    List<global::PelleNex.AuditTrace> elements = auditTraceTable.GetRecords(num);

                    // The initial capacity is only a size hint of about 256 characters per
                    // returned row. The first line is the tab-separated header.
                    StringBuilder sb = new StringBuilder("TYPE\tTRACE\tDATE\n", 256 * Math.Min(elements.Count, int.MaxValue / 256));

                    for (int i = 0; i < elements.Count; i++)
                    {
                        DateTime datetime = DateTime.ParseExact(elements[i].Dt, "yyyy-MM-dd HH:mm:ss fff", CultureInfo.InvariantCulture);
                        DateTime compareFrom = Convert.ToDateTime(DteAuditTraceFrom.SelectedDate);
                        DateTime compareTo = Convert.ToDateTime(DteAuditTraceTo.SelectedDate);
                        //Add a day to use the 'to' date as 'inclusive date'
                        compareTo = compareTo.AddSeconds(60 * 60 * 24 - 1);
                        // DateTime.Compare results of at least 0 and at most 0 give the same
                        // inclusive range as the >= and <= test in GetAuditTraceBtn_Click.
                        int from = DateTime.Compare(datetime, compareFrom);
                        int to = DateTime.Compare(datetime, compareTo);
                        if (from >= 0 && to <= 0)
                        {
                            if (TxtAuditTraceContaining.Text == "" || (TxtAuditTraceContaining.Text != "" && elements[i].Trace.Contains(TxtAuditTraceContaining.Text)))
                            {
                                // TYPE is written as the raw numeric Type, not the localized label
                                // shown in the list. The Dt text is copied unchanged.
                                sb.AppendFormat("{0}\t{1}\t{2}\n", elements[i].Type, elements[i].Trace, elements[i].Dt);
                            }
                        }
                    }

                    // The dialog proposes audittrace.log. Cancelling discards the text that was
                    // built, and nothing is written.
                    Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                    saveFileDialog.FileName = "audittrace.log";
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        // WriteAllText creates or overwrites the chosen file.
                        System.IO.File.WriteAllText(saveFileDialog.FileName, sb.ToString());
                    }

                }
            }
        }

        /// <summary>
        /// Shows the settings list and hides the audit trace view. Clearing _loadedSettings first
        /// is what makes the following LoadSettings read the policy settings again instead of
        /// returning at once.
        /// </summary>
        public void ShowMainList()
        {
            _loadedSettings = false;
            AllSettingsPanel.Visibility = Visibility.Visible;
            AuditTracePanel.Visibility = Visibility.Collapsed;

            LoadSettings();
        }

        private void TraceHeader_Click(object sender, RoutedEventArgs e)
        {
        }

        private void DateHeader_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sets the console's second-page header, switches to the audit trace view and fills it
        /// immediately.
        /// </summary>
        private void ViewLogsBtn_Click(object sender, RoutedEventArgs e)
        {
            mMMC.SetSecondPage("Ĳ", BrandingMgrWin.GetUIString("Diagnostics: Most Recent Logs", 502), null);

            AllSettingsPanel.Visibility = Visibility.Collapsed;
            AuditTracePanel.Visibility = Visibility.Visible;

            // The handler uses neither sender nor e, so calling it directly with nulls works and
            // uses the current count, dates and filter text.
            GetAuditTraceBtn_Click(null, null);
        }

        // https://social.msdn.microsoft.com/Forums/vstudio/en-US/7b07057d-b008-4d2c-9b46-6d23fb64406b/wpf-mouse-wheel-scroll-speed?forum=wpf
        private void ScrlVwrControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The sender is always cast to ScrollViewer, so this handler only fits a ScrollViewer.
            // e.Delta / 10 is integer division: a wheel notch of +120 moves the offset up 12
            // units. Marking the event handled stops the viewer's own larger default scroll.
            ScrollViewer s = (ScrollViewer)sender;
            s.ScrollToVerticalOffset(s.VerticalOffset - e.Delta / 10);
            e.Handled = true;
        }

        /// <summary>
        /// ShowMainList runs before LocalizePage, so every show reloads the settings and then
        /// resets every caption and both audit date pickers.
        /// </summary>
        public void OnBeforePageShow()
        {
            this.ShowMainList();
            this.LocalizePage();
        }

        /// <summary>
        /// The remaining lifecycle hooks do nothing here, and OnBeforePageHide always returns true.
        /// </summary>
        public void OnAfterPageShow() { }
        public bool OnBeforePageHide() { return true; }
        public void OnAfterPageHide() { }

        /// <summary>
        /// Each caption comes from GetUIString with English default text and a numeric string id.
        /// This runs from the constructor and on every page show.
        /// </summary>
        private void LocalizePage()
        {
            Btn_SyncThrottle.Content = BrandingMgrWin.GetUIString("Sync Throttle", 384);
            Lbl_EnableSyncThrottle.Content = BrandingMgrWin.GetUIString("Enable Throttle Sync", 385);
            LblSyncThrottledUploadBandwidth.Content = BrandingMgrWin.GetUIString("Sync Throttled Upload Bandwidth", 386);
            LblSyncThrottledUploadBandwidth2.Content = BrandingMgrWin.GetUIString("(KB/s, 0=unlimited)", 387);
            LblSyncThrottledDownloadBandwidth.Content = BrandingMgrWin.GetUIString("Sync Throttled Download Bandwidth", 388);
            LblSyncThrottledDownloadBandwidth2.Content = BrandingMgrWin.GetUIString("(KB/s, 0=unlimited)", 389);
            LblFullSpeedSyncStartHour.Content = BrandingMgrWin.GetUIString("Full Speed Sync Start Hour", 390);
            LblFullSpeedSyncStopHour.Content = BrandingMgrWin.GetUIString("Full Speed Sync Stop Hour", 391);
            Lbl_ScanLocalAndSyncUp.Content = BrandingMgrWin.GetUIString("Scan local files and sync-up to the cloud as necessary", 392);
            Lbl_ScanCloudAndSyncDown.Content = BrandingMgrWin.GetUIString("Scan cloud files and sync-down to local as necessary", 393);
            Lbl_AllowShortcuts.Content = BrandingMgrWin.GetUIString("Allow shortcuts to sync", 394);
            Lbl_IgnoreChangesOnDummyFiles.Content = BrandingMgrWin.GetUIString("Disable file-change logs for dummy files (zero byte files)", 395);

            Btn_ScheduledSync.Content = BrandingMgrWin.GetUIString("Scheduled Sync", 396);
            Lbl_EnableScheduledSync.Content = BrandingMgrWin.GetUIString("Enable Scheduled Sync", 397);
            LblPauseSyncStartHour.Content = BrandingMgrWin.GetUIString("Pause Sync Start Hour", 398);
            LblPauseSyncEndHour.Content = BrandingMgrWin.GetUIString("Pause Sync End Hour", 399);

            Btn_MappedDriveControl.Content = BrandingMgrWin.GetUIString("Mapped Drive Control", 400);
            Lbl_AllowPDFPreview.Content = BrandingMgrWin.GetUIString("Always allow PDF preview", 401);
            Lbl_DoNotShowQuota.Content = BrandingMgrWin.GetUIString("Do not show storage quota", 402);
            Lbl_OpenDriveOnStart.Content = BrandingMgrWin.GetUIString("When starting up the client, open the mounted drive automatically", 403);
            LblDriveLabel.Content = BrandingMgrWin.GetUIString("Cloud drive label", 404);
            LblDriveLetter.Content = BrandingMgrWin.GetUIString("Drive Letter", 405);
            Lbl_OfflineShowOnlyCached.Content = BrandingMgrWin.GetUIString("In offline-mode, only show files that are cached and available locally", 406);
            Lbl_DisableCheckOut.Content = BrandingMgrWin.GetUIString("Disable &quot;check-out&quot; on files and folders", 407);
            Lbl_UseWinBrowserToOpenFiles.Content = BrandingMgrWin.GetUIString("Use Windows' default browser to open files and folders", 408);
            Lbl_AlwaysSyncFolderMetaData.Content = BrandingMgrWin.GetUIString("Always sync folder meta-data when browsing with Windows Explorer", 409);
            Lbl_DisableDriveMounting.Content = BrandingMgrWin.GetUIString("Disable drive mounting", 410);
            Lbl_CreateDriveShortcutInDocuments.Content = BrandingMgrWin.GetUIString("Create cloud drive shortcut under My Documents", 411);

            Btn_LargeFileUpload.Content = BrandingMgrWin.GetUIString("Large File Upload", 412);
            LblEnableChunkingForSizeMB.Content = BrandingMgrWin.GetUIString("Enable &quot;chunking&quot; when uploading files larger than", 413);
            LblEnableChunkingForSizeMBHelp.Content = BrandingMgrWin.GetUIString("(MB)", 414);
            LblDefaultFileChunkUnitMB.Content = BrandingMgrWin.GetUIString("Default file chunk unit size", 415);
            LblDefaultFileChunkUnitMBHelp.Content = BrandingMgrWin.GetUIString("(MB)", 416);

            Btn_BandwidthControl.Content = BrandingMgrWin.GetUIString("Bandwidth Control", 417);
            LblDownloadbandwidthLimitKB.Content = BrandingMgrWin.GetUIString("Download bandwidth limit", 418);
            LblDownloadbandwidthLimitKBHelp.Content = BrandingMgrWin.GetUIString("(KB/s, 0=unlimited)", 419);
            LblUploadBandwidthLimitKB.Content = BrandingMgrWin.GetUIString("Upload bandwidth limit", 420);
            LblUploadBandwidthLimitKBHelp.Content = BrandingMgrWin.GetUIString("(KB/s, 0=unlimited)", 421);
            LblMaxNumberOfThreads.Content = BrandingMgrWin.GetUIString("Maximum number of file transfer threads", 422);
            LblMaxNumberOfThreadsHelp.Content = BrandingMgrWin.GetUIString("(recommended: 1-5)", 423);

            Btn_LocalCache.Content = BrandingMgrWin.GetUIString("Local Cache", 424);
            Lbl_PurgeCacheOnExit.Content = BrandingMgrWin.GetUIString("Force-purge local cache upon exit", 425);
            Lbl_DoNotShowAsOffline.Content = BrandingMgrWin.GetUIString("Do not show folder/files as offline when cache doe not exist", 426);
            LblCacheDirectory.Content = BrandingMgrWin.GetUIString("Cache directory", 427);
            BrowseCacheDirectoryBtn.Content = BrandingMgrWin.GetUIString("Browse", 428);
            LblCacheSizeLimit.Content = BrandingMgrWin.GetUIString("Cache-size limit", 429);
            LblCacheSizeLimitHelp.Content = BrandingMgrWin.GetUIString("(MB, 0=unlimited)", 430);
            LblMinFreeSpace.Content = BrandingMgrWin.GetUIString("Minimum free disk space", 431);
            LblMinFreeSpaceHelp.Content = BrandingMgrWin.GetUIString("(GB, 0=no minimum)", 432);

            Btn_OutlookPlugin.Content = BrandingMgrWin.GetUIString("Outlook Plugin", 433);
            LblPromptConversionForOutlookAttachmentSizeKB.Content = BrandingMgrWin.GetUIString("Prompt for conversion when a file is larger than", 434);
            LblPromptConversionForOutlookAttachmentSizeKBHelp.Content = BrandingMgrWin.GetUIString("(KB, 0=never prompt)", 435);
            LblOutlookAttachmentCacheVirtualPath.Content = BrandingMgrWin.GetUIString("Attachments cache folder", 436);
            LblOutlookAttachmentCacheVirtualPathHelp.Content = BrandingMgrWin.GetUIString("(/folder/subfolder)", 437);
            LblOutlookAttachmentExpiration.Content = BrandingMgrWin.GetUIString("Link expiration time", 438);
            CBINever.Content = BrandingMgrWin.GetUIString("Never", 439);
            CBIOneDay.Content = BrandingMgrWin.GetUIString("One day", 440);
            CBIOneWeek.Content = BrandingMgrWin.GetUIString("One week", 441);
            CBIOneMonth.Content = BrandingMgrWin.GetUIString("One month", 442);
            CBISixMonths.Content = BrandingMgrWin.GetUIString("Six months", 443);
            CBIOneYear.Content = BrandingMgrWin.GetUIString("One year", 444);

            Btn_ClientScripts.Content = BrandingMgrWin.GetUIString("Client Scripts", 445);
            LblStartUpScript.Content = BrandingMgrWin.GetUIString("Start-up script", 446);
            BrowseStartUpScriptBtn.Content = BrandingMgrWin.GetUIString("Browse", 447);
            ResetStartUpScriptBtn.Content = BrandingMgrWin.GetUIString("Reset", 448);
            LblShutDownScript.Content = BrandingMgrWin.GetUIString("Shut-down script", 449);
            BrowseShutDownScriptBtn.Content = BrandingMgrWin.GetUIString("Browse", 450);
            ResetShutDownScriptBtn.Content = BrandingMgrWin.GetUIString("Reset", 451);

            Btn_Notifications.Content = BrandingMgrWin.GetUIString("Notifications", 452);
            Lbl_DisableOfflineNotification.Content = BrandingMgrWin.GetUIString("Disable offline-mode notification", 453);
            Lbl_DisableFileChangeNotifications.Content = BrandingMgrWin.GetUIString("Disable file-change notifications", 454);
            Lbl_DisableLargeFileDownloadTrackerWindow.Content = BrandingMgrWin.GetUIString("Disable large file-download tracker window", 455);
            Lbl_DisableAutoTaskTrackerForScheduledTasks.Content = BrandingMgrWin.GetUIString("Disable automatic task tracker for scheduled tasks", 456);
            Lbl_DisableInPlaceEditingAndPreviewNotifications.Content = BrandingMgrWin.GetUIString("Disable in-place-editing and preview-disabled notifications", 457);
            Lbl_DisableShutDownConfirmation.Content = BrandingMgrWin.GetUIString("Disable shut-down confirmation", 458);
            Lbl_DisableFolderMoveConfirmation.Content = BrandingMgrWin.GetUIString("Disable folder move confirmation", 459);

            Btn_Advanced.Content = BrandingMgrWin.GetUIString("Advanced Settings", 460);
            Lbl_AdvancedOptionsWarning.Content = BrandingMgrWin.GetUIString("Use extreme caution. Do not modify these settings unless instructed to do so.", 461);
            Lbl_EnableInPlaceZipExe.Content = BrandingMgrWin.GetUIString("Enable in-place opening of zip and exe files", 462);
            LblMaxSizeForZipInPlace.Content = BrandingMgrWin.GetUIString("Max. size of zip files allow to open in-place", 463);
            LblMaxSizeForZipInPlaceHelp.Content = BrandingMgrWin.GetUIString("(MB, 0=unlimited)", 464);
            LblMaxSizeForThumbnails.Content = BrandingMgrWin.GetUIString("Max. size of files for thumbnail generation", 465);
            LblMaxSizeForThumbnailsHelp.Content = BrandingMgrWin.GetUIString("(MB, 0=unlimited)", 466);
            Lbl_AllowPicturePreview.Content = BrandingMgrWin.GetUIString("Always allow picture preview", 467);
            Lbl_EnableSlowNetworkMode.Content = BrandingMgrWin.GetUIString("Enable slow network mode", 468);
            Lbl_IgnoreGroupPolicySettings.Content = BrandingMgrWin.GetUIString("Ignore group policy settings", 469);
            Lbl_PreventComputerFromFallingAsleepDuringSync.Content = BrandingMgrWin.GetUIString("Prevent computer from falling asleep during sync", 470);
            Lbl_MountInGlobalSpace.Content = BrandingMgrWin.GetUIString("Mount drive in global space", 471);
            Lbl_PurgeFileSysDBUponStart.Content = BrandingMgrWin.GetUIString("Purge File Sys DB upon start", 472);
            Lbl_UploadHiddenFiles.Content = BrandingMgrWin.GetUIString("Upload hidden files", 473);
            Lbl_UploadSystemFiles.Content = BrandingMgrWin.GetUIString("Upload system files", 474);
            Lbl_EnableVolumeShadowCopy.Content = BrandingMgrWin.GetUIString("Use Volume Shadow-Copy to upload files that are constantly accessed", 475);
            Lbl_DisableAutoCADOptimization.Content = BrandingMgrWin.GetUIString("Disable AutoCAD optimization", 476);

            Btn_Diagnostics.Content = BrandingMgrWin.GetUIString("Diagnostics", 477);
            LblKeepAuditTraceForNDays.Content = BrandingMgrWin.GetUIString("Keep audit trace logs for", 478);
            LblKeepAuditTraceForNDaysHelp.Content = BrandingMgrWin.GetUIString("(days, 0=never purge)", 479);
            LblTraceLevel.Content = BrandingMgrWin.GetUIString("Trace Level", 480);
            CBIDisabled.Content = BrandingMgrWin.GetUIString("Disabled", 481);
            CBILogErrors.Content = BrandingMgrWin.GetUIString("Log errors", 482);
            CBILogWarnings.Content = BrandingMgrWin.GetUIString("Log warnings", 483);
            CBILogInfos.Content = BrandingMgrWin.GetUIString("Log infos", 484);
            CBILogAll.Content = BrandingMgrWin.GetUIString("Log all", 485);
            LblMostRecentLogs.Content = BrandingMgrWin.GetUIString("Most recent logs", 486);
            ViewLogsBtn.Content = BrandingMgrWin.GetUIString("View", 487);

            BackBtnTip.Text = BrandingMgrWin.GetUIString("Go Back", 488);
            AuditTraceTitleLabel.Content = BrandingMgrWin.GetUIString("Most Recent Audit Traces", 489);
            AuditTraceContainingLabel.Content = BrandingMgrWin.GetUIString("Containing", 524);
            AuditTraceFromLabel.Content = BrandingMgrWin.GetUIString("From", 525);
            AuditTraceToLabel.Content = BrandingMgrWin.GetUIString("To", 526);
            ShowLabel.Content = BrandingMgrWin.GetUIString("Show", 490);
            RowsLabel.Content = BrandingMgrWin.GetUIString("Rows", 491);
            GetAuditTraceBtn.Content = BrandingMgrWin.GetUIString("View", 492);
            DownloadAuditTraceBtn.Content = BrandingMgrWin.GetUIString("Download", 523);
            GVCHTrace.Content = BrandingMgrWin.GetUIString("Trace", 494);
            GVCHDate.Content = BrandingMgrWin.GetUIString("Date", 495);
            // Every run resets the audit range to one month back through now, current time of day
            // included, so a range chosen earlier is lost when the page is shown again.
            DteAuditTraceFrom.SelectedDate = DateTime.Now.AddMonths(-1);
            DteAuditTraceTo.SelectedDate = DateTime.Now;
        }

        /// <summary>
        /// True when the whole text parses as a double in the current culture, so "1.5", "-3" and
        /// "1e3" pass. Empty and null give false.
        /// </summary>
        private bool IsNumeric(string text)
        {
            double test;
            return double.TryParse(text, out test);
        }

        /// <summary>
        /// Returns every Control-derived element under parent in depth-first order, each before its
        /// descendants. The walk goes through non-Control elements such as panels and decorators,
        /// but only Controls are added.
        /// </summary>
        private IList<Control> GetChildControls(DependencyObject parent)
        {
            // https://stackoverflow.com/questions/3050801/get-reference-for-all-controls-on-the-window
            // http://www.wpftutorial.net/VisualTree.html

            List<Control> controls = new List<Control>();

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                Control control = child as Control;
                if (control != null)
                {
                    controls.Add(control);
                }

                controls.AddRange(GetChildControls(child));
            }

            return controls;
        }

        /// <summary>
        /// Copies the device policy settings into every tagged CheckBox, ComboBox and TextBox in
        /// AllSettingsPanel and sets the enabled state. A null settings result, or one with no
        /// MetaList, returns early: the cache directory has been filled but nothing else is, and
        /// the flag stays false so the next call retries.
        /// </summary>
        private void LoadSettings()
        {
            if (_loadedSettings)
            {
                return;
            }

            // Only a non-empty CacheRoot replaces the text box contents. Otherwise the XAML or
            // previous text stays.
            string cacheDir = PelleNex.CYNOTIASettings.GetString("CacheRoot");
            if (!string.IsNullOrEmpty(cacheDir))
            {
                this.TxtCacheDirectory.Text = cacheDir;
            }

            // When DisableSettingsChange is true, every tagged CheckBox, ComboBox and TextBox is
            // disabled below, along with the cache Browse button. The stored values are still
            // shown.
            bool dsc = PelleNex.CYNOTIASettings.GetBoolean("DisableSettingsChange", false);

            PelleNex.GSettingsTable clientStaticCacheTable = new PelleNex.GSettingsTable(true);

            user.MetaResult devicePolicySettings = PelleNex.ClientPolicySettings.GetDevicePolicySettings();
            if (devicePolicySettings == null)
            {
                return;
            }

            if (devicePolicySettings.MetaList == null)
            {
                return;
            }

            string openDriveAtStartup = "";
            // The controls are taken from the visual tree of AllSettingsPanel, so the audit trace
            // view's controls are never matched.
            var controls = GetChildControls(this.AllSettingsPanel);
            foreach (Control ctrl in controls)
            {
                //CheckBoxList may have the controls which do not have Tags
                bool tag_exists = (ctrl.Tag != null && ctrl.Tag.ToString().Trim() != "");
                if (tag_exists)
                {
                    // These are exact type checks, so a subclass of CheckBox, ComboBox or TextBox
                    // is skipped even if it has a Tag.
                    bool isCb = (ctrl.GetType() == typeof(System.Windows.Controls.CheckBox));
                    bool isCmb = (ctrl.GetType() == typeof(System.Windows.Controls.ComboBox));
                    bool isTb = (ctrl.GetType() == typeof(System.Windows.Controls.TextBox));

                    bool tagShallBeProcessed = isCb || isCmb || isTb;

                    if (tagShallBeProcessed)
                    {
                        if (dsc)
                        {
                            if (isCb)
                            {
                                CheckBox ctrl_cb = ctrl as CheckBox;
                                if (ctrl_cb != null)
                                {
                                    ctrl_cb.IsEnabled = false;
                                }
                            }
                            else if (isCmb)
                            {
                                ComboBox ctrl_cmb = ctrl as ComboBox;
                                if (ctrl_cmb != null)
                                {
                                    ctrl_cmb.IsEnabled = false;
                                }
                            }
                            else if (isTb)
                            {
                                TextBox ctrl_tb = ctrl as TextBox;
                                if (ctrl_tb != null)
                                {
                                    ctrl_tb.IsEnabled = false;
                                }
                            }
                        }

                        // Every control is compared with every entry, with no early exit. If
                        // several entries match one tag, the last one sets the value.
                        foreach (user.NamedValue meta in devicePolicySettings.MetaList)
                        {
                            // The pattern suffix is removed so a validated text box matches on the
                            // same plain name that SaveTextSetting saves under.
                            string tag = ctrl.Tag.ToString();
                            if (tag.Contains("\\n"))
                            {
                                tag = tag.Substring(0, tag.IndexOf("\\n"));
                            }

                            // Names match regardless of case under the current culture, so a
                            // stored name in different case still fills the control.
                            if (meta.Name.Equals(tag, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // An empty value here counts the same as no entry when the default
                                // is decided below.
                                if (meta.Name.StartsWith("OpenDriveUponStart", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    openDriveAtStartup = meta.Value;
                                }
                                if (isCb)
                                {
                                    CheckBox ctrl_cb = ctrl as CheckBox;
                                    if (ctrl_cb != null)
                                    {
                                        // Setting IsChecked from code raises Checked/Unchecked, so
                                        // EnableSetting or DisableSetting writes the loaded value
                                        // back through SetPolicySetting. Any value other than
                                        // "true" or "false" makes Convert.ToBoolean throw; that
                                        // leaves the box as it was.
                                        try
                                        {
                                            ctrl_cb.IsChecked = Convert.ToBoolean(meta.Value);
                                        }
                                        catch (FormatException ex)
                                        {
                                            PelleNex.GTrace.TraceI("[LoadSettings]failed:" + ex.ToString());
                                        }
                                    }
                                }
                                else if (isCmb)
                                {
                                    ComboBox ctrl_cmb = ctrl as ComboBox;
                                    if (ctrl_cmb != null)
                                    {
                                        try
                                        {
                                            // A value the ComboBox cannot select, or any exception
                                            // from the assignment, is traced and leaves the
                                            // selection as it was.
                                            ctrl_cmb.SelectedValue = meta.Value;
                                        }
                                        catch (Exception ex)
                                        {
                                            PelleNex.GTrace.TraceI("[LoadSettings]failed:" + ex.ToString());
                                        }
                                    }
                                }
                                else if (isTb)
                                {
                                    TextBox ctrl_tb = ctrl as TextBox;
                                    if (ctrl_tb != null)
                                    {
                                        // Filling the text does not call SaveTextSetting. Only the
                                        // focus-loss, Enter and browse paths save text.
                                        ctrl_tb.Text = meta.Value;
                                    }
                                }

                            }
                        }
                    }
                }
            }

            //if OpenDriveUponStart registry not present, set default value
            if (String.IsNullOrEmpty(openDriveAtStartup))
            {
                // openDriveAtStartup stays empty both when no entry matched and when the matching
                // entry was empty, so the box is checked in either case.
                this.Chk_OpenDriveOnStart.IsChecked = true;
            }

            // Only when changes are allowed: the dependent throttle and pause-hour controls follow
            // their check boxes, and a Reset button is enabled for each script path that is
            // present. The Reset buttons are never disabled here.
            if (dsc == false)
            {
                //Disable controls that need to be disabled
                ToggleSyncThrottleControls(null, null);
                ToggleScheduledSyncControls(null, null);

                if (this.TxtStartUpScript.Text != "")
                {
                    this.ResetStartUpScriptBtn.IsEnabled = true;
                }
                if (this.TxtShutDownScript.Text != "")
                {
                    this.ResetShutDownScriptBtn.IsEnabled = true;
                }
            }
            else
            {
                //Disable all settings
                this.BrowseCacheDirectoryBtn.IsEnabled = false;
            }

            // Reached only after a complete pass, so the early returns above keep the next call
            // from being skipped.
            _loadedSettings = true;
        }
    }
}
