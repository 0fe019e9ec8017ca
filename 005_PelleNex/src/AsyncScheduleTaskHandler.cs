using System;
using System.Collections.Generic;
using System.Threading;

namespace PelleNex
{
    /// <summary>
    /// Runs one command of a scheduled task's subtask.
    /// </summary>
    public delegate void ScheduledSubTaskHandler(SubTask subTask);

    /// <summary>
    /// Runs subtasks on a fixed number of worker threads. Each one is handed back to the owner's
    /// HandleScheduledSingleTask. WaitAllDone blocks until the queue is empty and no worker is busy.
    /// </summary>
    public class AsyncScheduleTaskHandler
    {
        private readonly AsyncScheduleTaskHandlerInterface mOwner;
        private readonly Queue<SubTask> mQueue = new Queue<SubTask>();
        private readonly object mLock = new object();
        private int mBusy = 0;

        public AsyncScheduleTaskHandler(AsyncScheduleTaskHandlerInterface owner, int workers)
        {
            mOwner = owner;
            for (int i = 0; i < workers; i++)
            {
                Thread t = new Thread(WorkerFunc);
                t.IsBackground = true;
                t.Start();
            }
        }

        public void ScheduleTask(SubTask subTask)
        {
            lock (mLock)
            {
                mQueue.Enqueue(subTask);
                Monitor.PulseAll(mLock);
            }
        }

        public void WaitAllDone()
        {
            lock (mLock)
            {
                while (mQueue.Count > 0 || mBusy > 0)
                    Monitor.Wait(mLock);
            }
        }

        private void WorkerFunc()
        {
            while (true)
            {
                SubTask st;
                lock (mLock)
                {
                    while (mQueue.Count == 0)
                        Monitor.Wait(mLock);
                    st = mQueue.Dequeue();
                    mBusy++;
                }

                try
                {
                    mOwner.HandleScheduledSingleTask(st);
                }
                catch (Exception ex)
                {
                    GTrace.TraceException("[AsyncScheduleTaskHandler]", ex);
                }

                lock (mLock)
                {
                    mBusy--;
                    Monitor.PulseAll(mLock);
                }
            }
        }
    }
}
