/*
 * App runs the process side of a WPF client shell. Its static constructor runs before startup and
 * hooks assembly resolution, applies an optional software-rendering switch from a registry value,
 * subscribes to session-ending and unhandled-exception events, and logs network state now and on
 * every address change. Application_Startup applies process-wide HTTP settings, turns the
 * command-line arguments into client settings and then creates and starts the main window.
 * Assemblies the runtime cannot find are looked up first among this assembly's embedded resources.
 * Failing that, two DotNetBrowser Chromium DLL names are loaded from a gbin folder, downloaded
 * from the default access point if absent and loaded only if WinOSCore.IsTrustedFile accepts them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelleNex;
using System.Reflection;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using GladWinForms;
using WindowsClientShell;

using System.CodeDom.Compiler;
using System.Windows.Markup;
using System.Windows.Interop;
using GladWinCoreLib;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows.Media;

namespace ClientShell
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    /// 
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Main window created in Application_Startup; the field keeps it referenced for the life
        /// of the application.
        /// </summary>
        MainWindow mMain = null;

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI, so UnescapeDataString turns escapes such as %20 back into
                // spaces before the directory part is taken.
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return System.IO.Path.GetDirectoryName(path);
            }
        }

        static App()
        {
            // The resolve handler is registered before anything else here, so assemblies needed
            // later in the process can be served from resources or the gbin folder.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

            // The comparison ignores case, so "true", "True" or "TRUE" switch the whole process to
            // software rendering. A missing value or any other text keeps the default render mode.
            string rendermode = CommonUtils.GetGladRegValue("RenderSoftwareMode") as string;
            if (!string.IsNullOrEmpty(rendermode) &&
                string.Compare(rendermode, "true", true) == 0)

            {
                System.Windows.Media.RenderOptions.ProcessRenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
            }

            try
            {
                // Failure to subscribe is only traced, and the remaining setup still runs.
                Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(SystemEvents_SessionEnding);
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[App]", ex);
            }

            // Network state is logged once here and again by AddressChangedCallback on each
            // address change.
            ShowNetwork();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            NetworkChange.NetworkAddressChanged += new
            NetworkAddressChangedEventHandler(AddressChangedCallback);
        }

        private static void AddressChangedCallback(object sender, EventArgs e)
        {
            ShowNetwork();
            // Logging runs first, then WCShellControl is told that the network changed.
            WCShellControl.OnNetworkChange();
        }

        private static void ShowNetwork()
        {
            try
            {
                // Each interface is traced with its name, operational status and IP properties,
                // then each host address is traced. Any exception is discarded, so logging can
                // never stop the caller.
                NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
                foreach(NetworkInterface ni in nis)
                {
                    GTrace.TraceI(string.Format("[CurrentNetwork]{0}, {1},{2}",
                        ni.Name, ni.OperationalStatus, ni.GetIPProperties()));
                }
                List<System.Net.IPAddress> ips = NetworkInterfaceHelper.GetHostIPAddresses();
                foreach (System.Net.IPAddress ip in ips)
                {
                    GTrace.TraceI(string.Format("[CurrentNetworkIP]{0}", ip));
                }
            }
            catch(Exception)
            {
            }
        }

        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Handles exceptions that reach the AppDomain unhandled. The exception is traced and
            // then shown to the user in a message box.
            Exception ex = (Exception)e.ExceptionObject;
            GTrace.TraceE("[cshell][ex]" + e.ExceptionObject.ToString());

            MessageBox.Show(ex.ToString());
        }
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            GTrace.TraceE("[cshell][ex]" + e.Exception.ToString());

            MessageBox.Show(e.Exception.ToString());
            // Marking the exception handled keeps the dispatcher and the application running after
            // the message box closes.
            e.Handled = true;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Order matters: HTTP settings come first, then the executable name is decoded, then
            // arguments are collected, and all of it happens before ConfigureClient and the main
            // window.
            ConfigureNetwork();

            List<SettingValue> cmdSettings = new List<SettingValue>();
            ClientSettings.DecodeAppExeName(Assembly.GetExecutingAssembly().Location);
            if (e.Args.Length != 0)
            {
                foreach (String arg in e.Args)
                {
                    //we would like to process it here since external cmd does not have setting file to work with
                    int index = arg.IndexOf(':');
                    if (index == -1)
                    {
                        ClientSettings.SetMainCmd(arg);
                    }
                    else
                    {
                        string name = arg.Substring(0, index);
                        string value = arg.Substring(index + 1);
                        cmdSettings.Add(new SettingValue(name, value));
                    }
                }
            }
            // All name/value pairs are applied together in one call after the loop.
            ClientSettings.ConfigureClient(cmdSettings);
            mMain = new MainWindow();
            mMain.StartMainWnd();
        }

        private static void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // Same check as App_SessionEnding: the client is stopped only when running as client
            // and the shell state is Started.
            GTrace.AuditI("[SessionEnding][event]");
            if (ClientSettings.RunasClient == true)
            {
                if (ClientCtrl.ClientShellState == ClientState.Started)
                {
                    GladWinCoreLib.WindowsClientControl.StopClient(false, false);
                }
            }
        }

        private void App_SessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            // WPF counterpart of SystemEvents_SessionEnding with the same stop logic. The event is
            // not cancelled.
            GTrace.AuditI("[SessionEnding]");
            if (ClientSettings.RunasClient == true)
            {
                if (ClientCtrl.ClientShellState == ClientState.Started)
                {
                    GladWinCoreLib.WindowsClientControl.StopClient(false, false);
                }
            }
        }

        /// <summary>
        /// Each dark-mode getter returns a new brush on every read, so changing one instance leaves
        /// every other caller's brush unchanged.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush DarkModeLightest
        {
            get
            {
                //0xFF, 0xFF, 0xFF
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF)
                    );
            }
        }

        public static System.Windows.Media.SolidColorBrush DarkModeLighter
        {
            get
            {
                //0xF0, 0xF0, 0xF0
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF0, 0xF0, 0xF0)
                    );
            }
        }

        public static System.Windows.Media.SolidColorBrush DarkModeDarker
        {
            get
            {
                //40, 40, 40
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(40, 40, 40)
                    );
            }
        }

        public static System.Windows.Media.SolidColorBrush DarkModeDarkest
        {
            get
            {
                //0x1C, 0x1C,0x1C,
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x1C, 0x1C, 0x1C)
                    );
            }
        }

        private void ConfigureNetwork()
        {
            try
            {
                // Enables TLS 1.0, 1.1 and 1.2 for connections made through ServicePointManager,
                // such as the WebClient download below.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {

            }

            try
            {
                // Raises the concurrent connection limit per endpoint to 1000. Each setting has
                // its own try, so a failure in the first does not skip this one.
                ServicePointManager.DefaultConnectionLimit = 1000;
            }
            catch (Exception)
            {

            }
        }

        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var resourceName = assemblyName.Name + ".dll";

            GTrace.TraceI("[assm]OnResolveAssembly:" + resourceName);

            // Satellite requests get the culture as a folder prefix. For example, Foo.resources
            // with culture de becomes "de\Foo.resources.dll", while neutral-culture requests stay
            // "Foo.dll".
            if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture)) resourceName = string.Format("{0}\\{1}", assemblyName.CultureInfo, resourceName);


            using (Stream stream = thisAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    // The local fallback gets the plain DLL name without any culture prefix.
                    return OnResolveAssemblyFromLocal(assemblyName.Name + ".dll");
                }
                else
                {
                    // The whole embedded resource is copied into a byte array and loaded from
                    // memory.
                    byte[] block = new byte[stream.Length];
                    stream.Read(block, 0, block.Length);
                    return Assembly.Load(block);
                }
            }
        }
        //you either has the assembly in the program resource
        //or load from gbin folder
        private static Assembly OnResolveAssemblyFromLocal(string AssName)
        {
            string installedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\gbin";
            string localPath = installedPath + @"\" + AssName;

            // Every other name returns null, leaving the runtime to report the missing assembly.
            bool IsBrowser = string.Compare(AssName, "DotNetBrowser.Chromium64.dll", true) == 0 ||
                string.Compare(AssName, "DotNetBrowser.Chromium32.dll", true) == 0;
            if (IsBrowser == false)
                return null;

            try
            {
                GTrace.TraceI("[assm]From Local:" + AssName + "," +  installedPath);

                // When ClientSettings reports a built-in browser for this name, null is returned
                // and nothing is downloaded.
                if(ClientSettings.IsBuiltinBrowserExists(AssName) == true)
                {
                    return null;
                }

                // Downloads happen only when the file is missing; an existing file is reused, but
                // it still goes through the signature check below.
                if (File.Exists(localPath) == false)
                {
                    // Without an access point no download address can be built.
                    if (string.IsNullOrEmpty(ClientSettings.DefaultAccessPoint))
                    {
                        GTrace.TraceI("[assm]From Local, not exist, no ap:" + AssName + "," + installedPath);
                        return null;
                    }

                    try
                    {
                        // Directory errors are ignored here; a missing folder makes DownloadFile
                        // throw, which the outer catch handles.
                        Directory.CreateDirectory(installedPath);
                    }
                    catch (Exception) { }

                    using (System.Net.WebClient client = new System.Net.WebClient())
                    {
                        ProxyMgr.SetWebClientProxy(client);

                        // The address is the access point plus "/portal/gcebranding/" plus the DLL
                        // name, for example ".../portal/gcebranding/DotNetBrowser.Chromium64.dll".
                        string sourceDataAddress = ClientSettings.DefaultAccessPoint + @"/portal/gcebranding/" + AssName;
                        GTrace.TraceI("[assm]From cloud:" + sourceDataAddress + "," + localPath);

                        client.DownloadFile(sourceDataAddress, localPath);
                    }
                }

                // Downloaded code is loaded only with a valid signature.
                if (WinOSCore.IsTrustedFile(localPath) == false)
                {
                    // This check applies to files just downloaded and to files already present
                    // alike.
                    GTrace.TraceI("[assm]From Local, not trusted:" + AssName + "," + localPath);
                    return null;
                }

                var assemblyData = File.ReadAllBytes(localPath);
                return System.Reflection.Assembly.Load(assemblyData);
            }
            catch (Exception ex)
            {
                // Any failure in download, check or load is traced with its message and gives
                // null.
                GTrace.TraceI("[assm]From Local, excep:" + AssName + "," + localPath + "," + ex.Message);
                return null;
            }
        }
    }
}
