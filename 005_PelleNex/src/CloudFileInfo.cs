/*
 * Holds one file or folder record, built either empty or from a user.FileNode. Times are kept as
 * Windows FILETIME values (100-nanosecond ticks since 1601 UTC), and status flags as integers
 * where nonzero means set. The constructor copies what the node carries and leaves any field it
 * cannot parse at zero. The read-only properties turn attribute bits, flag integers and timestamps
 * back into booleans and local display strings.
 */
using System;
using user;

namespace PelleNex
{
    /// <summary>
    /// Bit values match the Windows FILE_ATTRIBUTE constants of the same names and are tested with
    /// a bitwise AND.
    /// </summary>
    public class CloudFileInfoFileAttributes
    {
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;  // The file is a directory
        public const uint FILE_ATTRIBUTE_HIDDEN = 0x00000002;  // The file or directory is hidden
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;  // The file or directory has no other attributes set 
    }

    public class CloudFileInfo
    {
        public CloudFileInfo()
        {
        }

        public CloudFileInfo(user.FileNode fn)
        {
            // A folder gets only the directory bit and anything else only the normal bit, so the
            // hidden bit is never set here. Size and CloudSize both start from the node's size.
            if (fn.IsFolder)
                dwFileAttributes = CloudFileInfoFileAttributes.FILE_ATTRIBUTE_DIRECTORY;
            else
                dwFileAttributes = CloudFileInfoFileAttributes.FILE_ATTRIBUTE_NORMAL;
            RecordName = fn.Key;
            CloudSize = (ulong)fn.Size;
            Size = (ulong)fn.Size;
            Perms = fn.Perm;
            ETagStr = fn.ETag;
            // ETag is filled only when ETagStr parses as a ulong. Otherwise ETag stays 0 while
            // ETagStr still holds the text.
            try
            {
                if (!string.IsNullOrEmpty(ETagStr))
                    ETag = ulong.Parse(ETagStr);
            }
            catch (System.Exception)
            {
            }
            try
            {
                // LastModified arrives as text. If it fails to parse, or the date lies before 1601
                // so ToFileTime throws, LastModifyTime stays 0.
                LastModifyTime = (ulong)DateTime.Parse(fn.LastModified).ToFileTime();
            }
            catch (System.Exception)
            {
            }
            try
            {
                CreationTime = (ulong)fn.CreateTime.ToFileTime();
            }
            catch (System.Exception)
            {
            }
        }
        public string RecordName { get; set; }
        /// <summary>
        /// A bit set rather than a single value, and IsFolder tests only the directory bit.
        /// </summary>
        public uint dwFileAttributes { get; set; }
        public ulong Size { get; set; }
        public ulong CreationTime { get; set; }
        public ulong LastModifyTime { get; set; }
        /// <summary>
        /// Signed, unlike the creation and modify times, so the display getters pass these to
        /// FromFileTime without a cast.
        /// </summary>
        public long LastAccessTime { get; set; }
        public long ChangeTime { get; set; }
        public uint State { get; set; }
        public uint Dirty { get; set; }
        public uint Flag { get; set; }
        public ulong SyncedOffset { get; set; }
        public uint Uploading { get; set; }
        public uint NewFile { get; set; }
        public ulong ETag { get; set; }
        public uint Deleting { get; set; }
        public ulong CloudSize { get; set; }
        public uint Perms { get; set; }
        public ulong DETag { get; set; }
        public uint Offline { get; set; }
        public ulong ChangeVer { get; set; }
        public string ETagStr { get; set; }
        public uint CacheDirty { get; set; }
        public ulong CacheTime { get; set; }
        public long FileAccessPosition { get; set; }

        public bool PendingDelete { get; set; }

        public bool IsFolder
        {
            get
            {
                if ((dwFileAttributes & CloudFileInfoFileAttributes.FILE_ATTRIBUTE_DIRECTORY) != 0)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Flags are plain integers where any nonzero value means set, so 2 counts the same as 1.
        /// </summary>
        public bool IsUploading
        {
            get
            {
                return Uploading != 0;
            }
        }

        public bool IsDirty
        {
            get
            {
                return Dirty != 0;
            }
        }

        public bool IsNew
        {
            get
            {
                return NewFile != 0;
            }
        }

        public string DisplayModifyTime
        {
            get
            {
                try
                {
                    // The ulong is cast to long, so a value of 2^63 or more turns negative.
                    // FromFileTime then throws and the getter falls back to the raw number as
                    // text, as it does for any value outside the DateTime range.
                    DateTime dt = DateTime.FromFileTime((long)LastModifyTime);
                    DateTime local = dt.ToLocalTime();
                    return local.ToString();
                }
                catch (System.Exception)
                {
                }
                return "" + LastModifyTime;
            }
        }
        
        public string DisplayCreateTime
        {
            get
            {
                try
                {
                    DateTime dt = DateTime.FromFileTime((long)CreationTime);
                    DateTime local = dt.ToLocalTime();
                    return local.ToString();
                }
                catch (System.Exception)
                {
                }
                return "" + CreationTime;
            }
        }

        public string DisplayChangeTime
        {
            get
            {
                try
                {
                    DateTime dt = DateTime.FromFileTime(ChangeTime);
                    DateTime local = dt.ToLocalTime();
                    return local.ToString();
                }
                catch (System.Exception)
                {
                }
                return "" + ChangeTime;
            }
        }

        public string DisplayAccessTime
        {
            get
            {
                try
                {
                    DateTime dt = DateTime.FromFileTime(LastAccessTime);
                    DateTime local = dt.ToLocalTime();
                    return local.ToString();
                }
                catch (System.Exception)
                {
                }
                return "" + LastAccessTime;
            }
        }

        public CloudInfoOps Operation { get; set; }
    }
}
