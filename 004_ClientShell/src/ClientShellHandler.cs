/*
 * WebAppPage exposes this object to page script as window.ClientShellHandler, letting a page open
 * local files or folders through WindowsClientControl and finish or cancel the hosting page's
 * close.
 */
using System;
using PelleNex;
using GladWinCoreLib;

namespace ClientShell
{
    public class ClientShellHandler
    {
        private WebAppPage mWApp;
        public ClientShellHandler(WebAppPage wa)
        {
            mWApp = wa;
        }

        public void OpenFile(String File)
        {
            GTrace.TraceI("[ch]Openfile:" + File);
            WindowsClientControl.OpenFile(File);
        }

        public void OpenFolder(String File)
        {
            GTrace.TraceI("[ch]Openfolder:" + File);
            WindowsClientControl.OpenFolder(File);
        }

        public void CancelClose()
        {
            mWApp.CancelClose();
        }

        public void FinishClose()
        {
            mWApp.FinishClose();
        }
    }
}
