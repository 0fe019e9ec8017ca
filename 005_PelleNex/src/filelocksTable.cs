/*
 * Reads file lock records from the Locks table of the database handle returned by
 * ClientOSEnv.GetFileLockDB and converts each row into a FileLock. An instance holds the handle
 * from construction until Close sets it to null; GetAllRecords after Close fails on the null
 * handle, traces it, and returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Data;

using PelleNex;

namespace PelleNex
{
    public class FileLocksTable
    {
        CSDatabaseInterface mDB = null;

        public FileLocksTable()
        {
            mDB = ClientOSEnv.GetFileLockDB();
        }

        //release db reference , avoid db connection leak in  sqlite
        public void Close()
        {
            mDB = null;
        }

        /// <summary>
        /// Returns null when the query throws or when the table or its rows are null, and an empty
        /// list when the table has no lock rows.
        /// </summary>
        public List<FileLock> GetAllRecords()
        {
            try
            {
                DataTable dt = mDB.GetData("SELECT * FROM Locks");
                return GetFileLocksFromDataTable(dt);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][FileLocksTable][LA]ex:" + ex.Message);
            }
            return null;
        }




        #region helpers
        /// <summary>
        /// Static, so any DataTable with Uri, ProcessId, HasLock and Opened columns can be
        /// converted. A row whose Uri is not a string, DBNull included, is traced and skipped.
        /// HasLock and Opened pass through SafeConvertToLong and are then narrowed to int with a
        /// cast.
        /// </summary>
        public static List<FileLock> GetFileLocksFromDataTable(DataTable dt)
        {
            if (dt == null)
            {
                Trace.WriteLine("[cshell][FileLocksTable]null table");
                return null;
            }
            if (dt.Rows == null)
            {
                Trace.WriteLine("[cshell][FileLocksTable]null rows");
                return null;
            }

            List<FileLock> rslt = new List<FileLock>();
            foreach (DataRow r in dt.Rows)
            {
                try
                {
                    FileLock file = new FileLock();

                    file.FileUri = (string)r["Uri"];
                    file.ProcessId = PelleNex.DBUtils.SafeConvertToLong(r["ProcessId"]);
                    file.LockMode = (int)PelleNex.DBUtils.SafeConvertToLong(r["HasLock"]);
                    file.LockedMinutesAgo = (int)PelleNex.DBUtils.SafeConvertToLong(r["Opened"]);

                    rslt.Add(file);                    
                }
                catch (System.Exception xe)
                {
                    Trace.WriteLine("[cshell][filelock][get]ex:" + xe.ToString());
                }
            }

            return rslt;
        }
        #endregion

    }
}
