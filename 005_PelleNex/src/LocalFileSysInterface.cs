/*
 * Lists the file operations that a platform layer supplies through OSEnvInterface.LocalFileSystem;
 * most LocalOSFileSys wrappers forward here unchanged.
 */
using System;
using System.IO;
using user;
using System.Collections.Generic;

namespace PelleNex
{
    public interface LocalFileSysInterface
    {
        string DesktopFolder { get; }
        string DownloadFolder { get; }
        /// <summary>
        /// Returned as a string. LocalOSFileSys.BuildLocalPath normalises paths only when it is \
        /// or /, and PathSeperatorChar maps anything other than / to a backslash.
        /// </summary>
        string PathSeperator { get; }

        DirResult LocalListDir(string DirPath, string filter);
        void EnsureLocalDirExists(string DirPath, bool CheckParent);
        FileStream GetLocalFileWriteStream(string FilePath);
        bool FileExists(string FilePath);
        bool FolderExists(string FilePath);
        bool RenameFile(string OldFile, string NewFile);
        bool MoveFile(string OldFile, string NewFile);
        bool CopyFile(string OldFile, string NewFile, bool Overwrite);
        FileStream GetLocalFileReadWriteStream(string FilePath);
        void DeleteFile(string FilePath);
        void DeleteFolder(string FilePath);
        DateTime GetLastWriteTime(string FilePath);
        FileStream GetLocalFileReadStream(string Path);        
        /// <summary>
        /// Marker is passed through unchanged from LocalOSFileSys.GetOpenFile.
        /// </summary>
        DriveOpenFile GetOpenFile(string FilePath, long Marker);
        List<DriveOpenFile> GetAllOpenFiles();
    }
}
