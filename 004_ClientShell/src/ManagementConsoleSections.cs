/*
 * Adds the sync console's sections in display order. Each entry gives an icon, a title looked up
 * through BrandingMgrWin.GetUIString with a numeric id, and a factory that builds the section's
 * page from the console argument c.
 */
using System.Net;

namespace ClientShell
{
    public partial class ManagementConsole
    {
        /// <summary>
        /// The console's sections, first the one Start opens.
        /// </summary>
        protected virtual void AddSections()
        {
            // BackupMMC overrides this method with its own two sections. Checked Out Files and
            // Locked Files build their pages without using c.
            AddSection(WebUtility.HtmlDecode("&#x10D;"), BrandingMgrWin.GetUIString("Dashboard", 0), c => new ShellDashboardPage(c));
            AddSection("=", BrandingMgrWin.GetUIString("Sync Status", 359), c => new SyncDashboard(c));
            AddSection("=", BrandingMgrWin.GetUIString("Task Manager", 52), c => new TaskMgrPage(c));
            AddSection("#", BrandingMgrWin.GetUIString("Attached Folders", 0), c => new AttachedFoldersPage(c));
            AddSection("#", BrandingMgrWin.GetUIString("Offline Folders", 0), c => new OfflineFoldersPage(c));
            AddSection("c", BrandingMgrWin.GetUIString("Checked Out Files", 0), c => new PendingCheckinPage());
            AddSection("c", BrandingMgrWin.GetUIString("Locked Files", 0), c => new LockedFilesPage());
            AddSection(WebUtility.HtmlDecode("&#x139;"), BrandingMgrWin.GetUIString("Settings", 0), c => new SettingsPage(c));
        }
    }
}
