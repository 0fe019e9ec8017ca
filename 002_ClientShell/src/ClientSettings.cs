/*
 * Holds the client's process-wide configuration as static properties. The static constructor seeds
 * the defaults, and ConfigureClient overwrites them from a list of name/value settings. SetMainCmd
 * maps a command word to the ClientShellMainCmd that decides what the shell does. RunasClient
 * changes what Ticket and DefaultAccessPoint mean: once it is true, both read live values from
 * PelleNex.ClientCtrl and the stored copies are ignored. The class can also check whether the
 * embedded browser library sits beside the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.IO;
using GladWinCoreLib;

namespace ClientShell
{
    public class ClientSettings:BrandingMgr
    {
        /// <summary>
        /// Runs once, before first use of any member. Ticket and DefaultAccessPoint are assigned ""
        /// through their setters, which replaces the null just put in mTicket and mAP. A retry
        /// count of 1 gives CanStart a single mutex attempt. RunasClient starts false, so the
        /// getters return the stored fields until a client instance switches it on.
        /// </summary>
        static ClientSettings()
        {
            mTicket = null;
            mAP = null;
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
            MainCmd = ClientShellMainCmd.runasclient;
            RunasClient = false;
            ClientStartConflictRetryCount = 1;

            CommandTicket = null;
            CommandUserName = null;
            CommandPassword = null;
            CommandAP = null;
        }

        public static bool AutoLogin { get; set; }
        public static bool NoReg { get; set; }
        public static bool ShowAutoLogin{ get; set; }
        public static string DefaultUserName { get; set; }
        public static string ClientVersion { get; set; }
        public static bool ShowAccessPoint { get; set; }
        public static string UserId { get; set; }

        /// <summary>
        /// Backing field, returned only while RunasClient is false.
        /// </summary>
        static string mTicket;
        public static string Ticket
        {
            get
            {
                // In-process, ClientCtrl's session token wins; a value stored through the setter,
                // such as one from ConfigureClient, is kept but not returned.
                if (RunasClient)
                    return PelleNex.ClientCtrl.SessionToken;
                else
                    return mTicket;
            }
            set
            {
                mTicket = value;
            }
        }

        /// <summary>
        /// Backing field for the access point, returned only while RunasClient is false.
        /// </summary>
        static string mAP;
        public static string DefaultAccessPoint
        {
            get
            {
                if (RunasClient)
                    return PelleNex.ClientCtrl.AccessPoint;
                else
                    return mAP;
            }
            set
            {
                mAP = value;
            }
        }
        public static string Target { get; set; }
        public static bool NoClose { get; set; }
        public static string ClientId { get; set; }
        public static string OperationTitle { get; set; }
        public static string LocalFoldersEx { get; set; }

        public static string CommandAP { get; set; }
        public static string CommandUserName { get; set; }
        public static string CommandPassword { get; set; }
        public static string CommandTicket { get; set; }

        public static ClientShellMainCmd MainCmd { get; set; }
        /// <summary>
        /// Read by ClientSDK and by the Ticket and DefaultAccessPoint getters to choose between
        /// in-process and out-of-process behaviour; the GHybridWindowsClient constructor sets it to
        /// true.
        /// </summary>
        public static bool RunasClient { get; set; }
        /// <summary>
        /// Number of mutex attempts CanStart makes; zero or less skips the loop and goes straight
        /// to the already-running handling.
        /// </summary>
        public static int ClientStartConflictRetryCount { get; set; }
        public static bool BuiltinBrowserExists
        {
            get
            {
                string mychrome = null;
                // Which file is looked for depends on WinOSCore.Is64BitOperatingSystem. Only
                // existence is checked here, not size, unlike IsBuiltinBrowserExists.
                if (WinOSCore.Is64BitOperatingSystem())
                    mychrome = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DotNetBrowser.Chromium64.dll";
                else
                    mychrome = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DotNetBrowser.Chromium32.dll";
                return File.Exists(mychrome);
            }
        }

        public static bool IsBuiltinBrowserExists(string Name)
        {
            // Name is appended to the assembly's folder as given, so it must be a bare file name
            // or a relative path.
            string mychrome = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + Name;
            if (!File.Exists(mychrome))
            {
                PelleNex.GTrace.TraceI("[chromexsist]not exists:" + Name);
                return false;
            }

            try
            {
                FileInfo myfile = new FileInfo(mychrome);
                PelleNex.GTrace.TraceI("[chromexsist]size:" + Name + "," + myfile.Length);
                // A file under 10,000,000 bytes counts as absent: a 4 MB partial copy returns
                // false, while a 12 MB file returns true. An error while reading the size also
                // yields false.
                if (myfile.Length < 10000000L)
                    return false;

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }


        public static void SetMainCmd(string s)
        {
            PelleNex.GTrace.TraceI("[msg]SetMainCmd:" + s);
            // Matching ignores case and stops at the first hit; a null or unmatched word ends at
            // ClientShellMainCmd.unknow. Words tested before "reset" accept only the bare form,
            // while the later group also accepts a leading slash, so "/Exit" yields force_exit.
            // Plain "mmc" is caught by the early branch, so the later mmc test only ever matches
            // "/mmc".
            if (string.Compare(s, "login", true) == 0)
                MainCmd = ClientShellMainCmd.login;
            else if (string.Compare(s, "sharefile", true) == 0)
                MainCmd = ClientShellMainCmd.share_file;
            else if (string.Compare(s, "sharefolder", true) == 0)
                MainCmd = ClientShellMainCmd.share_folder;
            else if (string.Compare(s, "tlink", true) == 0)
                MainCmd = ClientShellMainCmd.ticketed_link;
            else if (string.Compare(s, "wlink", true) == 0)
                MainCmd = ClientShellMainCmd.web_link;
            else if (string.Compare(s, "attachfolder", true) == 0)
                MainCmd = ClientShellMainCmd.attachfolder;
            else if (string.Compare(s, "initload", true) == 0)
                MainCmd = ClientShellMainCmd.init_load;
            else if (string.Compare(s, "dragattach", true) == 0)
                MainCmd = ClientShellMainCmd.drag_attach;
            else if (string.Compare(s, "mversion", true) == 0)
                MainCmd = ClientShellMainCmd.manage_version;
            else if (string.Compare(s, "openwithwebapp", true) == 0)
                MainCmd = ClientShellMainCmd.open_with_web;
            else if (string.Compare(s, "filelink", true) == 0)
                MainCmd = ClientShellMainCmd.file_link;
            else if (string.Compare(s, "folderlink", true) == 0)
                MainCmd = ClientShellMainCmd.folder_link;
            else if (string.Compare(s, "mmc", true) == 0)
                MainCmd = ClientShellMainCmd.management_console;
            else if (string.Compare(s, "reqfile", true) == 0)
                MainCmd = ClientShellMainCmd.request_file;
            else if (string.Compare(s, "openfolder", true) == 0)
                MainCmd = ClientShellMainCmd.open_webfolder;
            else if (string.Compare(s, "getconfirm", true) == 0)
                MainCmd = ClientShellMainCmd.getconfirm;
            else if (string.Compare(s, "search", true) == 0)
                MainCmd = ClientShellMainCmd.search;
            else if (string.Compare(s, "systray", true) == 0)
                MainCmd = ClientShellMainCmd.systray;
            else if (string.Compare(s, "admindb", true) == 0)
                MainCmd = ClientShellMainCmd.dbmgr;
            else
	        if (string.Compare(s, "reset", true) == 0 || string.Compare(s, "/reset", true) == 0)
                MainCmd = ClientShellMainCmd.reset_profile;
            else if (string.Compare(s, "child", true) == 0 || string.Compare(s, "/child", true) == 0)
                MainCmd = ClientShellMainCmd.runaschild;
            else if (string.Compare(s, "exit", true) == 0 || string.Compare(s, "/exit", true) == 0)
                MainCmd = ClientShellMainCmd.force_exit;
            else if (string.Compare(s, "logout", true) == 0 || string.Compare(s, "/logout", true) == 0)
                MainCmd = ClientShellMainCmd.force_logout;
            else if (string.Compare(s, "dumphandle", true) == 0 || string.Compare(s, "/dumphandle", true) == 0)
                MainCmd = ClientShellMainCmd.dump_handle;
            else if (string.Compare(s, "dumplock", true) == 0 || string.Compare(s, "/dumplock", true) == 0)
                MainCmd = ClientShellMainCmd.dump_lock;
            else if (string.Compare(s, "mmc", true) == 0 || string.Compare(s, "/mmc", true) == 0)
                MainCmd = ClientShellMainCmd.management_console;
            else
                MainCmd = ClientShellMainCmd.unknow;
        }
        public static void DecodeAppExeName(string path)
        {
            //no appexe any more
        }
        /// <summary>
        /// The base Configure sees the full list first; this loop then picks out the names this
        /// class keeps. Names compare ignoring case and unknown names are skipped. When a name
        /// repeats, the last occurrence wins because each match simply overwrites the property.
        /// </summary>
        public static void ConfigureClient(List<SettingValue> Settings)
        {
            Configure(Settings);
            foreach (SettingValue nv in Settings)
            {
                string traceValue = nv.Value;
                // Values of /p, /t, Ticket and AppProxyToken are written to the trace as *** so
                // those values stay out of the log.
                if (string.Compare(nv.Name, "/p", true) == 0 || string.Compare(nv.Name, "/t", true) == 0 || string.Compare(nv.Name, "Ticket", true) == 0 || string.Compare(nv.Name, "AppProxyToken", true) == 0)
                    traceValue = "***";
                PelleNex.GTrace.TraceI(string.Format("[Config]{0},{1}", nv.Name, traceValue));

                if (string.Compare(nv.Name, "StartWait", true) == 0)
                {
                    try
                    {
                        // A value that is missing or does not parse leaves the previous count in
                        // place, 1 by default.
                        ClientStartConflictRetryCount = int.Parse(nv.Value);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (string.Compare(nv.Name, "OperationTitle", true) == 0)
                {
                    // Removes every "..." occurrence, so "Opening..." becomes "Opening".
                    OperationTitle = nv.Value.Replace("...", "");
                }
                else if (string.Compare(nv.Name, "AppProxyToken", true) == 0)
                {
                    PelleNex.NamespaceAPIBase.AppProxyToken = nv.Value;
                }
                else if (string.Compare(nv.Name, "Target", true) == 0)
                {
                    Target = nv.Value;
                }
                else if (string.Compare(nv.Name, "Ticket", true) == 0)
                {
                    // Goes to mTicket through the setter; while RunasClient is true the getter
                    // ignores it.
                    Ticket = nv.Value;
                }
                else if (string.Compare(nv.Name, "ClientId", true) == 0)
                {
                    ClientId = nv.Value;
                }
                else if (string.Compare(nv.Name, "LocalFoldersEx", true) == 0)
                {
                    LocalFoldersEx = nv.Value;
                }
                else if (string.Compare(nv.Name, "AutoLogin", true) == 0)
                {
                    // Only "true", in any case, turns the flag on; "yes", "1" or an empty value
                    // turn it off. NoReg, NoClose and ShowAccessPoint follow the same rule.
                    if (string.Compare(nv.Value, "true", true) == 0)
                        AutoLogin = true;
                    else
                        AutoLogin = false;
                }
                else if (string.Compare(nv.Name, "NoReg", true) == 0)
                {
                    if (string.Compare(nv.Value, "true", true) == 0)
                    {
                        // NoReg also clears NoClose, but a NoClose entry later in the list can set
                        // it again. The outcome depends on order: NoReg=true followed by
                        // NoClose=true leaves NoClose true.
                        NoReg = true;
                        NoClose = false;
                    }
                    else
                        NoReg = false;
                }
                else if (string.Compare(nv.Name, "ShowAutoLogin", true) == 0)
                {
                    if (string.Compare(nv.Value, "true", true) == 0)
                        ShowAutoLogin = true;
                    else
                        ShowAutoLogin = false;
                }
                else if (string.Compare(nv.Name, "DefaultUserName", true) == 0)
                {
                    DefaultUserName = nv.Value;
                }
                else if (string.Compare(nv.Name, "ClientVersion", true) == 0)
                {
                    ClientVersion = nv.Value;
                }
                else if (string.Compare(nv.Name, "UserId", true) == 0)
                {
                    UserId = nv.Value;
                }
                else if (string.Compare(nv.Name, "DefaultAccessPoint", true) == 0)
                {
                    DefaultAccessPoint = nv.Value;
                }
                else if (string.Compare(nv.Name, "NoClose", true) == 0)
                {
                    if (string.Compare(nv.Value, "true", true) == 0)
                        NoClose = true;
                    else
                        NoClose = false;
                }
                else if (string.Compare(nv.Name, "ShowAccessPoint", true) == 0)
                {
                    if (string.Compare(nv.Value, "true", true) == 0)
                        ShowAccessPoint = true;
                    else
                        ShowAccessPoint = false;
                }
                else if (string.Compare(nv.Name, "/a", true) == 0)
                {
                    // The slash-named entries carry command-line login data that
                    // HandleCommandLineLogion consumes; there, a ticket with an access point takes
                    // precedence over user name and password.
                    CommandAP = nv.Value;
                }
                else if (string.Compare(nv.Name, "/u", true) == 0)
                {
                    CommandUserName = nv.Value;
                }
                else if (string.Compare(nv.Name, "/p", true) == 0)
                {
                    CommandPassword = nv.Value;
                }
                else if (string.Compare(nv.Name, "/t", true) == 0)
                {
                    CommandTicket = nv.Value;
                }
            }

        }
    }
}
