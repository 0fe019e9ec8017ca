/*
 * Static entry points the shell uses to drive the client. ClientSettings.RunasClient picks the
 * route for each action: when true the client code here is called directly (WCShellControl,
 * FileServer, ManagementConsole); when false a WM_COMMAND or WM_COPYDATA is sent to the core
 * window found by ClientCoreWindowHandle. AsyncExecuteClientCmd queues a command as an STA work
 * item instead of running it on the caller's thread. StartNewClientShell fills ClientSettings
 * before asking the single window to load its command interface.
 */
using PelleNex;
using GladWinCoreLib;
using WindowsClientShell;
using IWin32Window = System.Windows.Forms.IWin32Window;
using System;
using System.Windows;
using System.Windows.Forms;

namespace ClientShell
{
    public class ClientSDK : CommonDefs
    {
        /// <summary>
        /// Runs the client command off the UI thread.
        /// </summary>
        public static void AsyncExecuteClientCmd(ClientCmd cmd, String Para)
        {
            ClientCtrl.AddSTAWorkItem(new AsyncExecuteCmd(cmd, Para));
        }

        /// <summary>
        /// Holds the command and its parameter until the STA work queue calls DoWork, which runs
        /// them through WindowsClientControl.ExecuteClientCmd.
        /// </summary>
        class AsyncExecuteCmd : AsyncWorkItem
        {
            readonly ClientCmd mCmd;
            readonly String mPara;

            public AsyncExecuteCmd(ClientCmd cmd, String Para)
            {
                mCmd = cmd;
                mPara = Para;
            }

            public void DoWork()
            {
                WindowsClientControl.ExecuteClientCmd(mCmd, mPara);
            }
        }

        public static void ExitClient()
        {
            WCShellControl.ShutdownClient(false);
        }

        /// <summary>
        /// Unlike ExitClient, this also reaches a client behind the core window, by posting
        /// IDD_FORCE_EXIT to it.
        /// </summary>
        public static void ForceExitClient()
        {
            if (ClientSettings.RunasClient)
                WCShellControl.ShutdownClient(true);
            else
                WinOSCore.PostMessage(ClientCoreWindowHandle, WM_COMMAND, (IntPtr)IDD_FORCE_EXIT, (IntPtr)0);
        }

        /// <summary>
        /// force is used only on the direct path; the posted IDD_FORCE_SIGNOUT carries no flag.
        /// </summary>
        public static void LogoutClient(bool force)
        {
            if (ClientSettings.RunasClient)
                WCShellControl.LogoutClient(force);
            else
                WinOSCore.PostMessage(ClientCoreWindowHandle, WM_COMMAND, (IntPtr)IDD_FORCE_SIGNOUT, (IntPtr)0);
        }

        public static bool Send2FACodeToEmail()
        {
            return WCShellControl.Send2FACodeToEmail();
        }

        /// <summary>
        /// Any exception is swallowed, so the caller gets no sign that the dump request failed.
        /// </summary>
        public static void DumpHandle()
        {
            try
            {
                if (ClientSettings.RunasClient)
                {
                    FileServer.DebugCmd("dumpfilehandle", null);
                }
                else
                {
                    WinOSCore.PostMessage(ClientCoreWindowHandle, WM_COMMAND, (IntPtr)IDM_DUMP_FILEHANDLE, (IntPtr)0);
                }
            }
            catch(Exception)
            {
            }
        }
        /// <summary>
        /// Off the direct path, ID_LAUNCH_VDM goes to the core window, and the shell is restarted
        /// first when no such window is found.
        /// </summary>
        public static void OpenMMC()
        {
            try
            {
                if (ClientSettings.RunasClient)
                {
                    ManagementConsole.Start();
                }
                else
                {

                    if (ClientCoreWindowHandle != IntPtr.Zero)
                        WinOSCore.PostMessage(ClientCoreWindowHandle, WM_COMMAND, (IntPtr)ID_LAUNCH_VDM, (IntPtr)0);
                    else
                    {
                        // When no core window exists, a shell is restarted and polled once a
                        // second for up to 20 s before the user is told the client is not running.
                        WindowsClientControl.Client.RestartClientShell();
                        //we have to wait
                        for (int i = 0; i < 20; i++)
                        {
                            // The handle is read again on each pass because the property searches
                            // for the window on every read. The whole wait runs on the calling
                            // thread, which stays blocked for up to 20 seconds.
                            if (ClientCoreWindowHandle != IntPtr.Zero)
                            {
                                WinOSCore.PostMessage(ClientCoreWindowHandle, WM_COMMAND, (IntPtr)ID_LAUNCH_VDM, (IntPtr)0);
                                return;
                            }
                            try { System.Threading.Thread.Sleep(1000); }
                            catch (Exception) { }
                        }
                        System.Windows.MessageBox.Show("Client is not running");
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Same routing as DumpHandle, for lock dumps; exceptions are swallowed.
        /// </summary>
        public static void DumpLock()
        {
            try
            {
                if (ClientSettings.RunasClient)
                {
                    FileServer.DebugCmd("dumplock", null);
                }
                else
                {
                    WinOSCore.PostMessage(ClientCoreWindowHandle, WM_COMMAND, (IntPtr)IDM_DUMP_LOCKS, (IntPtr)0);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Hands the local folder to the running client, whose command window opens the attach
        /// dialog for it (WM_COPYDATA 2: the path in Unicode with its terminator).
        /// </summary>
        public static void AttachFolder(string LocalPath)
        {
            // The path is copied to unmanaged memory so its address can travel in COPYDATASTRUCT;
            // the finally frees it even when sending throws.
            IntPtr data = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(LocalPath);
            try
            {
                // cbData counts UTF-16 bytes including the terminator: "C:\a" has 4 chars, giving
                // (4 + 1) * 2 = 10 bytes.
                COPYDATASTRUCT cds = new COPYDATASTRUCT { dwData = (IntPtr)CMD_ATTACH_LOCAL, cbData = (LocalPath.Length + 1) * 2, lpData = data };
                // SendMessage waits until the receiver has handled the message, so the buffer is
                // still allocated while it is read.
                WinOSCore.SendMessage(ClientCoreWindowHandle, WM_COPYDATA, IntPtr.Zero, ref cds);
            }
            catch (Exception)
            {
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>
        /// Find runasclient process's core handle
        /// </summary>
        public static IntPtr ClientCoreWindowHandle
        {
            // The lookup matches by window title only, on every read. IntPtr.Zero means no core
            // window was found.
            get
            {
                return WinOSCore.FindWindow(null, "Tallanor Cloud Desktop");
            }
        }

        public static void ReEnterCode()
        {
            WCShellControl.ReEnterCode();
        }


        /// <summary>
        /// "wlink", in any case, shows Target directly as a web page and changes no settings. Any
        /// other verb is stored as the main command together with its target, and only then is the
        /// singleton window told to load its command interface, so the settings have to be written
        /// first.
        /// </summary>
        public static void StartNewClientShell(String Action, String Target, String OperationTitle=null, Int32 TitleStringId=0)
        {
            if (String.Compare(Action, "wlink", true) == 0)
            {
                StylessWindow.ShowWebPage(Target);
                return;
            }
            // The other verbs (e.g. "search") open their web page in the client's window.
            ClientSettings.SetMainCmd(Action);
            ClientSettings.Target = Target;
            if (OperationTitle != null)
                ClientSettings.OperationTitle = BrandingMgrWin.GetUIString(OperationTitle, TitleStringId);
            StylessWindow.GetSingleton().LoadCommandInterface();
        }
    }
}
