using System.Collections.Generic;

namespace GladBackupLib
{
    /// <summary>
    /// A file or folder of a snapshot to restore: ItemPath is its path in the snapshot
    /// ("Docs/Work"), OriginalPath where it came from on the device, ExcludedItems what below it
    /// stays out.
    /// </summary>
    public class RestoreItem
    {
        public RestoreItem()
        {
            ExcludedItems = new List<RestoreItem>();
        }

        public RestoreItem(string Path, bool IsFolder, string TaskId) : this()
        {
            ItemPath = Path;
            this.IsFolder = IsFolder;
            this.TaskId = TaskId;
        }

        public string ItemPath { get; set; }
        public string OriginalPath { get; set; }
        public bool IsFolder { get; set; }
        public string TaskId { get; set; }
        public List<RestoreItem> ExcludedItems { get; set; }
    }
}
