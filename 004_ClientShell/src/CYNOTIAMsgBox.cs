using System.Windows;

namespace ClientShell
{
    /// <summary>
    /// The buttons of a CYNOTIAMsgBox: 0 OK, 1 OK/Cancel, 2 Yes/No.
    /// </summary>
    public enum CYNOTIAMsgBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YESNO = 2,
        Yes = YESNO
    }

    /// <summary>
    /// The client's message box. Show returns 1 for OK or Yes, 0 otherwise.
    /// </summary>
    public static class CYNOTIAMsgBox
    {
        /// <summary>
        /// SettingKey names the question (e.g. "@always", "ExiGCDConfirmationLock"); it is kept
        /// for the callers and does not change what is shown.
        /// </summary>
        public static int Show(string Title, string Message, int Buttons, string SettingKey)
        {
            MessageBoxButton b = Buttons == (int)CYNOTIAMsgBoxButton.OKCancel ? MessageBoxButton.OKCancel
                : Buttons == (int)CYNOTIAMsgBoxButton.YESNO ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            MessageBoxResult r = MessageBox.Show(Message, Title, b);
            return (r == MessageBoxResult.OK || r == MessageBoxResult.Yes) ? 1 : 0;
        }

        public static int Show(string Title, string Message, CYNOTIAMsgBoxButton Buttons, string SettingKey)
        {
            return Show(Title, Message, (int)Buttons, SettingKey);
        }
    }
}
