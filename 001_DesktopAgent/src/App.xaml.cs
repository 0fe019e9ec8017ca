/*
 * Boots the agent: the static constructor hooks assembly resolution first, then
 * Application_Startup applies process-wide TLS and connection-limit settings and creates and
 * starts the shared AgentController with the command-line arguments. A dependency the runtime
 * cannot find is looked up among this executable's embedded manifest resources. Failing that,
 * OnResolveAssemblyFromLocal handles only the two DotNetBrowser Chromium DLLs. It declines if a
 * copy of at least 10,000,000 bytes sits beside the executable, and otherwise loads a copy cached
 * under LocalApplicationData\gbin, downloading it from CurrentSession.AccessPoint when missing.
 */
using System;
using System.Windows;
using System.Reflection;
using System.Net;

namespace DesktopAgent
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until Application_Startup assigns it.
        /// </summary>
        public static AgentController mController = null;

        static App()
        {
            // Registered in the static constructor so the handler is in place before startup code
            // touches any type from an embedded or downloaded assembly.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnResolveAssembly);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Runs before the controller is built so connections it opens use these settings.
            ConfigureNetwork();

            mController = new AgentController(e.Args);
            mController.Start();
        }

        void ConfigureNetwork()
        {
            // Each setting has its own try so a failure on one still leaves the other applied;
            // failures are silently ignored.
            try
            {
                ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            }
            catch (Exception) { }

            try
            {
                ServicePointManager.DefaultConnectionLimit = 1000;
            }
            catch (Exception) { }
        }

        static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);
            var path = assemblyName.Name + ".dll";
            GAgentTrace.TraceI("[assm]OnResolveAssembly:" + path);
            // A satellite request such as "X.resources" with culture "de" becomes
            // "de\X.resources.dll"; neutral-culture requests keep just "X.dll".
            if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture)) path = String.Format("{0}\\{1}", assemblyName.CultureInfo, path);

            using (var stream = executingAssembly.GetManifestResourceStream(path))
            {
                // The local fallback gets the bare file name, without any culture prefix.
                if (stream == null)
                    return OnResolveAssemblyFromLocal(assemblyName.Name + ".dll");
                var assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }

        static Assembly OnResolveAssemblyFromLocal(string AssName)
        {
            // Downloads are cached here, so later runs reuse the file without fetching it again.
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\gbin";
            var path = dir + "\\" + AssName;
            Assembly ass;
            if (String.Compare(AssName, "DotNetBrowser.Chromium64.dll", true) == 0 || String.Compare(AssName, "DotNetBrowser.Chromium32.dll", true) == 0)
            {
                try
                {
                    GAgentTrace.TraceI("[assm]From Local:" + AssName + "," + dir);
                    // When a large enough copy ships beside the executable, this handler declines
                    // and returns null.
                    if (IsBuiltinBrowserExists(AssName))
                    {
                        ass = null;
                    }
                    else
                    {
                        if (!System.IO.File.Exists(path))
                        {
                            // Without an access point there is no download source, so resolution
                            // fails.
                            if (string.IsNullOrEmpty(CurrentSession.AccessPoint))
                            {
                                GAgentTrace.TraceI("[assm]From Local, not exist, no ap:" + AssName + "," + dir);
                                return null;
                            }

                            try
                            {
                                // A failed directory creation is ignored; DownloadFile then throws
                                // and the outer catch returns null.
                                System.IO.Directory.CreateDirectory(dir);
                            }
                            catch (Exception) { }

                            using (WebClient client = new WebClient())
                            {
                                var sourceUrl = CurrentSession.AccessPoint + "/portal/gcebranding/" + AssName;
                                GAgentTrace.TraceI("[assm]From cloud:" + sourceUrl + "," + path);
                                client.DownloadFile(sourceUrl, path);
                            }
                        }
                        // Downloaded code is loaded only with a valid signature.
                        if (!GladWinCoreLib.WinOSCore.IsTrustedFile(path))
                        {
                            GAgentTrace.TraceI("[assm]From Local, not trusted:" + AssName + "," + path);
                            return null;
                        }
                        // Loading from bytes means the assembly has no file location tied to the
                        // cached path.
                        byte[] assemblyRawBytes = System.IO.File.ReadAllBytes(path);
                        ass = Assembly.Load(assemblyRawBytes);
                    }
                }
                catch (Exception e)
                {
                    // Any download, check or load failure ends as null, so the runtime reports the
                    // assembly as not found.
                    GAgentTrace.TraceI("[assm]From Local, excep:" + AssName + "," + path + "," + e.Message);
                    ass = null;
                }
            }
            else
                ass = null;
            return ass;
        }

        public static bool IsBuiltinBrowserExists(string Name)
        {
            var path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + Name;
            if (!System.IO.File.Exists(path))
            {
                GAgentTrace.TraceI("[chromexsist]not exists:" + Name);
            }
            else
            {
                try
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(path);
                    GAgentTrace.TraceI("[chromexsist]size:" + Name +","+ fi.Length);
                    // A file under 10,000,000 bytes (e.g. 9,500,000) counts as absent, as does one
                    // whose size cannot be read.
                    if (fi.Length < 10 * 1000000)
                        return false;
                    return true;
                }
                catch (Exception) { }
            }
            return false;
        }
    }

}
