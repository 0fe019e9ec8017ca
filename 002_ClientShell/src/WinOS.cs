/*
 * Adds cursor-position and per-monitor DPI queries to WinOSCore through user32 and Shcore calls.
 * POINT matches the Win32 POINT layout so that GetCursorPos can fill it, and it converts to and
 * from the WPF Point. GetDpi finds the monitor nearest to a point just inside the screen's
 * top-left corner and asks it for DPI of the requested kind.
 */
using GladWinForms;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows;
using PelleNex;

namespace ClientShell
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }

        public static implicit operator System.Windows.Point(POINT p)
        {
            return new System.Windows.Point(p.X, p.Y);
        }

        /// <summary>
        /// The casts truncate toward zero, so (2.7, -1.5) becomes (2, -1).
        /// </summary>
        public static implicit operator POINT(System.Windows.Point p)
        {
            return new POINT((int)p.X, (int)p.Y);
        }
    }

    /// <summary>
    /// The values are passed straight to GetDpiForMonitor, so they must follow the Win32
    /// MONITOR_DPI_TYPE order.
    /// </summary>
    public enum DpiType
    {
        Effective = 0,
        Angular = 1,
        Raw = 2,
    }

    public class WinOS: WinOSCore
    {
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("User32.dll")]
        static extern IntPtr MonitorFromPoint([In] System.Drawing.Point pt, [In] uint dwFlags);

        //https://learn.microsoft.com/en-us/windows/win32/api/shellscalingapi/nf-shellscalingapi-getdpiformonitor
        //HRESULT GetDpiForMonitor(
        //    [in]  HMONITOR         hmonitor,
        //    [in]  MONITOR_DPI_TYPE dpiType,
        //    [out] UINT             *dpiX,
        //    [out] UINT             *dpiY);
        [DllImport("Shcore.dll")]
        static extern IntPtr GetDpiForMonitor([In] IntPtr hmonitor, [In] DpiType dpiType, out uint dpiX, out uint dpiY);

        public static void GetDpi(System.Windows.Forms.Screen screen, DpiType dpiType, out uint dpiX, out uint dpiY)
        {
            // Moving one pixel in from the corner keeps the point inside this screen rather than
            // on an edge it may share with a neighbouring monitor.
            System.Drawing.Point pt = new System.Drawing.Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1);
            IntPtr hMonitor = MonitorFromPoint(pt, 2);  // MONITOR_DEFAULTTONEAREST

            GetDpiForMonitor(hMonitor, dpiType, out dpiX, out dpiY);
        }

        public static System.Windows.Point GetCursorPosition()
        {
            POINT lpPoint;
            GetCursorPos(out lpPoint);
            // The implicit POINT-to-Point conversion produces the WPF result.
            return lpPoint;
        }
    }
}
