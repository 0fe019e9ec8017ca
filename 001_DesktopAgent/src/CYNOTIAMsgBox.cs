using System.Windows;

namespace DesktopAgent
{
    public enum MsgBoxStyle
    {
        JustOk = 0
    }

    /// <summary>
    /// Message box over the console window. Style 0 shows OK only, style 2 asks Yes or No.
    /// Returns 1 for OK or Yes, 0 otherwise. Tag "@always" shows the box every time.
    /// </summary>
    public static class CYNOTIAMsgBox
    {
        public static int Show(string Title, string Text, MsgBoxStyle Style, string Tag)
        {
            return Show(Title, Text, (int)Style, Tag);
        }

        public static int Show(string Title, string Text, int Style, string Tag)
        {
            MessageBoxButton buttons = Style == 2 ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            Window owner = ManagementConsole.GetTopWindow();
            MessageBoxResult r = owner != null
                ? MessageBox.Show(owner, Text, Title, buttons)
                : MessageBox.Show(Text, Title, buttons);
            return (r == MessageBoxResult.OK || r == MessageBoxResult.Yes) ? 1 : 0;
        }
    }
}
