using System;
using PelleNex;
using user;

namespace GladBackupLib
{
    /// <summary>
    /// The cloud side of one backup set of one device. Its files live under the set's folder
    /// /Backup/&lt;device&gt;/&lt;set id&gt;, each target folder as a top folder of its own name, so
    /// every path this client takes is relative to that folder. Snapshots are frozen copies of it,
    /// browsed and downloaded by snapshot id.
    /// </summary>
    public class BackupClientAPI : ClientCoreSDKBase
    {
        public const string BackupRoot = "/Backup";

        public string mAccessPoint;
        public string mToken;
        public string mInstanceId;
        public string mSetId;
        public string mSetName;

        public BackupClientAPI(string AccessPoint, string Token, string InstanceId, string SetId, string SetName)
        {
            mAccessPoint = AccessPoint;
            mToken = Token;
            mInstanceId = InstanceId;
            mSetId = SetId;
            mSetName = SetName;
        }

        public override string AccessPoint { get { return mAccessPoint; } }

        public override string Token { get { return mToken; } }

        public string SetFolder
        {
            get { return BackupRoot + "/" + mInstanceId + "/" + mSetId; }
        }

        /// <summary>
        /// "Docs/a.txt" is "/Backup/&lt;device&gt;/&lt;set&gt;/Docs/a.txt"; "" is the set's folder.
        /// </summary>
        public override string ResolvePath(string p)
        {
            p = (p ?? "").Replace('\\', '/').Trim('/');
            return p.Length == 0 ? SetFolder : SetFolder + "/" + p;
        }

        /// <summary>
        /// Opens the set's backup session on the server; the other calls need it first.
        /// </summary>
        public Result Initialize()
        {
            return NamespaceAPIBase.CreateDeviceBackupSession(mAccessPoint, mToken, mInstanceId, mSetId, mSetName);
        }

        /// <summary>
        /// The snapshots of this set, or of every set of the device when the set id is empty.
        /// </summary>
        public EnumSnapshotResult EnumerateSnapshots()
        {
            PostRequest<EnumSnapshotResult> pr = new PostRequest<EnumSnapshotResult>(mAccessPoint, "xaenumbackupsnapshots", "XAEnumBackupSnapshots");
            pr.AddHeader("x-glad-token", mToken);
            pr.AddPara("InstanceId", mInstanceId);
            pr.AddPara("SetId", mSetId ?? "");
            return Post(pr);
        }

        /// <summary>
        /// Freezes the set's folder as it is now under a new snapshot id, given back in Context.
        /// </summary>
        public Result CreateSnapshot(string SnapshotName)
        {
            PostRequest<Result> pr = new PostRequest<Result>(mAccessPoint, "xacreatebackupsnapshot", "XACreateBackupSnapshot");
            pr.AddHeader("x-glad-token", mToken);
            pr.AddPara("InstanceId", mInstanceId);
            pr.AddPara("SetId", mSetId);
            pr.AddPara("SetName", mSetName ?? "");
            pr.AddPara("SnapshotName", SnapshotName ?? "");
            return Post(pr);
        }

        /// <summary>
        /// The server's reply, or an empty one whose Reason is the exception's message.
        /// </summary>
        static T Post<T>(PostRequest<T> pr) where T : Result, new()
        {
            try
            {
                return pr.Execute();
            }
            catch (Exception ex)
            {
                return new T { Reason = ex.Message };
            }
        }

        /// <summary>
        /// One level of a folder of the set; an empty snapshot id lists the set's current files.
        /// </summary>
        public DirResult ListSnapshotDir(string path, string snapshotid = null, string marker = null, int maxkey = 0, bool folderOnly = false)
        {
            return ListDir(path, marker, maxkey, folderOnly, snapshotid);
        }
    }
}
