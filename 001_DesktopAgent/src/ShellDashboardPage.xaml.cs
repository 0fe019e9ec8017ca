/*
 * Shows the client's product, version, user, storage and cache figures, transfer speeds and sync
 * state on one page, with buttons to pause or resume sync, purge the local cache or open a storage
 * detail page. The constructor styles and localizes the controls and reads the status once, then
 * builds a three-second timer that re-reads it while the page is shown. Every read goes through
 * RefreshInfo, which fetches the status and queues SetUIInfo on the application dispatcher. Button
 * handlers act first and then call RefreshInfo, so the page updates without waiting for the next
 * tick.
 */
using System;
using ClientShell;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace DesktopAgent
{
    /// <summary>
    /// Interaction logic for ShellDashboardPage.xaml
    /// </summary>
    public partial class ShellDashboardPage : Page, MMCPageInterface
    {

        /// <summary>
        /// Built in the constructor but not started there; OnAfterPageShow starts it and
        /// OnBeforePageHide stops it, so polling only happens while the page is visible.
        /// </summary>
        DispatcherTimer mDispatcherTimer;

        #region MMCPageInterface Members

        /// <summary>
        /// Host page set by SetParent; Storage_Click calls into it, so SetParent must run before
        /// the storage link can be used.
        /// </summary>
        MMCPageHostWndInterface mMMC = null;
        public ShellDashboardPage()
        {

            InitializeComponent();

            this.DataContext = BrandingMgr.StyleContext;
            BrandPage();
            LocalizePage();
            // Reads the status once here because the timer is not started yet, and its first tick
            // comes only three seconds after it starts.
            RefreshInfo();

            mDispatcherTimer = new DispatcherTimer();
            mDispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // TimeSpan(hours, minutes, seconds), so this is 0 h, 0 min, 3 s.
            mDispatcherTimer.Interval = new TimeSpan(0, 0, 3);//every 3 sec.
        
                    
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        { 
            RefreshInfo();
        }


        private void RefreshInfo()
        {
            // A null status returns early and leaves whatever values are already on screen.
            PelleNex.ClientSystemStatus sysinfo = ClientRequest.GetClientSysIno();
            if (sysinfo == null)
                return;

            try
            {

                // BeginInvoke returns at once, and SetUIInfo runs later at Background priority,
                // behind input and rendering work.
                Application.Current.Dispatcher.BeginInvoke(
                                        System.Windows.Threading.DispatcherPriority.Background,
                                        new Action(() => { SetUIInfo(sysinfo); }));
            }
            catch (System.Exception )
            {
                ;
            }

        }

        private void SetUIInfo(PelleNex.ClientSystemStatus sysinfo)
        {
            ProductLabel.Content = sysinfo.Product;
            
            this.ClientVersionLabel.Content = sysinfo.ClientType + " - " + sysinfo.ClientVersion;
            // The text goes into a TextBlock so that an underscore in the user name or access
            // point is shown as text rather than being taken by the Label as an access key.
            TextBlock txtb = new TextBlock();
            txtb.Text = sysinfo.UserName + " (" + sysinfo.AccessPoint + ")";

            this.UserLable.Content = txtb;



            StorageQuota.Content = sysinfo.StorageQuota;
            CacheSize.Content = sysinfo.CacheSize;
            UploadData.Content = sysinfo.UploadSpeed;
            DownloadData.Content = sysinfo.DownloadSpeed;
            SyncLabel.Content = sysinfo.SyncStatus;

            // The bar is shown only for a positive value; zero or less collapses it and leaves its
            // old Value in place.
            if (sysinfo.SyncProgress > 0)
            {
                SyncProgress.Visibility = System.Windows.Visibility.Visible;
                SyncProgress.Value = sysinfo.SyncProgress;
            }
            else
            {
                SyncProgress.Visibility = System.Windows.Visibility.Collapsed;
            }

            
            // Resets the icon and both buttons first so each case below turns on only what it
            // needs; a status that matches no case leaves the icon hidden (its space kept) and
            // both buttons collapsed (no space).
            this.SyncIcon.Visibility = System.Windows.Visibility.Hidden;
            this.PauseBtn.Visibility = System.Windows.Visibility.Collapsed;
            this.ResumeBtn.Visibility = System.Windows.Visibility.Collapsed;

            // Pending and running show Pause, paused shows Resume, failed shows only the icon, and
            // completed shows Pause with the icon.
            switch (sysinfo.TaskStatus)
            {
                case PelleNex.SyncTaskStatus.CYNOTIA_SCH_TASK_PENDING:
                    // The icon glyph comes from decoding an HTML character reference on each
                    // refresh.
                    this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#x156;");
                    this.SyncIcon.Visibility = System.Windows.Visibility.Visible;
                    this.PauseBtn.Visibility = System.Windows.Visibility.Visible;                
                    break;
                case PelleNex.SyncTaskStatus.CYNOTIA_SCH_TASK_RUNNING:
                    this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#x153;");
                    this.SyncIcon.Visibility = System.Windows.Visibility.Visible;
                    this.PauseBtn.Visibility = System.Windows.Visibility.Visible;                
                    
                    break;
                case PelleNex.SyncTaskStatus.CYNOTIA_SCH_TASK_PAUSED:
                    this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#x155;");
                    this.SyncIcon.Visibility = System.Windows.Visibility.Visible;
                    this.ResumeBtn.Visibility = System.Windows.Visibility.Visible;                
                    break;
                case PelleNex.SyncTaskStatus.CYNOTIA_SCH_TASK_FAILED:
                    this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#x154;");
                    this.SyncIcon.Visibility = System.Windows.Visibility.Visible;
                    
                    break;
                case PelleNex.SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED:
                    this.SyncIcon.Content = System.Net.WebUtility.HtmlDecode("&#xF9;");
                    this.PauseBtn.Visibility = System.Windows.Visibility.Visible;
                    this.SyncIcon.Visibility = System.Windows.Visibility.Visible;                
                    break;
            }



        }


        private void BrandPage()
        {
            // Gives the four clickable controls the branded link-button style.
            BrandingMgr.StyleLinkButtonEx(Purge);
            BrandingMgr.StyleLinkButtonEx(ODrive);
            BrandingMgr.StyleLinkButtonEx(PauseBtn);
            BrandingMgr.StyleLinkButtonEx(ResumeBtn); 
        }

        private void LocalizePage()
        {      
            // Each lookup passes default English text together with a numeric string id.
            StorageQuotaLabel.Content = BrandingMgr.GetUIString("Storage Quota:", 308);
            CacheSizeLabel.Content = BrandingMgr.GetUIString("Cache Size:", 309);
        }

        public void OnBeforePageShow()
        {
        }

        public void OnAfterPageShow()
        {
            
            mDispatcherTimer.Start();
        }

        public bool OnBeforePageHide()
        {
            // Stops polling before the page is hidden; the method always returns true.
            mDispatcherTimer.Stop();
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
        /// Opens a web page for storage details through the host, adding the current session's user
        /// id to the query string.
        /// </summary>
        private void Storage_Click(object sender, RoutedEventArgs e)
        {
            //For the new Storage page          
            mMMC.SetSecondPage("R", "Storage Detail", new WebBrowserPage("/management/UserStorageStat.aspx?lu=1&child=1&uid=" + CurrentSession.SessionUserId));
        }

        private void PurgeCache_Click(object sender, RoutedEventArgs e)
        {
            PopupHelpers.Confirm(PopupHelpers.PopupAlertTypes.question, BrandingMgr.GetUIString("Are You Sure?", 376), "Do you really want to purge ALL local cache?", BrandingMgr.GetUIString("Proceed", 381), BrandingMgr.GetUIString("Cancel", 8), () =>
            {
                // Purges the cache through a progress dialog, then refreshes the status shown on
                // the page.
                ProgressWindow.ExecuteTaskDialog(new AsyncPurgeCache(), "Cache Purging...", false, true);
                RefreshInfo();
            }); 
        }

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Sends the pause request, then refreshes at once so the buttons switch without
            // waiting for the timer.
            ClientRequest.PauseSync();
            RefreshInfo();
        }

        private void ResumeBtn_Click(object sender, RoutedEventArgs e)
        {
            ClientRequest.ResumeSync();
            RefreshInfo();
        }

        /// <summary>
        /// Looks up the localized string for the id, then replaces one fixed product phrase in it
        /// with BrandingMgr.ProductName.
        /// </summary>
        string CorrectLable(string s, int CloudId)
        {
            s = BrandingMgr.GetUIString(s, CloudId);
            return s.Replace("Tallanor Cloud", BrandingMgr.ProductName);
        } 


        void LoadSysInfo()
        {
        }


        #endregion
    }
}
