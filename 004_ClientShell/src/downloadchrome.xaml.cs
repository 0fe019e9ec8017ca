/*
 * Downloads two browser runtime DLLs into a gbin folder under the local application data directory
 * when they are missing, and shows progress on this page. The constructor checks IsBrowserReady
 * and, if it is false, starts a BackgroundWorker whose DoWork fetches the 64-bit DLL and then the
 * 32-bit DLL through the blocking DownloadFile wrapper. Progress, errors and completion all travel
 * through ReportProgress: mStatusText holds the current step label and is cleared to signal
 * success, while a UserState starting with '@' carries an error message. On success the main
 * window is told to load the command interface.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using PelleNex;
using GladWinCoreLib;
using ClientShell;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for DownloadChrome.xaml
    /// </summary>
    public partial class DownloadChrome : Page
    {
        MainWindow mMain;
        string     mStatusText;
        /// <summary>
        /// True when ClientSettings reports both DLLs as built in, or when both files exist in the
        /// gbin folder; a single file does not count as ready.
        /// </summary>
        public bool IsBrowserReady
        {
            get
            {
                if (ClientSettings.IsBuiltinBrowserExists("DotNetBrowser.Chromium64.dll") && ClientSettings.IsBuiltinBrowserExists("DotNetBrowser.Chromium32.dll"))
                    return true;
                string ProgramsDir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\gbin";
                if (!File.Exists(ProgramsDir + @"\DotNetBrowser.Chromium64.dll"))
                    return false;
                if (!File.Exists(ProgramsDir + @"\DotNetBrowser.Chromium32.dll"))
                    return false;
                return true;
            }
        }
        public DownloadChrome(MainWindow mw)
        {
            InitializeComponent();
            mMain = mw;
            this.BrandPage();
            this.LocalizePage();
            // When the browser is already ready, no worker starts and the page stays as first
            // shown.
            if (!IsBrowserReady)
            {
                GTrace.TraceI("[assm]downloader: not ready start to download");
                StartDownload();
            }
        }
        void BrandPage()
        {
            this.ProductLabel.Content = BrandingMgrBase.ProductName;
            BrandingMgr.SetProductIcon(this.ProductIcon);
            BrandingMgr.StyleSecondaryButton(this.CancelBtn);
            this.ProgressBar.Foreground = new System.Windows.Media.SolidColorBrush(BrandingMgr.MainColor);
        }
        void LocalizePage()
        {
            this.CancelBtn.Content = BrandingMgrWin.GetUIString("Cancel", IDS_UNIFIED.IDS_DEFAULT_UNIFIED__Cancel);
            this.ProgressLabel.Content = BrandingMgrWin.GetUIString("Downloading browser extension 1 of 2", IDS_PRODUCT.IDS_PRODUCT_DEFAULT__DOWNLOAD_CHROME_TITLE1);
        }
        /// <summary>
        /// Swaps the product image for vector glyph text when branding supplies a code for the
        /// current image source; failures are only traced.
        /// </summary>
        void ReplaceDefaultLogo()
        {
            try
            {
                string Code = BrandingMgr.GetDefaultVectorImageCode(this.ProductIcon.Source);
                if (!string.IsNullOrEmpty(Code))
                {
                    this.ProductIcon.Visibility = System.Windows.Visibility.Collapsed;
                    this.ProductIconVector.Visibility = System.Windows.Visibility.Visible;
                    this.ProductIconVector.Text = Code;
                }
            }
            catch (Exception e)
            {
                GTrace.TraceI("mmc, ReplaceDefaultLogo excep: " + e.Message + "," + e.StackTrace);
            }
        }
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string ProgramsDir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\gbin";
            // CreateDirectory does nothing if the folder already exists, so repeated runs do not
            // fail here.
            System.IO.Directory.CreateDirectory(ProgramsDir);
            GTrace.TraceI("[assm]downloader: not ready start to download: worker");

            // mStatusText is written on the worker thread and read by ProgressChanged; it names
            // the step that the following progress reports belong to.
            mStatusText = BrandingMgrWin.GetUIString("Downloading browser extension 1 of 2", IDS_PRODUCT.IDS_PRODUCT_DEFAULT__DOWNLOAD_CHROME_TITLE1);
            string BaseUrl = ClientSettings.DefaultAccessPoint;
            // Without a configured access point, the built-in fallback base is used.
            if (string.IsNullOrEmpty(BaseUrl))
                BaseUrl = "https://access.cloudportal.example";
            string ret = DownloadFile(BaseUrl + "/portal/gcebranding/DotNetBrowser.Chromium64.dll", ProgramsDir + @"\DotNetBrowser.Chromium64.dll", sender);
            if (!string.IsNullOrEmpty(ret))
            {
                // A failed first download is retried once against the fallback base, but only when
                // the configured base differs from it.
                if (string.Compare(BaseUrl, "https://access.cloudportal.example") != 0)
                {
                    BaseUrl = "https://access.cloudportal.example";
                    ret = DownloadFile(BaseUrl + "/portal/gcebranding/DotNetBrowser.Chromium64.dll", ProgramsDir + @"\DotNetBrowser.Chromium64.dll", sender);
                }
            }
            // An error is reported as '@' plus the message at 100 percent, and the worker stops
            // before fetching the second DLL.
            if (!string.IsNullOrEmpty(ret))
            {
                (sender as BackgroundWorker).ReportProgress(100, "@" + ret);
                return;
            }
            mStatusText = BrandingMgrWin.GetUIString("Downloading browser extension 2 of 2", IDS_PRODUCT.IDS_PRODUCT_DEFAULT__DOWNLOAD_CHROME_TITLE2);
            // The second DLL uses whichever base the first download succeeded with, which may be
            // the fallback.
            ret = DownloadFile(BaseUrl + "/portal/gcebranding/DotNetBrowser.Chromium32.dll", ProgramsDir + @"\DotNetBrowser.Chromium32.dll", sender);
            if (!string.IsNullOrEmpty(ret))
            {
                (sender as BackgroundWorker).ReportProgress(100, "@" + ret);
                return;
            }
            // An empty mStatusText is the success signal that ProgressChanged checks for.
            mStatusText = "";
            (sender as BackgroundWorker).ReportProgress(100, "done");
        }
        /// <summary>
        /// Runs on the UI thread and checks in this order: an '@' error is shown in ErrorMsg and
        /// handling stops; otherwise an empty status means both downloads finished and the command
        /// interface loads; otherwise the bar, step label and byte detail are updated.
        /// </summary>
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
            {
                string s = e.UserState.ToString();
                if (s.StartsWith("@"))
                {
                    this.ErrorMsg.Content = s.Substring(1);
                    return;
                }
            }
            if (string.IsNullOrEmpty(mStatusText))
            {
                mMain.LoadCommandInterface();
                return;
            }
            ProgressBar.Value = e.ProgressPercentage;
            ProgressLabel.Content = mStatusText;
            if (e.UserState != null)
            {
                ProgressDetailLabel.Content = e.UserState.ToString();
            }
        }
        public void StartDownload()
        {
            BackgroundWorker worker = new BackgroundWorker();

            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Turns WebClient's asynchronous download into a blocking call: the worker thread waits on
        /// CompleteEvent until the completion handler sets it. Returns null on success, otherwise
        /// the error message from the completion event or from an exception thrown while starting
        /// the download.
        /// </summary>
        public string DownloadFile(string Url, string DestFile, object sender)
        {
            try
            {
                GTrace.TraceI("[assm]downloader: download:" + Url + "--->" + DestFile);
                ManualResetEvent CompleteEvent = new ManualResetEvent(false);
                string Error = null;
                WebClient client = new WebClient();
                ProxyMgr.SetWebClientProxy(client);
                client.DownloadProgressChanged += 
                    new DownloadProgressChangedEventHandler((s, e) =>
                        {
                            // Each progress report carries text such as 5 MB of 20 MB as its
                            // UserState, which ProgressChanged shows as the detail line.
                            string t = FormatBytes(e.BytesReceived) + " of " + FormatBytes(e.TotalBytesToReceive);
                            (sender as BackgroundWorker).ReportProgress(e.ProgressPercentage, t);
                        }
                        );
                client.DownloadFileCompleted += 
                    new AsyncCompletedEventHandler((s, e) =>
                    {
                        // Error is assigned before Set, so its value is in place once WaitOne
                        // returns.
                        if (e.Error != null)
                            Error = e.Error.Message;
                        CompleteEvent.Set();
                    }
                        );
                client.DownloadFileAsync(new Uri(Url), DestFile);
                CompleteEvent.WaitOne();
                return Error;
            }
            catch (Exception e)
            {
                GTrace.TraceI("[assm]downloader: download, excep:" + Url + "--->" + DestFile+","+e.Message);
                return e.Message;
            }
        }
        /// <summary>
        /// Picks the largest unit that is strictly smaller than the value and rounds to a whole
        /// number. Example: 5,242,880 is not above 1,073,741,824 but is above 1,048,576, so it
        /// becomes 5 MB. Exactly 1024 is not above 1024 and shows as 1024 Bytes. Zero or negative
        /// values fall through to 0 Bytes.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            const int scale = 1024;
            string[] orders = new string[] { "GB", "MB", "KB", "Bytes" };
            long max = (long)Math.Pow(scale, orders.Length - 1);

            foreach (string order in orders)
            {
                if (bytes > max)
                    return string.Format("{0:##.} {1}", decimal.Divide(bytes, max), order);

                max /= scale;
            }
            return "0 Bytes";
        }

        /// <summary>
        /// Cancel only closes the main window.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.OnClose();
        }
    }
}
