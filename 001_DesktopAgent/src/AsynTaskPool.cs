using System;
using System.Collections.Concurrent;
using System.Threading;
using PelleNex;

namespace DesktopAgent
{
    /// <summary>
    /// A fixed number of background STA threads that run queued work items one after another.
    /// </summary>
    public class AsynTaskPool
    {
        private BlockingCollection<AsyncWorkItem> mQueue = new BlockingCollection<AsyncWorkItem>();

        public AsynTaskPool(int Count)
        {
            for (int i = 0; i < Count; i++)
            {
                Thread t = new Thread(WorkerFunc);
                t.IsBackground = true;
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            }
        }

        public void AddTaskItem(AsyncWorkItem aTask)
        {
            mQueue.Add(aTask);
        }

        void WorkerFunc()
        {
            foreach (AsyncWorkItem item in mQueue.GetConsumingEnumerable())
            {
                try
                {
                    item.DoWork();
                }
                catch (Exception ex)
                {
                    GAgentTrace.TraceException("[AsynTaskPool]", ex);
                }
            }
        }
    }
}
