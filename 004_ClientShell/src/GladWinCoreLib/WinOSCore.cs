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

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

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
        /// True when the file carries a valid Authenticode signature that chains to a trusted
        /// root (WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI), so downloaded code can be loaded.
        /// </summary>
        public static bool IsTrustedFile(string FilePath)
        {
            WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = FilePath };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fi, pFile, false);
            try
            {
                // WTD_UI_NONE, WTD_REVOKE_NONE, WTD_CHOICE_FILE
                WINTRUST_DATA wd = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = 2, fdwRevocationChecks = 0, dwUnionChoice = 1, pFile = pFile };
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref wd) == 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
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
