using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace GladWinCoreLib
{
    /// <summary>
    /// The Windows calls the client shell makes: windows and messages, services, processes.
    /// </summary>
    public class WinOSCore
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref ClientShell.COPYDATASTRUCT lParam);

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// True when a process of the service's name runs (the service's image name).
        /// </summary>
        public static bool ServiceIsRuning(string ServiceName)
        {
            try
            {
                Process[] ps = Process.GetProcessesByName(ServiceName);
                bool running = ps.Length > 0;
                foreach (Process p in ps)
                    p.Dispose();
                return running;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tells Explorer that file associations and icons changed, so the drive's branding shows.
        /// </summary>
        public static void ReloadIcons()
        {
            try
            {
                // SHCNE_ASSOCCHANGED, SHCNF_IDLIST
                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the process and waits for it to end; with Hidden, no window is shown.
        /// </summary>
        public static int StartAndWaitForProcess(Process p, bool Hidden)
        {
            if (Hidden)
            {
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }
            p.Start();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    /// <summary>
    /// The clipboard, for the code that imports both WPF and WinForms.
    /// </summary>
    public static class Clipboard
    {
        public static void SetData(string format, object data)
        {
            System.Windows.Clipboard.SetData(format, data);
        }
    }
}
