using System;
using System.IO;
using PelleNex;
using ServerAgent;

namespace PelleNex.Tests
{
    /// <summary>
    /// Binds the core once per test run, the way the server agent does, to a fresh profile folder.
    /// </summary>
    public static class CoreBinding
    {
        static readonly object mLock = new object();
        static ServerAgentEnv mEnv;

        public static ServerAgentEnv Env
        {
            get
            {
                lock (mLock)
                {
                    if (mEnv == null)
                    {
                        string profile = Path.Combine(Path.GetTempPath(), "pellenex-tests-" + Guid.NewGuid().ToString("N"));
                        mEnv = ServerAgentEnv.Bind(profile);
                        ClientCtrl.SessionUserId = Guid.NewGuid().ToString();
                        ClientCtrl.SessionUserName = "tester";
                        ClientCtrl.InstanceId = Guid.NewGuid().ToString();
                    }
                    return mEnv;
                }
            }
        }

        /// <summary>
        /// A name no other test uses: the core is static and the tests run in parallel.
        /// </summary>
        public static string Uniq(string Prefix)
        {
            return Prefix + Guid.NewGuid().ToString("N");
        }

        public static string NewFolder()
        {
            string f = Path.Combine(Env.ProfilePathRoot, "work-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(f);
            return f;
        }
    }
}
