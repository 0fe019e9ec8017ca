/*
 * Keeps a table of recent file changes and turns its rows into RecentChangeItem view objects. A
 * static database handle set by Initialize is shared by every table method, so Initialize must run
 * before any other call, and Uninitialize clears the handle. AddChange removes any earlier row for
 * the same file name and then inserts one stamped with a tick-based ChangeId. The getters read
 * rows newest-first and map each one through GetItemFromRow, and Purge drops rows older than 15
 * days. The table methods catch and log their own exceptions, so failures show up as false, null
 * or an empty result rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;

namespace PelleNex
{
    /// <summary>
    /// Static access layer for the RecentChanges table; it keeps no per-instance state.
    /// </summary>
    public class RecentItemsTable
    {
        /// <summary>
        /// Shared connection wrapper for all methods below; it stays null until Initialize runs, so
        /// any earlier call fails inside that method's catch.
        /// </summary>
        private static CSDatabaseInterface mDB = null;

        /// <summary>
        /// Binds the handle before building the schema, because InitializeSchema and Purge both use
        /// mDB. Returns true whether or not the schema step succeeded, since those errors are only
        /// logged.
        /// </summary>
        public static bool Initialize()
        {
            mDB = ClientOSEnv.GetRecentFilesDB();
            InitializeSchema();
            return true;
        }

        public static void InitializeSchema()
        {
            // When DotNetOnlyClient is false, nothing is created and Purge is not run either.
            if (!ClientOSEnv.DotNetOnlyClient)
                return;

            try
            {
                GTrace.TraceI("[RecentItems][InitializeSQLiteSchema]");
                // FileName, Action and User use the NOCASE collation, so equality tests on them,
                // such as the FileName match in DeleteChange, ignore ASCII letter case.
                mDB.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS RecentChanges(ChangeId INTEGER, FileName TEXT COLLATE NOCASE, Action TEXT COLLATE NOCASE, User TEXT COLLATE NOCASE)");
                mDB.ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS IndexName ON " +
                                            "RecentChanges(FileName)");
                mDB.ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS IndexChangeId ON " +
                                            "RecentChanges(ChangeId)");
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems][InitializeSQLiteSchema][ex]" + ex.Message);
            }

            // Purge runs even if schema creation failed. Its own catch already logs errors, so
            // this outer catch only guards against anything that escapes it.
            try
            {
                Purge();
            }
            catch (Exception)
            {
            }
        }

        public static void Uninitialize()
        {
            mDB = null;
        }

        

        /// <summary>
        /// Returns true only when the insert ran without an exception. The preceding delete logs
        /// its own failure and does not stop the insert.
        /// </summary>
        public static bool AddChange(String FileName, String Action, String User, Int64 ChangeId = 0)
        {
            // Removes the older row for this name first, so a file added through this method keeps
            // one row that carries its newest ChangeId.
            DeleteChange(FileName);
            try
            {
                // A ChangeId of 0 means no ID was supplied, so the current local time in ticks is
                // used. Because ticks only grow, a later change sorts above an earlier one in the
                // ORDER BY ChangeID DESC queries.
                if (ChangeId == 0)
                {
                    DateTime utcTime = DateTime.UtcNow;
                    DateTime t = utcTime.ToLocalTime();
                    ChangeId = t.Ticks;
                }

                using (DbCommand cmd = mDB.CreateDBCmd("INSERT INTO RecentChanges(ChangeId, FileName, Action, User) " +
                    "VALUES(@ChangeId, @FileName, @Action, @User)"))
                {
                    cmd.CommandType = CommandType.Text;
                    mDB.AddParameter(cmd, "ChangeId", ChangeId);
                    mDB.AddParameter(cmd, "FileName", FileName);
                    mDB.AddParameter(cmd, "Action", Action);
                    mDB.AddParameter(cmd, "User", User);
                    mDB.ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems][add]ex:" + FileName + "," + Action + ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Deletes every row whose FileName matches case-insensitively. Errors are logged and not
        /// reported to the caller.
        /// </summary>
        public static void DeleteChange(String FileName)
        {
            try
            {
                using (DbCommand cmd = mDB.CreateDBCmd("DELETE FROM RecentChanges WHERE FileName=@FileName"))
                {
                    cmd.CommandType = CommandType.Text;
                    mDB.AddParameter(cmd, "FileName", FileName);

                    mDB.ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems][purge]ex:" + ex.ToString());
            }
        }
        /// <summary>
        /// Returns the single newest row for the file with a ChangeId strictly greater than the one
        /// given. It returns null when there is no such row or when the query fails. Passing 0
        /// makes any stamped row qualify.
        /// </summary>
        public static RecentChangeItem GetFileLastChange(String FileName, Int64 ChangeId)
        {
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("SELECT * FROM RecentChanges " +
                    "WHERE FileName=@FileName AND ChangeId>@ChangeId ORDER BY ChangeID DESC LIMIT 1");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "ChangeId", ChangeId);
                    mDB.AddParameter(cmd, "FileName", FileName);
                    DataTable dr = mDB.GetData(cmd);
                    if (dr == null || dr.Rows == null || dr.Rows.Count == 0)
                        return null;

                    return GetItemFromRow(dr.Rows[0]);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems]GetLastChange,exec:" + FileName + "," + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns every row for the file newer than ChangeId, newest first. An empty list means no
        /// rows matched, while null means the query threw. Rows that GetItemFromRow cannot map are
        /// skipped.
        /// </summary>
        public static List<RecentChangeItem> GetFileRecentChange(String FileName, Int64 ChangeId)
        {
            try
            {
                List<RecentChangeItem> items = new List<RecentChangeItem>();
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("SELECT * FROM RecentChanges WHERE FileName=@FileName AND ChangeId>@ChangeId ORDER BY ChangeID DESC ");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "ChangeId", ChangeId);
                    mDB.AddParameter(cmd, "FileName", FileName);
                    DataTable dr = mDB.GetData(cmd);
                    if (dr == null || dr.Rows == null || dr.Rows.Count == 0)
                        return items;

                    foreach (DataRow row in dr.Rows)
                    {
                        RecentChangeItem item = GetItemFromRow(row);
                        if (item != null)
                            items.Add(item);
                    }

                    return items;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems]GetRecentFiles,exec:" + FileName + "," + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns at most 10 rows across all files, ordered by ChangeID descending. The list is
        /// empty when the table has no rows and null on error.
        /// </summary>
        public static List<RecentChangeItem> GetRecentFiles()
        {
            try
            {
                List<RecentChangeItem> items = new List<RecentChangeItem>();
                DbCommand cmd = null;

                // Because AddChange removes earlier rows for the same name, rows added through it
                // give at most one entry per file in this top-10 list.
                cmd = mDB.CreateDBCmd("SELECT * FROM RecentChanges ORDER BY ChangeID DESC LIMIT 10");
                using (cmd)
                {
                    DataTable dr = mDB.GetData(cmd);
                    if (dr == null || dr.Rows == null || dr.Rows.Count == 0)
                        return items;

                    foreach (DataRow row in dr.Rows)
                    {
                        RecentChangeItem item = GetItemFromRow(row);
                        if (item != null)
                            items.Add(item);
                    }

                    return items;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][rcdb]GetRecentFiles,exec:" + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Deletes rows whose ChangeId is older than 15 days ago. This works because ChangeIds are
        /// local-time ticks, the same scale as the cutoff.
        /// </summary>
        public static void Purge()
        {
            try
            {
                using (DbCommand cmd = mDB.CreateDBCmd("DELETE FROM RecentChanges WHERE ChangeId<@ChangeId"))
                {
                    cmd.CommandType = CommandType.Text;
                    // Fifteen days is 15 × 864,000,000,000 = 12,960,000,000,000 ticks before
                    // DateTime.Now. Any row stamped earlier than that is removed.
                    mDB.AddParameter(cmd, "ChangeId", DateTime.Now.AddDays(-15).Ticks);

                    mDB.ExecuteNonQuery(cmd);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems][purge]ex:" + ex.ToString());
            }
        }


        /// <summary>
        /// Maps one row to an item, or returns null when any field cannot be read. Callers rely on
        /// that null to skip the row.
        /// </summary>
        private static RecentChangeItem GetItemFromRow(DataRow dr)
        {
            try
            {
                try
                {
                    RecentChangeItem item = new RecentChangeItem();

                    // Direct string casts throw when a column holds DBNull. The inner catch then
                    // swallows the exception, and the method returns null.
                    item.FullPath = (String)dr["FileName"];
                    item.Operation = (String)dr["Action"];
                    item.Operator = (String)dr["User"];
                    item.ChangeId = DBUtils.SafeConvertToLong(dr["ChangeId"]);

                    // The short name is the text after the last '/'. For example,
                    // "docs/2/report.docx" gives "report.docx", and a path with no '/' is used
                    // whole. That result is then passed through GetShortString with a limit of 50.
                    String[] arr = item.FullPath.Split('/');
                    item.FileName = CommonUtilsShared.GetShortString(arr[arr.Length - 1], 50);

                    return item;
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetItemFromRow,exec:" + ex.Message);
            }
            return null;
        }    
    }

    /// <summary>
    /// A display model for one recent change, used both for database rows and for
    /// semicolon-separated strings.
    /// </summary>
    public class RecentChangeItem
    {
        public string FileType
        {
            get
            {
                return CommonUtilsShared.GetFileIcon(this.FileName);
            }
        }

        public String FileName
        {
            get;
            set;
        }
        public String FullPath
        {
            get;
            set;
        }

        public String Operation
        {
            get;
            set;
        }
        public String Operator
        {
            get;
            set;
        }
        public Int64 ChangeId
        {
            get;
            set;
        }        
        /// <summary>
        /// The label is Operation, two spaces, then Operator. A null part concatenates as empty
        /// text.
        /// </summary>
        public String Note
        {
            get
            {
                return Operation + "  " + Operator;
            }
        }
        public String BtnColor
        {
            get
            {
                return ClientOSEnv.BtnColor;
            }
        }
        public String IconColor
        {
            get
            {
                return "#404040";
            }
        }
        
        public RecentChangeItem()
        {

        }
        /// <summary>
        /// Parses a ';'-separated record in which field 0 is ignored, field 1 is the path, field 2
        /// is the operation and field 3 is the operator. For example, "0;/docs/a.txt;Upload;u1"
        /// sets FullPath to "/docs/a.txt" and FileName to "a.txt".
        /// </summary>
        public RecentChangeItem(String fp)
        {
            String[] values = fp.Split(';');
            // With fewer than two fields, values[1] throws here, and that exception leaves the
            // constructor.
            String[] arr = values[1].Split('/');
            this.FileName = CommonUtilsShared.GetShortString(arr[arr.Length - 1], 50);
            this.FullPath = values[1];
            // Missing fields 2 or 3 only leave Operation or Operator unset, because the index
            // exception is caught. A missing field 2 leaves both unset, since Operator is assigned
            // after it.
            try
            {
                this.Operation = values[2];
                this.Operator = values[3];
            }
            catch (Exception)
            {
            }
        }        
    }
}
