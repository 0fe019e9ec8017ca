/*
 * Gives shared code static file helpers. Most forward to the platform's LocalFileSysInterface
 * through ClientOSEnv.OSEnv, while path building, duplicate naming and the two SyncSafe operations
 * are computed here. The SyncSafe methods use System.IO.File directly and write through a
 * temporary name beside the destination, so the final name appears in one rename step.
 * BuildLocalPath and PathSeperatorChar depend on the platform separator, so SetOSEnvImpl must have
 * run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using user;
using System.Security.Cryptography;

using System.Net.Sockets;
using System.Net.NetworkInformation;

using PelleNex;

using System.Runtime.CompilerServices;


namespace PelleNex
{
    /// <summary>
    /// Plain data describing an open file and the process that holds it; GetOpenFile and
    /// GetAllOpenFiles return it.
    /// </summary>
    public class DriveOpenFile
    {
        public string FilePath { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public int FileId { get; set; }
        public UInt64 FileSerialNumber { get; set; }
        public UInt64 FileSerialNumber1 { get; set; }
    }
    public class LocalOSFileSys
    {
        public static user.DirResult LocalListDir(string Path, string filter)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.LocalListDir(Path, filter);
        }

        public static void EnsureLocalDirExists(string Path, bool CheckParent)
        {
            ClientOSEnv.OSEnv.LocalFileSystem.EnsureLocalDirExists(Path, CheckParent);
        }

        public static FileStream GetLocalFileWriteStream(string FilePath)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.GetLocalFileWriteStream(FilePath);
        }

        public static FileStream GetLocalFileReadWriteStream(string FilePath)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.GetLocalFileReadWriteStream(FilePath);
        }

        public static bool FileExists(string FilePath)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.FileExists(FilePath);
        }

        public static System.IO.FileStream GetLocalFileReadStream(string Path)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.GetLocalFileReadStream(Path);
        }

        public static DateTime GetLastWriteTime(string FilePath)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.GetLastWriteTime(FilePath);
        }

        public static bool FolderExists(string FilePath)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.FolderExists(FilePath);
        }

        public static void DeleteFile(string FilePath)
        {
            ClientOSEnv.OSEnv.LocalFileSystem.DeleteFile(FilePath);
        }

        public static void DeleteFolder(string FilePath)
        {
            ClientOSEnv.OSEnv.LocalFileSystem.DeleteFolder(FilePath);
        }

        public static bool RenameFile(string OldFile, string NewFile)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.RenameFile(OldFile, NewFile);
        }

        public static bool CopyFile(string OldFile, string NewFile, bool Overwrite = true)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.CopyFile(OldFile, NewFile, Overwrite);
        }

        public static bool MoveFile(string OldFile, string NewFile)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.MoveFile(OldFile, NewFile);
        }

        /// <summary>
        /// Renames in place to the GetDupFileName result, so the file keeps its folder and
        /// extension, with a tick count inserted before the extension.
        /// </summary>
        public static bool RenameToDupfile(string OldFile)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.RenameFile(OldFile, GetDupFileName(OldFile));
        }

		public static string BuildLocalPath(string Parent, string Child, bool ensureexist, bool checkparent)
        {
            // Both parts are rewritten to the platform separator: with \, a parent C:/a and a
            // child b/c become C:\a and b\c. Any other separator leaves them unchanged. Child must
            // not be null here, because Replace runs before the emptiness check.
            if (PathSeperator == "\\")
            {
                Parent = Parent.Replace("/", "\\");
                Child = Child.Replace("/", "\\");
            }
            else if (PathSeperator == "/")
            {
                Parent = Parent.Replace("\\", "/");
                Child = Child.Replace("\\", "/");
            }

            String NewPath = Parent;
            // An empty child returns the parent alone; a child that already starts with the
            // separator is appended as is, so C:\a and \b give C:\a\b.
            if (!String.IsNullOrEmpty(Child))
			{
				if (Child.StartsWith(PathSeperator))
					NewPath += Child;
				else
					NewPath = Parent + PathSeperator + Child;
			}

            // Only the final path is passed on, with checkparent unchanged.
            if (ensureexist)
                EnsureLocalDirExists(NewPath, checkparent);

            return NewPath;
        }

        public static string GetDupFileName(string OriginalFile)
        {
            // The last dot in the whole string splits name from extension, so report.txt becomes
            // report, then the current tick count, then .txt; without a dot the ticks are simply
            // appended.
            int dotpos = OriginalFile.LastIndexOf(".");
            string ext = "";
            string rootname = OriginalFile;
            if (dotpos != -1)
            {
                ext = OriginalFile.Substring(dotpos);
                rootname = OriginalFile.Substring(0, dotpos);
            }
            return rootname + DateTime.Now.Ticks + ext;
        }

        public static DriveOpenFile GetOpenFile(string FilePath, long Marker)
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.GetOpenFile(FilePath, Marker);
        }

        public static List<DriveOpenFile> GetAllOpenFiles()
        {
            return ClientOSEnv.OSEnv.LocalFileSystem.GetAllOpenFiles();
        }

        public static Result SyncSafeMoveFile(string src, string dst)
        {
            Result ret = new Result();
            // The temporary name is the destination plus a marker and the tick count, so it sits
            // in the destination folder.
            string tmpfile = dst + ".gcdmid" + DateTime.Now.Ticks;
            try
            {
                // Both checks report through Reason without setting Success, and an existing
                // destination is never overwritten.
                if (!File.Exists(src))
                {
                    ret.Reason = user.FAILED_REASON.src_not_exist.ToString();
                    return ret;
                }
                if (File.Exists(dst))
                {
                    ret.Reason = user.FAILED_REASON.dst_exist.ToString();
                    return ret;
                }
                // Moving through the temporary name means dst appears only at the final rename; if
                // that second move throws, the file is left under the temporary name and the
                // exception text is returned.
                File.Move(src, tmpfile);
                File.Move(tmpfile, dst);
                ret.Success = true;
            }
            catch (Exception e)
            {
                // Any exception, including one from the existence checks, is stored in Reason as
                // its full ToString text.
                ret.Reason = e.ToString();
            }
            return ret;
        }

        public static Result SyncSafeCopyFile(string src, string dst)
        {
            Result ret = new Result();
            string tmpfile = dst + ".gcdmid" + DateTime.Now.Ticks;
            try
            {
                if (!File.Exists(src))
                {
                    ret.Reason = user.FAILED_REASON.src_not_exist.ToString();
                    return ret;
                }
                if (File.Exists(dst))
                {
                    ret.Reason = user.FAILED_REASON.dst_exist.ToString();
                    return ret;
                }
                // Copying to the temporary name first means dst never shows a partly written file;
                // the copy is renamed only once it is complete, and src stays in place.
                File.Copy(src, tmpfile);
                File.Move(tmpfile, dst);
                ret.Success = true;
            }
            catch (Exception e)
            {
                ret.Reason = e.ToString();
            }
            return ret;
        }

        public static string DesktopFolder
        {
            get { return ClientOSEnv.OSEnv.LocalFileSystem.DesktopFolder; }
        }

        public static string DownloadFolder
        {
            get { return ClientOSEnv.OSEnv.LocalFileSystem.DownloadFolder; }
        }

        public static string PathSeperator
        {
            get
            {
                return ClientOSEnv.OSEnv.LocalFileSystem.PathSeperator;
            }
        }

        public static char PathSeperatorChar
        {
            get
            {
                // Only / maps to '/'; every other separator maps to a backslash.
                if (PathSeperator == "/")
                    return '/';
                else
                    return '\\';
            }
        }
    }
}
