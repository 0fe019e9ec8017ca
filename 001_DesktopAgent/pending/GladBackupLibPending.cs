// TEMPORARY: the backup pages, BackupMgr and DisplayBackupSet are still out of the build; these
// two stand where the start-up calls them. (GladBackupLib itself came in with the backup branch.)
namespace DesktopAgent
{
    public static class BackupMgr
    {
        public static bool Initalize() { return true; }
    }
}

namespace DesktopAgent
{
    public static class BackupMMC
    {
        public static void Start() { ManagementConsole.Start(); }
    }
}
