// Stand-in: the platform binding of the local client service (the "server agent") on this
// machine. It implements the core's OSEnvInterface: profile folder from a setting, DBManager's
// SQLite databases, Protect/Unprotect with a key kept in the profile folder, counters in memory.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using PelleNex;
using user;

namespace ServerAgent
{
    public class ServerAgentEnv : OSEnvInterface
    {
        readonly uint[] mCounters = new uint[1024];

        /// <summary>
        /// ProfileFolder is the setting; null takes SERVERAGENT_PROFILE, else a folder under the
        /// user's local application data.
        /// </summary>
        public ServerAgentEnv(string ProfileFolder)
        {
            ProfilePathRoot = ProfileFolder
                ?? Environment.GetEnvironmentVariable("SERVERAGENT_PROFILE")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ServerAgent");
            Directory.CreateDirectory(ProfilePathRoot);
        }

        /// <summary>
        /// Binds the core to this machine, points DBManager at the profile folder and creates the
        /// client-wide tables.
        /// </summary>
        public static ServerAgentEnv Bind(string ProfileFolder)
        {
            ServerAgentEnv env = new ServerAgentEnv(ProfileFolder);
            ClientOSEnv.SetOSEnvImpl(env);
            DBManager.ProfilePath = env.ProfilePathRoot;
            ClientOSEnv.DeviceTaskScheduler = new DeviceTaskScheduler();
            CSSettings.Initialize();
            CYNOTIASettings.Initialize();
            ScheduledTasks.Initialize();
            RecentItemsTable.Initialize();
            ClientCtrl.InstanceId = ClientCtrl.GetInstanceId();
            return env;
        }

        public EnvOSType ClientEnvType { get { return EnvOSType.winsvragent; } }

        public string ProfilePathRoot { get; private set; }

        public string ClientVersion { get { return typeof(ServerAgentEnv).Assembly.GetName().Version.ToString(); } }

        public bool DotNetOnlyClient { get { return true; } }

        public BackupMgrInterface BackupManager { get; set; }

        public LocalFileSysInterface LocalFileSystem { get { return ClientShell.LocalFileSys.LocalFileSystem; } }

        byte[] Key
        {
            get
            {
                string keyFile = Path.Combine(ProfilePathRoot, "agent.key");
                if (!File.Exists(keyFile))
                    File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
                return File.ReadAllBytes(keyFile);
            }
        }

        public byte[] Protect(byte[] data)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    byte[] iv = RandomNumberGenerator.GetBytes(16);
                    byte[] cipher = aes.EncryptCbc(data, iv);
                    byte[] ret = new byte[16 + cipher.Length];
                    iv.CopyTo(ret, 0);
                    cipher.CopyTo(ret, 16);
                    return ret;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ServerAgentEnv][Protect]" + ex.Message);
                return null;
            }
        }

        public byte[] Unprotect(byte[] data)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    return aes.DecryptCbc(new ReadOnlySpan<byte>(data, 16, data.Length - 16), new ReadOnlySpan<byte>(data, 0, 16));
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ServerAgentEnv][Unprotect]" + ex.Message);
                return null;
            }
        }

        public CSDatabaseInterface GetNamedValueDB() { return DBManager.GetNamedValueDB(); }
        public CSDatabaseInterface GetFileLockDB() { return DBManager.GetFileLockDB(); }
        public CSDatabaseInterface GetFileSysDB(int PartNo) { return DBManager.GetFileSysDB(PartNo); }
        public CSDatabaseInterface GetSchedulerDB() { return DBManager.GetSchedulerDB(); }
        public CSDatabaseInterface GetSubTaskDB(string TaskId) { return DBManager.GetSubTaskDB(TaskId); }
        public CSDatabaseInterface GetTaskProcessAuditDB(string TaskId) { return DBManager.GetTaskProcessAuditDB(TaskId); }
        public CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId) { return DBManager.GetBackupSyncSubTaskDB(TaskId); }
        public CSDatabaseInterface GetRecentFilesDB() { return DBManager.GetRecentFilesDB(); }
        public CSDatabaseInterface GetSettingsDB() { return DBManager.GetSettingsDB(); }
        public CSDatabaseInterface GetAuditTraceDB() { return DBManager.GetAuditTraceDB(); }
        public CSDatabaseInterface GetUserSettingsDB() { return DBManager.GetUserSettingsDB(); }

        public void AddSTAWorkItem(AsyncWorkItem WItem)
        {
            ThreadPool.QueueUserWorkItem(_ => WItem.DoWork());
        }

        /// <summary>
        /// This machine has no registry: no setting is overridden.
        /// </summary>
        public GSettingRecord GetSettingRecordFromReg(string SettingName)
        {
            return null;
        }

        public void OnScheduleTaskChanged()
        {
        }

        public bool GetRunningTaskInfo(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify)
        {
            int State = 0, Pending = 0, Ignored = 0;
            return PelleNex.TaskScheduler.GetTaskStateEx(TaskId, ref State, ref TotalSub, ref Pending, ref Processed, ref Running, ref Ignored, ref Failed);
        }

        public bool GetSTaskInfoEx1(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify, ref long TotalSize, ref long Processing, ref int Speed)
        {
            return GetRunningTaskInfo(TaskId, ref TotalSub, ref Running, ref Failed, ref Processed, ref Verify);
        }

        public string GetAgentString()
        {
            return "Server Agent;" + Environment.MachineName + ";" + (Environment.Is64BitOperatingSystem ? "64" : "32") + ";" + ClientVersion + ";" + ClientOSEnv.InstanceId;
        }

        public string BtnColor { get { return "#FF1E88E5"; } }
        public string IconColor { get { return "#FF1E88E5"; } }

        public string GetColor(byte a)
        {
            return "#" + a.ToString("X2") + "1E88E5";
        }

        public void SetCounter(uint Index, uint Value) { mCounters[Index] = Value; }
        public uint GetCounter(uint Index) { return mCounters[Index]; }

        public uint GetTraceLevel() { return 0; }

        public string GetStreamHash(Stream s, long TotalSize)
        {
            using (SHA1 sha = SHA1.Create())
                return Convert.ToHexString(sha.ComputeHash(s));
        }

        public DirResult LocalListDir(string Path, string filter)
        {
            return ClientShell.LocalFileSys.ListDir(Path, filter);
        }

        /// <summary>
        /// The session starts: ClientCtrl takes the login's token and user, and the backup
        /// manager loads this user's sets on this device.
        /// </summary>
        public bool OnLoginDone(LoginResult lr)
        {
            if (lr == null || !lr.Success)
                return false;
            ClientCtrl.SessionToken = lr.SessionToken;
            ClientCtrl.SessionUserId = lr.UserId;
            ClientCtrl.SessionUserName = lr.UserName;
            GladBackupLib.BackupMgrBase mgr = new GladBackupLib.BackupMgrBase();
            mgr.BaseInitalize();
            BackupManager = mgr;
            ClientCtrl.ClientShellState = ClientState.system_online;
            return true;
        }

        /// <summary>
        /// The session ends; the next status asks for a login again.
        /// </summary>
        public static void SignOut()
        {
            ClientCtrl.SessionToken = null;
            ClientCtrl.SessionUserId = null;
            ClientCtrl.ClientShellState = ClientState.native_login;
            ServerAgentEnv env = ClientOSEnv.OSEnv as ServerAgentEnv;
            if (env != null)
                env.BackupManager = null;
        }

        public void HandleCloudProxyCmd(string CmdId, string Cmd, string Para)
        {
        }

        public void GetTimeMarkerFromHandleId(long handleid, out long MarkTime, out long MarkTimeUnix)
        {
            MarkTime = handleid;
            MarkTimeUnix = handleid;
        }
    }
}
