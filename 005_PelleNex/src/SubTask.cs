/*
 * Describes one unit of work inside a task, with its parameters, state and byte progress, and maps
 * task names to an icon string and a readable label. Both maps are static, case-insensitive
 * dictionaries that the static constructor fills once. They are shared by the instance properties
 * TaskIcon and DisplayTaskName and by the matching static methods GetTaskIcon and
 * GetTaskDisplayName. Unknown or empty names fall back to fixed defaults instead of failing.
 * Progress counters can be updated under a lock on the instance, so concurrent workers adding to
 * the same SubTask do not lose increments.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace PelleNex
{
    public class SubTask : TaskProcessTrackInterface
    {
        /// <summary>
        /// Maps a task name to its icon text. OrdinalIgnoreCase means "put" and "PUT" find the same
        /// entry.
        /// </summary>
        static System.Collections.Generic.Dictionary<String, String> mTaskIconDict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a task name to a readable label, using the same case-insensitive comparison. Some
        /// names appear only in the icon map, such as "createdir", and those display as the raw
        /// name.
        /// </summary>
        static System.Collections.Generic.Dictionary<String, String> mTaskNameDict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs once before first use of SubTask. Dictionary.Add throws on a key that already
        /// exists, ignoring case, so a duplicate would stop every later Add, and the catch would
        /// only log it.
        /// </summary>
        static SubTask()
        {
            try
            {
                mTaskIconDict.Add("DELETE", "n");
                mTaskIconDict.Add("DELETEFOLDER", "n");
                mTaskIconDict.Add("PURGEFOLDER", "n");              

                // Icon values built with HtmlDecode turn a numeric character reference into the
                // single character used as the icon text.
                mTaskIconDict.Add("DROPSYNC", System.Net.WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("AsyncMove", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("AsyncRenameLocalFolder", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("DROPSYNCRENAME", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("DROPSYNCRENAMEFILE", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("SETLASTMODIFIED", "J");
                mTaskIconDict.Add("SETFOLDERLASTMODIFIED", "J");
                mTaskIconDict.Add("MARKOFFLINE", "J");
                mTaskIconDict.Add("CREATECUTPASTE", System.Net.WebUtility.HtmlDecode("&#xC1;"));
                mTaskIconDict.Add("CREATECOPYPASTE", System.Net.WebUtility.HtmlDecode("&#xC0;"));
                mTaskIconDict.Add("CREATECUTPASTEEX", System.Net.WebUtility.HtmlDecode("&#xC1;"));
                mTaskIconDict.Add("CREATECOPYPASTEEX", System.Net.WebUtility.HtmlDecode("&#xC0;"));
                mTaskIconDict.Add("EXPLOREROPENFILEITEM", System.Net.WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("SYNCFILEITEM", System.Net.WebUtility.HtmlDecode("&#xC5;"));

                mTaskIconDict.Add("DROPDELFOLDER", "n");
                mTaskIconDict.Add("DROPDELLOCALFILE", "n");
                mTaskIconDict.Add("deletefile", "n");

                mTaskIconDict.Add("DROPCREATEFOLDER", System.Net.WebUtility.HtmlDecode("&#xC8;"));
                mTaskIconDict.Add("DROPDELLOCALFOLDER", "n");
                mTaskIconDict.Add("DROPSCANCLOUDFOLDER", System.Net.WebUtility.HtmlDecode("&#xC7;"));
                mTaskIconDict.Add("SYNCFOLDERPERM", System.Net.WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("ONDELEXCLUDED", System.Net.WebUtility.HtmlDecode("&#xC6;"));
                
                mTaskIconDict.Add("DROPDELETE", "n");
                mTaskIconDict.Add("DROPUPLOAD", System.Net.WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("backupfile", System.Net.WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("backupupdatedfile", System.Net.WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("DROPUPLOADFOLDER", System.Net.WebUtility.HtmlDecode("&#xC6;"));

                mTaskIconDict.Add("UPDATEFOLDERPERMS", System.Net.WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("DROPDOWNLOAD", System.Net.WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("GET", System.Net.WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("MOVE", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("LMove", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("MoveFolderFiles", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("RenameFolder", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("CloudRenameFolder", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("CloudRenameFile", System.Net.WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("CREATEDOWNLOADTASKS", System.Net.WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("CREATEDELFOLDER", "n");
                mTaskIconDict.Add("CUTPASTE", System.Net.WebUtility.HtmlDecode("&#xC1;"));
                mTaskIconDict.Add("COPYPASTE", System.Net.WebUtility.HtmlDecode("&#xC0;"));
                mTaskIconDict.Add("PUT", System.Net.WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("MKCOL", System.Net.WebUtility.HtmlDecode("&#xC8;"));
                mTaskIconDict.Add("createdir", System.Net.WebUtility.HtmlDecode("&#xC8;"));
                mTaskIconDict.Add("backupcreatedir", System.Net.WebUtility.HtmlDecode("&#xC8;"));
                mTaskIconDict.Add("DIR", System.Net.WebUtility.HtmlDecode("&#xD6;"));

                mTaskIconDict.Add("CreateDelete", "n");

                mTaskIconDict.Add("CheckPoint", System.Net.WebUtility.HtmlDecode("&#xDB;"));

                
                // Several names share one label. For example, DELETE, deletefile and DROPDELETE
                // all display as "Delete".
                mTaskNameDict.Add("DELETE", "Delete");
                mTaskNameDict.Add("deletefile", "Delete");
                mTaskNameDict.Add("DELETEFOLDER", "Delete Folder");
                mTaskNameDict.Add("PURGEFOLDER", "Purge Folder");
                mTaskNameDict.Add("DROPSYNC", "Sync down file");
                mTaskNameDict.Add("AsyncMove", "Move");
                mTaskNameDict.Add("AsyncRenameLocalFolder", "Rename local folder");
                mTaskNameDict.Add("DROPSYNCRENAME", "Rename local");
                mTaskNameDict.Add("DROPSYNCRENAMEFILE", "Rename local file");
                mTaskNameDict.Add("SETLASTMODIFIED", "Set file time");
                mTaskNameDict.Add("SETFOLDERLASTMODIFIED", "Set folder time");
                mTaskNameDict.Add("MARKOFFLINE", "Initial sync");
                mTaskNameDict.Add("CREATECUTPASTE", "Cut paste");
                mTaskNameDict.Add("CREATECOPYPASTE", "Copypaste");
                mTaskNameDict.Add("CREATECUTPASTEEX", "Cut paste");
                mTaskNameDict.Add("CREATECOPYPASTEEX", "Copy paste");
                mTaskNameDict.Add("EXPLOREROPENFILEITEM", "Backgroud download");
                mTaskNameDict.Add("SYNCFILEITEM", "Sync file content");
                mTaskNameDict.Add("DROPDELFOLDER", "Delete local folder");
                mTaskNameDict.Add("DROPDELLOCALFILE", "Delete local file");
                mTaskNameDict.Add("DROPCREATEFOLDER", "Create local folder");
                mTaskNameDict.Add("DROPDELLOCALFOLDER", "Delete local folder");
                mTaskNameDict.Add("DROPSCANCLOUDFOLDER", "Sync cloud folder");
                mTaskNameDict.Add("SYNCFOLDERPERM", "Sync folder permission");
                mTaskNameDict.Add("ONDELEXCLUDED", "Exclude folder");
                mTaskNameDict.Add("DROPDELETE", "Delete");
                mTaskNameDict.Add("DROPUPLOAD", "Upload local file");
                mTaskNameDict.Add("DROPUPLOADFOLDER", "Upload local folder");
                mTaskNameDict.Add("UPDATEFOLDERPERMS", "Update folder permission");
                mTaskNameDict.Add("DROPDOWNLOAD", "Download local file");
                mTaskNameDict.Add("GET", "Download");
                mTaskNameDict.Add("MOVE", "Move");
                mTaskNameDict.Add("LMove", "Local move");

                mTaskNameDict.Add("MoveFolderFiles", "Move files in folder");
                mTaskNameDict.Add("RenameFolder", "Rename folder");
                mTaskNameDict.Add("CloudRenameFolder", "Rename folder");
                mTaskNameDict.Add("CloudRenameFile", "Rename file");
                mTaskNameDict.Add("CREATEDOWNLOADTASKS", "Download folder");
                mTaskNameDict.Add("CREATEDELFOLDER", "Delete Folder");
                mTaskNameDict.Add("CUTPASTE", "Cut paste");
                mTaskNameDict.Add("COPYPASTE", "Copy paste");
                mTaskNameDict.Add("PUT", "Upload");
                mTaskNameDict.Add("MKCOL", "Create folder");
                mTaskNameDict.Add("DIR", "Sync folder metadata");
                mTaskNameDict.Add("CreateDelete", "Delete folder");
                mTaskNameDict.Add("CheckPoint", "Verify");
                mTaskNameDict.Add("backupupdatedfile", "Backup file");
                mTaskNameDict.Add("backupfile", "Backup file");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][subtask][init]ex:" + ex.ToString());
            }
        }

        public Int64 Index
        {
            get;
            set;
        }
        public String TaskName
        {
            get;
            set;
        }
        public String Para1
        {
            get;
            set;
        }
        public String Para2
        {
            get;
            set;
        }
        public String Para3
        {
            get;
            set;
        }
        public String Reason
        {
            get;
            set;
        }
        public String TaskId
        {
            get;
            set;
        }
        public Int32 TaskState
        {
            get;
            set;
        }
        public Int64 TotalSize
        {
            get;
            set;
        }
        public Int64 ProgressSize
        {
            get;
            set;
        }    
        public DateTime CreateTime
        {
            get;
            set;
        }

        public string IconColor
        {
            get
            {
                return ClientOSEnv.IconColor;
            }
        }
        /// <summary>
        /// Falls back to "J" for an empty name or a name missing from mTaskIconDict. It uses the
        /// same lookup as the static GetTaskIcon.
        /// </summary>
        public string TaskIcon
        {
            get
            {
                if (String.IsNullOrEmpty(TaskName))
                    return "J";

                try
                {
                    if (mTaskIconDict.ContainsKey(TaskName))
                        return mTaskIconDict[TaskName];
                }
                catch (Exception)
                {
                }
                return "J";
            }
        }
        /// <summary>
        /// Returns "" for an empty name and the raw TaskName when no label exists. For example,
        /// "put" gives "Upload", while "createdir" returns "createdir" unchanged.
        /// </summary>
        public string DisplayTaskName
        {
            get
            {
                if (String.IsNullOrEmpty(TaskName))
                    return "";

                try
                {
                    if (mTaskNameDict.ContainsKey(TaskName))
                        return mTaskNameDict[TaskName];
                }
                catch (Exception)
                {
                }
                return TaskName;
            }
        }
        /// <summary>
        /// Static form of TaskIcon for callers that have only a name, with the same "J" default.
        /// </summary>
        public static string GetTaskIcon(string TaskName)
        {
            if (String.IsNullOrEmpty(TaskName))
                return "J";

            try
            {
                if (mTaskIconDict.ContainsKey(TaskName))
                    return mTaskIconDict[TaskName];
            }
            catch (Exception)
            {
            }
            return "J";
        }
        /// <summary>
        /// Static form of DisplayTaskName, with the same empty-string and raw-name fallbacks.
        /// </summary>
        public static string GetTaskDisplayName(string TaskName)
        {
            if (String.IsNullOrEmpty(TaskName))
                return "";

            try
            {
                if (mTaskNameDict.ContainsKey(TaskName))
                    return mTaskNameDict[TaskName];
            }
            catch (Exception)
            {
            }
            return TaskName;
        }

        /// <summary>
        /// The read-add-write on ProgressSize happens inside the lock, so two threads calling this
        /// on the same SubTask cannot overwrite each other's increment.
        /// </summary>
        public void IncreaseProgressSize(Int64 delta)
        {
            lock(this)
            {
                this.ProgressSize += delta;
            }
        }
        /// <summary>
        /// Takes the same instance lock as IncreaseProgressSize, so a total and a progress update
        /// made through these methods do not interleave.
        /// </summary>
        public void SetTotalSize(Int64 Total)
        {
            lock(this)
            {
                this.TotalSize = Total;
            }
        }
    }
}
