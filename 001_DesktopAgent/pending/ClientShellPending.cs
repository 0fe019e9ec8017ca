// TEMPORARY: until the shell branch's ClientShell project is merged. Stands in for the ClientShell
// members that the linked 004 files (ModalWindow, DisplayScheduledTask) read. Deleted at the merge.
using System.Windows.Media;

namespace ClientShell
{
    internal static class MMCStyleBase
    {
        public static object StyleContext { get { return DesktopAgent.BrandingMgr.StyleContext; } }
    }

    internal static class BrandingMgr
    {
        public enum EnumColors { Sky, White }
        public static Color GetColor(EnumColors c)
        {
            return c == EnumColors.White ? Colors.White : Colors.SkyBlue;
        }
    }

    internal static class CommonUtils
    {
        public static bool IsWin10DarkMode()
        {
            return false;
        }
    }
}
