/*
 * Supplies Win32 interop for the shell: a POINT struct matching the native layout, a cursor
 * position lookup, and a per-monitor DPI lookup for a Windows Forms screen.
 */
using System;
using System.Runtime.InteropServices;
using Forms = System.Windows.Forms;
using System.Windows;


namespace ClientShell
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
        /// <summary>
        /// Converts the integer pixel coordinates into a WPF System.Windows.Point.
        /// </summary>
        public static implicit operator Point(POINT point)
        {
            return new Point(point.X, point.Y);
        }
    }

    public class WinOS : GladWinCoreLib.WinOSCore
    {
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("User32.dll")]
        private static extern IntPtr MonitorFromPoint([In]System.Drawing.Point pt, [In]uint dwFlags);

        [DllImport("Shcore.dll")]
        private static extern IntPtr GetDpiForMonitor([In]IntPtr hmonitor, [In]DpiType dpiType, out uint dpiX, out uint dpiY);

        public static void GetDpi(Forms.Screen screen, DpiType dpiType, out uint dpiX, out uint dpiY)
        {
            // A point one pixel inside the screen's top-left corner identifies the monitor. Its
            // handle is then passed to GetDpiForMonitor to fill dpiX and dpiY.
            var pnt = new System.Drawing.Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1);
            var mon = MonitorFromPoint(pnt, 2/*MONITOR_DEFAULTTONEAREST*/);
            GetDpiForMonitor(mon, dpiType, out dpiX, out dpiY);
        }

        public static Point GetCursorPosition()
        {
            POINT lpPoint;
            GetCursorPos(out lpPoint);

            return lpPoint;
        }
    }
}
