/*
 * Watches a folder tree with a FileSystemWatcher and forwards batched change notifications to
 * registered subscribers. The watcher callbacks turn each Changed, Created, Deleted or Renamed
 * event into an FSEvent and append it to mEventQueue under mLock. A single worker thread, started
 * by Start, swaps that queue out every 5 seconds, or sooner once more than 100 events are waiting.
 * The worker drops back-to-back repeats of the same path and calls each subscriber's OnChange.
 * Stop disposes the watcher and joins the worker, and a watcher error restarts both.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace PelleNex
{
    /// <summary>
    ///    FolderChangeMonitor monitors folders for any file system changes, create , delete, copy etc.
    /// </summary>
    /// <remarks>When a file system change event is detected, it need to notified specified subscribers</remarks>
    public class FolderChangeMonitor
    {
        //
        // the list notify subscribers if there are change events detected from following watch folder
        //
        List<FolderChangeSubscriberInterface> mChangeSubscribers = new List<FolderChangeSubscriberInterface>();
        //
        // the root of folder tree been monitored by this FolderChangeMonitor
        //
        string mMonitorRoot = null;
        /// <summary>
        /// Created by Start, then disposed and cleared by Stop; it is null while the monitor is
        /// stopped.
        /// </summary>
        FileSystemWatcher mFileWatch = null;
        /// <summary>
        /// Guards only mEventQueue, which the watcher callback threads fill while the worker thread
        /// swaps it out.
        /// </summary>
        object mLock = new object();
        List<FSEvent> mEventQueue = new List<FSEvent>();
        /// <summary>
        /// OnFSEvent signals this once the queue holds more than 100 events, waking the worker
        /// before its interval ends; auto-reset, so each Set releases one wait.
        /// </summary>
        AutoResetEvent mQueueEvent = new AutoResetEvent(false);
        Thread mProcessThread = null;
        /// Flag to stop the process thread 
        bool mStop = false;
        /// <summary>
        /// Longest wait in milliseconds between queue drains when the 100-event wake-up is not
        /// reached.
        /// </summary>
        int mEventProcessInterval = 5000;

        public FolderChangeMonitor(string f)
        {
            mMonitorRoot = f;
        }

        public string MonitorRoot
        {
            get
            {
                return mMonitorRoot;
            }
        }

        /// <summary>
        ///    Add a change subscriber 
        /// </summary>
        /// <param name="f">the folder path the subscriber is interested in</param>
        /// <param name="fcsi">the object that handles the notification </param>
        /// <remarks>since there will be notification of parent folder changes, so the f must have same prefix string as the folder been monitored</remarks>
        public bool AddSubscriber(string f, FolderChangeSubscriberInterface fcsi)
        {
            // Accepts the root itself, compared case-insensitively, or any path below it. The '/'
            // appended to the root means "C:/data" accepts "c:/DATA/sub" but rejects
            // "C:/database". Duplicates are not checked, so a subscriber added twice is notified
            // twice per event.
            if (string.Compare(f, mMonitorRoot, true) == 0)
            {
                mChangeSubscribers.Add(fcsi);
                return true;
            }
            else if (f.ToLower().StartsWith(mMonitorRoot.ToLower() + "/"))
            {
                mChangeSubscribers.Add(fcsi);
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// Removes one occurrence; returns false if the subscriber was not registered.
        /// </summary>
        public bool RemoveSubscriber(FolderChangeSubscriberInterface fcsi)
        {
            return mChangeSubscribers.Remove(fcsi);
        }

        public void Start()
        {
            System.Diagnostics.Trace.WriteLine("[cshell][watch]Start: " + mMonitorRoot);

            mFileWatch = new FileSystemWatcher();
            mFileWatch.Path = mMonitorRoot;
            mFileWatch.IncludeSubdirectories = true;
            mFileWatch.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            mFileWatch.Filter = "*.*";
            // 0xF000 is 61440 bytes of buffer for pending notifications; when it overflows, the
            // watcher raises Error, which OnError handles.
            mFileWatch.InternalBufferSize = 0x0000F000;

            mFileWatch.EnableRaisingEvents = true;
            mFileWatch.Changed += new FileSystemEventHandler(OnChanged);
            mFileWatch.Created += new FileSystemEventHandler(OnCreated);
            mFileWatch.Deleted += new FileSystemEventHandler(OnDeleted);
            mFileWatch.Renamed += new RenamedEventHandler(OnRenamed);
            mFileWatch.Error += new ErrorEventHandler(OnError);

            // Joins any worker left from an earlier Start, so a restart does not leave two workers
            // draining the queue; events queued but not yet drained stay in mEventQueue for the
            // new worker.
            StopProcessThread();

            ThreadStart threadStart = new ThreadStart(QueueProcessWorker);
            mProcessThread = new Thread(threadStart);
            mProcessThread.Start();
        }

        public void Stop()
        {
            System.Diagnostics.Trace.WriteLine("[cshell][watch]Stop: " + mMonitorRoot);


            // Stop also works when Start never ran or Stop already ran: the null check skips the
            // watcher and StopProcessThread skips a null thread.
            if (mFileWatch != null)
            {
                mFileWatch.EnableRaisingEvents = false;
                mFileWatch.Dispose();
                mFileWatch = null;
            }

            StopProcessThread();
        }

        void StopProcessThread()
        {
            try
            {
                if (mProcessThread != null)
                {
                    // The worker checks mStop only after a drain, and nothing signals mQueueEvent
                    // here, so Join can block for up to the 5000 ms interval plus the time the
                    // last batch spends in subscribers. mStop is reset afterwards so the next
                    // worker does not exit at once.
                    mStop = true;
                    mProcessThread.Join();
                    mProcessThread = null;
                    mStop = false;
                }
            }
            catch (Exception)
            {
            }
        }

        void OnChanged(object source, FileSystemEventArgs e)
        {
            // Each watcher callback only wraps the event and queues it; subscribers are called
            // later from the worker thread, not from here.
            OnFSEvent(new FSEvent(this, WatcherChangeTypes.Changed, e.FullPath, e.Name));
        }

        void OnCreated(object source, FileSystemEventArgs e)
        {
            OnFSEvent(new FSEvent(this, WatcherChangeTypes.Created, e.FullPath, e.Name));
        }

        void OnDeleted(object source, FileSystemEventArgs e)
        {
            OnFSEvent(new FSEvent(this, WatcherChangeTypes.Deleted, e.FullPath, e.Name));
        }

        void OnRenamed(object source, RenamedEventArgs e)
        {
            // Only renamed events carry the old full path, which HandleEvent passes to subscribers
            // as the third argument.
            OnFSEvent(new FSEvent(this, WatcherChangeTypes.Renamed, e.FullPath, e.Name, e.OldFullPath, e.OldName));
        }

        void OnError(object source, ErrorEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("[cshell][watch]Watch error-1: "+e.GetException().Message+","+e.ToString()+","+mMonitorRoot);

            try
            {
                // When the internal buffer of the FileSystemWatcher overflows, the watch is restarted.
                //
                Thread.Sleep(500);
                try
                {
                    System.Diagnostics.Trace.WriteLine("[cshell][watch]Watch error, before stop watch" + e.GetException().Message + "," + e.ToString() + "," + mMonitorRoot);
                    // Stop disposes the failed watcher and joins the worker; a failure here is
                    // traced and the restart still goes ahead.
                    Stop();
                }
                catch (Exception ee)
                {
                    System.Diagnostics.Trace.WriteLine("[cshell][watch]Watch error-2, dispose: " + e.GetException().Message + "," + e.ToString() + "," + ee.Message + "," + mMonitorRoot);
                }

                System.Diagnostics.Trace.WriteLine("[cshell][watch]Watch error, before restart watch watch" + e.GetException().Message + "," + e.ToString());
                // Start builds a new watcher on the same root and a new worker; if it throws, the
                // exception is only traced below.
                Start();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][watch]Watch error-3: " + e.GetException().Message + "," + e.ToString() + "," + ex.Message + "," + mMonitorRoot);
            }
        }

        /// <summary>
        /// event handler for change event from file system
        /// </summary>
        /// <param name="fse">change evnet object</param>
        public void OnFSEvent(FSEvent fse)
        {
            // Set is called on every add after the 100th until the worker swaps the queue, e.g.
            // adds 101 and 102 both call it; the AutoResetEvent stays signalled once either way.
            lock (mLock)
            {
                mEventQueue.Add(fse);
                if (mEventQueue.Count > 100)
                    mQueueEvent.Set();
            }
        }

        public void QueueProcessWorker()
        {
            while (true)
            {
                List<FSEvent> List = null;
                // Returns on the signal or after mEventProcessInterval ms, whichever comes first;
                // the result is ignored because both cases drain the queue.
                mQueueEvent.WaitOne(mEventProcessInterval);
                lock (mLock)
                {
                    // Swapping in a new list keeps the lock held for only two assignments, so the
                    // batch is processed without blocking callbacks that keep queueing.
                    List = mEventQueue;
                    mEventQueue = new List<FSEvent>();
                }

                if (List == null)
                    continue;

                // Path of the last Changed or Created event handled in this batch; it starts empty
                // for each batch.
                string lastModify = null;

                foreach (FSEvent fse in List)
                {
                    #region MyRegion

                    // A Deleted or Renamed event clears lastModify, so a following Changed on the
                    // same path is still delivered.
                    if ( fse.ChangeType == WatcherChangeTypes.Changed 
                       || fse.ChangeType == WatcherChangeTypes.Created)
                    {
                        // Only back-to-back Changed/Created events on the same path are collapsed,
                        // and paths are compared case-sensitively. Created a, Changed a, Changed a
                        // delivers only the first, while Changed a, Changed b, Changed a delivers
                        // all three.
                        if (string.IsNullOrEmpty(lastModify) ||  string.Compare(lastModify, fse.FullPath) != 0)
                        {
                            lastModify = fse.FullPath;
                        }
                        else
                        {
                            GTrace.TraceW("[watch]ignore:" + fse.ChangeType + "," + fse.FullPath);
                            continue;
                        }
                    }
                    else
                        lastModify = null;

                    #endregion

                    HandleEvent(fse);
                }

                /// Thread need to quit
                //
                if (mStop)
                    return;

            }
        }

        public void HandleEvent(FSEvent fse)
        {
            System.Diagnostics.Trace.WriteLine("[cshell][watch][event]" + fse.ChangeType + "," + fse.FullPath + "," + fse.Name);



            // Iterating a ToArray copy lets a subscriber call AddSubscriber or RemoveSubscriber
            // from inside OnChange without breaking this loop; the change takes effect from the
            // next event.
            foreach (FolderChangeSubscriberInterface fcsi in mChangeSubscribers.ToArray())
                fcsi.OnChange(fse.ChangeType, fse.FullPath, fse.OldFullPath);
        }
    }
}
