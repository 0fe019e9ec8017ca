/*
 * Win32 COPYDATASTRUCT in sequential layout: a pointer-sized tag, a byte count and a data pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace ClientShell
{
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }
}
