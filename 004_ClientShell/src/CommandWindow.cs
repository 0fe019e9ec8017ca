/*
 * Receives commands from other processes through a hidden WPF window. Create builds the window and
 * forces its native handle, which raises OnSourceInitialized, where WndProc is hooked in. WndProc
 * routes WM_COPYDATA to HandleCopyDataCmd with the decoded string, WM_COMMAND to HandleCmd with
 * the id in wParam, and the shell-control message to HandleShellControl. The IntPtr each handler
 * returns becomes the message result the sender gets back, so query commands answer through it and
 * action commands answer zero. Every handler swallows exceptions, so a failing command does not
 * escape into the message loop.
 */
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

        /// <summary>
        /// Creating the handle without showing the window raises SourceInitialized, so the message
        /// hook is in place as soon as Create returns.
        /// </summary>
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
            // From here on, every message sent or posted to this window passes through WndProc
            // first.
            source.AddHook(WndProc);

            Visibility = Visibility.Hidden; //Disable alt-tab
          
        }

   
        /// <summary>
        /// Returns zero for every message it does not handle and leaves handled false for them, so
        /// WPF's normal processing still runs.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == CommonDefs.WM_COPYDATA)
            {
                // lParam points at the sender's COPYDATASTRUCT; it is copied into a managed struct
                // before the data pointer is read.
                COPYDATASTRUCT cpd = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));

                handled = true;

                // Payloads of 0 or 1 byte carry no text, so the command runs with an empty string.
                if (cpd.cbData > 1)
                {
                    string str = "";
                    // Open-file and open-folder payloads are decoded as UTF-8 over the whole byte
                    // count; all other commands carry UTF-16 text.
                    if ((int)(cpd.dwData) == (int)ClientCmd.open_file || (int)(cpd.dwData) == (int)ClientCmd.open_folder)
                    {
                        byte[] buf = new byte[cpd.cbData];
                        Marshal.Copy(cpd.lpData, buf, 0, cpd.cbData);
                        str = System.Text.Encoding.UTF8.GetString(buf);
                    }
                    else
                    {
                        // The last two bytes are dropped as the UTF-16 terminating null. For
                        // example, cbData 12 leaves 10 bytes, which is five characters; a cbData
                        // of exactly 2 gives an empty string.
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
            else if (msg == CommonDefs.WM_COMMAND)
            {
                // wParam carries the command id.
                return HandleCmd((int)wParam);
            }
            else if (msg == CommonDefs.WM_SHELLCTRL)
            {
                return HandleShellControl((int)wParam);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Accepts any control code and answers zero.
        /// </summary>
        public IntPtr HandleShellControl(int Cmd)
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Handles the command ids posted to this window. Nothing goes back to the poster, so every
        /// path answers zero.
        /// </summary>
        public IntPtr HandleCmd(int Cmd)
        {
            try
            {
                switch (Cmd)
                {

                    case CommonDefs.IDD_FORCE_EXIT:
                        ClientSDK.ForceExitClient();
                        break;

                    case CommonDefs.IDD_FORCE_SIGNOUT:
                        ClientSDK.LogoutClient(true);
                        break;

                    case CommonDefs.IDD_USER_DELETED:
                        ClientSDK.LogoutClient(true);
                        break;
                    case CommonDefs.ID_SYSTRAY_STATUS_CHANGE:
                        SystrayIcon.StatusChanged();
                        break;
                    // The commands ClientSDK posts from a process started for one command.
                    case CommonDefs.ID_LAUNCH_VDM:
                        ClientSDK.OpenMMC();
                        break;
                    case CommonDefs.IDM_DUMP_FILEHANDLE:
                        ClientSDK.DumpHandle();
                        break;
                    case CommonDefs.IDM_DUMP_LOCKS:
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

        /// <summary>
        /// Runs one WM_COPYDATA command with its decoded text. Commands that query state reply with
        /// the FileServer result or the message-box choice. Actions start a task, show a balloon or
        /// open a dialog, and reply zero. Unknown ids and failures also reply zero.
        /// </summary>
        public IntPtr HandleCopyDataCmd(int Cmd, string Para)
        {
            string str = null;
            GTrace.TraceI("[CommandWindow]" + Cmd + "," + Para);

            try
            {
                switch (Cmd)
                {
                    case CommonDefs.CMD_ATTACH_LOCAL:
                        StylessWindow.AttachFolder(Para);
                        break;
                  
                    case CommonDefs.CMD_DEATCH_LOCAL:
                        //confirm
                        if (1 == CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Detach", 138), BrandingMgrWin.GetUIString("Do you really want to remove the Local Folder (the content of the local folder will not be removed)?", 134), CYNOTIAMsgBoxButton.YESNO, "AlwaysShow"))
                        {
                            // The braced suffix is removed from the shell path before it is mapped
                            // to a cloud path, so it can be compared with the attached folders'
                            // cloud paths.
                            string cloudPath = CommonUtilsShared.LocalPathToCloudPath(Para.Replace(".{FBAC728A-9CB6-4e32-8602-BD8B1D48A0CB}", ""));

                            // With no attached folders, nothing is detached.
                            List<user.GladLinkedFolder> lst = AttachedFolders.GetAttachedFolders();
                            if (lst == null || lst.Count == 0)
                                break;
                            foreach (user.GladLinkedFolder f in lst)
                            {
                                // The match ignores case. Only the first attached folder with this
                                // cloud path is detached, through its local folder.
                                if (String.Compare(f.CloudFolder, cloudPath, true) == 0)
                                {
                                    ProgressWindow.ExecuteTask(new AsyncDetachWorker(f.LocalFolder), BrandingMgrWin.GetUIString("Detach", 138), false, true);
                                   
                                    // Returns as soon as the detach task starts. A path that
                                    // matches no folder falls through to the break and also
                                    // replies zero.
                                    return IntPtr.Zero;
                                }
                            }
                        }
                        break;
               
                    // Answers zero without looking at the path.
                    case CommonDefs.CMD_FILE_ATTR:
                        return new IntPtr(0);
                      
                    case CommonDefs.CMD_SHOW_NOTIFCATION:
                        try
                        {
                            // Only these two exact texts, compared ignoring case, switch the
                            // backup state. A failure there is swallowed, so the notification
                            // below is still shown.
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

                    case CommonDefs.CMD_SHOW_NOTIFCATION1:
                        SystrayIcon.ShowNoticifcation(Para);
                        break;

                    case CommonDefs.CMD_DRAG_ATTACH:
                        // Answers 1 for every path, whether or not it is a UNC path.
                        if (Para.StartsWith("\\\\"))
                        {
                            return new IntPtr(1);
                        }
                        return new IntPtr(1);

                    case CommonDefs.CMD_ENABLE_OFFLINE:
                        // The FileServer results are passed back unchanged as the reply.
                        return FileServer.EnableOffline(Para);

                    case CommonDefs.CMD_DISABLE_OFFLINE:
                        return FileServer.DisableOffline(Para);

                    case CommonDefs.CMD_CHECK_OUT:
                        // The check-out starts only when the box returns 1 (yes); the path in Para
                        // is appended to the question.
                        if (1 == CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Check out", 586), BrandingMgrWin.GetUIString("Confirm check out the file: ", 585) + Para, CYNOTIAMsgBoxButton.YESNO, "@always"))
                        {
                            ProgressWindow.ExecuteTask(new AsyncCheckout(CommonUtilsShared.LocalPathToCloudPath(Para)), "Check out", false, true);
                        }
                        break;

                    case CommonDefs.CMD_GET_CHECKOUT:
                        return FileServer.GetCheckoutFlag(Para);

                    case CommonDefs.CMD_CHECK_IN:
                        // Check-in starts at once, with no confirmation, on the cloud path of the
                        // local file.
                        ProgressWindow.ExecuteTask(new AsyncCheckin(CommonUtilsShared.LocalPathToCloudPath(Para)), "Check in", false, true);
                        break;

                    case CommonDefs.CMD_FOLDER_ATTACHED:
                        return FileServer.FolderAttached(Para);

                    case CommonDefs.CMD_DEATCH:
                        if (1 == CYNOTIAMsgBox.Show(BrandingMgrWin.GetUIString("Detach", 138), BrandingMgrWin.GetUIString("Do you really want to remove the Local Folder (the content of the local folder will not be removed)?", 134), CYNOTIAMsgBoxButton.YESNO, "AlwaysShow"))
                        {
                            // Here Para is already the local folder, so it is detached directly
                            // after the same confirmation as above.
                            ProgressWindow.ExecuteTask(new AsyncDetachWorker(Para), BrandingMgrWin.GetUIString("Detach", 138), false, true);
                        }
                        break;

                    case CommonDefs.CMD_SHARE_LOCAL_FOLDER:

                        str = AttachedFolders.GetCloudPath(Para);
                        if (!string.IsNullOrEmpty(str))
                        {

                        }
                        break;

                    case CommonDefs.CMD_SHARE_LOCAL_FILE:

                        str = AttachedFolders.GetCloudPath(Para);
                        if (!string.IsNullOrEmpty(str))
                        {

                        }
                        break;

                    case CommonDefs.CMD_FILE_STATUS:

                        break;

                    case CommonDefs.CMD_FORCE_REFRESH:
                       
                        // The refresh runs on the cloud path, while the balloon shows the local
                        // path for five seconds.
                        GladWinCoreLib.WindowsClientControl.ForceRefresh(CommonUtilsShared.LocalPathToCloudPath(Para));

                        SystrayIcon.ShowBallonMessage(String.Format("Folder refreshed:{0}",Para), null, 5000);

                        break;

                    case CommonDefs.CMD_FORCE_SYNC_FILE:

                        // The file is passed as the local path, unlike the folder sync below,
                        // which maps its path to a cloud path first.
                        FileServer.ForceSyncFile(Para);

                        SystrayIcon.ShowBallonMessage(BrandingMgrWin.GetUIString("Background refresh task has been scheduled", 587), null, 5000);
                        break;

                    case CommonDefs.CMD_FILE_VERSION:

                        break;

                    case CommonDefs.CMD_SYNC_OFFLINE_FOLDER:
                        FileServer.ForceSyncFolder(CommonUtilsShared.LocalPathToCloudPath(Para));
                        break;

                    case CommonDefs.CMD_PUBLIC_LINK:
                        HandlePublicLink(Para);                      
                        break;

                    case CommonDefs.CMD_WEB_FOLDER:
                        break;

                    case CommonDefs.CMD_REQUEST_FILE:
                        break;

                    case CommonDefs.CMD_MARK_DOWNLOAD:

                        break;

                    case CommonDefs.CMD_WEB_FILE:

                        break;

                  
                    case CommonDefs.CMD_MSG_BOX:
                        // The message-box choice becomes the reply, so the sending process learns
                        // which button was pressed.
                        return HandleMsgBox(Para);

                    case CommonDefs.CMD_TASK_TRACKER:
                        return HandleTaskTracker(Para);

                    // These two ids come from ClientCmd rather than CommonDefs, and their text
                    // arrives UTF-8 decoded.
                    case (int)ClientCmd.open_file:
                        GladWinCoreLib.WindowsClientControl.OpenFile(Para);
                        break;
                    case (int)ClientCmd.open_folder:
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
        /// <summary>
        /// Para holds four '|'-separated fields: title, text, button code, and a last parameter
        /// passed to CYNOTIAMsgBox.Show. Fewer than four fields, or a non-numeric button code,
        /// throws; the exception is caught and the reply is 0. For example, "Save|Overwrite?|1|x"
        /// shows the box with button code 1 and replies with the result.
        /// </summary>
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
        /// <summary>
        /// Para must split into exactly four '|' fields, or it is ignored. A first field starting
        /// with '@' goes to TaskStatus with all four fields, unless the HideDownloadTrack setting
        /// is true. Any other first field goes to SingleTaskTrack with only the first two fields.
        /// </summary>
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

        /// <summary>
        /// Maps the local path to a cloud path, asks FileServer for its public link and puts the
        /// link on the clipboard. A null or empty link shows the failure balloon instead and leaves
        /// the clipboard untouched.
        /// </summary>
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

        /// <summary>
        /// The one instance kept by Create; the static field keeps the window and its hook alive
        /// for the whole process.
        /// </summary>
        public static CommandWindow gCmdWnd = null;
        public static void Create()
        {
            gCmdWnd = new CommandWindow();
            gCmdWnd.InitHwnd();
        }
    }
}
