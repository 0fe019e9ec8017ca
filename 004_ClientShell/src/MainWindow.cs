/*
 * Decides at startup what this process does, from the command-line verb in ClientSettings.MainCmd,
 * keeping the window hidden meanwhile. Command verbs get their page here or in StylessWindow.
 * Verbs meant for the running client are passed through ClientSDK, and then this process shuts
 * down. Any other verb starts the client itself with this window. ShowCommandPage is the only
 * place this window becomes visible.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            
        }

        public void StartMainWnd()
        {
            // The window stays hidden unless ShowCommandPage later shows a page.
            Visibility = Visibility.Hidden;
            // Started with a command verb (by the client core or a shell extension), this process
            // shows that command's page instead of starting a second client.
            if (IsCommandVerb(ClientSettings.MainCmd))
            {
                LoadCommandInterface();
                return;
            }
            // These verbs are handed to the running client's command window (ClientSDK posts
            // or sends them); this process then ends.
            switch (ClientSettings.MainCmd)
            {
                case ClientShellMainCmd.management_console:
                    ClientSDK.OpenMMC();
                    break;
                case ClientShellMainCmd.force_exit:
                    ClientSDK.ForceExitClient();
                    break;
                case ClientShellMainCmd.force_logout:
                    ClientSDK.LogoutClient(true);
                    break;
                case ClientShellMainCmd.dump_handle:
                    ClientSDK.DumpHandle();
                    break;
                case ClientShellMainCmd.dump_lock:
                    ClientSDK.DumpLock();
                    break;
                case ClientShellMainCmd.attachfolder:
                    ClientSDK.AttachFolder(ClientSettings.Target);
                    break;
                default:
                    // Returns without shutting down, so this process goes on as the client.
                    WindowsClientShell.WCShellControl.StartClient(this);
                    return;
            }
            // Reached only for the verbs listed above, after their ClientSDK call.
            Application.Current.Shutdown(0);
        }

        /// <summary>
        /// True for the verbs whose page this process shows: the confirmation, the drag-attach
        /// question and the web pages. Login, systray and the client-control verbs give false.
        /// </summary>
        static bool IsCommandVerb(ClientShellMainCmd cmd)
        {
            switch (cmd)
            {
                case ClientShellMainCmd.getconfirm:
                case ClientShellMainCmd.drag_attach:
                case ClientShellMainCmd.share_file:
                case ClientShellMainCmd.share_folder:
                case ClientShellMainCmd.ticketed_link:
                case ClientShellMainCmd.manage_version:
                case ClientShellMainCmd.file_link:
                case ClientShellMainCmd.folder_link:
                case ClientShellMainCmd.request_file:
                case ClientShellMainCmd.search:
                case ClientShellMainCmd.open_webfolder:
                case ClientShellMainCmd.web_link:
                case ClientShellMainCmd.open_with_web:
                    return true;
                default:
                    return false;
            }
        }

        void ShowCommandPage(Page p)
        {
            // Size and centring are set before the content, so the window opens at 520 by 620 in
            // the middle of the screen.
            Width = 520;
            Height = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = p;
            Visibility = Visibility.Visible;
        }

        private void myWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
                   
        }

        public void OnClose()
        {
            Close();
        }
        public void HideMain()
        {
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The page of the command verb: the confirmation and drag-and-drop questions here, or
        /// the web page (after the browser engine is fetched when missing).
        /// </summary>
        public void LoadCommandInterface()
        {
            // Only the getconfirm and drag_attach pages live in this window; every other verb that
            // reaches here is a web verb.
            switch (ClientSettings.MainCmd)
            {
                case ClientShellMainCmd.getconfirm:
                    ShowCommandPage(new ConfirmPage(this));
                    break;
                case ClientShellMainCmd.drag_attach:
                    ShowCommandPage(new DragAttach(this));
                    break;
                default:
                    DownloadChrome dc = new DownloadChrome(this);
                    // When the browser engine is missing, its download page is shown here instead.
                    // Otherwise this window stays hidden and the StylessWindow singleton shows the
                    // web page; MainCmd is never login on this path.
                    if (!dc.IsBrowserReady)
                    {
                        ShowCommandPage(dc);
                        break;
                    }
                    Visibility = Visibility.Hidden;
                    StylessWindow.GetSingleton().LoadCommandInterface();
                    break;
            }
        }

    }
}
