/*
 * Work item that stops two-way sync for a named cloud and hands the returned handle to the
 * tracker, if one was given.
 */
using System;

using PelleNex;

namespace ClientShell
{
    public class AsyncStopSyncWorker : AsyncWorkItem
    {
        string mCloudName = null;
        AsyncWorkItemTracker mTracker = null;

        public AsyncStopSyncWorker(string CloudName)
        {
            mCloudName = CloudName;
        }

        public AsyncStopSyncWorker(string CloudName, AsyncWorkItemTracker t)
        {
            mCloudName = CloudName;
            mTracker = t;
        }

        public void DoWork()
        {
            // Without a tracker, the returned handle is ignored.
            IntPtr STT = AttachedFolders.StopTwoWaySync(mCloudName);

            if (mTracker != null)
            {
                mTracker.OnWorkDown(STT);
            }
        }
    }
}
