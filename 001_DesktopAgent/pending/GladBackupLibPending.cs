// TEMPORARY: until the backup branch's GladBackupLib is merged into main. Only the shapes that
// ClientRequest reads replies into, so ClientRequest builds while the backup pages, BackupMgr and
// DisplayBackupSet are out of the build. Deleted at the merge.
namespace GladBackupLib
{
    public class BackupSet { }
    public class BackupSetStatus { }
    public class BackupScheduleSettings { }
    public class TargetFolder { }
    public class BackupTaskRun { }
    public class RestoreTask { }
    public class RestoreItem { }
}

namespace user
{
    public class Snapshot { }
}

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
