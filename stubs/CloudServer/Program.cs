// Stand-in: the cloud file server at the client's access point. Start it with
//   CloudServer <port> <data folder> [user:password[:2fa] | @usersfile]...
// It listens on 127.0.0.1 only; without user arguments it reads <data folder>/users.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CloudServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CloudServer <port> <data folder> [user:password[:2fa] | @usersfile]...");
                return 2;
            }
            List<string> users = new List<string>();
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i].StartsWith("@"))
                    users.AddRange(File.ReadAllLines(args[i].Substring(1)));
                else
                    users.Add(args[i]);
            }
            string usersFile = Path.Combine(args[1], "users.txt");
            if (users.Count == 0 && File.Exists(usersFile))
                users.AddRange(File.ReadAllLines(usersFile));

            CloudServer server = new CloudServer(args[1], users);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("CloudServer on " + server.AccessPoint + ", data " + Path.GetFullPath(args[1]));
            using (ManualResetEvent quit = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                quit.WaitOne();
            }
            server.Stop();
            return 0;
        }
    }
}
