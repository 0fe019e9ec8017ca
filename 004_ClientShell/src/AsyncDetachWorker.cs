/*
 * Work item that detaches a local folder from the attached folders. When it was built with a
 * tracker, it passes the handle that Detach returns to that tracker.
 */
using System;

using PelleNex;

namespace ClientShell
{
    public class AsyncDetachWorker : AsyncWorkItem
    {
        string mLocalPath = null;
        AsyncWorkItemTracker mTracker = null;

        public AsyncDetachWorker(string LocalPath)
        {
            mLocalPath = LocalPath;
        }

        public AsyncDetachWorker(string LocalPath, AsyncWorkItemTracker t)
        {
            mLocalPath = LocalPath;
            mTracker = t;
        }

        public void DoWork()
        {
            IntPtr STT = AttachedFolders.Detach(mLocalPath);

            // With the one-argument constructor there is no tracker, so the returned handle is
            // dropped.
            if (mTracker != null)
            {
                mTracker.OnWorkDown(STT);
            }
        }
        
    }

}
