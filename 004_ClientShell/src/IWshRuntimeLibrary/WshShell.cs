using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// The Windows Script Host shell object (COM class 72C24DD5-D70A-438B-8A42-98424B88AFB8);
    /// only CreateShortcut is used, and the gap stands for the four members before it.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("F935DC21-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface WshShell
    {
        void _VtblGap1_4();

        [DispId(1002)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }
}
