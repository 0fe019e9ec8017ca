using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Collections.Generic;
using PelleNex;
using GladWinCoreLib;
using Clipboard = GladWinCoreLib.Clipboard;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for CommandWindow.xaml
    /// </summary>
    public partial class CommandWindow : Window
    {
        public CommandWindow()
        {
            InitializeComponent();    
        }   

        public void InitHwnd()
        {
         
            var WndHelper = new WindowInteropHelper(this);
            
            IntPtr hWnd = IntPtr.Zero;
            hWnd = WndHelper.EnsureHandle();
         
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            GTrace.TraceI("[CommandWindow]init");
            base.OnSourceInitialized(e);
            var WndHelper = new WindowInteropHelper(this);

            var source = HwndSource.FromHwnd(WndHelper.EnsureHandle());
          
            this.Title = "Tallanor Cloud Desktop";    
            source.AddHook(WndProc);

            Visibility = Visibility.Hidden; //Disable alt-tab
          
        }

   
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //0x4A == WM_COPYDATA
            if (msg == 0x4A) 
            {
                COPYDATASTRUCT cpd = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));

                handled = true;

                if (cpd.cbData > 1)
                {
                    string str = "";
                    if ((int)(cpd.dwData) == 1010 || (int)(cpd.dwData) == 1011)
                    {
                        byte[] buf = new byte[cpd.cbData];
                        Marshal.Copy(cpd.lpData, buf, 0, cpd.cbData);
                        str = System.Text.Encoding.UTF8.GetString(buf);
                    }
                    else
                    {
                        byte[] buf = new byte[cpd.cbData - 2];
                        Marshal.Copy(cpd.lpData, buf, 0, cpd.cbData - 2);
                        str = System.Text.UnicodeEncoding.Unicode.GetString(buf);
                    }
                    return HandleCopyDataCmd((int)(cpd.dwData), str);
                }
                else
                {
                    return HandleCopyDataCmd((int)(cpd.dwData),"");
                }
            }
            else if (msg == 0x0111)
            {
                return HandleCmd((int)wParam);
            }
            else if (msg == 1075) 
            {
                return HandleShellControl((int)wParam);
            }

            return IntPtr.Zero;
        }

        public IntPtr HandleShellControl(int Cmd)
        {
            return IntPtr.Zero;
        }

        public IntPtr HandleCmd(int Cmd)
        {
            try
            {
                switch (Cmd)
                {

                    case 935:
                        ClientSDK.ForceExitClient();
                        break;

                    case 980:
                        ClientSDK.LogoutClient(true);
                        break;

                    case 978:
                        ClientSDK.LogoutClient(true);
                        break;
                    case 999:
                        SystrayIcon.StatusChanged();
                        break;
                    // The commands ClientSDK posts from a process started for one command.
                    case 131:
                        ClientSDK.OpenMMC();
                        break;
                    case 312:
                        ClientSDK.DumpHandle();
                        break;
                    case 313:
                        ClientSDK.DumpLock();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {

            }
            return IntPtr.Zero;
        }

        public IntPtr HandleCopyDataCmd(int Cmd, string Para)
        {
            string str = null;
            GTrace.TraceI("[CommandWindow]" + Cmd + "," + Para);

            try
            {
                switch (Cmd)
                {
                    case 2:
                        StylessWindow.AttachFolder(Para);
                        break;
                  
                    case 3:
                        //confirm
                        if (1 == CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Detach", 138), BrandingMgrWin.GetUIString("Do you really want to remove the Local Folder (the content of the local folder will not be removed)?", 134), 2, "AlwaysShow"))
                        {
                            string cloudPath = CommonUtilsShared.LocalPathToCloudPath(Para.Replace(".{FBAC728A-9CB6-4e32-8602-BD8B1D48A0CB}", ""));

                            List<user.GladLinkedFolder> lst = AttachedFolders.GetAttachedFolders();
                            if (lst == null || lst.Count == 0)
                                break;
                            foreach (user.GladLinkedFolder f in lst)
                            {
                                if (String.Compare(f.CloudFolder, cloudPath, true) == 0)
                                {
                                    ProgressWindow.ExecuteTask(new AsyncDetachWorker(f.LocalFolder), BrandingMgrWin.GetUIString("Detach", 138), false, true);
                                   
                                    return IntPtr.Zero;
                                }
                            }
                        }
                        break;
               
                    case 4:
                        return new IntPtr(0);
                      
                    case 5:
                        try
                        {
                            if (String.Compare(Para, "Cloud Backup Enabled.", true) == 0)
                                BackupMgr.OnBackupEnabled();
                            else if (String.Compare(Para, "Cloud Backup Disabled.", true) == 0)
                                BackupMgr.OnBackupDisabled();

                        }
                        catch (Exception e)
                        {
                        }
                        SystrayIcon.ShowNoticifcation(Para);
                        break;

                    case 6:
                        SystrayIcon.ShowNoticifcation(Para);
                        break;

                    case 7:
                        if (Para.StartsWith("\\\\"))
                        {
                            return new IntPtr(1);
                        }
                        return new IntPtr(1);

                    case 8:
                        return FileServer.EnableOffline(Para);

                    case 9:
                        return FileServer.DisableOffline(Para);

                    case 10:
                        if (1 == CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Check out", 586), BrandingMgrWin.GetUIString("Confirm check out the file: ", 585) + Para, 2,"@always"))
                        {
                            ProgressWindow.ExecuteTask(new AsyncCheckout(CommonUtilsShared.LocalPathToCloudPath(Para)), "Check out", false, true);
                        }
                        break;

                    case 11:
                        return FileServer.GetCheckoutFlag(Para);

                    case 12:
                        ProgressWindow.ExecuteTask(new AsyncCheckin(CommonUtilsShared.LocalPathToCloudPath(Para)), "Check in", false, true);
                        break;

                    case 13:
                        return FileServer.FolderAttached(Para);

                    case 14:
                        if (1 == CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Detach", 138), BrandingMgrWin.GetUIString("Do you really want to remove the Local Folder (the content of the local folder will not be removed)?", 134), 2, "AlwaysShow"))
                        {
                            ProgressWindow.ExecuteTask(new AsyncDetachWorker(Para), BrandingMgrWin.GetUIString("Detach", 138), false, true);
                        }
                        break;

                    case 15:

                        str = AttachedFolders.GetCloudPath(Para);
                        if (!string.IsNullOrEmpty(str))
                        {

                        }
                        break;

                    case 16:

                        str = AttachedFolders.GetCloudPath(Para);
                        if (!string.IsNullOrEmpty(str))
                        {

                        }
                        break;

                    case 17:

                        break;

                    case 18:
                       
                        GladWinCoreLib.WindowsClientControl.ForceRefresh(CommonUtilsShared.LocalPathToCloudPath(Para));

                        SystrayIcon.ShowBallonMessage(String.Format("Folder refreshed:{0}",Para), null, 5000);

                        break;

                    case 19:

                        FileServer.ForceSyncFile(Para);

                        SystrayIcon.ShowBallonMessage(BrandingMgrWin.GetUIString("Background refresh task has been scheduled", 587), null, 5000);
                        break;

                    case 20:

                        break;

                    case 21:
                        FileServer.ForceSyncFolder(CommonUtilsShared.LocalPathToCloudPath(Para));
                        break;

                    case 22:
                        HandlePublicLink(Para);                      
                        break;

                    case 23:
                        break;

                    case 24:
                        break;

                    case 25:

                        break;

                    case 26:

                        break;

                  
                    case 100:
                        return HandleMsgBox(Para);

                    case 101:
                        return HandleTaskTracker(Para);

                    case 1010:
                        GladWinCoreLib.WindowsClientControl.OpenFile(Para);
                        break;
                    case 1011:
                        GladWinCoreLib.WindowsClientControl.OpenFolder(Para);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {

            }
            return IntPtr.Zero;
        }
        IntPtr HandleMsgBox(string Para)
        {
          
            string[] strs = Para.Split('|');

            int btn = 0;
            string param;
            try
            {
                 param = strs[3];
                 btn = int.Parse(strs[2]);
                return new IntPtr(CYNOTIAMsgBox.Show(strs[0], strs[1], btn, param));
            }
            catch (Exception e)
            {

            }


            return new IntPtr(0);
        }
        IntPtr HandleTaskTracker(string Para)
        {
            string[] strs = Para.Split('|');

            if (strs.Length != 4)
                return IntPtr.Zero;

            //chk @
            if (strs[0].StartsWith("@"))
            {
                //chk settings
                bool bHide = CYNOTIASettings.GetBoolean("HideDownloadTrack", false);
                if (!bHide)
                {
                    TaskStatus.Track(strs[0], strs[1], strs[2], strs[3]);
                }
            }
            else
            {
                SingleTaskTrack.Track(strs[0], strs[1],true);
            }

            return IntPtr.Zero;
        }

        void HandlePublicLink(string LocalPath)
        {
            string link = FileServer.GetPublicLink(CommonUtilsShared.LocalPathToCloudPath(LocalPath));
                    
            if (string.IsNullOrEmpty(link))
            {
                SystrayIcon.ShowBallonMessage(BrandingMgrWin.GetUIString("Failed to generate public link", 220), null, 5000);
                return;
            }

            Clipboard.SetData(DataFormats.Text, link);

            SystrayIcon.ShowBallonMessage(BrandingMgrWin.GetUIString("Public link is now copied to clipboard", 219), null, 5000);
        }

        public static CommandWindow gCmdWnd = null;
        public static void Create()
        {
            gCmdWnd = new CommandWindow();
            gCmdWnd.InitHwnd();
        }
    }
}
