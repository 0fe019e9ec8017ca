/*
 * Starts the shell process. On startup it first sets process-wide HTTP settings on
 * ServicePointManager, then creates the hidden main window. StartMainWnd then decides from the
 * command line what this process does. It also supplies four fixed grey brushes for the dark
 * theme, each built anew on every read.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Security.Principal;
using System.Timers;
using PelleNex;
using GladBackupLib;
using GladWinCoreLib;
using System.Windows.Media;

using ClientShell;

namespace ClientShell
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the life of the application; set once in Application_Startup.
        /// </summary>
        private MainWindow mMain = null;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Runs before any window exists, so every web request made later uses these settings.
            ConfigureNetwork();

            mMain = new MainWindow();
            mMain.StartMainWnd();

        }

        void ConfigureNetwork()
        {
            System.Diagnostics.Trace.WriteLine("[Confignetwork]");


            try
            {
                // Allows TLS 1.2, 1.1 and 1.0 for outgoing connections. A failure is only traced,
                // and the connection limit below is still set.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[Confignetwork]" + e.ToString());
            }
            try
            {
                // Raises the number of concurrent connections allowed per host, so parallel
                // transfers to one server are not queued behind the default limit.
                System.Net.ServicePointManager.DefaultConnectionLimit = 1000;
            }
            catch (Exception e)
            {


            }
        }

        /// <summary>
        /// Each getter returns a new brush, so a caller may change it without affecting others. The
        /// values run from white (255) down to 28 for the darkest.
        /// </summary>
        public static SolidColorBrush DarkModeLightest
        { 
            get 
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            }
        }

        public static SolidColorBrush DarkModeLighter
        {
            get
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240));
            }
        }

        public static SolidColorBrush DarkModeDarker
        {
            get
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40));
            }
        }

        public static SolidColorBrush DarkModeDarkest
        {
            get
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 28, 28));
            }
        }
    }
}
