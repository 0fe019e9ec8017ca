/*
 * Static entry points for driving the client, each routed by ClientSettings.RunasClient. When it
 * is true, the request runs in this process through ClientShellControl, FileServer or
 * ManagementConsole. Otherwise a window message carrying a per-command code is posted to the
 * window that ClientCoreWindowHandle finds by title. Posting does not wait, so callers learn
 * nothing about whether the other process acted. ExitClient, the 2FA calls and StartNewClientShell
 * always stay in-process.
 */
using System;
using GladWinCoreLib;
using PelleNex;
using System.Threading;

using System.Windows;
using System.Windows.Interop;
using System.Security.Principal;

namespace ClientShell
{
    public class ClientSDK: PelleNex.CommonDefs
    {
        public static void AsyncExecuteClientCmd(PelleNex.ClientCmd cmd, string Para)
        {
            // Queues the command on ClientCtrl's STA work queue and returns at once, so the
            // command runs later on that worker.
            ClientCtrl.AddSTAWorkItem(new AsyncExecuteCmd(cmd, Para));
        }

        public static void ExitClient()
        {
            ClientShellControl.ShutdownClient(false);
        }
        public static void ForceExitClient()
        {
            if (ClientSettings.RunasClient)
                ClientShellControl.ShutdownClient(true);
            else
            {
                // Out of process, the exit request goes to the core window as message code 935 and
                // returns before that process reacts.
                WinOSCore.PostMessage(ClientCoreWindowHandle, 273, (IntPtr)935, (IntPtr)0);
                return;
            }
        }
        public static void LogoutClient(bool force)
        {
            if (ClientSettings.RunasClient)
                ClientShellControl.LogoutClient(force);
            else
            {
                WinOSCore.PostMessage(ClientCoreWindowHandle, 273, (IntPtr)980, (IntPtr)0);
                return;
            }
        }
        /// <summary>
        /// Failures on either route are swallowed, so callers get no signal.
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
                    WinOSCore.PostMessage(ClientCoreWindowHandle, 273, (IntPtr)312, (IntPtr)0);
                }
            }
            catch(Exception)
            {
            }
        }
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

                    // A zero handle means no window with the expected title was found.
                    if (ClientCoreWindowHandle != IntPtr.Zero)
                        WinOSCore.PostMessage(ClientCoreWindowHandle, 273, (IntPtr)131, (IntPtr)0);
                    else
                    {
                        // With no core window, the shell is restarted and the title lookup is
                        // repeated once a second for up to 20 tries, about 20 seconds, before the
                        // user is told the client is not running.
                        ClientShellControl.RestartClientShell();
                        //we have to wait
                        for (int i = 0; i < 20; i++)
                        {
                            // ClientCoreWindowHandle searches again on every read, so each pass
                            // can see a window that has just appeared.
                            if (ClientCoreWindowHandle != IntPtr.Zero)
                            {
                                WinOSCore.PostMessage(ClientCoreWindowHandle, 273, (IntPtr)131, (IntPtr)0);
                                return;
                            }
                            try { System.Threading.Thread.Sleep(1000); }
                            catch (Exception) { }
                        }
                        MessageBox.Show("Client is not running");
                    }
                }
            }
            catch (Exception)
            {
            }
        }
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
                    WinOSCore.PostMessage(ClientCoreWindowHandle, 273, (IntPtr)313, (IntPtr)0);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Find runasclient process's core handle
        /// </summary>
        public static IntPtr ClientCoreWindowHandle
        {
            // Nothing is cached: each read searches by the fixed title and yields IntPtr.Zero when
            // no window matches.
            get
            {
                return WinOSCore.FindWindow(null, "Tallanor Cloud Desktop");
            }
        }
        public static bool Send2FACodeToEmail()
        {
            return ClientShellControl.Send2FACodeToEmail();
        }
        public static void ReEnterCode()
        {
            ClientShellControl.ReEnterCode();
        }
        public static void StartNewClientShell(string Action, string Target, string OperationTitle = null, int TitleStringId = 0)
        {
            ClientShellControl.StartNewClientShell(Action, Target, OperationTitle, TitleStringId);
        }
    }
}
