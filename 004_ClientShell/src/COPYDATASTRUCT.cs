/*
 * Win32 COPYDATASTRUCT layout read from a WM_COPYDATA lParam: command id, byte count and data
 * pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using PelleNex;
using GladWinCoreLib;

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
