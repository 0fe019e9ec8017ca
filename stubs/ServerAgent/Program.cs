// Stand-in: the local client service (the "server agent") that DesktopAgent drives over HTTP.
// It binds the core to this machine (ServerAgentEnv), runs the scheduled tasks and answers
// DesktopAgent's ClientRequest on 127.0.0.1 (ClientCtrlService). Arguments: the port (7654 by
// default) and, optionally, the profile folder. The cloud server it signs in to (the access point
// in the /nativelogin body) is started separately, e.g. stubs/CloudServer.
using System;
using System.Threading;
using PelleNex;

namespace ServerAgent
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7654;
            using (ClientCtrlService svc = Start(port, args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("ServerAgent listening on " + svc.EndPoint + ", profile " + ClientOSEnv.ProfilePathRoot);
                using (ManualResetEvent quit = new ManualResetEvent(false))
                {
                    Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                    quit.WaitOne();
                }
            }
            PelleNex.TaskScheduler.Stop();
        }

        /// <summary>
        /// Binds the core to the profile folder (null: the default), starts the scheduled tasks
        /// and the HTTP side on the port. The drive is M:, the letter DesktopAgent names.
        /// </summary>
        public static ClientCtrlService Start(int Port, string ProfileFolder)
        {
            ServerAgentEnv.Bind(ProfileFolder);
            TraceCounter.SetDriveLetter("M");
            PelleNex.TaskScheduler.Start();
            ClientCtrlService svc = new ClientCtrlService(Port);
            svc.Start();
            return svc;
        }
    }
}
