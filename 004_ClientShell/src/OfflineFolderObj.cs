/*
 * Pairs a folder path with a checked flag, both set by the constructor and editable afterwards.
 */
namespace ClientShell
{
    public class OfflineFolderObj
    {
        public OfflineFolderObj(string fullPath, bool isChecked)
        {
            this.FullPath = fullPath;
            this.IsChecked = isChecked;
        }

        public string FullPath { get; set; }
        public bool IsChecked { get; set; }
    }
}
