/*
 * Holds the shell's process-wide configuration as static properties on a class that extends
 * BrandingMgr. The static constructor sets defaults before first use. ConfigureClient then passes
 * a list of name/value settings to BrandingMgr.Configure and copies the names it recognises into
 * these properties, and SetMainCmd maps a command word to a ClientShellMainCmd value. While
 * RunasClient is true, Ticket and DefaultAccessPoint read from ClientCtrl instead of their own
 * fields. Two helpers check whether browser engine DLLs sit beside the running assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

using PelleNex;
using GladBackupLib;
using GladWinCoreLib;

namespace ClientShell
{
    public class ClientSettings : BrandingMgr
    {
        /// <summary>
        /// Backing fields for Ticket and DefaultAccessPoint. Their setters write here even when
        /// RunasClient is true, so a value set in that mode shows up again once RunasClient becomes
        /// false.
        /// </summary>
        private static String mTicket = null;
        private static String mAP = null;

        public static Boolean AutoLogin { get; set; }
        public static Boolean NoReg { get; set; }
        public static Boolean ShowAutoLogin { get; set; }
        public static String DefaultUserName { get; set; }
        public static String ClientVersion { get; set; }
        public static Boolean ShowAccessPoint { get; set; }
        public static String UserId { get; set; }
        public static String Ticket
        {
            get
            {
                // RunasClient is checked on every read, so changing it later changes what callers
                // see without the ticket being reassigned.
                if (RunasClient)
                    return ClientCtrl.SessionToken;
                else
                    return mTicket;
            }
            set
            {
                mTicket = value;
            }
        }
        public static String DefaultAccessPoint
        {
            get
            {
                // Uses the same switch as Ticket: ClientCtrl.AccessPoint while RunasClient is
                // true, otherwise mAP.
                if (RunasClient)
                    return ClientCtrl.AccessPoint;
                else
                    return mAP;
            }
            set
            {
                mAP = value;
            }
        }
        public static String Target { get; set; }
        public static Boolean NoClose { get; set; }
        public static String ClientId { get; set; }
        public static String OperationTitle { get; set; }
        public static String LocalFoldersEx { get; set; }

        /// <summary>
        /// ConfigureClient fills these only from the names "/a", "/u", "/p" and "/t". They stay
        /// null when those names are absent.
        /// </summary>
        public static String CommandAP { get; set; }
        public static String CommandUserName { get; set; }
        public static String CommandPassword { get; set; }
        public static String CommandTicket { get; set; }

        public static ClientShellMainCmd MainCmd { get; set; }
        public static bool RunasClient { get; set; }
        /// <summary>
        /// Taken from the StartWait setting. It defaults to 1 and stays unchanged if that value
        /// fails to parse as an Int32.
        /// </summary>
        public static Int32 ClientStartConflictRetryCount { get; set; }

        public static Boolean BuiltinBrowserExists
        {
            get
            {
                String path = null;
                // Picks the DLL by the bitness of the operating system, not of the process, and
                // looks only in the executing assembly's directory. Only existence is checked, not
                // file size.
                if (WinOSCore.Is64BitOperatingSystem())
                    path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\DotNetBrowser.Chromium64.dll";
                else
                    path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\DotNetBrowser.Chromium32.dll";
                return File.Exists(path);
            }
        }

        /// <summary>
        /// Looks for Name in the executing assembly's directory and reports it present only if the
        /// file exists and is at least 10,000,000 bytes; a 9,999,999-byte file returns false. Each
        /// outcome is traced, and any exception while reading the size also returns false.
        /// </summary>
        public static Boolean IsBuiltinBrowserExists(String Name)
        {
            String path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + Name;
            if (!File.Exists(path))
            {
                GTrace.TraceI("[chromexsist]not exists:" + Name);
                return false;
            }

            try
            {
                FileInfo info = new FileInfo(path);
                GTrace.TraceI("[chromexsist]size:" + Name + "," + info.Length);
                if (info.Length < 10000000L)
                    return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs once before any static member is first used, so these defaults hold until
        /// ConfigureClient or SetMainCmd overwrites them. Ticket and DefaultAccessPoint are
        /// assigned through their setters, which fill mTicket and mAP.
        /// </summary>
        static ClientSettings()
        {
            NoReg = false;

            AutoLogin = true;
            ShowAutoLogin = true;
            DefaultUserName = "";
            DefaultAccessPoint = "";
            Target = "";
            Ticket = "";
            OperationTitle = "Management Console";
            ShowAccessPoint = true;

            NoClose = false;

            // MainCmd starts as runasclient while RunasClient starts false; the two are separate
            // values that are set independently.
            MainCmd = ClientShellMainCmd.runasclient;
            RunasClient = false;
            ClientStartConflictRetryCount = 1;

            CommandTicket = null;
            CommandUserName = null;
            CommandPassword = null;
            CommandAP = null;
        }

        /// <summary>
        /// Compares s case-insensitively against each command word in turn and keeps the first
        /// match. Anything unmatched, including null, becomes unknow, because string.Compare
        /// returns nonzero when only one side is null. Only the later branches also accept a
        /// leading slash: "/RESET" gives reset_profile, but "/login" gives unknow.
        /// </summary>
        public static void SetMainCmd(String s)
        {
            GTrace.TraceI("[msg]SetMainCmd:"+s);

            if (string.Compare(s, "login", true) == 0)
                MainCmd = ClientShellMainCmd.login;
            else
            
            if (string.Compare(s, "sharefile", true) == 0)
                MainCmd = ClientShellMainCmd.share_file;
            else
            if (string.Compare(s, "sharefolder", true) == 0)
                MainCmd = ClientShellMainCmd.share_folder;
            else
            if (string.Compare(s, "tlink", true) == 0)
                MainCmd = ClientShellMainCmd.ticketed_link;
            else
            if (string.Compare(s, "wlink", true) == 0)
                MainCmd = ClientShellMainCmd.web_link;

            else
            if (string.Compare(s, "attachfolder", true) == 0)
                MainCmd = ClientShellMainCmd.attachfolder;
            else
            if (string.Compare(s, "initload", true) == 0)
                MainCmd = ClientShellMainCmd.init_load;
            else
            if (string.Compare(s, "dragattach", true) == 0)
                MainCmd = ClientShellMainCmd.drag_attach;
            else
            if (string.Compare(s, "mversion", true) == 0)
                MainCmd = ClientShellMainCmd.manage_version;

            else
            if (string.Compare(s, "openwithwebapp", true) == 0)
                MainCmd = ClientShellMainCmd.open_with_web;
            else
            if (string.Compare(s, "filelink", true) == 0)
                MainCmd = ClientShellMainCmd.file_link;
            else
            if (string.Compare(s, "folderlink", true) == 0)
                MainCmd = ClientShellMainCmd.folder_link;
            else
            if (string.Compare(s, "mmc", true) == 0)
                MainCmd = ClientShellMainCmd.management_console;

            else
            if (string.Compare(s, "reqfile", true) == 0)
                MainCmd = ClientShellMainCmd.request_file;
            else
            if (string.Compare(s, "openfolder", true) == 0)
                MainCmd = ClientShellMainCmd.open_webfolder;
            else
            if (string.Compare(s, "getconfirm", true) == 0)
                MainCmd = ClientShellMainCmd.getconfirm;
            else
            if (string.Compare(s, "search", true) == 0)
                MainCmd = ClientShellMainCmd.search;
            else
            if (string.Compare(s, "systray", true) == 0)
                MainCmd = ClientShellMainCmd.systray;

            else
            if (string.Compare(s, "admindb", true) == 0) 
                MainCmd = ClientShellMainCmd.dbmgr;

            else
            if (string.Compare(s, "reset", true) == 0 || string.Compare(s, "/reset", true) == 0)
                MainCmd = ClientShellMainCmd.reset_profile;

            else
            if (string.Compare(s, "child", true) == 0 || string.Compare(s, "/child", true) == 0)
                MainCmd = ClientShellMainCmd.runaschild;

            else
            if (string.Compare(s, "exit", true) == 0 || string.Compare(s, "/exit", true) == 0)
                MainCmd = ClientShellMainCmd.force_exit;

            else
            if (string.Compare(s, "logout", true) == 0 || string.Compare(s, "/logout", true) == 0)
                MainCmd = ClientShellMainCmd.force_logout;

            else
            if (string.Compare(s, "dumphandle", true) == 0 || string.Compare(s, "/dumphandle", true) == 0)
                MainCmd = ClientShellMainCmd.dump_handle;

            else
            if (string.Compare(s, "dumphandle", true) == 0 || string.Compare(s, "/dumphandle", true) == 0)
                MainCmd = ClientShellMainCmd.dump_handle;
            else
            if (string.Compare(s, "dumplock", true) == 0 || string.Compare(s, "/dumplock", true) == 0)
                MainCmd = ClientShellMainCmd.dump_lock;
            else
            if (string.Compare(s, "mmc", true) == 0 || string.Compare(s, "/mmc", true) == 0)
                MainCmd = ClientShellMainCmd.management_console;
            else
                MainCmd = ClientShellMainCmd.unknow;
                

        }

        public static void DecodeAppExeName(String path)
        {
        }

        /// <summary>
        /// Passes the whole list to BrandingMgr.Configure first, then walks it in order, so when a
        /// name appears twice the later entry wins. Names are matched case-insensitively, and names
        /// not listed below are only logged.
        /// </summary>
        public static void ConfigureClient(List<SettingValue> Settings)
        {
            BrandingMgr.Configure(Settings);

            foreach (SettingValue value in Settings)
            {
                String loggedValue = value.Value;
                // Values for "/p", "/t", "Ticket" and "AppProxyToken" are written to the trace as
                // "***". Every other value is traced as given.
                if (string.Compare(value.Name, "/p", true) == 0 || string.Compare(value.Name, "/t", true) == 0 ||
                    string.Compare(value.Name, "Ticket", true) == 0 || string.Compare(value.Name, "AppProxyToken", true) == 0)
                    loggedValue = "***";
                GTrace.TraceI(String.Format("[Config]{0},{1}", value.Name, loggedValue));

                if (string.Compare(value.Name, "StartWait", true) == 0)
                {
                    try
                    {
                        // A value that is null or not a valid Int32 throws here and is caught,
                        // which leaves the previous count (1 by default).
                        ClientStartConflictRetryCount = Int32.Parse(value.Value);
                    }
                    catch (Exception)
                    { 
	
                    }
                
                }
                else
                if (string.Compare(value.Name, "OperationTitle", true) == 0)
                {
                    // Removes every "..." run, so "Open..." becomes "Open" and "a....b" becomes
                    // "a.b".
                    OperationTitle = value.Value.Replace("...", "");
                }
                else
                if (string.Compare(value.Name, "AppProxyToken", true) == 0)
                {
                    // This value is stored on NamespaceAPIBase rather than on this class.
                    NamespaceAPIBase.AppProxyToken = value.Value;
                }
                else
                if (string.Compare(value.Name, "Target", true) == 0)
                {
                    Target = value.Value;
                }

                else
                if (string.Compare(value.Name, "Ticket", true) == 0)
                {
                    // Goes through the Ticket setter. When RunasClient is true, the value is kept
                    // in mTicket but reads still return ClientCtrl.SessionToken.
                    Ticket = value.Value;
                }

                else
                if (string.Compare(value.Name, "ClientId", true) == 0)
                {
                    ClientId = value.Value;
                }

                else
                if (string.Compare(value.Name, "LocalFoldersEx", true) == 0)
                {
                    LocalFoldersEx = value.Value;
                }
                else

                if (string.Compare(value.Name, "AutoLogin", true) == 0)
                {
                    // Only "true", in any letter case, turns the flag on; any other text, such as
                    // "1" or "yes", turns it off. NoReg, ShowAutoLogin, NoClose and
                    // ShowAccessPoint follow the same rule.
                    if (string.Compare(value.Value, "true", true) == 0)
                        AutoLogin = true;
                    else
                        AutoLogin = false;
                }
                else
                if (string.Compare(value.Name, "NoReg", true) == 0)
                {
                    if (string.Compare(value.Value, "true", true) == 0)
                    {
                        // Setting NoReg to true also clears NoClose, so the result depends on list
                        // order. NoClose=true followed by NoReg=true ends with NoClose false; the
                        // reverse order ends with NoClose true.
                        NoReg = true;
                        NoClose = false;
                    }
                    else
                        NoReg = false;
                }
                else
                if (string.Compare(value.Name, "ShowAutoLogin", true) == 0)
                {
                    if (string.Compare(value.Value, "true", true) == 0)
                        ShowAutoLogin = true;
                    else
                        ShowAutoLogin = false;
                }
                else
                if (string.Compare(value.Name, "DefaultUserName", true) == 0)
                {
                    DefaultUserName = value.Value;
                }
                else
                if (string.Compare(value.Name, "ClientVersion", true) == 0)
                {
                    ClientVersion = value.Value;
                }
                else
                if (string.Compare(value.Name, "UserId", true) == 0)
                {
                    UserId = value.Value;
                }
                else
                if (string.Compare(value.Name, "DefaultAccessPoint", true) == 0)
                {
                    DefaultAccessPoint = value.Value;
                }
                else
                if (string.Compare(value.Name, "NoClose", true) == 0)
                {
                    if (string.Compare(value.Value, "true", true) == 0)
                        NoClose = true;
                    else
                        NoClose = false;
                }
                else
                if (string.Compare(value.Name, "ShowAccessPoint", true) == 0)
                {
                    if (string.Compare(value.Value, "true", true) == 0)
                        ShowAccessPoint = true;
                    else
                        ShowAccessPoint = false;
                }
                else

                if (string.Compare(value.Name, "/a", true) == 0)
                {
                    CommandAP = value.Value;
                }
                else
                if (string.Compare(value.Name, "/u", true) == 0)
                {
                    CommandUserName = value.Value;
                }
                else
                if (string.Compare(value.Name, "/p", true) == 0)
                {
                    // The "/p" and "/t" values are stored unchanged here; only their trace output
                    // is masked.
                    CommandPassword = value.Value;
                }
                else
                if (string.Compare(value.Name, "/t", true) == 0)
                {
                    CommandTicket = value.Value;
                }

            }

        }

    }

}
