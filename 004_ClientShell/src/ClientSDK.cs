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
        public static void AsyncExecuteClientCmd(ClientCmd cmd, String Para)
        {
            try
            {
                String[] ps = Para.Split('\n');
                ClientOSEnv.DeviceTaskScheduler.DeleteSubTask(ps[0], Int32.Parse(ps[1]));
            }
            catch (Exception)
            {
            }
        }

        public static void ExitClient()
        {
            WCShellControl.ShutdownClient(false);
        }

        public static void ForceExitClient()
        {
            WCShellControl.ShutdownClient(true);
        }

        public static void LogoutClient(bool force)
        {
            WCShellControl.LogoutClient(force);
        }

        public static void Send2FACodeToEmail()
        {
            WCShellControl.Send2FACodeToEmail();
        }

        public static void ReEnterCode()
        {
            WCShellControl.ReEnterCode();
        }


        public static void StartNewClientShell(String Action, String Target, String OperationTitle=null, Int32 TitleStringId=0)
        {
            if (String.Compare(Action, "wlink", true) == 0)
            {
                StylessWindow.ShowWebPage(Target);
            }
        }
    }
}
