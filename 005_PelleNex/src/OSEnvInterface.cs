/*
 * Defines what a platform layer supplies to shared code: a client handle for exit and logout, a
 * task scheduler, and the environment itself with databases, file system, backup manager, data
 * protection, counters and status queries. ClientOSEnv holds one OSEnvInterface and mirrors most
 * of its members as static wrappers, and exposes the other two interfaces as settable static
 * properties.
 */
using System;
using user;
using System.IO;

namespace PelleNex
{
    public interface IGladClientInterface
    {
        void ExitClient();
        void ForceExitClient();
        void LogoutClient(bool force);
    }
    /// <summary>
    /// PauseSyncTask and ResumeSyncTask take no id and return nothing, while the scheduled-task
    /// calls name one task by id and return a WOSRESULT.
    /// </summary>
    public interface ITaskSchedulerInterface
    {
        void PauseSyncTask();
        void ResumeSyncTask();
        WOSRESULT PauseScheduledTask(string TaskId);
        WOSRESULT ResumeScheduledTask(string TaskId);
        WOSRESULT StartNowScheduledTask(string TaskId);
        WOSRESULT DeleteScheduledTask(string TaskId);
        void DeleteSubTask(string TaskId, int Index);
        void StartNowSyncTask();
    }
    public interface OSEnvInterface
    {
        EnvOSType ClientEnvType { get; }

        string ProfilePathRoot { get; }

        string ClientVersion { get; }

        bool DotNetOnlyClient { get; }

        /// <summary>
        /// BackupManager and LocalFileSystem are read by ClientBackupMgr and LocalOSFileSys on each
        /// call, not stored.
        /// </summary>
        BackupMgrInterface BackupManager { get; }

        LocalFileSysInterface LocalFileSystem { get; }

        byte[] Protect(byte[] data);

        byte[] Unprotect(byte[] data);

        //getting db instance
        CSDatabaseInterface GetNamedValueDB();

        CSDatabaseInterface GetFileLockDB();

        /// <summary>
        /// The part number selects a file system database; the other getters take either no key or
        /// a task id.
        /// </summary>
        CSDatabaseInterface GetFileSysDB(int PartNo);

        CSDatabaseInterface GetSchedulerDB();

        CSDatabaseInterface GetSubTaskDB(string TaskId);

        CSDatabaseInterface GetTaskProcessAuditDB(string TaskId);

        CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId);

        CSDatabaseInterface GetRecentFilesDB();

        CSDatabaseInterface GetSettingsDB();

        CSDatabaseInterface GetAuditTraceDB();

        CSDatabaseInterface GetUserSettingsDB();

        void AddSTAWorkItem(AsyncWorkItem WItem);
        
        GSettingRecord GetSettingRecordFromReg(string SettingName);

        void OnScheduleTaskChanged();

        bool GetRunningTaskInfo(string TaskId, ref System.Int32 TotalSub, ref System.Int32 Running, ref System.Int32 Failed, ref System.Int32 Processed, ref System.Int32 Verify);

        bool GetSTaskInfoEx1(string TaskId, ref System.Int32 TotalSub, ref System.Int32 Running, ref System.Int32 Failed, ref System.Int32 Processed, ref System.Int32 Verify, ref System.Int64 TotalSize, ref System.Int64 Processing, ref System.Int32 Speed);
        
        string GetAgentString();

        string BtnColor { get; }
        string IconColor { get; }
        string GetColor(Byte a);
        void SetCounter(UInt32 Index, UInt32 Value);
        UInt32 GetCounter(UInt32 Index);

        uint GetTraceLevel();

        string GetStreamHash(Stream s, long TotalSize);

        DirResult LocalListDir(string Path, string filter);

        bool OnLoginDone(LoginResult lr);

        void HandleCloudProxyCmd(string CmdId, string Cmd, string Para);

        /// <summary>
        /// Both results are out parameters, so the implementation must assign them before
        /// returning.
        /// </summary>
        void GetTimeMarkerFromHandleId(Int64 handleid, out Int64 MarkTime,out Int64 MarkTimeUnix);
    }
}
