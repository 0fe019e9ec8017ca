/*
 * Work item that cancels a tracked task. DoWork only queues the cancel on the WPF UI dispatcher at
 * Background priority, so it returns before the cancel runs.
 */
using System;

using PelleNex;

namespace ClientShell
{
    public class AsyncCancelTask : AsyncWorkItem
    {
        SingleTaskTrack mSTT = null;

        public AsyncCancelTask(SingleTaskTrack stt)
        {
            mSTT = stt;
        }

        public void DoWork()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(() => {
                    mSTT.CancelTask();
                }));
        }
    }
}
