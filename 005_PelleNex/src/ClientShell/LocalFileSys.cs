/*
 * Implements LocalFileSysInterface directly on System.IO for the local disk. ListDir turns a
 * folder's subfolders and files into FileNode entries and reports a failure in its result instead
 * of throwing. Move and copy likewise trace the error and return false, while delete, directory
 * creation and the stream getters let exceptions reach the caller. The open-file queries always
 * report nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelleNex;
using user;

namespace ClientShell
{
    /// <summary>
    /// The platform file system over System.IO. LocalFileSystem is the instance an OSEnvInterface
    /// hands to the core; ListDir lists a folder on disk directly.
    /// </summary>
    public class LocalFileSys : LocalFileSysInterface
    {
        /// <summary>
        /// The class has no fields, so this one shared instance carries no state between callers.
        /// </summary>
        public static LocalFileSys LocalFileSystem { get; } = new LocalFileSys();

        /// <summary>
        /// The entries of a folder whose names match filter (null or empty means all), folders
        /// first. A missing folder comes back with Success false.
        /// </summary>
        public static DirResult ListDir(string DirPath, string filter)
        {
            // Contents is a list even on failure, so callers can enumerate it without a null test.
            DirResult ret = new DirResult();
            ret.Contents = new List<FileNode>();
            try
            {
                DirectoryInfo di = new DirectoryInfo(DirPath);
                // The same pattern filters folders and files. A filter of *.txt, for example, also
                // drops every folder whose name doesn't end in .txt.
                string pattern = string.IsNullOrEmpty(filter) ? "*" : filter;
                // Folders are listed before files. Times are UTC: LastModified is a round-trip "o"
                // string, while CreateTime stays a DateTime.
                foreach (DirectoryInfo d in di.GetDirectories(pattern))
                    ret.Contents.Add(new FileNode { Key = d.Name, IsFolder = true, LastModified = d.LastWriteTimeUtc.ToString("o"), CreateTime = d.CreationTimeUtc });
                // Only files carry a Size; folder entries leave it at its default.
                foreach (FileInfo f in di.GetFiles(pattern))
                    ret.Contents.Add(new FileNode { Key = f.Name, IsFolder = false, Size = f.Length, LastModified = f.LastWriteTimeUtc.ToString("o"), CreateTime = f.CreationTimeUtc });
                ret.Success = true;
            }
            catch (Exception ex)
            {
                // A missing folder, denied access or any other failure lands here with the
                // exception message as Reason. Entries gathered before the failure, such as
                // folders listed before GetFiles threw, stay in Contents.
                ret.Success = false;
                ret.Reason = ex.Message;
            }
            return ret;
        }

        public string DesktopFolder { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }

        /// <summary>
        /// The user profile folder joined with Downloads; nothing checks that it exists.
        /// </summary>
        public string DownloadFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); } }

        public string PathSeperator { get { return Path.DirectorySeparatorChar.ToString(); } }

        public DirResult LocalListDir(string DirPath, string filter)
        {
            return ListDir(DirPath, filter);
        }

        public void EnsureLocalDirExists(string DirPath, bool CheckParent)
        {
            Directory.CreateDirectory(CheckParent ? Path.GetDirectoryName(DirPath) : DirPath);
        }

        public FileStream GetLocalFileWriteStream(string FilePath)
        {
            // Create truncates an existing file or makes a new one. With no sharing, other opens
            // of the file fail until the stream is disposed.
            return new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        public FileStream GetLocalFileReadWriteStream(string FilePath)
        {
            // OpenOrCreate keeps any existing content and starts at position 0.
            return new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        public FileStream GetLocalFileReadStream(string FilePath)
        {
            // ReadWrite and Delete sharing let others write, rename or delete the file while it is
            // being read. A missing file throws.
            return new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public bool FileExists(string FilePath)
        {
            return File.Exists(FilePath);
        }

        public bool FolderExists(string FilePath)
        {
            return Directory.Exists(FilePath);
        }

        /// <summary>
        /// Renaming is a move to the new name, with the same false-on-failure result.
        /// </summary>
        public bool RenameFile(string OldFile, string NewFile)
        {
            return MoveFile(OldFile, NewFile);
        }

        public bool MoveFile(string OldFile, string NewFile)
        {
            try
            {
                // A path that is an existing folder is moved as a folder; anything else goes to
                // File.Move, so a missing source fails there and returns false.
                if (Directory.Exists(OldFile))
                    Directory.Move(OldFile, NewFile);
                else
                    File.Move(OldFile, NewFile);
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[LocalFileSys][move]" + OldFile + "," + NewFile + "," + ex.Message);
                return false;
            }
        }

        public bool CopyFile(string OldFile, string NewFile, bool Overwrite)
        {
            try
            {
                // Without Overwrite an existing target makes Copy fail, which returns false.
                File.Copy(OldFile, NewFile, Overwrite);
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[LocalFileSys][copy]" + OldFile + "," + NewFile + "," + ex.Message);
                return false;
            }
        }

        public void DeleteFile(string FilePath)
        {
            // Exceptions, such as a denied delete, propagate to the caller.
            File.Delete(FilePath);
        }

        public void DeleteFolder(string FilePath)
        {
            // Recursive, so the contents go with the folder; a missing folder throws.
            Directory.Delete(FilePath, true);
        }

        public DateTime GetLastWriteTime(string FilePath)
        {
            // This is local time, unlike the UTC times ListDir reports.
            return File.GetLastWriteTime(FilePath);
        }

        /// <summary>
        /// Open handles can't be enumerated here: no file is reported open.
        /// </summary>
        public DriveOpenFile GetOpenFile(string FilePath, long Marker)
        {
            return null;
        }

        public List<DriveOpenFile> GetAllOpenFiles()
        {
            return new List<DriveOpenFile>();
        }
    }
}
