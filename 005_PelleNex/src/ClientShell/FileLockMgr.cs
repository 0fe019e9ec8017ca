using System;
using System.Collections.Generic;
using System.IO;
using PelleNex;
using user;

namespace ClientShell
{
    /// <summary>
    /// The cloud locks (check-outs) this device holds: the server's distributed locks whose
    /// holder (Value, the host name) is this device.
    /// </summary>
    public static class FileLockMgr
    {
        public static List<FileLock> GetAllLockedFilesFromThisBox()
        {
            List<FileLock> ret = new List<FileLock>();
            if (string.IsNullOrEmpty(ClientCtrl.AccessPoint))
                return ret;
            List<NamedValue> locks = NamespaceAPI.GetDistributedLocks(ClientCtrl.AccessPoint);
            if (locks == null)
                return ret;
            foreach (NamedValue nv in locks)
            {
                if (string.IsNullOrEmpty(nv.Value) || string.Compare(nv.Value, ClientOSEnv.HostName, true) == 0)
                    ret.Add(new FileLock { FileUri = nv.Name });
            }
            return ret;
        }

        public static Result UnlockFile(string CloudPath)
        {
            return NamespaceAPI.UnlockDistributedLock(ClientCtrl.AccessPoint, CloudPath);
        }
    }

    /// <summary>
    /// A checked-out file waiting to be checked in.
    /// </summary>
    public class PendingCheckinFile
    {
        public string FileUri { get; set; }
        /// <summary>
        /// Shown in the list; the page puts the extension's icon glyph here.
        /// </summary>
        public string FileExt { get; set; }
    }

    /// <summary>
    /// Check-out and check-in of cloud files: a check-out takes the file's lock for this device,
    /// a check-in releases it. The checked-out files are this device's locks.
    /// </summary>
    public static class PendingCheckInMgr
    {
        public static List<PendingCheckinFile> GetAllPendingCheckinFiles()
        {
            List<PendingCheckinFile> ret = new List<PendingCheckinFile>();
            foreach (FileLock l in FileLockMgr.GetAllLockedFilesFromThisBox())
                ret.Add(new PendingCheckinFile { FileUri = l.FileUri });
            return ret;
        }

        public static Result CheckoutFile(string CloudPath)
        {
            return NamespaceAPI.XMLDistributedLockFileEx(ClientCtrl.AccessPoint, CloudPath, ClientCtrl.InstanceId, ClientOSEnv.HostName, true);
        }

        public static Result CheckinFile(string CloudPath)
        {
            return FileLockMgr.UnlockFile(CloudPath);
        }
    }

    public class AsyncCheckout : AsyncWorkItem
    {
        readonly string mCloudPath;
        readonly bool mCheckin;

        public AsyncCheckout(string CloudPath) : this(CloudPath, false)
        {
        }

        protected AsyncCheckout(string CloudPath, bool Checkin)
        {
            mCloudPath = CloudPath;
            mCheckin = Checkin;
        }

        public void DoWork()
        {
            Result r = mCheckin ? PendingCheckInMgr.CheckinFile(mCloudPath) : PendingCheckInMgr.CheckoutFile(mCloudPath);
            GTrace.TraceI((mCheckin ? "[checkin]" : "[checkout]") + mCloudPath + "," + (r == null ? "null" : r.Success + "," + r.Reason));
        }
    }

    public class AsyncCheckin : AsyncCheckout
    {
        public AsyncCheckin(string CloudPath) : base(CloudPath, true)
        {
        }
    }
}
