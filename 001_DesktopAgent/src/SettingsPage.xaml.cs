/*
 * Shows a scrollable page of agent policy settings, where each editable control names its setting
 * through its Tag. When the host calls OnBeforePageShow, LoadSettings fetches the server's policy
 * list and walks the visual tree under AllSettingsPanel. It fills every tagged CheckBox, ComboBox
 * and TextBox with the matching value, and LocalizePage then replaces the captions. Each edit is
 * sent back at once through ClientRequest.SetPolicySetting, and a failure shows an error popup.
 * Sections work as an accordion through paired Btn_/Pnl_ names, and clicking an Lbl_ label toggles
 * the Chk_ checkbox of the same suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;
using ComboBox = System.Windows.Controls.ComboBox;
using PelleNex;
using System.Windows.Media.TextFormatting;
using System.Collections;

namespace DesktopAgent
{
    public partial class SettingsPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Host window handed to this page through SetParent.
        /// </summary>
        private MMCPageHostWndInterface mParent = null;
        /// <summary>
        /// Set only when LoadSettings reaches its end, so the server is read once per page
        /// instance. A failed fetch leaves it false, and the next show tries again.
        /// </summary>
        private bool _loadedSettings = false;

        public SettingsPage()
        {
            InitializeComponent();
        }
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the scroll viewer exactly as tall as the page, so content taller than the page
            // scrolls inside the viewer rather than stretching the page.
            ScrlVwrControl.Height = e.NewSize.Height;
        }
        public void ToggleCheckBox(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a Label gives null here; the Name access then throws, and
                // the catch below traces it.
                Label ClickedLabel = sender as Label;
                // Only the first-underscore naming pairs up: "Lbl_AllowShortcuts" becomes
                // "Chk_AllowShortcuts". A name like "LblDriveLabel" is left unchanged, so FindName
                // returns the label itself, the cast yields null, and nothing happens.
                string chkName = ClickedLabel.Name.Replace("Lbl_", "Chk_");
                CheckBox Chkbox = this.FindName(chkName) as CheckBox;
                if (Chkbox != null)
                {
                    // A disabled checkbox is left alone, so clicking its label cannot change it
                    // either. Changing IsChecked raises the checkbox's Checked or Unchecked event,
                    // just as a direct click would.
                    if (Chkbox.IsEnabled == true)
                    {
                        if (Chkbox.IsChecked == true) Chkbox.IsChecked = false;
                        else Chkbox.IsChecked = true;
                    }
                }
            }
            catch (Exception ex5)
            {
                GTrace.TraceI("[ToggleCheckBox]failed:" + ex5.ToString());
            }
        }

        public void ToggleStackPanel(object sender, RoutedEventArgs e)
        {
            bool ToggleToVisible = false;
            // The visibility must be read before CollapseAll hides every panel. Read afterwards it
            // would always be Collapsed, and an open section could never close.
            try
            {
                ButtonWithIcon ClickedButton = sender as ButtonWithIcon;
                string pnlName = ClickedButton.Name.Replace("Btn_", "Pnl_");
                StackPanel Pnl = this.FindName(pnlName) as StackPanel;
                if (Pnl != null)
                {
                    if (Pnl.Visibility == System.Windows.Visibility.Visible) ToggleToVisible = false;
                    else ToggleToVisible = true;
                    // Accordion behaviour: every section is closed, and then the clicked one is
                    // reopened only if it was closed. Clicking the open section therefore leaves
                    // all sections closed.
                    CollapseAll();
                    if (ToggleToVisible)
                    {
                        // Glyph for the open state; the closed-state glyph is the one CollapseAll
                        // writes.
                        ClickedButton.IconContent = "Ú";
                        Pnl.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        ClickedButton.IconContent = "Ù";
                        Pnl.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex5)
            {
                GTrace.TraceI("[TogglePanel]failed:" + ex5.ToString());
            }
        }

        /// <summary>
        /// Resets the button glyph and hides the panel for every section by explicit name. A new
        /// section takes part in the accordion only if it is added here.
        /// </summary>
        private void CollapseAll()
        {
            Btn_SyncThrottle.IconContent = "Ù";
            Pnl_SyncThrottle.Visibility = System.Windows.Visibility.Collapsed;

            Btn_ScheduledSync.IconContent = "Ù";
            Pnl_ScheduledSync.Visibility = System.Windows.Visibility.Collapsed;

            Btn_MappedDriveControl.IconContent = "Ù";
            Pnl_MappedDriveControl.Visibility = System.Windows.Visibility.Collapsed;

            Btn_LargeFileUpload.IconContent = "Ù";
            Pnl_LargeFileUpload.Visibility = System.Windows.Visibility.Collapsed;

            Btn_BandwidthControl.IconContent = "Ù";
            Pnl_BandwidthControl.Visibility = System.Windows.Visibility.Collapsed;

            Btn_LocalCache.IconContent = "Ù";
            Pnl_LocalCache.Visibility = System.Windows.Visibility.Collapsed;

            Btn_OutlookPlugin.IconContent = "Ù";
            Pnl_OutlookPlugin.Visibility = System.Windows.Visibility.Collapsed;

            Btn_Notifications.IconContent = "Ù";
            Pnl_Notifications.Visibility = System.Windows.Visibility.Collapsed;

            Btn_Advanced.IconContent = "Ù";
            Pnl_Advanced.Visibility = System.Windows.Visibility.Collapsed;

            Btn_Diagnostics.IconContent = "Ù";
            Pnl_Diagnostics.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void ToggleCheckboxAndSyncThrottleControls(object sender, RoutedEventArgs e)
        {
            // The checkbox is flipped first, so that the enable pass reads the new checked state
            // rather than the old one.
            ToggleCheckBox(sender, e);
            ToggleSyncThrottleControls(sender, e);
        }

        private void ToggleSyncThrottleControls(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate (null) state counts as unchecked and
            // disables the dependent inputs.
            bool stuff_enabled = (Chk_EnableSyncThrottle.IsChecked == true);

            TxtSyncThrottledUploadBandwidth.IsEnabled = stuff_enabled;
            TxtSyncThrottledDownloadBandwidth.IsEnabled = stuff_enabled;
            CmbFullSpeedSyncStartHour.IsEnabled = stuff_enabled;
            CmbFullSpeedSyncStopHour.IsEnabled = stuff_enabled;
        }

        private void ToggleCheckboxAndScheduledSyncControls(object sender, RoutedEventArgs e)
        {
            // The same order as the throttle handler applies: flip first, then update the
            // dependent combo boxes from the new state.
            ToggleCheckBox(sender, e);
            ToggleScheduledSyncControls(sender, e);
        }

        private void ToggleScheduledSyncControls(object sender, RoutedEventArgs e)
        {
            // Only checked == true enables the two pause-hour combo boxes; false and null both
            // disable them.
            bool stuff_enabled = (Chk_EnableScheduledSync.IsChecked == true);

            CmbPauseSyncStartHour.IsEnabled = stuff_enabled;
            CmbPauseSyncEndHour.IsEnabled = stuff_enabled;
        }


        /// <summary>
        /// Returns the checkbox's Tag as the setting name. An empty string is the "nothing to save"
        /// signal that both EnableSetting and DisableSetting test for, and it covers non-CheckBox
        /// senders, a null Tag and an empty Tag.
        /// </summary>
        private string GetCheckboxTag(object sender)
        {
            CheckBox Chkbox = sender as CheckBox;
            if (Chkbox != null && Chkbox.Tag != null && Chkbox.Tag.ToString() != "") return Chkbox.Tag.ToString();
            else
            {
                GTrace.TraceI("[GetSenderTag]failed: unknown type");
                return "";
            }
        }

        /// <summary>
        /// Sends the literal string "true" for the tagged setting. The checkbox keeps its new state
        /// whether or not the server accepts it.
        /// </summary>
        private void EnableSetting(object sender, RoutedEventArgs e)
        {
            string property_name = GetCheckboxTag(sender);
            if (property_name != "")
            {
                var res = ClientRequest.SetPolicySetting(property_name, "true");
                // A null response is treated the same as a response with Success false, and both
                // show the error alert.
                if (res == null || (res != null && res.Success == false))
                {
                    PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error,
                        BrandingMgr.GetUIString("ERROR", 496),
                        BrandingMgr.GetUIString("Failed to enable {propertyname} property.", 501).Replace("{propertyname}", property_name),
                        BrandingMgr.GetUIString("OK", 40));
                }
            }
        }

        /// <summary>
        /// Mirror of EnableSetting: sends the literal string "false" and uses the same
        /// null-or-unsuccessful test before alerting.
        /// </summary>
        private void DisableSetting(object sender, RoutedEventArgs e)
        {
            string property_name = GetCheckboxTag(sender);
            if (property_name != "")
            {
                var res = ClientRequest.SetPolicySetting(property_name, "false");
                if (res == null || (res != null && res.Success == false))
                {
                    PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error,
                        BrandingMgr.GetUIString("ERROR", 496),
                        BrandingMgr.GetUIString("Failed to disable {propertyname} property.", 498).Replace("{propertyname}", property_name),
                        BrandingMgr.GetUIString("OK", 40));
                }
            }
        }

        private void SaveOnLostFocusTextSetting(object sender, RoutedEventArgs e)
        {
            // Covers saves when focus leaves the box. A sender that is not a TextBox arrives as
            // null, and SaveTextSetting ignores it.
            SaveTextSetting(sender as TextBox);
        }

        private void SaveOnEnterTextSetting(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Focus is cleared before saving, so the caret leaves the box once the value is
                // confirmed with Enter. Other keys neither save nor change focus.
                Keyboard.ClearFocus();
                SaveTextSetting(sender as TextBox);
            }
        }

        private void SaveTextSetting(TextBox senderTextBox)
        {
            // Without a non-empty Tag there is no setting name, so nothing is validated or sent.
            if (senderTextBox != null && senderTextBox.Tag != null && senderTextBox.Tag.ToString() != "")
            {
                string property_name = senderTextBox.Tag.ToString();
                string validationRegex = "";
                ///pattern "property_name\ncheck-if-validx/i"
                string property_tag_to_save = property_name;
                bool show_regex_error = false;
                // The separator is the two characters backslash and n, not a newline. For a tag
                // "MaxThreads\n^[0-9]+$", the name is "MaxThreads" and the pattern is "^[0-9]+$".
                if (property_name.Contains("\\n"))
                {
                    // The +2 skips both separator characters. IndexOf finds the first occurrence,
                    // so the pattern part may itself contain "\n".
                    validationRegex = property_name.Substring(property_name.IndexOf("\\n") + 2);
                    property_name = property_name.Substring(0, property_name.IndexOf("\\n"));
                    // The match is case-insensitive and runs on the trimmed text. An unanchored
                    // pattern succeeds on a partial match: "[0-9]+" accepts "5abc", while
                    // "^[0-9]+$" rejects it.
                    Match match = Regex.Match(senderTextBox.Text.Trim(), validationRegex, RegexOptions.IgnoreCase);
                    if (!match.Success) show_regex_error = true;
                }

                TextObj textProperty = new TextObj(senderTextBox.Text.Trim(), property_name);
                // The regex failure message replaces any ErrorMessage already on the TextObj. Any
                // non-empty ErrorMessage, whether set here or carried by the TextObj, blocks the
                // save below.
                if (show_regex_error) textProperty.ErrorMessage = BrandingMgr.GetUIString("Invalid value:", 695) + " " + senderTextBox.Text.Trim();

                if (!String.IsNullOrEmpty(textProperty.ErrorMessage))
                {
                    PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error,
                        BrandingMgr.GetUIString("ERROR", 496),
                        textProperty.ErrorMessage, BrandingMgr.GetUIString("OK", 40));
                }
                else
                {
                    // The trimmed text is what reaches the server, while the box itself still
                    // shows any surrounding spaces.
                    var serverRes = ClientRequest.SetPolicySetting(property_name, senderTextBox.Text.Trim());
                    if (serverRes == null || (serverRes != null && serverRes.Success == false))
                    {
                        PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error,
                            BrandingMgr.GetUIString("ERROR", 496),
                            BrandingMgr.GetUIString("Failed to save {propertyname} text property.", 499).Replace("{propertyname}", property_name),
                            BrandingMgr.GetUIString("OK", 40));
                    }
                }
            }
        }

        private void SaveComboBoxSetting(object sender, EventArgs e)
        {
            ComboBox senderCombo = sender as ComboBox;
            // A ComboBox without a non-empty Tag has no setting name and is skipped silently.
            if (senderCombo != null && senderCombo.Tag != null && senderCombo.Tag.ToString() != "")
            {
                string property_name = senderCombo.Tag.ToString();
                // Only ComboBoxItem entries are handled. An empty selection, or items of another
                // type, give null, and nothing is saved.
                ComboBoxItem selectedItem = senderCombo.SelectedItem as ComboBoxItem;
                if (selectedItem != null)
                {
                    string property_value = "";
                    // The item's Tag is preferred over its Content. Where items carry tags, the
                    // captions that LocalizePage rewrites never reach the server.
                    if (selectedItem.Tag != null && selectedItem.Tag.ToString() != "") property_value = selectedItem.Tag.ToString();
                    else property_value = selectedItem.Content.ToString();
                    // An empty value is never sent, so selecting such an item leaves the server
                    // setting unchanged.
                    if (property_value != "")
                    {
                        var serverRes = ClientRequest.SetPolicySetting(property_name, property_value);
                        if (serverRes == null || (serverRes != null && serverRes.Success == false))
                        {
                            PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error,
                                BrandingMgr.GetUIString("ERROR", 496),
                                BrandingMgr.GetUIString("Failed to save {propertyname} drop-down property.", 500).Replace("{propertyname}", property_name),
                                BrandingMgr.GetUIString("OK", 40));
                        }
                    }
                }
            }
        }

        private void BrowseCacheDirectoryBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            // Cancelling the dialog returns before TxtCacheDirectory is touched, so the previous
            // path stays and nothing is saved.
            if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            TxtCacheDirectory.Text = folderBrowserDialog.SelectedPath;

            bool valid = false;
            if (TxtCacheDirectory.Text.Trim() == "") valid = false;
            else
            {
                try
                {
                    // Constructing a DirectoryInfo only checks that the string is a usable path;
                    // the directory does not have to exist. A malformed path throws and lands in
                    // the catch.
                    DirectoryInfo dirInfo = new DirectoryInfo(TxtCacheDirectory.Text);
                    if (dirInfo != null) valid = true;
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[BrowseCacheDirectoryBtn_Click]failed:" + ex.ToString());
                    valid = false;
                }
            }

            // Saving goes through SaveTextSetting, so any validation pattern in
            // TxtCacheDirectory's Tag still applies to the chosen folder.
            if (valid) SaveTextSetting(TxtCacheDirectory);
            else
            {
                PopupHelpers.Alert(PopupHelpers.PopupAlertTypes.error,
                    BrandingMgr.GetUIString("ERROR", 496),
                    BrandingMgr.GetUIString("Invalid path.", 497),
                    BrandingMgr.GetUIString("OK", 40));
            }
        }

        private void ScrlVwrControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer myScrollViewer = (ScrollViewer)sender;
            // A standard wheel notch reports Delta 120, which becomes 120 / 10 = 12 pixels in
            // integer division; a positive delta lowers the offset and scrolls up. Marking the
            // event handled stops the viewer's own, larger scroll step from also running.
            myScrollViewer.ScrollToVerticalOffset(myScrollViewer.VerticalOffset - e.Delta / 10);
            e.Handled = true;
        }

        /// <summary>
        /// MMC Page Interface Implementation
        /// </summary>
        public void OnBeforePageShow()
        {
            // Settings are loaded before the captions are localized. LoadSettings returns at once
            // after its first full run, while LocalizePage runs on every show.
            LoadSettings();
            LocalizePage();
        }

        public void OnAfterPageShow()
        {
        }

        public bool OnBeforePageHide()
        {
            // Hiding is never refused, because each edit has already been sent when its control
            // fired.
            return true;
        }

        public void OnAfterPageHide()
        {
        }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mParent = p;
        }

        /// <summary>
        /// Rewrites every caption, section button and Outlook expiration item text on each show.
        /// Any control not listed here keeps the content given in its XAML.
        /// </summary>
        private void LocalizePage()
        {
            Btn_SyncThrottle.Content = BrandingMgr.GetUIString("Sync Throttle", 384);
            Lbl_EnableSyncThrottle.Content = BrandingMgr.GetUIString("Enable Throttle Sync", 385);
            LblSyncThrottledUploadBandwidth.Content = BrandingMgr.GetUIString("Sync Throttled Upload Bandwidth", 386);
            LblSyncThrottledUploadBandwidth2.Content = BrandingMgr.GetUIString("(KB/s, 0=unlimited)", 387);
            LblSyncThrottledDownloadBandwidth.Content = BrandingMgr.GetUIString("Sync Throttled Download Bandwidth", 388);
            LblSyncThrottledDownloadBandwidth2.Content = BrandingMgr.GetUIString("(KB/s, 0=unlimited)", 389);
            LblFullSpeedSyncStartHour.Content = BrandingMgr.GetUIString("Full Speed Sync Start Hour", 390);
            LblFullSpeedSyncStopHour.Content = BrandingMgr.GetUIString("Full Speed Sync Stop Hour", 391);
            Lbl_ScanLocalAndSyncUp.Content = BrandingMgr.GetUIString("Scan local files and sync-up to the cloud as necessary", 392);
            Lbl_ScanCloudAndSyncDown.Content = BrandingMgr.GetUIString("Scan cloud files and sync-down to local as necessary", 393);
            Lbl_AllowShortcuts.Content = BrandingMgr.GetUIString("Allow shortcuts to sync", 394);
            Lbl_IgnoreChangesOnDummyFiles.Content = BrandingMgr.GetUIString("Disable file-change logs for dummy files (zero byte files)", 395);

            Btn_ScheduledSync.Content = BrandingMgr.GetUIString("Scheduled Sync", 396);
            Lbl_EnableScheduledSync.Content = BrandingMgr.GetUIString("Enable Scheduled Sync", 397);
            LblPauseSyncStartHour.Content = BrandingMgr.GetUIString("Pause Sync Start Hour", 398);
            LblPauseSyncEndHour.Content = BrandingMgr.GetUIString("Pause Sync End Hour", 399);

            Btn_MappedDriveControl.Content = BrandingMgr.GetUIString("Mapped Drive Control", 400);
            Lbl_AllowPDFPreview.Content = BrandingMgr.GetUIString("Always allow PDF preview", 401);
            Lbl_DoNotShowQuota.Content = BrandingMgr.GetUIString("Do not show storage quota", 402);
            Lbl_OpenDriveOnStart.Content = BrandingMgr.GetUIString("When starting up the client, open the mounted drive automatically", 403);
            LblDriveLabel.Content = BrandingMgr.GetUIString("Cloud drive label", 404);
            LblDriveLetter.Content = BrandingMgr.GetUIString("Drive Letter", 405);
            Lbl_OfflineShowOnlyCached.Content = BrandingMgr.GetUIString("In offline-mode, only show files that are cached and available locally", 406);
            Lbl_DisableCheckOut.Content = BrandingMgr.GetUIString("Disable &quot;check-out&quot; on files and folders", 407);
            Lbl_UseWinBrowserToOpenFiles.Content = BrandingMgr.GetUIString("Use Windows' default browser to open files and folders", 408);
            Lbl_AlwaysSyncFolderMetaData.Content = BrandingMgr.GetUIString("Always sync folder meta-data when browsing with Windows Explorer", 409);
            Lbl_DisableDriveMounting.Content = BrandingMgr.GetUIString("Disable drive mounting", 410);
            Lbl_CreateDriveShortcutInDocuments.Content = BrandingMgr.GetUIString("Create cloud drive shortcut under My Documents", 411);

            Btn_LargeFileUpload.Content = BrandingMgr.GetUIString("Large File Upload", 412);
            LblEnableChunkingForSizeMB.Content = BrandingMgr.GetUIString("Enable &quot;chunking&quot; when uploading files larger than", 413);
            LblEnableChunkingForSizeMBHelp.Content = BrandingMgr.GetUIString("(MB)", 414);
            LblDefaultFileChunkUnitMB.Content = BrandingMgr.GetUIString("Default file chunk unit size", 415);
            LblDefaultFileChunkUnitMBHelp.Content = BrandingMgr.GetUIString("(MB)", 416);

            Btn_BandwidthControl.Content = BrandingMgr.GetUIString("Bandwidth Control", 417);
            LblDownloadbandwidthLimitKB.Content = BrandingMgr.GetUIString("Download bandwidth limit", 418);
            LblDownloadbandwidthLimitKBHelp.Content = BrandingMgr.GetUIString("(KB/s, 0=unlimited)", 419);
            LblUploadBandwidthLimitKB.Content = BrandingMgr.GetUIString("Upload bandwidth limit", 420);
            LblUploadBandwidthLimitKBHelp.Content = BrandingMgr.GetUIString("(KB/s, 0=unlimited)", 421);
            LblMaxNumberOfThreads.Content = BrandingMgr.GetUIString("Maximum number of file transfer threads", 422);
            LblMaxNumberOfThreadsHelp.Content = BrandingMgr.GetUIString("(recommended: 1-5)", 423);

            Btn_LocalCache.Content = BrandingMgr.GetUIString("Local Cache", 424);
            Lbl_PurgeCacheOnExit.Content = BrandingMgr.GetUIString("Force-purge local cache upon exit", 425);
            Lbl_DoNotShowAsOffline.Content = BrandingMgr.GetUIString("Do not show folder/files as offline when cache doe not exist", 426);
            LblCacheDirectory.Content = BrandingMgr.GetUIString("Cache directory", 427);
            LblCacheSizeLimit.Content = BrandingMgr.GetUIString("Cache-size limit", 429);
            LblCacheSizeLimitHelp.Content = BrandingMgr.GetUIString("(MB, 0=unlimited)", 430);
            LblMinFreeSpace.Content = BrandingMgr.GetUIString("Minimum free disk space", 431);
            LblMinFreeSpaceHelp.Content = BrandingMgr.GetUIString("(GB, 0=no minimum)", 432);

            Btn_OutlookPlugin.Content = BrandingMgr.GetUIString("Outlook Plugin", 433);
            LblPromptConversionForOutlookAttachmentSizeKB.Content = BrandingMgr.GetUIString("Prompt for conversion when a file is larger than", 434);
            LblPromptConversionForOutlookAttachmentSizeKBHelp.Content = BrandingMgr.GetUIString("(KB, 0=never prompt)", 435);
            LblOutlookAttachmentCacheVirtualPath.Content = BrandingMgr.GetUIString("Attachments cache folder", 436);
            LblOutlookAttachmentCacheVirtualPathHelp.Content = BrandingMgr.GetUIString("(/folder/subfolder)", 437);
            LblOutlookAttachmentExpiration.Content = BrandingMgr.GetUIString("Link expiration time", 438);
            // These combo items get localized Content. When they also carry a Tag,
            // SaveComboBoxSetting sends the Tag instead of this text.
            CBINever.Content = BrandingMgr.GetUIString("Never", 439);
            CBIOneDay.Content = BrandingMgr.GetUIString("One day", 440);
            CBIOneWeek.Content = BrandingMgr.GetUIString("One week", 441);
            CBIOneMonth.Content = BrandingMgr.GetUIString("One month", 442);
            CBISixMonths.Content = BrandingMgr.GetUIString("Six months", 443);
            CBIOneYear.Content = BrandingMgr.GetUIString("One year", 444);

            Btn_Notifications.Content = BrandingMgr.GetUIString("Notifications", 452);
            Lbl_DisableOfflineNotification.Content = BrandingMgr.GetUIString("Disable offline-mode notification", 453);
            Lbl_DisableFileChangeNotifications.Content = BrandingMgr.GetUIString("Disable file-change notifications", 454);
            Lbl_DisableLargeFileDownloadTrackerWindow.Content = BrandingMgr.GetUIString("Disable large file-download tracker window", 455);
            Lbl_DisableAutoTaskTrackerForScheduledTasks.Content = BrandingMgr.GetUIString("Disable automatic task tracker for scheduled tasks", 456);
            Lbl_DisableInPlaceEditingAndPreviewNotifications.Content = BrandingMgr.GetUIString("Disable in-place-editing and preview-disabled notifications", 457);
            Lbl_DisableShutDownConfirmation.Content = BrandingMgr.GetUIString("Disable shut-down confirmation", 458);
            Lbl_DisableFolderMoveConfirmation.Content = BrandingMgr.GetUIString("Disable folder move confirmation", 459);

            Btn_Advanced.Content = BrandingMgr.GetUIString("Advanced Settings", 460);
            Lbl_AdvancedOptionsWarning.Content = BrandingMgr.GetUIString("Use extreme caution. Do not modify these settings unless instructed to do so.", 461);
            Lbl_EnableInPlaceZipExe.Content = BrandingMgr.GetUIString("Enable in-place opening of zip and exe files", 462);
            LblMaxSizeForZipInPlace.Content = BrandingMgr.GetUIString("Max. size of zip files allow to open in-place", 463);
            LblMaxSizeForZipInPlaceHelp.Content = BrandingMgr.GetUIString("(MB, 0=unlimited)", 464);

            LblMaxSizeForThumbnails.Content = BrandingMgr.GetUIString("Max. size of files for thumbnail generation", 465);
            LblMaxSizeForThumbnailsHelp.Content = BrandingMgr.GetUIString("(MB, 0=unlimited)", 466);

            Lbl_AllowPicturePreview.Content = BrandingMgr.GetUIString("Always allow picture preview", 467);

            Lbl_EnableSlowNetworkMode.Content = BrandingMgr.GetUIString("Enable slow network mode", 468);
            Lbl_IgnoreGroupPolicySettings.Content = BrandingMgr.GetUIString("Ignore group policy settings", 469);
            Lbl_PreventComputerFromFallingAsleepDuringSync.Content = BrandingMgr.GetUIString("Prevent computer from falling asleep during sync", 470);
            Lbl_MountInGlobalSpace.Content = BrandingMgr.GetUIString("Mount drive in global space", 471);
            Lbl_PurgeFileSysDBUponStart.Content = BrandingMgr.GetUIString("Purge File Sys DB upon start", 472);
            Lbl_UploadHiddenFiles.Content = BrandingMgr.GetUIString("Upload hidden files", 473);
            Lbl_UploadSystemFiles.Content = BrandingMgr.GetUIString("Upload system files", 474);
            Lbl_EnableVolumeShadowCopy.Content = BrandingMgr.GetUIString("Use Volume Shadow-Copy to upload files that are constantly accessed", 475);
            Lbl_DisableAutoCADOptimization.Content = BrandingMgr.GetUIString("Disable AutoCAD optimization", 476);

            Btn_Diagnostics.Content = BrandingMgr.GetUIString("Diagnostics", 477);
            LblKeepAuditTraceForNDays.Content = BrandingMgr.GetUIString("Keep audit trace logs for", 478);
            LblKeepAuditTraceForNDaysHelp.Content = BrandingMgr.GetUIString("(days, 0=never purge)", 479);
        }

        /// <summary>
        /// Uses double.TryParse under the current culture: "12.5" and "-3" are true, while "" and
        /// "abc" are false.
        /// </summary>
        private bool IsNumeric(string text)
        {
            double test;
            return double.TryParse(text, out test);
        }


        #region DFS Header Functions
        /// <summary>
        /// Depth-first walk of the visual tree that lists each Control before its descendants. The
        /// walk goes through non-Control elements such as panels and borders, and into control
        /// templates, so nested and template-internal controls are included as well.
        /// </summary>
        private IList<System.Windows.Controls.Control> GetChildControls(DependencyObject parent)
        {
            var controls = new List<System.Windows.Controls.Control>();
            // See how many children the Parent Control has
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                // See what the control is at the specified location, using VisualTreeHelpers
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                System.Windows.Controls.Control childControl = child as System.Windows.Controls.Control;

                // See if the control is a System.Windows.Control
                if (childControl != null)
                {
                    // Add the control to the list
                    controls.Add(childControl);
                }
                // The recursion runs for every child, not only Controls, because settings controls
                // usually sit inside layout panels that are not Controls.
                controls.AddRange(GetChildControls(child));
            }
            return controls;
        }
        #endregion

        private void LoadSettings()
        {
            // Once a load has completed, later shows keep what the controls currently hold instead
            // of reading the server again.
            if (_loadedSettings) return;
            // The request uses the current session's access point, token and instance id.
            user.MetaResult settingsList = ClientPolicySettings.GetServerAgentPolicySettings(CurrentSession.AccessPoint, CurrentSession.SessionToken, CurrentSession.InstanceId);
            // An empty response leaves every control as it is and leaves _loadedSettings false, so
            // the next show tries again.
            if (settingsList == null) return;
            if (settingsList.MetaList == null) return;
            // Stays empty unless the server returns a non-empty value for a setting whose name
            // starts with OpenDriveUponStart; the default below depends on this.
            string OpenDriveUponStartValue = "";
            foreach (System.Windows.Controls.Control c in GetChildControls(AllSettingsPanel))
            {
                // Untagged controls, including template internals picked up by the tree walk, are
                // skipped here.
                bool hasTag = (c.Tag != null && c.Tag.ToString().Trim() != "");
                if (hasTag)
                {
                    // The type comparison is exact, so controls of a class derived from CheckBox,
                    // ComboBox or TextBox are not filled.
                    bool isCheckbox = (c.GetType() == typeof(CheckBox));
                    bool isCombobox = (c.GetType() == typeof(ComboBox));
                    bool isTextbox = (c.GetType() == typeof(TextBox));
                    bool isTargetType = (isCheckbox || isCombobox || isTextbox);
                    if (isTargetType)
                    {
                        // Every control scans the whole list. If the list holds a name twice, the
                        // later entry wins, because each match is applied.
                        foreach (user.NamedValue v in settingsList.MetaList)
                        {
                            string tag = c.Tag.ToString();
                            // Drops the "\n" validation suffix in the same way SaveTextSetting
                            // does, so the lookup uses the bare setting name.
                            if (tag.Contains("\\n")) tag = tag.Substring(0, tag.IndexOf("\\n"));
                            // The match ignores case: a server name "cachedirectory" fills a
                            // control tagged "CacheDirectory".
                            if (v.Name.Equals(tag, StringComparison.CurrentCultureIgnoreCase))
                            {
                                if (v.Name.StartsWith("OpenDriveUponStart", StringComparison.CurrentCultureIgnoreCase)) OpenDriveUponStartValue = v.Value;
                                ///special treatment for the 3 types: checkbox, combobox, textbox

                                if (isCheckbox)
                                {
                                    CheckBox thisCheckBox = c as CheckBox;
                                    if (thisCheckBox != null)
                                    {
                                        try
                                        {
                                            // Convert.ToBoolean accepts "true" or "false" in any
                                            // case, and a null string gives false. A value such as
                                            // "1" throws FormatException, which is traced, and the
                                            // checkbox keeps its prior state.
                                            thisCheckBox.IsChecked = Convert.ToBoolean(v.Value);
                                        }
                                        catch (FormatException ex)
                                        {
                                            GTrace.TraceI("[LoadSettings]failed:" + ex.ToString());
                                        }
                                    }
                                }
                                else if (isCombobox)
                                {
                                    ComboBox thisComboBox = c as ComboBox;
                                    if (thisComboBox != null)
                                    {
                                        try
                                        {
                                            // The server value is matched through the ComboBox's
                                            // SelectedValue, which compares against each item's
                                            // selected-value path.
                                            thisComboBox.SelectedValue = v.Value;
                                        }
                                        catch (Exception ex)
                                        {
                                            GTrace.TraceI("[LoadSettings]failed:" + ex.ToString());
                                        }
                                    }
                                }
                                else if (isTextbox)
                                {
                                    TextBox thisTextBox = c as TextBox;
                                    if (thisTextBox != null)
                                    {
                                        // Text is set exactly as received; the continue only moves
                                        // on to the next setting in the list.
                                        thisTextBox.Text = v.Value;
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // When the server sends no value for OpenDriveUponStart, only the checkbox here is
            // ticked.
            if (String.IsNullOrEmpty(OpenDriveUponStartValue)) Chk_OpenDriveOnStart.IsChecked = true;
            ///special settings - some common settings need to trigger immediate settings actions
            ToggleSyncThrottleControls(null, null);
            ToggleScheduledSyncControls(null, null);
            // Marked loaded only after the whole pass, so an early return above leaves the flag
            // false.
            _loadedSettings = true;
        }
    }
}
