/*
 * Folder kinds for tree items, numbered from 1, so none of them equals the default 0.
 */
namespace ClientShell
{
    public enum TreeItemType
    {
        TeamFolder = 1,
        CIFSFolder = 2,
        LinkedFolder = 3,
        PlainFolder = 4,
    }
}
