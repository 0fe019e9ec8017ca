namespace PelleNex
{
    /// <summary>
    /// Success as the local client service reports it in WebResult.ResultCode.
    /// </summary>
    public static class ResultCode
    {
        public const int SCLOUD_RETCODE_SUCCESS = 0;
    }

    /// <summary>
    /// The same success code under the names the backup and restore pages use.
    /// </summary>
    public static class WebResultCode
    {
        public const int SUCCESS = ResultCode.SCLOUD_RETCODE_SUCCESS;
        public const int OK = ResultCode.SCLOUD_RETCODE_SUCCESS;
    }

    /// <summary>
    /// The reply of the local client service to every /clientctrl request: a result code and
    /// either the error text or the payload (often a JSON document as a string) in Reason.
    /// </summary>
    public class WebResult
    {
        public int ResultCode { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// The session state of the local client service (/clientctrl/status).
    /// </summary>
    public class ClientCtrlStatus
    {
        public ClientState ClientShellState { get; set; }
        public string AccessPoint { get; set; }
        public string InstanceId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Six hex digits, RRGGBB.
        /// </summary>
        public string MainColorCode { get; set; }
        public string ProductName { get; set; }
        public string SessionToken { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>
    /// Account, drive and sync overview of the client (/clientctrl/sysinfo).
    /// </summary>
    public class ClientSystemStatus
    {
        public string Product { get; set; }
        public string ClientType { get; set; }
        public string ClientVersion { get; set; }
        public string UserName { get; set; }
        public string AccessPoint { get; set; }
        public string StorageQuota { get; set; }
        public string CacheSize { get; set; }
        public string UploadSpeed { get; set; }
        public string DownloadSpeed { get; set; }
        public string SyncStatus { get; set; }
        /// <summary>
        /// 0 to 100.
        /// </summary>
        public int SyncProgress { get; set; }
        public SyncTaskStatus TaskStatus { get; set; }
    }

    /// <summary>
    /// Sync progress of the system sync (/clientctrl/syncstatus) or of one task (/clientctrl/taskstats).
    /// </summary>
    public class ClientSyncStatus
    {
        public int TotalSub { get; set; }
        public int Progress { get; set; }
        public int ECount { get; set; }
        public int Pending { get; set; }
        public int Running { get; set; }
        public int Failed { get; set; }
        public SyncTaskStatus TaskStatus { get; set; }
    }

    /// <summary>
    /// Counters of one scheduled task (/clientctrl/getstaskinfoex1).
    /// </summary>
    public class STaskInfoEx1
    {
        public int TotalSub { get; set; }
        public int Running { get; set; }
        public int Failed { get; set; }
        public int Processed { get; set; }
        public int Verify { get; set; }
        public long TotalSize { get; set; }
        public long Processing { get; set; }
        public int Speed { get; set; }
    }
}
