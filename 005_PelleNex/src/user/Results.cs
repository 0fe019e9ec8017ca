using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// Data contracts that the cloud server's replies are read into (DataContractSerializer and
    /// Newtonsoft). Every reply carries Success and Reason; Context holds extra JSON text.
    /// </summary>
    public class Result
    {
        public bool Success { get; set; }
        public string Reason { get; set; }
        public string Context { get; set; }
    }

    public class LoginResult : Result
    {
        public string Context1 { get; set; }
        public string SecondAuthToken { get; set; }
        public string SessionToken { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
    }

    public class MetaResult : Result
    {
        public List<NamedValue> MetaList { get; set; }
    }

    public class DirResult : Result
    {
        public List<FileNode> Contents { get; set; }
    }

    public class FileNode
    {
        public bool IsFolder { get; set; }
        public string Key { get; set; }
        public long Size { get; set; }
        public uint Perm { get; set; }
        public string ETag { get; set; }
        public string LastModified { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class NamedValue
    {
        public NamedValue() { }
        public NamedValue(string name, string value) { Name = name; Value = value; }
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTime LastAccessTime { get; set; }
    }

    public class NamedValueWithOwner : NamedValue
    {
        public Guid UserGuid { get; set; }
    }

    public class NamedValueWithTag : NamedValue
    {
        public string Tag { get; set; }
    }

    public class BasicFileInfo : Result
    {
        public bool FileExist { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public string LastModified { get; set; }
    }

    public class ChunkUploadSessionResult : Result
    {
        public string SessionId { get; set; }
        public int ChunkSize { get; set; }
        public bool ContentExists { get; set; }
    }

    public class UploadResult : Result
    {
        public string SessionId { get; set; }
    }

    public class BackupSessionResult : Result
    {
        public string SessionId { get; set; }
    }

    public class AttachedFoldersResult : Result
    {
        public List<GladLinkedFolder> Folders { get; set; }
    }

    public class GladLinkedFolder
    {
        public string LocalFolder { get; set; }
        public string CloudFolder { get; set; }
    }

    public class DriveLetterListResult : Result
    {
        public List<string> DriveLetters { get; set; }
    }

    public class EnumDeviceResult : Result
    {
        public List<GladDBDeviceNode> DeviceList { get; set; }
    }

    public class GladDBDeviceNode
    {
        public string InstanceId { get; set; }
        public string HostName { get; set; }
    }

    public class NodeRequestResult : Result
    {
        public List<NamedValue> Requests { get; set; }
    }

    public class SysPollResult : Result
    {
        public long ChangeId { get; set; }
    }

    /// <summary>
    /// Member names are the server's reason strings: callers compare them by ToString().
    /// </summary>
    public enum FAILED_REASON
    {
        GENERAL,
        MOVEPATCH_CONTINUE,
        MOVEPATCH_TIMEOUT,
        NO_SUCH_FILE,
        WebsiteNoAccess,
        src_not_exist,
        dst_exist,
        FILE_NOT_FOUND,
        FILE_DIR_EXISTS,
        CROSS_BOUNDARY,
        DEST_EXISTS
    }

    /// <summary>
    /// A backup/sync subtask's status, stored in bsstable as its name. The pages ask for the
    /// stored pending and failed rows under their own names (Pending, PendingStart, NOT_START;
    /// Failed, PendingRetryStart, RETRY); GladBackupLib reads those as pending and failed.
    /// </summary>
    public enum SubtaskStatus
    {
        pending,
        failed,
        finished,
        running,
        Pending,
        Failed,
        PendingStart,
        PendingRetryStart,
        NOT_START,
        RETRY
    }
}
