// Stand-in: the local client service that DesktopAgent drives over HTTP. This part binds the
// core to this machine (ServerAgentEnv) and runs the scheduled tasks.
using System;
using System.Threading;
using PelleNex;

namespace ServerAgent
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServerAgentEnv.Bind(null);
            PelleNex.TaskScheduler.Start();
            Console.WriteLine("ServerAgent running, profile " + ClientOSEnv.ProfilePathRoot);
            using (ManualResetEvent quit = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                quit.WaitOne();
            }
            PelleNex.TaskScheduler.Stop();
        }
    }
}
