using System;
using System.Windows;

namespace DesktopAgent
{
    /// <summary>
    /// The backup console (agent argument /backup): the backup sets and the restore tasks.
    /// </summary>
    public class BackupMMC : ManagementConsole
    {
        /// <summary>
        /// Shows the backup console. Called from the agent's worker thread.
        /// </summary>
        public static new void Start()
        {
            Open(() => new BackupMMC());
        }

        protected override void AddNavPages()
        {
            AddNavPage("É", "Backup Sets", () => new BackupSetsPage());
            AddNavPage("=", "Restore", () => new RestoreDashboard());
        }
    }
}
