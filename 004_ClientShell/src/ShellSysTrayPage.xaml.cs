/*
 * Drives the tray pop-up page of the desktop client. It brands and localizes its controls and
 * shows user, quota and cache details. It lists recent file changes and polls the combined sync
 * state to show progress and the Pause, Resume or Retry controls. The constructor runs BrandPage,
 * LocalizePage, LoadRecentFileList and LoadSysStatus in that order, because LoadRecentFileList
 * reads the operations dictionary that LocalizePage fills. Info_Click, Recent_Click and
 * Taskman_Click switch between three panels (info, recent files, task status) that share one area.
 * The status timer is started by Taskman_Click and OnAfterPageShow, and stopped by Info_Click,
 * Recent_Click and OnBeforePageHide.
 */
using GladWinCoreLib;
using PelleNex;

using System.Collections.Generic;
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows;

using System.Windows.Media;

using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Documents;
using System.Text;


namespace ClientShell
{
    /// <summary>
    /// Interaction logic for ShellSysTrayPage.xaml
    /// </summary>
    public partial class ShellSysTrayPage : Page, MMCPageInterface
    {
        /// <summary>
        /// Host window: BrandPage sets its title, and most handlers call HideWindow on it once
        /// their action is launched.
        /// </summary>
        StylessWindow mMain = null;
        /// <summary>
        /// Polls sync status through dispatcherTimer_Tick. It is created at the end of the
        /// constructor, so it is still null if the constructor's LoadRecentFileList falls through
        /// to Taskman_Click; the null check in Taskman_Click covers that case.
        /// </summary>
        DispatcherTimer mDispatcherTimer; //reference to our DispatcherTimer object

        /// <summary>
        /// The setup steps share one try, so a failure is logged and the page is still built. The
        /// timer is created after that try with a 3-second interval but is not started here;
        /// OnAfterPageShow or a later Taskman_Click starts it.
        /// </summary>
        public ShellSysTrayPage(StylessWindow mw)
        {
            // These brush properties are filled before InitializeComponent. In dark mode BrandPage
            // later replaces the text, background and header brushes.
            this.dynamicIconColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ClientOSEnv.IconColor));
            this.dynamicTextColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x28, 0x28, 0x28));
            this.dynamicBackgroundColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xff, 0xff, 0xff));
            this.dynamicHeaderBackgroundColor = new SolidColorBrush(BrandingMgr.GetColor(32));
            InitializeComponent();

            mMain = mw;
            // The DataContext is the shared style context, not this page instance.
            this.DataContext = MMCStyleBase.StyleContext;

            GTrace.TraceI("Systray");

            // Order matters: LocalizePage creates the operations dictionary that
            // LoadRecentFileList reads. An exception in any step skips every step after it.
            try
            {
                BrandPage();
                LocalizePage();

                //Load the status, 
                //load the recently accessed files
                LoadRecentFileList();
                LoadSysStatus();
            }
            catch (System.Exception ex)
            {
                GTrace.TraceI("Systray, excep:" + ex.Message + "," + ex.StackTrace);
            }
            // The tick handler only refreshes sync state. SetSyncStatus later moves the interval
            // between 1 and 5 seconds depending on the state it receives.
            mDispatcherTimer = new DispatcherTimer();
            mDispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
        }

        /// <summary>
        /// DispatcherTimer ticks run on the dispatcher thread. Errors are logged here instead of
        /// escaping the timer callback, so one failed poll only costs one refresh.
        /// </summary>
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                LoadSyncStatus();
            }
            catch (System.Exception ex)
            {
                GTrace.TraceI("Systray, excep2:" + ex.Message + "," + ex.StackTrace);
            }
        }

        /// <summary>
        /// Localized tooltip texts, looked up again on every read.
        /// </summary>
        public static String OpenFileTip { get { return BrandingMgrWin.GetUIString("Open File", 579); } }
        public static String OpenContainerTip { get { return BrandingMgrWin.GetUIString("Open Container", 580); } }

        /// <summary>
        /// Applies branding colours, product name, web address, icons and client version to the
        /// controls, then picks a dark or light palette for the panels and the context menu. It is
        /// called from the constructor and again from OnAfterPageShow, so each assignment here must
        /// be safe to repeat; every call builds new brushes and new menu item styles.
        /// </summary>
        private void BrandPage()
        {
            this.TopBorder.BorderBrush = new SolidColorBrush(BrandingMgr.GetColor(64));

            BrandingMgr.StyleLinkButtonEx(OpenDrive);
            BrandingMgr.StyleLinkButtonEx(OpenMMC);
            BrandingMgr.StyleLinkButtonEx(OpenMenu);
            BrandingMgr.StyleLinkButtonEx(SearchBtn);
            BrandingMgr.StyleLinkButtonEx(Exit);
            BrandingMgr.StyleLinkButtonEx(Signout);
            BrandingMgr.StyleLinkButtonEx(Purge);
            BrandingMgr.StyleLinkButtonEx(ODrive);
            BrandingMgr.StyleLinkButtonEx(TaskMan);
            BrandingMgr.StyleLinkButtonEx(Recent);
            BrandingMgr.StyleLinkButtonEx(Info);
            // Pause, Resume and Retry get the primary button style; every other button here is
            // styled as a link.
            BrandingMgr.StylePrimaryButton(PauseBtn);
            BrandingMgr.StylePrimaryButton(ResumeBtn);
            BrandingMgr.StylePrimaryButton(RetryBtn);
            BrandingMgr.StyleLinkButtonEx(TaskMgrBtn);

            BrandingMgr.StyleLable(this.TotalTasks);
            BrandingMgr.StyleLable(this.ProcessedTasks);
            BrandingMgr.StyleLable(this.FailedTasksCount);
            this.SyncProgress.Foreground = new SolidColorBrush(BrandingMgr.MainColor);


            mMain.Title = BrandingMgrBase.ProductName;
            this.ProductName.Content = BrandingMgrBase.ProductName;
            this.ProductName.Foreground = new SolidColorBrush(BrandingMgr.MainColor);
            this.WebSite.Content = BrandingMgrBase.CompanyURL;
            this.WebSite.Foreground = new SolidColorBrush(BrandingMgr.GetColor(180));
            this.SyncStatus.Foreground = new SolidColorBrush(BrandingMgr.GetColor(240));
            this.SyncIcon.Foreground = new SolidColorBrush(BrandingMgr.MainColor);

            BrandingMgr.SetProductIcon(ProductIcon);
            BrandingMgr.StyleTextBox(SearchBox);
            this.DriveLabel.Foreground = new SolidColorBrush(BrandingMgr.MainColor);
            this.DriveLabel.Content = BrandingMgrBase.DriveLabel;
            BrandingMgr.SetDriveIcon(DriveIcon);

            this.TopPanel.Background = new SolidColorBrush(BrandingMgr.GetColor(32));
            this.SearchBox.BorderThickness = new Thickness(0, 0, 0, 1);
            this.SearchBox.BorderBrush = new SolidColorBrush(BrandingMgr.GetColor(180));

            // SearchBox gets focus within the page and SearchBtn becomes the default button, so
            // pressing Enter in the box runs Search_Click with the typed text.
            FocusManager.SetFocusedElement(this, SearchBox);
            this.SearchBtn.IsDefault = true;

            this.RecentFiles.BorderBrush = new SolidColorBrush(BrandingMgr.GetColor(128));
            this.RecentFiles.BorderThickness = new Thickness(0);

            this.ClientVersion.Content = ClientCtrl.ClientVer;
            this.ClientVersion.Foreground = new SolidColorBrush(BrandingMgr.GetColor(180));

            this.bottom.BorderBrush = (SolidColorBrush)(new BrushConverter().ConvertFrom("Transparent"));

            // Info starts highlighted. LoadRecentFileList and the tab handlers move or clear the
            // highlight later.
            this.Info.Background = new SolidColorBrush(BrandingMgr.GetColor(128));
            this.Recent.Background = Brushes.Transparent;
            this.TaskMan.Background = Brushes.Transparent;

            // The close glyph comes from an HTML character reference and is drawn in the button's
            // font.
            this.CloseBtn.Content = System.Net.WebUtility.HtmlDecode("&#xfb;");
            BrandingMgr.StyleLinkButtonEx(CloseBtn);

            // During construction LocalizePage and then LoadSysStatus overwrite this header. When
            // BrandPage runs again from OnAfterPageShow, this value stays until LoadSysStatus next
            // runs from Info_Click.
            if (!String.IsNullOrEmpty(BrandingMgrBase.DriveLabel))
                this.MOpenDrive.Header = BrandingMgrWin.GetUIString("Open", 311) + " " + BrandingMgrBase.DriveLabel;

            GTrace.TraceI("[msg]client version:" + ClientVersion.Content);

            // Dark mode: panels get the darker or darkest brushes, and each menu item gets a
            // darkest background, a darker hover colour and the lightest text.
            if (CommonUtils.IsWin10DarkMode())
            {
                TopPanel.Background = App.DarkModeDarker;
                bottompanel.Background = App.DarkModeDarker;
                MainGrid.Background = App.DarkModeDarkest;
                LogoPanel.Background = App.DarkModeDarkest;
                RecentFiles.Background = App.DarkModeDarkest;
                TaskPanel.Background = App.DarkModeDarkest;
                MyContextMenu.Background = App.DarkModeDarkest;
                MyContextMenu.BorderBrush = App.DarkModeDarkest;
                MyContextMenu.BorderThickness = new Thickness(0, 0, 0, 0);

                // The items are passed by ref only because SetMenuItemStyles declares a ref
                // parameter; the method changes properties of the item and does not replace the
                // field.
                SetMenuItemStyles(ref MOpenDrive, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MOpenMMC, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MOpenBackup, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MOpenWeb, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MOpenSearch, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MTogglePauseSync, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MForceSync, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MPurgeCache, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MRecentFiles, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MSyncStatus, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MOpenTaskMgr, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MEnableTrace, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MSignout, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MExit, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);
                SetMenuItemStyles(ref MAbout, App.DarkModeDarkest, App.DarkModeDarker, App.DarkModeLightest);

                this.ProductName.Foreground = App.DarkModeLightest;
                SearchBox.Foreground = App.DarkModeLightest;
                SearchBox.CaretBrush = App.DarkModeLightest;

                // These overwrite the brushes assigned in the constructor.
                this.dynamicTextColor = App.DarkModeLightest;
                this.dynamicBackgroundColor = App.DarkModeDarkest;
                this.dynamicHeaderBackgroundColor = App.DarkModeDarker;

                StorageQuotaLabel.Foreground = App.DarkModeLightest;
                StorageQuota.Foreground = App.DarkModeLightest;
                CacheSizeLabel.Foreground = App.DarkModeLightest;
                CacheSize.Foreground = App.DarkModeLightest;
                UserNameLabel.Foreground = App.DarkModeLightest;
                UserName.Foreground = App.DarkModeLightest;

                // Gives the panel that hosts the menu items the darker brush, on top of the
                // background set on the menu itself.
                ChangeMenuItemStackpanelBG(App.DarkModeDarker);
            }
            else
            {
                // Light mode: white menu with a 1-pixel #c8c8c8 border. Item text uses
                // App.DarkModeDarkest, and the border grey doubles as the hover colour.
                SolidColorBrush bgcolor = new SolidColorBrush(System.Windows.Media.Colors.White);
                SolidColorBrush bdcolor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c8c8c8"));
                MyContextMenu.Background = bgcolor;
                MyContextMenu.BorderBrush = bdcolor;
                MyContextMenu.BorderThickness = new Thickness(1, 1, 1, 1);

                SetMenuItemStyles(ref MOpenDrive, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MOpenMMC, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MOpenBackup, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MOpenWeb, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MOpenSearch, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MTogglePauseSync, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MForceSync, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MPurgeCache, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MRecentFiles, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MSyncStatus, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MOpenTaskMgr, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MEnableTrace, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MSignout, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MExit, bgcolor, bdcolor, App.DarkModeDarkest);
                SetMenuItemStyles(ref MAbout, bgcolor, bdcolor, App.DarkModeDarkest);
            }

        }
        /// <summary>
        /// Replaces the context menu's ItemsPanel with a new template whose StackPanel has the
        /// given background. This drops any panel settings the menu had before. The assignment is
        /// the last step, so a failure is logged and leaves the menu as it was.
        /// </summary>
        private void ChangeMenuItemStackpanelBG(SolidColorBrush myColor)
        {
            try
            {
                ContextMenu cm = MyContextMenu;
                FrameworkElementFactory stackPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
                stackPanelFactory.SetValue(StackPanel.BackgroundProperty, myColor);
                ItemsPanelTemplate newItemsPanelTemplate = new ItemsPanelTemplate();
                newItemsPanelTemplate.VisualTree = stackPanelFactory;
                cm.ItemsPanel = newItemsPanelTemplate;
            }
            catch(Exception ex)
            {
                GTrace.TraceI("[Systray][ChangeMenuItemStackpanelBG]ex:" + ex.ToString());
            }

        }
        /// <summary>
        /// Sets the item's own background, border and text brushes. It then gives the item a new
        /// Style whose only trigger sets Background to bgColorAlt while the mouse is over it.
        /// Assigning the Style replaces any style the item had, and calling again repeats the whole
        /// setup.
        /// </summary>
        private void SetMenuItemStyles(ref MenuItem item, SolidColorBrush bgColor, SolidColorBrush bgColorAlt, SolidColorBrush ftColor)
        {
            item.Background = bgColor;
            item.BorderBrush = bgColor;
            item.Foreground = ftColor;
            Setter itemMouseOverColorSetter = new Setter();
            itemMouseOverColorSetter.Property = BackgroundProperty;
            itemMouseOverColorSetter.Value = bgColorAlt;
            Trigger itemMouseOverTrigger = new Trigger();
            itemMouseOverTrigger.Property = MenuItem.IsMouseOverProperty;
            itemMouseOverTrigger.Value = true;
            itemMouseOverTrigger.Setters.Add(itemMouseOverColorSetter);
            Style newStyle = new Style();
            newStyle.Triggers.Add(itemMouseOverTrigger);
            item.Style = newStyle;
        }

        /// <summary>
        /// Builds a TextBlock from two runs: s1 in the inherited foreground, then a space and s2 in
        /// gray, or dark gray in dark mode. Example: ("Purge Cache", "(12 MB)") shows "Purge Cache
        /// (12 MB)" with the size part dimmed.
        /// </summary>
        private TextBlock GetTwoColorTextBlock(string s1, string s2)
        {
            TextBlock txt = new TextBlock();

            SolidColorBrush textcolor = Brushes.Gray;
            if (CommonUtils.IsWin10DarkMode())
            {
                textcolor = Brushes.DarkGray;
            }
            Run str1 = new Run(s1);
            Run str2 = new Run(" " + s2);
            str2.Foreground = textcolor;
            txt.Inlines.Add(str1);
            txt.Inlines.Add(str2);
            return txt;
        }

        /// <summary>
        /// Fills labels, tooltips and menu headers from the UI string table; each lookup passes a
        /// fallback text and an id. It also refreshes the two toggle headers and builds the
        /// operations dictionary. Only the cache-size header and the dictionary are inside try
        /// blocks, so an exception anywhere else reaches the caller.
        /// </summary>
        private void LocalizePage()
        {
            this.SyncStatus.Content = BrandingMgrWin.GetUIString("Querying, please wait...", 122);

            this.RecentTipHeader.Text = BrandingMgrWin.GetUIString("Recent Files", 248);
            this.RecentTipHint.Text = BrandingMgrWin.GetUIString("Files changed recently.", 249);

            this.InfoTipHeader.Text = BrandingMgrWin.GetUIString("Info", 135);
            this.InfoTipHint.Text = BrandingMgrWin.GetUIString("System Info.", 251);

            this.TaskTipHeader.Text = BrandingMgrWin.GetUIString("Task Manager", 52);
            this.TaskTiphint.Text = BrandingMgrWin.GetUIString("View Sync Task Status.", 252);

            this.StorageQuotaLabel.Content = BrandingMgrWin.GetUIString("Storage Quota:", 308);

            this.CacheSizeLabel.Content = BrandingMgrWin.GetUIString("Cache Size:", 309);

            this.UserNameLabel.Content = BrandingMgrWin.GetUIString("User Name:", 276);

            //the context menu
            this.MOpenDrive.Header = BrandingMgrWin.GetUIString("Open Tallanor Drive", 298).Replace("(%c:)", "");
            this.MOpenMMC.Header = BrandingMgrWin.GetUIString("Management Console", 21);
            this.MOpenWeb.Header = BrandingMgrWin.GetUIString("Web Portal", 178);
            this.MOpenSearch.Header = BrandingMgrWin.GetUIString("Search...", 231);

            this.MForceSync.Header = BrandingMgrWin.GetUIString("Force Sync All Offline Folders", 175);
            // Both toggle headers depend on live state, so they come from the same helpers that
            // LoadSyncStatus and OpenMenu_Click call.
            this.UpdatePauseSyncLabel();
            this.UpdateEnableTraceLabel();
            try
            {
                // Cache size is kept in two counters. The high one is shifted into the upper 32
                // bits and OR-ed with the low one. Example: high 1 and low 512 give 4294967808
                // bytes.
                long dataS = (long)PelleNex.TraceCounter.GetCounter(PelleNex.CommonDefs.CYNOTIA_CACHE_SIZE_HI) << 32 | PelleNex.TraceCounter.GetCounter(PelleNex.CommonDefs.CYNOTIA_CACHE_SIZE_LOW);
                String stringS = CommonUtilsShared.FormatBytes(dataS);
                // The header shows the formatted size dimmed after the label. If reading or
                // formatting fails, the plain localized label is used instead.
                this.MPurgeCache.Header = GetTwoColorTextBlock(BrandingMgrWin.GetUIString("Purge Cache", 236), "(" + stringS + ")");
            }
            catch (System.Exception) { this.MPurgeCache.Header = BrandingMgrWin.GetUIString("Purge Cache", 236); }
            this.MSignout.Header = BrandingMgrWin.GetUIString("Sign Out", 22);

            this.MExit.Header = BrandingMgrWin.GetUIString("Exit", 23);
            // The version is appended only when it is known. The "Version:" string is trimmed
            // because a single space is added explicitly before the number.
            if (!String.IsNullOrEmpty(ClientCtrl.ClientVer))
            {
                this.MAbout.Header = GetTwoColorTextBlock(BrandingMgrWin.GetUIString("About", 65), "(" + BrandingMgrWin.GetUIString("Version:", 58).Trim() + " " + ClientCtrl.ClientVer + ")");
            }
            else
            {
                this.MAbout.Header = BrandingMgrWin.GetUIString("About", 65);
            }
            this.MSyncStatus.Header = BrandingMgrWin.GetUIString("Sync Status", 359);
            this.MRecentFiles.Header = BrandingMgrWin.GetUIString("Recent Files", 248);

            this.DrvTipHeader.Text = BrandingMgrWin.GetUIString("Open Drive", 314);
            this.DrvTipHint.Text = BrandingMgrWin.GetUIString("Explore the drive.", 254);
            this.MMCTipHeader.Text = BrandingMgrWin.GetUIString("Management Console", 21);
            this.MMCTipHint.Text = BrandingMgrWin.GetUIString("Open Management Console.", 253);


            this.StorageDetailsToolTip.Text = BrandingMgrWin.GetUIString("Storage Details", 315);
            this.StorageDetailsToolTipHelp.Text = BrandingMgrWin.GetUIString("View storage used details.", 316);
            this.PurgeToolTip.Text = BrandingMgrWin.GetUIString("Purge",317);
            this.PurgeToolTipHelp.Text = BrandingMgrWin.GetUIString("Purge local cache.", 318);
            // RecentTipHint was already set above with another id; this later assignment is the
            // one that remains.
            this.RecentTipHint.Text = BrandingMgrWin.GetUIString("Files changed recently.", 320);
            this.SignOutToolTip.Text = BrandingMgrWin.GetUIString("Sign Out", 22);
            this.SignOutToolTipHelp.Text = BrandingMgrWin.GetUIString("Sign out from current account.", 313);

            this.SearchToolTip.Text = BrandingMgrWin.GetUIString("Search",270);
            this.SearchToolTipHelp.Text = BrandingMgrWin.GetUIString("Seach for a file on the cloud.", 280);
            this.OpenMenuToolTip.Text = BrandingMgrWin.GetUIString("Menu", 285);
            this.OpenMenuToolTipHelp.Text = BrandingMgrWin.GetUIString("Open additional options.", 331);

            this.ExitTipHeader.Text = BrandingMgrWin.GetUIString("Exit", 306);
            this.ExitTipHint.Text = BrandingMgrWin.GetUIString("Shut down the windows client.", 300);

            //add dictionary for rcent changes
            try
            {
                // Maps the operation keys of recent-change items to localized verbs; "by" and "in"
                // are the connector words LoadRecentFileList puts around the operator and the
                // folder. A new dictionary is built on every call. A repeated key would make Add
                // throw, and the catch would only log it.
                operations = new Dictionary<string, string>();
                operations.Add("rename", BrandingMgrWin.GetUIString("Renamed", 703));
                operations.Add("updatefile", BrandingMgrWin.GetUIString("Updated", 704));
                operations.Add("deletefile", BrandingMgrWin.GetUIString("Deleted", 705));
                operations.Add("createdir", BrandingMgrWin.GetUIString("Created Folder", 706));
                operations.Add("accessfile", BrandingMgrWin.GetUIString("Accessed", 707));
                operations.Add("addcomment", BrandingMgrWin.GetUIString("Added Comment", 708));
                operations.Add("updatedescription", BrandingMgrWin.GetUIString("Updated Description", 709));
                operations.Add("updateteamfolder", BrandingMgrWin.GetUIString("Updated Folder", 710));
                operations.Add("setperm", BrandingMgrWin.GetUIString("Updated Permissions", 711));
                operations.Add("purge", BrandingMgrWin.GetUIString("Purged", 712));
                operations.Add("by", BrandingMgrWin.GetUIString("by", 713));
                operations.Add("in", BrandingMgrWin.GetUIString("in", 714));
            }
            catch(Exception ex)
            {
                GTrace.TraceI("[Systray][LocalizePage]ex:" + ex.Message);
            }
        }


        /// <summary>
        /// Looks up the UI string, then replaces the fixed cloud name literal inside it with
        /// BrandingMgrBase.ProductName.
        /// </summary>
        private string CorrectLable(string s, int CloudId)
        {
            s = BrandingMgrWin.GetUIString(s, CloudId);
            return s.Replace("Tallanor Cloud", PelleNex.BrandingMgrBase.ProductName);
        }
        //Load status from the client
        private void SetSyncStatus(int TotalSub, int Progress, int ECount, int Failed, SyncTaskStatus ss, List<SubTask> sts)
        {

            // First hides every status control, then the switch reveals only the controls for the
            // given state and sets the polling interval: 1 s while Ongoing, 5 s on Error, 3 s
            // otherwise. A state the switch does not list leaves everything hidden and the
            // interval unchanged. This method runs through Dispatcher.BeginInvoke from
            // LoadSyncStatus.
            try
            {
                this.SyncIcon.Visibility = Visibility.Hidden;
                this.PauseBtn.Visibility = Visibility.Hidden;
                this.ResumeBtn.Visibility = Visibility.Hidden;
                this.RetryBtn.Visibility = Visibility.Hidden;
                this.FailedTasks.Visibility = Visibility.Hidden;
                this.RunningInfo.Visibility = Visibility.Hidden;

                switch (ss)
                {
                    case SyncTaskStatus.Waiting:
                        this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#x156;");
                        this.SyncIcon.Visibility = Visibility.Visible;

                        this.PauseBtn.Visibility = Visibility.Visible; //waiting we show pause

                        // With zero subtasks, Waiting shows the same text as Complete.
                        if (TotalSub == 0)
                            this.SyncStatus.Content = BrandingMgrWin.GetUIString("All data has been synced.", 702);
                        else this.SyncStatus.Content = BrandingMgrWin.GetUIString("Sync is pending (%d subtasks remaining)", 30).Replace("%d", "" + TotalSub);

                        // Each interval change has its own empty catch, so a failure there never
                        // reaches the outer handler's log.
                        try
                        {
                            //slow down polling
                            this.mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                        }
                        catch (System.Exception) { }
                        break;
                    case SyncTaskStatus.Ongoing:
                        this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#x153;");
                        this.SyncIcon.Visibility = Visibility.Visible;

                        this.PauseBtn.Visibility = Visibility.Visible;

                        if (TotalSub != 0)
                        {
                            // ECount counts as ECount/10000 of one subtask on top of the finished
                            // ones. Example: Progress 3, ECount 5000, TotalSub 10 give 35000 * 100
                            // / 100000 = 35 percent.
                            double data = Progress * 10000.00 + ECount;
                            double total = TotalSub * 10000.00;
                            double dProgress = data * 100 / total;
                            // Capped so the bar never reads 100 while still Ongoing: 10 of 10
                            // gives 100, which becomes 99.9, and the int cast makes it 99.
                            if (dProgress > 99.9) dProgress = 99.9;
                            int percentage = (int)(dProgress);

                            this.SyncProgress.Value = percentage;

                            // Once a count is known, the progress block replaces the icon and
                            // shows processed, total and failed counts; SyncStatus keeps the text
                            // it last had.
                            this.SyncIcon.Visibility = Visibility.Hidden;
                            this.RunningInfo.Visibility = Visibility.Visible;

                            this.ProcessedTasks.Content = Progress;
                            this.TotalTasks.Content = TotalSub;
                            this.FailedTasksCount.Content = Failed;
                        }
                        else
                        {
                            // This branch runs only when TotalSub is 0, so the count shown here is
                            // always 0.
                            this.SyncStatus.Content = BrandingMgrWin.GetUIString("Syncing (%d items)", 32).Replace("%d", "" + TotalSub);
                        }

                        try
                        {
                            // Polls every second while work is running.
                            this.mDispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                        }
                        catch (System.Exception) { }
                        break;
                    case SyncTaskStatus.Paused:
                        this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#x155;");
                        this.SyncIcon.Visibility = Visibility.Visible;

                        this.ResumeBtn.Visibility = Visibility.Visible; //resume only

                        this.SyncStatus.Content = BrandingMgrWin.GetUIString("Sync is paused (%d subtasks remaining)", 29).Replace("%d", "" + TotalSub);

                        try
                        {
                            this.mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                        }
                        catch (System.Exception) { }
                        break;
                    // Retry is offered. When failed subtasks are listed, the failed-task list
                    // replaces the icon; with no entries, the icon is shown alone. Polling slows
                    // to 5 seconds.
                    case SyncTaskStatus.Error:
                        this.RetryBtn.Visibility = Visibility.Visible; //show retry

                        this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#x154;");
                        this.SyncStatus.Content = BrandingMgrWin.GetUIString("Sync failed (%d subtasks remaining)", 31).Replace("%d", "" + TotalSub);

                        if (sts == null || sts.Count == 0)
                        {
                            this.SyncIcon.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.FailedTasks.ItemsSource = sts;
                            this.FailedTasks.Visibility = Visibility.Visible;
                        }

                        try
                        {
                            this.mDispatcherTimer.Interval = new TimeSpan(0, 0, 5);
                        }
                        catch (System.Exception) { }
                        break;
                    // Complete shows the same "all synced" text as an empty Waiting state and
                    // still offers Pause.
                    case SyncTaskStatus.Complete:
                        this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#xF9;");
                        this.PauseBtn.Visibility = Visibility.Visible; //waiting we show pause
                        this.SyncIcon.Visibility = Visibility.Visible;
                        this.SyncStatus.Content = BrandingMgrWin.GetUIString("All data has been synced.", 702);

                        try
                        {
                            this.mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                        }
                        catch (System.Exception) { }
                        break;
                }
            }
            catch (System.Exception ex)
            {
                GTrace.TraceI("[Systray][OnRecvSync]" + ex.Message + "," + ex.StackTrace);
            }
        }
        /// <summary>
        /// Reads the combined task state and counts through ref arguments, and fetches failed
        /// subtasks only for the Error state. It then queues SetSyncStatus at Background priority
        /// on the application dispatcher, so the controls update after pending higher-priority
        /// work. The two toggle headers are rebuilt at once, before that queued update runs.
        /// Callers are the timer, Taskman_Click and the Pause and Resume buttons.
        /// </summary>
        private void LoadSyncStatus()
        {
            int TotalSub = 0;
            int Progress = 0;
            int ECount = 0;
            int Failed = 0;
            int iSSType = 0;


            List<SubTask> sts = null;

            TaskScheduler.GetCombinedTaskStateEx(ref iSSType, ref TotalSub, ref Progress, ref ECount, ref Failed);
            // The integer state is cast straight to SyncTaskStatus. A value the enum does not name
            // falls through the switch in SetSyncStatus.
            SyncTaskStatus ss = (SyncTaskStatus)iSSType;
            if (ss == PelleNex.SyncTaskStatus.Error)
                sts = SubTaskMgr.GetSystemFailedTasks();

            // The delegate captures these locals; none of them change after this point.
            Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(delegate ()
                {
                    SetSyncStatus(TotalSub, Progress, ECount, Failed, ss, sts);
                }));

            UpdatePauseSyncLabel();
            UpdateEnableTraceLabel();
        }
        /// <summary>
        /// Rebuilds the pause menu header from TraceCounter.CYNOTIA_IS_FORCE_OFFLINE. When set, the
        /// header is a glyph in the icon font resource plus the paused text; otherwise it is just
        /// the pause text. Tag records which of the two is shown. FindResource throws if the font
        /// resource key is not found.
        /// </summary>
        private void UpdatePauseSyncLabel()
        {
            StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal };

            if (TraceCounter.CYNOTIA_IS_FORCE_OFFLINE)
            {
                TextBlock txtIcon = new TextBlock { Text = "ŕ", FontFamily = (FontFamily)FindResource("TallanorFont"), FontSize = 16, Margin = new Thickness(0, 0, 5, 0) }; ;
                TextBlock txtContent = new TextBlock { Text = BrandingMgrWin.GetUIString("Syncing Paused", 42) };
                sp.Children.Add(txtIcon);
                sp.Children.Add(txtContent);
                MTogglePauseSync.Tag = "paused";
            }
            else
            {
                TextBlock txtContent = new TextBlock { Text = BrandingMgrWin.GetUIString("Pause Sync", 24) };
                sp.Children.Add(txtContent);
                MTogglePauseSync.Tag = "running";
            }
            this.MTogglePauseSync.Header = sp;
        }
        /// <summary>
        /// Same pattern for tracing. A trace level above 50 counts as on: 51 shows the glyph and
        /// the disable text, while 50 shows only the enable text.
        /// </summary>
        private void UpdateEnableTraceLabel()
        {
            StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal };
            if(TraceCounter.GetTraceLevel() > 50)
            {
                TextBlock txtIcon = new TextBlock { Text = "¿", FontFamily = (FontFamily)FindResource("TallanorFont"), FontSize = 16, Margin = new Thickness(0, 0, 5, 0) }; ;
                TextBlock txtContent = new TextBlock { Text = BrandingMgrWin.GetUIString("Disable Debug Trace", 174) };
                sp.Children.Add(txtIcon);
                sp.Children.Add(txtContent);
                MEnableTrace.Tag = "tracing";
            }
            else
            {
                TextBlock txtContent = new TextBlock { Text = BrandingMgrWin.GetUIString("Enable Debug Trace", 173) };
                sp.Children.Add(txtContent);
                MEnableTrace.Tag = "nottracing";
            }
            this.MEnableTrace.Header = sp;
        }
        /// <summary>
        /// Fills the info panel and the settings-driven parts of the menu: drive entry, button
        /// positions, quota, user name, cache size, drive header, and the search and backup
        /// entries. It is called from the constructor and from Info_Click. One try covers
        /// everything, so an exception, such as a saved quota string that long.Parse rejects, skips
        /// all later updates and is only logged.
        /// </summary>
        private void LoadSysStatus()
        {
            GTrace.TraceI("[LoadSysStatus]");

            try
            {
                UpdatePauseSyncLabel();
                UpdateEnableTraceLabel();

                // The drive entries show only when the client reports a drive letter. They are
                // hidden again when MountShareDrive and HideHomeDrive are both true.
                if (!String.IsNullOrEmpty(TraceCounter.GetDriveLetter()))
                {
                    this.OpenDrive.Visibility = Visibility.Visible;
                    this.MOpenDrive.Visibility = Visibility.Visible;
                }
                else
                {
                    this.OpenDrive.Visibility = Visibility.Collapsed;
                    this.MOpenDrive.Visibility = Visibility.Collapsed;
                }

                Boolean noDrive = CYNOTIASettings.GetBoolean("MountShareDrive", false);
                Boolean noHomeDrive = CYNOTIASettings.GetBoolean("HideHomeDrive", false);
                if (noDrive && noHomeDrive)
                {
                    this.OpenDrive.Visibility = Visibility.Collapsed;
                    this.MOpenDrive.Visibility = Visibility.Collapsed;
                }

                // When the drive button is collapsed, the buttons to its right move left:
                // OpenMMC's left margin goes from 55 to 15 and Recent's from 101 to 55.
                if (this.OpenDrive.Visibility == Visibility.Collapsed)
                {
                    this.OpenMMC.Margin = new Thickness(15, 7, 0, 0);
                    this.Recent.Margin = new Thickness(55, 7, 0, 0);
                }
                else
                {
                    this.OpenMMC.Margin = new Thickness(55, 7, 0, 0);
                    this.Recent.Margin = new Thickness(101, 7, 0, 0);
                }

                //Quota
                if (CYNOTIASettings.GetBoolean("NoShowStorageQuota", false))
                {
                    this.StorageQuota.Visibility = Visibility.Hidden;
                    this.StorageQuotaLabel.Visibility = Visibility.Hidden;
                    this.ODrive.Visibility = Visibility.Hidden;
                }
                else
                {
                    // Both saved strings are parsed as long and formatted as byte counts. If
                    // either is missing, the quota text is empty; a quota of 0 shows usage over
                    // "Unlimited".
                    String s1 = CYNOTIASettings.GetString("SavedQuota");
                    String s2 = CYNOTIASettings.GetString("SavedQuotaUsed");
                    if (String.IsNullOrEmpty(s1) || String.IsNullOrEmpty(s2)) this.StorageQuota.Content = "";
                    else
                    {
                        long quota = long.Parse(s1);
                        long res = long.Parse(s2);


                        if (quota == 0) this.StorageQuota.Content = CommonUtilsShared.FormatBytes(res) + "/Unlimited";
                        else this.StorageQuota.Content = CommonUtilsShared.FormatBytes(res) + "/" + CommonUtilsShared.FormatBytes(quota);
                    }
                }

                //user name
                TextBlock textBlock = new TextBlock();
                textBlock.Text = ClientCtrl.SessionUserName;
                this.UserName.Content = textBlock;
                // A single underscore in a WPF menu header marks an access key, so each underscore
                // in the user name is doubled to show it literally.
                this.MSignout.Header = BrandingMgrWin.GetUIString("Sign out", 22) + " " + ClientCtrl.SessionUserName.Replace("_", "__");

                //cache size
                long data = (long)PelleNex.TraceCounter.GetCounter(PelleNex.CommonDefs.CYNOTIA_CACHE_SIZE_HI) << 32 | PelleNex.TraceCounter.GetCounter(PelleNex.CommonDefs.CYNOTIA_CACHE_SIZE_LOW);
                this.CacheSize.Content = FormatBytes(data);


                // With a brand drive label, the header is that label followed by the drive letter
                // in parentheses. Otherwise it is the localized Open text without its "(%c:)"
                // placeholder, then two spaces and the letter in parentheses.
                if (!String.IsNullOrEmpty(BrandingMgrBase.DriveLabel))
                    this.MOpenDrive.Header = BrandingMgrBase.DriveLabel + " (" + TraceCounter.GetDriveLetter() + ")";
                else
                    this.MOpenDrive.Header = BrandingMgrWin.GetUIString("Open", 20).Replace("(%c:)", "") + "  (" + TraceCounter.GetDriveLetter() + ")";

                // The drive tooltip reuses the final header text.
                DrvTipHeader.Text = this.MOpenDrive.Header.ToString();

                // DisableSearch hides the box, the button and the menu entry together; otherwise
                // all three are shown again.
                if (CYNOTIASettings.GetBoolean("DisableSearch", false))
                {
                    this.SearchBox.Visibility = Visibility.Collapsed;
                    this.SearchBtn.Visibility = Visibility.Collapsed;
                    this.MOpenSearch.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.SearchBox.Visibility = Visibility.Visible;
                    this.SearchBtn.Visibility = Visibility.Visible;
                    this.MOpenSearch.Visibility = Visibility.Visible;
                }

                if (CYNOTIASettings.GetBoolean("CloudBackupEnabled", false))
                {
                    this.MOpenBackup.Visibility = Visibility.Visible;
                }
                else
                {
                    this.MOpenBackup.Visibility = Visibility.Collapsed;
                }


            }
            catch (Exception ex)
            {
                PelleNex.GTrace.TraceI("[Systray][OnRecvStatus]" + ex.Message + "," + ex.StackTrace);
            }
        }
        /// <summary>
        /// Reads recent changes unless NoRecent is set. It rewrites each item's Operation into a
        /// localized phrase and its Operator into a short folder path for display, binds the list,
        /// then shows the recent panel or falls back to the task view. Items are changed in place,
        /// so Operator is read for the "by" part before it is overwritten with the folder.
        /// </summary>
        private void LoadRecentFileList()
        {
            List<RecentChangeItem> rcs = null;

            Boolean noRecent = CYNOTIASettings.GetBoolean("NoRecent", false);
            GTrace.TraceI("[Systray][LoadRecents]NoRecent setting:" + noRecent.ToString());

            if (!noRecent)
            {
                rcs = RecentItemsTable.GetRecentFiles();
            }

            // With NoRecent set (or no list read), the list is empty and the page falls through
            // to the task view below.
            if (rcs == null)
            {
                GTrace.TraceI("[Systray][LoadRecents]null");
                rcs = new List<RecentChangeItem>();
            }
            GTrace.TraceI("[Systray][LoadRecents]rcs.Count:" + rcs.Count.ToString());

            try {
                // Fallback connector words, used if the dictionary lacks these keys.
                String byString = "by";
                if (operations.ContainsKey("by"))
                {
                    byString = operations["by"];
                }
                String inString = "in";
                if (operations.ContainsKey("in"))
                {
                    inString = operations["in"];
                }
                foreach (RecentChangeItem change in rcs)
                {
                    // Unknown operation keys keep their raw text. Example: Operation "rename" with
                    // Operator "u1" becomes "Renamed by u1 in".
                    if (operations.ContainsKey(change.Operation))
                    {
                        change.Operation = operations[change.Operation];
                    }
                    // Operator "me" leaves out the by-part, giving for example "Updated in".
                    if (change.Operator != "me")
                    {
                        change.Operation = change.Operation + " " + byString + " " + change.Operator;
                    }
                    change.Operation = change.Operation + " " + inString;

                    // make path display
                    string dirSub = Path.GetDirectoryName(change.FullPath).Replace("\\", "/");
                    // cut off leading /
                    if (dirSub.StartsWith("/")) { dirSub = dirSub.Substring(1); }
                    if (dirSub == "")
                    {
                        dirSub = "/";
                    }
                    // use ... for long names
                    int maxlength = 45;
                    // Keeps the last 45 characters: a 50-character folder path gives start index 5
                    // and becomes "..." plus its final 45 characters.
                    if (dirSub.Length > maxlength)
                    {
                        int start = dirSub.Length - maxlength;
                        dirSub = "..." + dirSub.Substring(start);
                    }
                    // Operator is reused to carry the display folder.
                    change.Operator = dirSub;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[Systray][LocalizePage]ex2:" + ex.Message);
            }
            // The list is bound even if the rewriting loop stopped partway through.
            this.RecentFiles.ItemsSource = rcs;
            // The recent panel is shown only when there are items and NoRecent is off. Otherwise
            // the Recent tab is hidden and the task panel is opened; during construction this
            // happens before the timer exists.
            if (rcs.Count > 0 && !noRecent)
            {
                GTrace.TraceI("[Systray][LoadRecents]show recent");
                this.LogoPanel.Visibility = Visibility.Hidden;
                this.TaskPanel.Visibility = Visibility.Hidden;
                this.RecentFiles.Visibility = Visibility.Visible;
                this.Recent.Visibility = Visibility.Visible;

                this.Recent.Background = Brushes.Transparent;
                this.Info.Background = Brushes.Transparent;
                this.TaskMan.Background = Brushes.Transparent;
            }
            else
            {
                this.Recent.Visibility = Visibility.Hidden;
                Taskman_Click(null, null); //show the sync status page
            }
        }
        /// <summary>
        /// Refreshes the toggle headers and re-reads recent files only to decide whether the Recent
        /// Files menu entry is shown; the bound list is not reloaded here.
        /// </summary>
        private void OpenMenu_Click(object sender, RoutedEventArgs e)
        {
            UpdatePauseSyncLabel();
            UpdateEnableTraceLabel();

            List<RecentChangeItem> rcs = null;

            Boolean noRecent = CYNOTIASettings.GetBoolean("NoRecent", false);

            if (!noRecent)
            {
                rcs = RecentItemsTable.GetRecentFiles();
            }

            if ((rcs == null) || (rcs.Count <= 0))
                this.MRecentFiles.Visibility = Visibility.Collapsed;
            else this.MRecentFiles.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Shows the info panel and refreshes it through LoadSysStatus. It then swaps in vector
        /// logos, including the product logo now that LogoPanel is visible, and stops sync polling.
        /// </summary>
        private void Info_Click(object sender, RoutedEventArgs e)
        {
            this.LogoPanel.Visibility = Visibility.Visible;

            this.RecentFiles.Visibility = Visibility.Hidden;
            this.TaskPanel.Visibility = Visibility.Hidden;

            this.Info.Background = new SolidColorBrush(BrandingMgr.GetColor(128));
            this.Recent.Background = Brushes.Transparent;
            this.TaskMan.Background = Brushes.Transparent;

            LoadSysStatus();
            ReplaceDefaultLogo();

            mDispatcherTimer.Stop();
        }
        /// <summary>
        /// Shows the already bound recent list without reloading it, clears all tab highlights and
        /// stops polling.
        /// </summary>
        private void Recent_Click(object sender, RoutedEventArgs e)
        {
            this.LogoPanel.Visibility = Visibility.Hidden;
            this.TaskPanel.Visibility = Visibility.Hidden;
            this.RecentFiles.Visibility = Visibility.Visible;

            this.Recent.Background = Brushes.Transparent;
            this.Info.Background = Brushes.Transparent;
            this.TaskMan.Background = Brushes.Transparent;

            mDispatcherTimer.Stop();
        }
        /// <summary>
        /// Shows the task panel, loads sync status at once and starts polling. The 3-second
        /// interval set here is replaced when the queued SetSyncStatus from LoadSyncStatus runs.
        /// </summary>
        private void Taskman_Click(object sender, RoutedEventArgs e)
        {
            this.LogoPanel.Visibility = Visibility.Hidden;
            this.TaskPanel.Visibility = Visibility.Visible;
            this.RecentFiles.Visibility = Visibility.Hidden;

            this.TaskMan.Background = new SolidColorBrush(BrandingMgr.GetColor(128));
            this.Info.Background = Brushes.Transparent;
            this.Recent.Background = Brushes.Transparent;

            LoadSyncStatus();



            if (mDispatcherTimer != null)
            {
                mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);
                mDispatcherTimer.Start();
            }
        }
        /// <summary>
        /// Opens the client drive, then hides the pop-up.
        /// </summary>
        private void OpenDrive_Click(object sender, RoutedEventArgs e)
        {
            WindowsClientControl.OpenClientDrive();
            mMain.HideWindow();
        }
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.HideWindow();
        }

        private void OpenMMC_Click(object sender, RoutedEventArgs e)
        {
            mMain.HideWindow();
            ManagementConsole.Start();
        }
        /// <summary>
        /// Opens the storage statistics page in a new client shell for the session user id.
        /// </summary>
        private void Storage_Click(object sender, RoutedEventArgs e)
        {
            mMain.HideWindow();

            ClientSDK.StartNewClientShell("wlink", "/management/UserStorageStat.aspx?lu=1&child=1&uid=" + ClientCtrl.SessionUserId, null, 0);
        }
        /// <summary>
        /// Asks the access point for a one-time token, sending the session token and user id as
        /// headers, then opens the portal login page with that token through the shell. If Execute
        /// throws, the exception is dropped and res stays the newly constructed Result, so a
        /// browser starts only when Context is non-empty.
        /// </summary>
        private void OpenWebC_Click(object sender, RoutedEventArgs e)
        {
            mMain.HideWindow();

            user.Result res = new user.Result();
            PelleNex.PostRequest<user.Result> getTemporaryUploadLinkRequest =
                           new PelleNex.PostRequest<user.Result>(PelleNex.ClientCtrl.AccessPoint, "xagenerateonetimeticket", "XAGenerateOneTimeToken");

            getTemporaryUploadLinkRequest.AddHeader("x-glad-token", PelleNex.ClientCtrl.SessionToken);
            getTemporaryUploadLinkRequest.AddHeader("x-glad-uid", PelleNex.ClientCtrl.SessionUserId);

            try
            {
                res = getTemporaryUploadLinkRequest.Execute();
            }
            catch (Exception ex)
            {
                String s = ex.ToString();
            }
            if (!String.IsNullOrEmpty(res.Context))
            {
                System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = PelleNex.ClientCtrl.AccessPoint + "/portal/LoginPage.aspx?wc=1&t=" + res.Context,
                    UseShellExecute = true,
                };

                System.Diagnostics.Process.Start(sInfo);
            }
        }
        private void OpenBackup_Click(object sender, RoutedEventArgs e)
        {
            mMain.HideWindow();
            BackupMMC.Start();
        }
        /// <summary>
        /// The menu entry opens search with empty text; Search_Click below passes the search box
        /// text instead.
        /// </summary>
        private void OpenSearch_Click(object sender, RoutedEventArgs e)
        {
            mMain.HideWindow();
            ClientSDK.StartNewClientShell("search", "", "Search", 270);
        }
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            mMain.HideWindow();
            ClientSDK.StartNewClientShell("search", SearchBox.Text, "Search", 270);
        }
        /// <summary>
        /// Sends the force-sync command, then hides the pop-up.
        /// </summary>
        private void ForceSync_Click(object sender, RoutedEventArgs e)
        {
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CMD_FORCE_SYNC, "");
            mMain.HideWindow();
        }
        /// <summary>
        /// Hides the window first, then asks for confirmation. Any dialog result other than 1
        /// cancels; otherwise the purge runs inside a progress window.
        /// </summary>
        private void PurgeCache_Click(object sender, RoutedEventArgs e)
        {
            mMain.HideWindow();

            if (CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Purge Cache", 236),
                BrandingMgrWin.GetUIString("Do you really want to purge ALL local cache?", 237),
                2, "@always") != 1) return;

            ProgressWindow.ExecuteTask(new AsyncPurgeCache(), "Cache Purging...", false, true);
        }
        /// <summary>
        /// Refuses to exit while any scheduled task reports Running above 0, showing a wait message
        /// instead. If reading the tasks throws, the error is ignored and the exit goes ahead.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<CYNOTIACheduledTask> tasks = TaskScheduler.GetScheduleTasks();
                if (tasks != null && tasks.Count > 0)
                {
                    foreach (CYNOTIACheduledTask task in tasks)
                    {
                        if (task.Running > 0)
                        {
                            CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Please wait...", 589),
                                BrandingMgrWin.GetUIString("Please wait for all file transfer tasks to finish before exiting", 37),
                                0, "@always");
                            return;
                        }
                    }
                }
            }
            catch (System.Exception) { }

            mMain.HideWindow();
            ClientSDK.ExitClient();
        }
        /// <summary>
        /// Sends the trace command, then rebuilds the header from the trace level read right
        /// afterwards. The header is also rebuilt on each status poll and whenever the menu opens.
        /// </summary>
        private void EnableTrace_Click(object sender, RoutedEventArgs e)
        {
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CMD_ENABLE_TRACE, "");
            UpdateEnableTraceLabel();
        }
        private void RecentFiles_Click(object sender, RoutedEventArgs e)
        {
            LoadRecentFileList();
        }
        private void About_Click(object sender, RoutedEventArgs e)
        {
            Info_Click(null, null);
        }
        private void OpenTM_Click(object sender, RoutedEventArgs e)
        {
            ManagementConsole.StartTaskManager();
        }

        /// <summary>
        /// Sends the pause toggle command and rebuilds the header from the offline flag read
        /// afterwards, as the trace toggle does.
        /// </summary>
        private void TogglePauseSync_Click(object sender, RoutedEventArgs e)
        {
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CMD_TOGGLE_FORCE_OFFLINE, "");
            UpdatePauseSyncLabel();
        }
        /// <summary>
        /// Uses the same running-task guard as Exit_Click before hiding the window and logging out.
        /// </summary>
        private void Signout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<CYNOTIACheduledTask> tasks = TaskScheduler.GetScheduleTasks();
                if (tasks != null && tasks.Count > 0)
                {
                    foreach (CYNOTIACheduledTask task in tasks)
                    {
                        if (task.Running > 0)
                        {
                            CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Please wait...", 589),
                                BrandingMgrWin.GetUIString("Please wait for all file transfer tasks to finish before exiting", 37),
                                0, "@always");
                            return;
                        }
                    }
                }
            }
            catch (System.Exception) { }

            mMain.HideWindow();
            ClientSDK.LogoutClient(false);
        }
        /// <summary>
        /// Pause and Resume call the device task scheduler directly, then reload status so the
        /// visible button switches.
        /// </summary>
        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientOSEnv.DeviceTaskScheduler.PauseSyncTask();
            LoadSyncStatus();
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientOSEnv.DeviceTaskScheduler.ResumeSyncTask();
            LoadSyncStatus();
        }
        /// <summary>
        /// Retry only sends the command; the next timer tick shows its effect.
        /// </summary>
        private void RetryBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientSDK.AsyncExecuteClientCmd(ClientCmd.CMD_RETRY_SYNC, "");
        }
        /// <summary>
        /// Walks up the visual tree from the clicked element to the enclosing row and takes its
        /// SubTask. After confirmation it sends the delete command with the task id and index
        /// separated by a newline. The walk stops at the first row found; a click outside any row
        /// does nothing.
        /// </summary>
        private void DeleteTask_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject rowItem = e.OriginalSource as DependencyObject;
            if (rowItem == null)
                return;

            for (DependencyObject i = rowItem; i != null; i = VisualTreeHelper.GetParent(i))
            {
                if (i is GridViewRowPresenter)
                {
                    GridViewRowPresenter item = i as GridViewRowPresenter;
                    SubTask task = item.Content as SubTask;
                    MessageBoxResult ret = MessageBox.Show("Delete the subtask?", "Delete", MessageBoxButton.OKCancel);
                    if (ret == MessageBoxResult.OK)
                    {
                        ClientSDK.AsyncExecuteClientCmd(ClientCmd.CMD_DELETE_SUBTASK, task.TaskId + "\n" + task.Index);
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Same row lookup for the recent list: opens the item's file by its full path and hides
        /// the window.
        /// </summary>
        private void Openfile_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject rowItem = e.OriginalSource as DependencyObject;
            if (rowItem == null)
                return;

            for (DependencyObject i = rowItem; i != null; i = VisualTreeHelper.GetParent(i))
            {
                if (i is GridViewRowPresenter)
                {
                    GridViewRowPresenter item = i as GridViewRowPresenter;
                    RecentChangeItem change = item.Content as RecentChangeItem;
                    WindowsClientControl.OpenFile(change.FullPath);

                    mMain.HideWindow();
                    return;
                }
            }
        }
        /// <summary>
        /// Same lookup as Openfile, but written as a while loop inside a try, so any exception ends
        /// the walk quietly. The item's full path goes to OpenFolder.
        /// </summary>
        private void Openfolder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject rowItem = e.OriginalSource as DependencyObject;
            if (rowItem == null)
                return;

            DependencyObject i = rowItem;
            while (i != null)
            {
                try
                {
                    if (i is GridViewRowPresenter)
                    {
                        GridViewRowPresenter item = i as GridViewRowPresenter;
                        RecentChangeItem change = item.Content as RecentChangeItem;
                        WindowsClientControl.OpenFolder(change.FullPath);

                        mMain.HideWindow();
                        return;
                    }
                    i = VisualTreeHelper.GetParent(i);
                }
                catch (Exception) { return; }
            }
        }

        /// <summary>
        /// When BrandingMgr returns vector glyph text for an icon's current image, the image is
        /// hidden and that text is shown in its place. The drive icon is always checked; the
        /// product icon only while the info panel is visible, which is why Info_Click calls this
        /// after showing it.
        /// </summary>
        private void ReplaceDefaultLogo()
        {
            try
            {
                string res = BrandingMgr.GetDefaultVectorImageCode(DriveIcon.Source);
                if (!String.IsNullOrEmpty(res))
                {
                    this.DriveIcon.Visibility = Visibility.Collapsed;
                    this.DriveIconVector.Visibility = Visibility.Visible;

                    this.DriveIconVector.Text = res;
                }

                if (this.LogoPanel.Visibility == Visibility.Visible)
                {
                    res = BrandingMgr.GetDefaultVectorImageCode(ProductIcon.Source);
                    if (!String.IsNullOrEmpty(res))
                    {
                        this.ProductIcon.Visibility = Visibility.Collapsed;
                        this.ProductIconVector.Visibility = Visibility.Visible;

                        this.ProductIconVector.Text = res;
                    }
                }
            }
            catch (System.Exception ex)
            {
                GTrace.TraceI("Systray, ReplaceDefaultLogo excep: " + ex.Message + "," + ex.StackTrace);
            }
        }

        /// <summary>
        /// Tries GB, MB, KB and Bytes in turn, with divisors 1024^3 down to 1, and uses the first
        /// unit whose divisor the value strictly exceeds. Example: 1536 is not above 1073741824 or
        /// 1048576 but is above 1024, so it prints "1.5 KB". Values of 1 or less, including 0 and
        /// negatives, match no unit and return "0 Bytes".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };
            long factor = (long)Math.Pow(1024, Suffix.Length - 1);
            for (int i = 0; i < Suffix.Length; ++i)
            {
                // The ##.## format gives at most two decimals and drops trailing zeros: 1610612736
                // prints as "1.5 GB".
                if (bytes > factor)
                    return string.Format("{0:##.##} {1}", decimal.Divide(bytes, factor), Suffix[i]);

                factor /= 1024;
            }

            return "0 Bytes";
        }


        #region MMCPageInterface

        public void OnBeforePageShow()
        {
        }
        /// <summary>
        /// Each time the page is shown, it re-applies branding and reloads the recent list, which
        /// may switch to the task panel and start the timer. It then swaps vector logos and starts
        /// polling. LoadSysStatus is not rerun here, so info-panel values refresh only through
        /// Info_Click.
        /// </summary>
        public void OnAfterPageShow()
        {
            GTrace.TraceI("[Systray][OnStartCmdPump]");

            BrandPage();

            //Load the status, 
            //load the recently accessed files
            LoadRecentFileList();

            ReplaceDefaultLogo();
            mDispatcherTimer.Start();
        }
        /// <summary>
        /// Stops polling before the page hides and returns true without any check.
        /// </summary>
        public bool OnBeforePageHide()
        {
            mDispatcherTimer.Stop();
            return true;
        }
        public void OnAfterPageHide()
        {
        }

        #endregion

        /// <summary>
        /// Built by LocalizePage and read by LoadRecentFileList; it stays null until LocalizePage
        /// reaches its dictionary block.
        /// </summary>
        Dictionary<String, String> operations = null;
        #region Dynamic Colors


        /// <summary>
        /// Set in the constructor and swapped for dark mode by BrandPage. These are
        /// auto-properties, so their setters raise no change notification.
        /// </summary>
        public SolidColorBrush dynamicIconColor { get; set; }
        public SolidColorBrush dynamicTextColor { get; set; }
        public SolidColorBrush dynamicBackgroundColor { get; set; }
        public SolidColorBrush dynamicHeaderBackgroundColor { get; set; }

        #endregion
    }
}
