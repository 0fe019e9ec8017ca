/*
 * Holds the single platform implementation, an OSEnvInterface set through SetOSEnvImpl, and
 * exposes its members as static calls so shared code needs no instance. Almost every member reads
 * the static field on each call and forwards to it, so nothing is cached and a later SetOSEnvImpl
 * changes all subsequent results. A few values come from elsewhere: the session user, access
 * point, token and instance id are read from ClientCtrl, and the host name comes from DNS. Two
 * static properties hold a task scheduler and a client handle that other code assigns.
 * ProfileUserPathRoot and XClientString build strings from these sources.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

using System.Runtime.InteropServices;

using System.Net.Sockets;
using System.Net.NetworkInformation;


using user;
using PelleNex;

namespace PelleNex
{
	#region OSEnv
	public class ClientOSEnv
	{
        public static bool DotNetOnlyClient
        {
            get { return OSEnv.DotNetOnlyClient; }
        }

		/// <summary>
		/// Must run before any member that reaches OSEnv; until then the field is null and those
		/// members throw a NullReferenceException.
		/// </summary>
		public static void SetOSEnvImpl(OSEnvInterface oi)
		{
			mOSEnv = oi;
		}

		public static OSEnvInterface OSEnv
		{
			get { return mOSEnv; }
		}

        public static EnvOSType ClientEnvType
        {
            get { return OSEnv.ClientEnvType; }
        }

        public static string ClientVersion
        {
            get { return OSEnv.ClientVersion; }
        }

        public static string ProfilePathRoot
        {
            get { return OSEnv.ProfilePathRoot; }
        }

        public static string ProfileUserPathRoot
        {
            get
            {
                string ret = ProfilePathRoot + LocalOSFileSys.PathSeperator + ClientCtrl.SessionUserName.Replace(@"\", "_").Replace("/", "_");
                try
                {
                    // Creates the folder on each read and swallows any failure, so the returned
                    // path may not exist and callers must cope with that.
                    if (!Directory.Exists(ret))
                        Directory.CreateDirectory(ret);
                }
                catch (Exception) { }
                return ret;
            }
        }

        public static string BtnColor
        {
            get { return OSEnv.BtnColor; }
        }
        public static string IconColor
        {
            get { return OSEnv.IconColor; }
        }

        public static string XClientString
        {
            get
            {
                // mac gives Mac Client, and winsvragent gives Server Agent; every other type,
                // winclient included, gives Windows Client. In each case a comma and the host name
                // follow.
                if (ClientEnvType == EnvOSType.mac)
                    return "Mac Client," + HostName;
                else if (ClientEnvType == EnvOSType.winsvragent)
                    return "Server Agent," + HostName;
                else
                    return "Windows Client," + HostName;
            }
        }
        /// <summary>
        /// Protect and Unprotect pass byte arrays straight to the implementation; the kind of
        /// protection is not chosen here.
        /// </summary>
        public static byte[] Protect(byte[] data)
        {
            return OSEnv.Protect(data);
        }

        public static byte[] Unprotect(byte[] data)
        {
            return OSEnv.Unprotect(data);
        }

        public static CSDatabaseInterface GetNamedValueDB()
        {
            return OSEnv.GetNamedValueDB();
        }

        public static CSDatabaseInterface GetFileLockDB()
        {
            return OSEnv.GetFileLockDB();
        }

        public static CSDatabaseInterface GetFileSysDB(int PartNo)
        {
            return OSEnv.GetFileSysDB(PartNo);
        }

        public static CSDatabaseInterface GetSchedulerDB()
        {
            return OSEnv.GetSchedulerDB();
        }

        public static CSDatabaseInterface GetSubTaskDB(string TaskId)
        {
            return OSEnv.GetSubTaskDB(TaskId);
        }

        public static CSDatabaseInterface GetTaskProcessAuditDB(string TaskId)
        {
            return OSEnv.GetTaskProcessAuditDB(TaskId);
        }

        public static CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId)
        {
            return OSEnv.GetBackupSyncSubTaskDB(TaskId);
        }

        public static CSDatabaseInterface GetRecentFilesDB()
        {
            return OSEnv.GetRecentFilesDB();
        }

        public static CSDatabaseInterface GetSettingsDB()
        {
            return OSEnv.GetSettingsDB();
        }

        public static CSDatabaseInterface GetAuditTraceDB()
        {
            return OSEnv.GetAuditTraceDB();
        }

        public static CSDatabaseInterface GetUserSettingsDB()
        {
            return OSEnv.GetUserSettingsDB();
        }

        /// <summary>
        /// Assigned by other code and null until then; no wrapper here forwards to it.
        /// </summary>
        public static ITaskSchedulerInterface DeviceTaskScheduler { get; set; }
        
		/// <summary>
		/// These four read ClientCtrl on every access, so they reflect the current session rather
		/// than a copy taken at startup.
		/// </summary>
		public static string SessionUserId { get { return PelleNex.ClientCtrl.SessionUserId; } }
		public static string AccessPoint { get { return PelleNex.ClientCtrl.AccessPoint; } }
		public static string SessionToken { get { return PelleNex.ClientCtrl.SessionToken; } }
		public static string InstanceId { get { return PelleNex.ClientCtrl.InstanceId; } }
		/// <summary>
		/// Dns.GetHostName runs on every access, including each read of XClientString.
		/// </summary>
		public static string HostName { get { return Dns.GetHostName(); } }

        /// <summary>
        /// Like DeviceTaskScheduler, a settable handle that stays null until assigned.
        /// </summary>
        public static IGladClientInterface GladClient  { get; set; }

		public static void AddSTAWorkItem(AsyncWorkItem WItem)
		{
			OSEnv.AddSTAWorkItem(WItem);
		}

		public static GSettingRecord GetSettingRecordFromReg(string SettingName)
		{
			return OSEnv.GetSettingRecordFromReg(SettingName);
		}

        public static void OnScheduleTaskChanged()
        {
            OSEnv.OnScheduleTaskChanged();
        }

        /// <summary>
        /// Counts come back through the ref arguments, so callers must initialise them first;
        /// GetSTaskInfoEx1 adds two long sizes and an int speed.
        /// </summary>
        public static bool GetRunningTaskInfo(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify)
        {
            return OSEnv.GetRunningTaskInfo(TaskId, ref TotalSub, ref Running, ref Failed, ref Processed, ref Verify);
        }

        public static bool GetSTaskInfoEx1(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Processed, ref int Verify, ref long TotalSize, ref long Processing, ref int Speed)
        {
            return OSEnv.GetSTaskInfoEx1(TaskId, ref TotalSub, ref Running, ref Failed, ref Processed, ref Verify, ref TotalSize, ref Processing, ref Speed);
        }

        public static string GetAgentString()
        {
            return OSEnv.GetAgentString();
        }

        public static string GetColor(byte a)
        {
            return OSEnv.GetColor(a);
        }

        public static void SetCounter(uint Index, uint Value)
        {
            OSEnv.SetCounter(Index, Value);
        }

        public static uint GetCounter(uint Index)
        {
            return OSEnv.GetCounter(Index);
        }

        public static uint GetTraceLevel()
        {
            return OSEnv.GetTraceLevel();
        }

        public static string GetStreamHash(Stream s, long TotalSize)
        {
            return OSEnv.GetStreamHash(s, TotalSize);
        }

        public static DirResult LocalListDir(string Path, string filter)
        {
            return OSEnv.LocalListDir(Path, filter);
        }

        public static bool OnLoginDone(user.LoginResult lr)
        {
            return OSEnv.OnLoginDone(lr);
        }

        public static void HandleCloudProxyCmd(string CmdId, string Cmd, string Para)
        {
            OSEnv.HandleCloudProxyCmd(CmdId, Cmd, Para);
        }

        /// <summary>
        /// Both times come back as out values, so callers need not initialise them.
        /// </summary>
        public static void GetTimeMarkerFromHandleId(long handleid, out long MarkTime, out long MarkTimeUnix)
        {
            OSEnv.GetTimeMarkerFromHandleId(handleid, out MarkTime, out MarkTimeUnix);
        }

		/// <summary>
		/// Static and null until SetOSEnvImpl, which is its only writer.
		/// </summary>
		private static OSEnvInterface mOSEnv = null;
	}
	#endregion
}
