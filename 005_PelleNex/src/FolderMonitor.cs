/*
 * Shares folder monitors among subscribers. A static list holds every started monitor, and a new
 * subscription goes to the first monitor that accepts it; only if none does is a new monitor made.
 * FSEvent carries one change together with the monitor it came from and, when handled, passes
 * itself back to that monitor.
 */
using System.Collections.Generic;
using System.IO;

namespace PelleNex
{
    public class FolderChangeMonitorMgr
    {
        /// <summary>
        /// Static, so every subscription in the process shares this list; a monitor is added only
        /// after Start.
        /// </summary>
        static List<FolderChangeMonitor> mMonitors = new List<FolderChangeMonitor>();
        public static bool SubscribeToFolderChange(string f, FolderChangeSubscriberInterface fcsi)
        {
            //find a folder that contains f in its path
            foreach (FolderChangeMonitor fm in mMonitors)
            {
                if (fm.AddSubscriber(f, fcsi))
                {
                    return true;
                }
            }
            //no existing folder change monitor to handle this subscription
            //create one
            FolderChangeMonitor fnew = new FolderChangeMonitor(f);
            // If even a fresh monitor rooted at f refuses the subscriber, it is dropped without
            // being started or listed, and false is returned.
            if (fnew.AddSubscriber(f, fcsi) == false)
                return false;
            fnew.Start();
            mMonitors.Add(fnew);
            return true;
        }

        /// <summary>
        /// Stops at the first monitor that held the subscriber; false means no listed monitor
        /// accepted the removal.
        /// </summary>
        public static bool UnsubscribeFolderChange(FolderChangeSubscriberInterface fcsi)
        {
            foreach (FolderChangeMonitor fm in mMonitors)
            {
                if (fm.RemoveSubscriber(fcsi) == true)
                {
                    return true;
                }
            }
            return false;
        }
        public void Start()
        {
        }
    }

    public class FSEvent
    {
        WatcherChangeTypes m_Type;
        string m_FullPath;
        string m_Name;
        string m_OldFullPath;
        string m_OldName;

        FolderChangeMonitor mFCM = null;


        /// <summary>
        /// Old path and name stay null with this constructor; only the six-argument form sets them.
        /// </summary>
        public FSEvent(FolderChangeMonitor fcm, WatcherChangeTypes changeType, string fullPath, string name)
        {
            m_Type = changeType;
            m_FullPath = fullPath;
            m_Name = name;
            m_OldFullPath = null;
            m_OldName = null;
            mFCM = fcm;
        }

        public FSEvent(FolderChangeMonitor fcm, WatcherChangeTypes changeType, string fullPath, string name, string soldPath, string soldName)
        {
            m_Type = changeType;
            m_FullPath = fullPath;
            m_Name = name;
            m_OldFullPath = soldPath;
            m_OldName = soldName;
            mFCM = fcm;
        }

        #region Properties

        public WatcherChangeTypes ChangeType
        {
            get
            {
                return m_Type;
            }
        }

        public string FullPath
        {
            get
            {
                return m_FullPath;
            }
        }

        public string Name
        {
            get
            {
                return m_Name;
            }
        }

        public string OldFullPath
        {
            get
            {
                return m_OldFullPath;
            }
        }

        public string OldName
        {
            get
            {
                return m_OldName;
            }
        }
        #endregion

        /// <summary>
        /// Hands the event back to the monitor given at construction, which must not be null.
        /// </summary>
        public void HandleEvent()
        {
            mFCM.HandleEvent(this);
        }
    }

}
