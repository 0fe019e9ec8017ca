/*
 * A subscriber names its watched root folder and receives each change's type, path and old path.
 */
using System.IO;

namespace PelleNex
{
    public interface FolderChangeSubscriberInterface
    {
        string MonitorRootFolder { get; }
        void OnChange(WatcherChangeTypes type, string ChangeTarget, string OldTarget);
    }
}
