/*
 * Work item that stops the client, optionally deleting the token and restarting. StopClient takes
 * the two flags in the reverse order of the constructor.
 */
using PelleNex;
using GladWinCoreLib;

namespace ClientShell
{
    public class AsyncShutdownWorker : AsyncWorkItem
    {
        bool mRestart = false;
        bool mDeleteToken = false;

        public AsyncShutdownWorker( bool Restart, bool DelToken )
        {
            mRestart = Restart;
            mDeleteToken = DelToken;
        }

        public void DoWork()
        {
            WindowsClientControl.StopClient(mDeleteToken, mRestart);
        }
    }

}
