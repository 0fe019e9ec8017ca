/*
 * Shows a confirmation dialog page and sends the user's choice back to the client. The page is set
 * up in one of two ways: from a packed parameter string in ClientSettings.Target
 * (DecodeParameter), or from an explicit title, message, flag and setting name (ConfigUI). Both
 * constructors first style and localize the page with default labels, then let the chosen path
 * overwrite the labels and button visibility. Each button click sends one
 * CLIENT_CMD_MSGDLG_RIGHT_BUTTON_CLICK command carrying the session id, a button code and the
 * checkbox state, then closes the main window.
 */
using System.Windows.Controls;
using PelleNex;
using System.Windows;
using System;
using GladWinCoreLib;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for ConfirmPage.xaml
    /// </summary>
    public partial class ConfirmPage : Page
    {
        public int mResult = 0;

        /// <summary>
        /// Dialog styles chosen by the flag argument or the second parameter field; only OK and
        /// DISCARD get their own button layouts, and every other value falls to the two-button
        /// layout.
        /// </summary>
        const int CYNOTIA_MSG_OK = 0;
        const int CYNOTIA_MSG_OKCANCEL = 1;
        const int CYNOTIA_MSG_YESNO = 2;
        const int CYNOTIA_MSG_DISCARD = 3;
        MainWindow mMain;
        /// <summary>
        /// Session id taken from the first parameter field; it prefixes every reply the button
        /// handlers send.
        /// </summary>
        string mSessionId;
        bool mModal = false;
        public ConfirmPage(MainWindow m)
        {
            mMain = m;
            InitializeComponent();
            this.BrandPage();
            // Localizing must run before DecodeParameter, because it sets default labels that the
            // decoded values then overwrite; in the other order the decoded labels would be
            // replaced by the defaults.
            this.LocalizePage();
            DecodeParameter();
        }

        public ConfirmPage(MainWindow m, string Title, string Msg, int flag, string SettingName)
        {
            mMain = m;
            mModal = true;
            InitializeComponent();
            this.BrandPage();
            this.LocalizePage();
            // ConfigUI replaces the default Yes/No labels with Ok/Cancel or conflict labels,
            // depending on flag.
            ConfigUI(Title, Msg, flag, SettingName);
        }
        void ConfigUI(string Title, string Msg, int flag, string SettingName)
        {
            GTrace.TraceI("[confirm]DecodeParameter:" + ClientSettings.Target);
            try
            {
                // These two setting names hide the don't-show-again checkbox; any other name, null
                // included, shows it.
                if (SettingName == "DelNotAllower" || SettingName == "AlwaysShow")
                    DoNShow.Visibility = System.Windows.Visibility.Hidden;
                else
                    DoNShow.Visibility = System.Windows.Visibility.Visible;

                ConfirmSubject.Content = Title;
                ConfirmText.Text = Msg;

                // OK style shows a single Ok button and keeps No and Save As hidden.
                if (flag == CYNOTIA_MSG_OK)
                {
                    YesBtn.Content = BrandingMgrWin.GetUIString("Ok", IDS_UNIFIED.IDS_DEFAULT_UNIFIED__OK);
                    NoBtn.Content = BrandingMgrWin.GetUIString("Cancel", IDS_UNIFIED.IDS_DEFAULT_UNIFIED__Cancel);
                    SaveAsBtn.Content = BrandingMgrWin.GetUIString("Save as new file", IDS_WEB.IDS_WEB_DOCUMENT__SAVE_AS_NEW_FILE);
                    YesBtn.Visibility = System.Windows.Visibility.Visible;
                    NoBtn.Visibility = System.Windows.Visibility.Hidden;
                    SaveAsBtn.Visibility = System.Windows.Visibility.Hidden;
                }
                else if (flag == CYNOTIA_MSG_DISCARD)
                {
                    // DISCARD style does not use the title and message slots directly; it builds a
                    // conflict notice that embeds Title and Msg as its second and third paragraphs
                    // and shows all three buttons.
                    ConfirmSubject.Content = BrandingMgrWin.GetUIString("Conflict Detected", IDS_DOCUMENT.IDS_DOCUMENT_CONLICT__CONFLICT_TITLE);
                    ConfirmText.Text = BrandingMgrWin.GetUIString("The file you are saving was changed by others during the same period of time:", IDS_DOCUMENT.IDS_DOCUMENT_CONLICT__FILE_CHANGES) + "\n\n" + Title
                        + "\n\n" + Msg 
                        + "\n\n" + BrandingMgrWin.GetUIString("Please choose how you want to proceed.", IDS_DOCUMENT.IDS_DOCUMENT_CONLICT__PLEASE_CHOOSE)
                        + "\n" + BrandingMgrWin.GetUIString("Discard: Abort file saving and revert to the latest version made by others.", IDS_DOCUMENT.IDS_DOCUMENT_CONLICT__DISCARD_HELP);
                    
                    YesBtn.Content = BrandingMgrWin.GetUIString("Overwrite", IDS_WEB.IDS_WEB_DOCUMENT__OVERWRITE);
                    NoBtn.Content = BrandingMgrWin.GetUIString("Discard", IDS_WEB.IDS_WEB_DOCUMENT__DISCARD);
                    SaveAsBtn.Content = BrandingMgrWin.GetUIString("Save as a New File", IDS_WEB.IDS_WEB_DOCUMENT__SAVE_AS_NEW_FILE);
                    YesBtn.Visibility = System.Windows.Visibility.Visible;
                    NoBtn.Visibility = System.Windows.Visibility.Visible;
                    SaveAsBtn.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // OKCANCEL, YESNO and any unknown flag all get Ok and Cancel labels, with Save
                    // As hidden.
                    YesBtn.Content = BrandingMgrWin.GetUIString("Ok", IDS_UNIFIED.IDS_DEFAULT_UNIFIED__OK);
                    NoBtn.Content = BrandingMgrWin.GetUIString("Cancel", IDS_UNIFIED.IDS_DEFAULT_UNIFIED__Cancel);
                    SaveAsBtn.Content = BrandingMgrWin.GetUIString("Save as a New File", IDS_WEB.IDS_WEB_DOCUMENT__SAVE_AS_NEW_FILE);
                    YesBtn.Visibility = System.Windows.Visibility.Visible;
                    NoBtn.Visibility = System.Windows.Visibility.Visible;
                    SaveAsBtn.Visibility = System.Windows.Visibility.Hidden;
                } 
            }
            catch (Exception e)
            {
                // Exceptions are only traced, so the page keeps whatever labels and visibility
                // were set before the failure.
                GTrace.TraceI("[confirm]excep:" + e.Message + "," + e.StackTrace);
            }
        }

        void DecodeParameter()
        {
            GTrace.TraceI("[confirm]DecodeParameter:" + ClientSettings.Target);
            try
            {
                // Target is split on both '|' and newline, so either one separates fields. The
                // nine fields are: session id, flag, subject, text, three button labels, checkbox
                // label and checkbox switch. Example: s1|2|Save?|One^Two|Yes|No|Save|&Skip|0 gives
                // flag 2, a two-line text, checkbox label Skip and a hidden checkbox.
                string[] parms = ClientSettings.Target.Replace("|","\n").Split(new char[] { '\n' });
                int flag = 0;
                mSessionId = parms[0];
                // int.Parse throws on a non-numeric flag; the catch then leaves the subject, text
                // and labels at their localized defaults, with only mSessionId set.
                flag = int.Parse(parms[1]);
                // '^' stands for a line break inside the subject and text, because newline is
                // already used as the field separator.
                ConfirmSubject.Content = parms[2].Replace("^","\n");
                ConfirmText.Text = parms[3].Replace("^", "\n");
                YesBtn.Content = parms[4];
                NoBtn.Content = parms[5];
                SaveAsBtn.Content = parms[6];
                // A leading '&' on the checkbox label is dropped before display.
                if (parms[7].StartsWith("&"))
                    DoNShow.Content = parms[7].Substring(1);
                else
                    DoNShow.Content = parms[7];
                // Only exactly "0" hides the checkbox; any other value shows it.
                if (parms[8] == "0")
                    DoNShow.Visibility = System.Windows.Visibility.Hidden;
                else
                    DoNShow.Visibility = System.Windows.Visibility.Visible;

                // Same visibility rules as ConfigUI, but here the labels come from the decoded
                // fields, not from localized strings.
                if (flag == CYNOTIA_MSG_OK)
                {
                    YesBtn.Visibility = System.Windows.Visibility.Visible;
                    NoBtn.Visibility = System.Windows.Visibility.Hidden;
                    SaveAsBtn.Visibility = System.Windows.Visibility.Hidden;
                }
                else if (flag == CYNOTIA_MSG_DISCARD)
                {
                    YesBtn.Visibility = System.Windows.Visibility.Visible;
                    NoBtn.Visibility = System.Windows.Visibility.Visible;
                    SaveAsBtn.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    YesBtn.Visibility = System.Windows.Visibility.Visible;
                    NoBtn.Visibility = System.Windows.Visibility.Visible;
                    SaveAsBtn.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            catch (Exception e)
            {
                GTrace.TraceI("[confirm]excep:" + e.Message + "," + e.StackTrace);
            }
        }

        void BrandPage()
        {
            BrandingMgr.StylePrimaryButton(this.YesBtn);
            BrandingMgr.StyleSecondaryButton(this.NoBtn);
            BrandingMgr.StyleSecondaryButton(this.SaveAsBtn);
            this.ConfirmSubject.Foreground = new System.Windows.Media.SolidColorBrush(BrandingMgr.GetColor(250));
            this.ConfirmText.Foreground = new System.Windows.Media.SolidColorBrush(BrandingMgr.GetColor(230));
        }
        void LocalizePage()
        {
            this.DoNShow.Content = BrandingMgrWin.GetUIString("Don't show this window next time", IDS_WEB.IDS_WEB_DOCUMENT__UNIFIED_DO_NOT_SHOW_IT);
            this.YesBtn.Content = BrandingMgrWin.GetUIString("Yes", IDS_WEB.IDS_WEB_DOCUMENT__UNIFIED_YES);
            this.NoBtn.Content = BrandingMgrWin.GetUIString("No", IDS_WEB.IDS_WEB_DOCUMENT__UNIFIED_NO);

            this.SaveAsBtn.Content = BrandingMgrWin.GetUIString("Save as new file", IDS_WEB.IDS_WEB_DOCUMENT__UNIFIED_SAVE_AS_NEW_FILE);
        }

        /// <summary>
        /// Gives the third reply field: a newline followed by 1 when the box is checked, or by 0
        /// when it is unchecked or indeterminate (IsChecked null).
        /// </summary>
        string SettingCheck()
        {
            if (this.DoNShow.IsChecked.HasValue && this.DoNShow.IsChecked.Value)
                return "\n1";
            else
                return "\n0";
        }

        /// <summary>
        /// The reply is the session id, button code 1 and the checkbox state on separate lines. For
        /// example, session s1 with the box unchecked sends s1, 1 and 0 on three lines.
        /// </summary>
        private void YesBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowsClientControl.ExecuteClientCmd(ClientCmd.CLIENT_CMD_MSGDLG_RIGHT_BUTTON_CLICK, mSessionId
                + "\n1" + SettingCheck());
            mMain.OnClose();            
        }

        /// <summary>
        /// No sends button code 2 in the same three-line reply format.
        /// </summary>
        private void NoBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowsClientControl.ExecuteClientCmd(ClientCmd.CLIENT_CMD_MSGDLG_RIGHT_BUTTON_CLICK, mSessionId 
                + "\n2" + SettingCheck());
            mMain.OnClose();
        }

        /// <summary>
        /// Save As sends button code 7 in the same three-line reply format.
        /// </summary>
        private void SaveAsBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowsClientControl.ExecuteClientCmd(ClientCmd.CLIENT_CMD_MSGDLG_RIGHT_BUTTON_CLICK, mSessionId 
                + "\n7" + SettingCheck());

            mMain.OnClose();
        }
    }
}
