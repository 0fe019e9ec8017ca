/*
 * Provides the Windows side of the environment interface that the shared client core calls
 * through: platform facts, per-user data protection, database handles, task queries, a named
 * counter table and the agent string. Most members forward straight to static managers such as
 * DBManager, RunningScheduledTask and BrandingMgr and add no logic. Initialize must run before the
 * counter and trace-level methods, since it creates the table they index, and InitializeBackup is
 * optional and changes which backup manager BackupManager returns. The code with its own logic
 * reads a setting from the registry, names the OS version, hashes a stream in chunks and derives a
 * time marker from a handle id.
 */
using System;
using System.Linq;
using GladWinCoreLib;
using PelleNex;
using System.IO;
using System.Windows.Interop;
using Microsoft.Win32;
using GladBackupLib;
using System.Reflection;
using System.Security.Cryptography;
using Clipboard = GladWinCoreLib.Clipboard;
using System.Windows.Media.Effects;
using System.Windows;
namespace ClientShell
{
    /// <summary>
    /// </summary>
    public class WndowsClientEnv : OSEnvInterface
    {
        /// <summary>
        /// Stays null unless InitializeBackup runs; BackupManager then falls back to the shared
        /// manager.
        /// </summary>
        BackupMgrBase mBackupMgr = null;

        /// <summary>
        /// Named table of 1024 values; slot 0 holds the trace level and counter Index lives at slot
        /// Index + 1.
        /// </summary>
        WindowsClientShell.Core.SelfImplemented.WCShellIPC32Table CounterTable = null;

        /// <summary>
        /// 
        /// </summary>
        public WndowsClientEnv()
        {

        }
        /// <summary>
        /// </summary>
        public void Initialize()
        {
            // Until this runs CounterTable is null, and every counter and trace-level call fails.
            CounterTable = new WindowsClientShell.Core.SelfImplemented.WCShellIPC32Table("WOSSYSTRACEINFO", 1024);
        }

        /// <summary>
        /// 
        /// </summary>
        public void InitializeBackup()
        {
            mBackupMgr = new BackupMgrBase();
            // BaseInitalize runs right after construction, so the manager is ready before
            // BackupManager hands it out.
            mBackupMgr.BaseInitalize();
        }        

        /// <summary>
        /// 
        /// </summary>
        public EnvOSType ClientEnvType
        {
            get { return EnvOSType.Windows; }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool DotNetOnlyClient
        {
            get { return true; }
        }

        /// <summary>
        /// 
        /// </summary>
        public string ClientVersion
        {
            get
            {
                // Four-part version of the executing assembly; GetAgentString also uses it as its
                // fourth field.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string ProfilePathRoot
        {
            get
            {
                return CYNOTIASystemInfo.ProfilePathRoot;
            }
        }



        /// <summary>
        /// 
        /// </summary>
        public LocalFileSysInterface LocalFileSystem
        {
            get
            {
                return LocalFileSys.LocalFileSystem;
            }
        }
        
        /// <summary>
        /// 
        /// </summary>
        public string BtnColor
        {
            get
            {
                // Buttons and icons both read branding color 200, so they always share one color
                // string.
                return BrandingMgr.GetColor(200).ToString();
            }
        }
        /// <summary>
        /// 
        /// </summary>
        public string IconColor
        {
            get
            {
                return BrandingMgr.GetColor(200).ToString();
            }
        }


        
        /// <summary>
        /// data size can not exceed Int32.Max
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] Protect(byte[] data)
        {
            try
            {
                // Encrypts with DPAPI for the current Windows user and no extra entropy, so only
                // that user account can decrypt it; any failure is traced and null is returned.
                return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[SecureDB][Protect]Ex:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] Unprotect(byte[] data)
        {
            try
            {
                // Reverses Protect with the same scope and no entropy; data protected for another
                // user account fails, is traced, and returns null.
                return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[SecureDB][Unprotect]Ex:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public CSDatabaseInterface GetNamedValueDB()
        {
            // This and the other database getters forward to DBManager unchanged, so any caching
            // or opening rules are DBManager's.
            return DBManager.GetNamedValueDB();
        }

        public CSDatabaseInterface GetFileLockDB()
        {
            return DBManager.GetFileLockDB();
        }

        public CSDatabaseInterface GetFileSysDB(int PartNo)
        {
            return DBManager.GetFileSysDB(PartNo);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public CSDatabaseInterface GetSchedulerDB()
        {
            return DBManager.GetSchedulerDB();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TaskId"></param>
        /// <returns></returns>
        public CSDatabaseInterface GetSubTaskDB(string TaskId)
        {
            return DBManager.GetSubTaskDB(TaskId);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TaskId"></param>
        /// <returns></returns>
        public CSDatabaseInterface GetTaskProcessAuditDB(string TaskId)
        {
            return DBManager.GetTaskProcessAuditDB(TaskId);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TaskId"></param>
        /// <returns></returns>
        public CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId)
        {
            return DBManager.GetBackupSyncSubTaskDB(TaskId);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public CSDatabaseInterface GetRecentFilesDB()
        {
            return DBManager.GetRecentFilesDB();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public CSDatabaseInterface GetSettingsDB()
        {
            return DBManager.GetSettingsDB();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public CSDatabaseInterface GetAuditTraceDB()
        {
            return DBManager.GetAuditTraceDB();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public CSDatabaseInterface GetUserSettingsDB()
        {
            return DBManager.GetUserSettingsDB();
        }
        public void AddSTAWorkItem(AsyncWorkItem WItem)
        {
            // Forwards the work item to ClientCtrl's queue without running it here.
            ClientCtrl.AddSTAWorkItem(WItem);
        }

        /// <summary>
        /// Get registry value from the local machine hive (32-bit view),
        /// settings key, value name {SettingName}, stored as "value@type"
        /// </summary>
        /// <param name="SettingName"></param>
        /// <returns></returns>
        public GSettingRecord GetSettingRecordFromReg(string SettingName)
        {
            try
            {
                // Opens the 32-bit view of the local machine hive, so a 64-bit process reads the
                // same redirected key a 32-bit process would.
                using (RegistryKey rkhklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (rkhklm != null)
                    {
                        using (RegistryKey rk = rkhklm.OpenSubKey(@"SOFTWARE\Tallanor\Settings"))
                        {
                            if (rk != null)
                            {
                                string strVal = rk.GetValue(SettingName) as string;
                                // A missing value, a value that is not a string, or an empty one
                                // all end with null.
                                if (!String.IsNullOrEmpty(strVal))
                                {
                                    // The value must split on '@' into exactly two parts, e.g.
                                    // "30@2" gives Value "30" and Type 2; a value with no '@' or
                                    // with two of them returns null.
                                    string[] ss = strVal.Split(new char[] { '@' });
                                    if (ss.Length != 2)
                                        return null;
                                    GSettingRecord sr = new GSettingRecord();
                                    sr.Name = SettingName;
                                    sr.Value = ss[0];
                                    // A type that is not an integer makes Parse throw, and the
                                    // catch below returns null, as it does for any registry error.
                                    sr.Type = Int32.Parse(ss[1]);
                                    return sr;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The client's backup manager (BackupMgr, made at the shell's start), unless
        /// InitializeBackup made a plain one.
        /// </summary>
        public BackupMgrInterface BackupManager
        {
            get { return mBackupMgr != null ? mBackupMgr : BackupMgr.GetBackupMgr(); }
        }

        /// <summary>
        /// 
        /// </summary>
        public void OnScheduleTaskChanged()
        {
            TraceCounter.OnScheduleTaskChanged();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TaskId"></param>
        /// <param name="TotalSub">
        /// </param>
        /// <param name="Running"></param>
        /// <param name="Failed">
        /// </param>
        /// <param name="Processed"></param>
        /// <param name="Verify"></param>
        /// <returns></returns>
        public bool GetRunningTaskInfo(string TaskId, ref int TotalSub, ref int Running, ref int Failed,
            ref int Processed, ref int Verify
)
        {
            // Forwards to RunningScheduledTask; the counts come back through the ref parameters
            // and the result tells whether they were filled.
            return RunningScheduledTask.GetRunningTaskInfo(TaskId, ref TotalSub, ref Running, ref Failed, ref Processed, ref Verify);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="TaskId"></param>
        /// <param name="TotalSub"></param>
        /// <param name="Running"></param>
        /// <param name="Failed"></param>
        /// <param name="Processed"></param>
        /// <param name="Verify"></param>
        /// <param name="TotalSize"></param>
        /// <param name="Processing"></param>
        /// <param name="Speed"></param>
        /// <returns></returns>
        public bool GetSTaskInfoEx1(string TaskId, ref int TotalSub, ref int Running, ref int Failed,
            ref int Processed, ref int Verify, ref long TotalSize, ref long Processing, ref int Speed)
        {
            // Same as GetRunningTaskInfo with total size, bytes in progress and speed added.
            return RunningScheduledTask.GetSTaskInfoEx1(TaskId, ref TotalSub, ref Running, ref Failed, ref Processed, ref Verify, ref TotalSize, ref Processing, ref Speed);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetAgentString()
        {
            // Fields are joined by semicolons: client kind, host name, OS name with bitness,
            // assembly version and instance id, e.g. a 64-bit Windows 10 host named PC1 starts
            // "Windows Client;PC1;Windows 10 64bit;". An unknown OS leaves only " 64bit" or "
            // 32bit" in the third field.
            string ret = "Windows Client;" + System.Net.Dns.GetHostName() + ";" + this.GetOSInfo();
            if (WinOSCore.Is64BitOperatingSystem())
                ret += " 64bit;";
            else
                ret += " 32bit;";
            ret += this.ClientVersion;
            ret += ";";
            ret += ClientCtrl.InstanceId;
            return ret;
        }

        /// <summary>
        /// </summary>
        /// <returns></returns>
        private string GetOSInfo()
        {
            OperatingSystem os = Environment.OSVersion;
            Version vs = os.Version;

            string ret = "";

            // Win32Windows is the 95/98/Me family, which is told apart by the minor version.
            if (os.Platform == PlatformID.Win32Windows)
            {
                switch (vs.Minor)
                {
                    case 0:
                        ret = "95";
                        break;
                    case 10:
                        if (vs.Revision.ToString() == "2222A")
                            ret = "98SE";
                        else
                            ret = "98";
                        break;
                    case 90:
                        ret = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                int major = vs.Major;

                try
                {
                    // Environment.OSVersion can report 6.2 on newer systems to applications
                    // without a compatibility manifest, so the registry major number overrides it
                    // when readable; a missing value throws on the cast and the reported major
                    // stays.
                    int nMajorVersionNumber = (int)CommonUtils.GetRegValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber");
                    major = nMajorVersionNumber;
                }
                catch (Exception)
                {
                }

                switch (major)
                {
                    case 3:
                        ret = "NT 3.51";
                        break;
                    case 4:
                        ret = "NT 4.0";
                        break;
                    case 5:
                        if (vs.Minor == 0)
                            ret = "2000";
                        else
                            ret = "XP";
                        break;
                    // Minor 3 and above all map to 8.1.
                    case 6:
                        if (vs.Minor == 0)
                            ret = "Vista";
                        else if (vs.Minor == 1)
                            ret = "7";
                        else if (vs.Minor == 2)
                            ret = "8";
                        else
                            ret = "8.1";
                        break;
                    case 10:
                        ret = "10";
                        break;
                    default:
                        break;
                }
            }

            // An unrecognized version returns an empty string with no prefix and no service pack.
            if (ret != "")
            {
                ret = "Windows " + ret;
                if (os.ServicePack != "")
                {
                    // Append Service Pack version.
                    ret = ret + " " + os.ServicePack;
                }
            }
            return ret;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public string GetColor(byte a)
        {
            return BrandingMgr.GetColor(a).ToString();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="Value"></param>
        public void SetCounter(UInt32 Index, UInt32 Value)
        {
            // Indices are shifted by one because slot 0 holds the trace level, e.g. Index 5 writes
            // slot 6.
            CounterTable.SetAt((int)Index + 1, Value);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        public UInt32 GetCounter(UInt32 Index)
        {
            // Reads the same shifted slot SetCounter writes.
            return CounterTable.GetAt((int)Index + 1);
        }

        /// <summary>
        /// Slot 0 of the counter table: the trace level every process of the client reads.
        /// </summary>
        public void SetTraceLevel(UInt32 Level)
        {
            CounterTable.SetAt(0, Level);
        }

        public UInt32 GetTraceLevel()
        {
            // Reads slot 0, the value SetTraceLevel writes.
            return CounterTable.GetAt(0);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="TotalSize"></param>
        /// <returns></returns>
        public string GetStreamHash(Stream fs, Int64 TotalSize)
        {
            // Reads exactly TotalSize bytes in chunks of up to 128 KiB, e.g. 300 KiB takes reads
            // of 128, 128 and 44 KiB, or more if Read returns less, and feeds each into the hash;
            // a TotalSize of 0 hashes empty input.
            Int32 BUFF_SIZE = 1024 * 128;
            byte[] dataBuff = new byte[BUFF_SIZE];

            try
            {
                using (user.GITHash hash = new user.GITHash())
                {
                    while (TotalSize != 0)
                    {
                        Int64 ToSend = TotalSize;
                        if (ToSend > BUFF_SIZE)
                            ToSend = BUFF_SIZE;
                        int Read = fs.Read(dataBuff, 0, (int)ToSend);
                        // A zero-byte read before TotalSize is reached means the stream ended
                        // early; the exception is caught below and null is returned.
                        if (Read == 0)
                        {
                            throw new Exception("Connection lost");
                        }

                        hash.TransformBlock(dataBuff, 0, Read, null, 0);
                        TotalSize -= Read;
                    }

                    byte[] temp = new byte[1];
                    // An empty final block completes the hash; the one-byte buffer only supplies a
                    // non-null array.
                    hash.TransformFinalBlock(temp, 0, 0);

                    byte[] csHash = hash.Hash;
                    // Returned as uppercase hex with no separators, two characters per byte.
                    return BitConverter.ToString(csHash).Replace("-", "");
                }
            }
            catch (Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public user.DirResult LocalListDir(string Path, string filter)
        {
            // Forwards to LocalFileSys; the filter's meaning is LocalFileSys's.
            return LocalFileSys.ListDir(Path, filter);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="lr"></param>
        /// <returns></returns>
        public bool OnLoginDone(user.LoginResult lr)
        {
            // Forwards to WindowsClientControl, whose result is returned as is.
            return WindowsClientControl.OnLoginDone(lr);
        }

        #region CloudProxy

        /// <summary>
        /// 
        /// </summary>
        /// <param name="CmdId"></param>
        /// <param name="Cmd"></param>
        /// <param name="Para"></param>
        public void HandleCloudProxyCmd(string CmdId, string Cmd, string Para)
        {
            try
            {
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[NodeRequestWorker][native]exep:" + Cmd + "," + ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <param name="handleid"></param>
        /// <param name="MarkTime"></param>
        /// <param name="MarkTimeUnix"></param>
        public void GetTimeMarkerFromHandleId(Int64 handleid, out Int64 MarkTime, out Int64 MarkTimeUnix)
        {
            // The marker is the current time moved back by 100 minus (handleid % 100) seconds,
            // e.g. handleid 250 gives now minus 50 s, and a negative id gives a larger offset, -7
            // giving now minus 107 s.
            DateTimeOffset dt = DateTimeOffset.Now.AddSeconds(handleid % 100 - 100);
            // Converted to a Windows file time, 100-nanosecond intervals since 1601; the Unix
            // marker is always 0.
            MarkTime = dt.DateTime.ToFileTime();
            MarkTimeUnix = 0;
        }
    }    

}
