/*
 * Keeps the queue of subtasks for one backup sync task in a database table and lets callers add,
 * update, delete, reset and query them. The constructor fixes the database and the table name from
 * the task id, and Initialize creates the table and its indexes once. Every later method builds
 * SQL against that name through the helpers inherited from BaseTable. Batch methods share one
 * connection and one transaction across their rows and commit once at the end, while the
 * single-row, reset and query methods each run their own command. Two private mappers turn result
 * rows back into BackupSyncSubTask or SubTask objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using user;



namespace PelleNex
{
    public class BackupSyncSubTaskTable : BaseTable
    {
        /// <summary>
        /// Set once in the constructor and concatenated into every statement, because SQL
        /// parameters can carry values but not table names.
        /// </summary>
        private string mTableName;
        /// <summary>
        /// Used only in the trace output of the reset methods.
        /// </summary>
        private string mTaskId = null;

        public BackupSyncSubTaskTable(string TaskId)
        {
            mTaskId = TaskId;
            mDB = ClientOSEnv.GetBackupSyncSubTaskDB(TaskId);
            // For SQLite the name is the fixed bsstable. Otherwise braces are dropped and hyphens
            // become underscores so the id forms a plain identifier; for example, {1A2B-3C4D}
            // becomes bss_1A2B_3C4D.
            if (mDB.Type == CSDBType.sqlite)
                mTableName = "bsstable";
            else
                mTableName = "bss_" + TaskId.Replace("{", "").Replace("}", "").Replace("-", "_");
        }

        /// <summary>
        /// Returns true when the table already exists or was created together with all three
        /// indexes, and false after any failure is traced. If an index fails after the table was
        /// made, the next call finds the table and returns true without retrying the indexes.
        /// </summary>
        public bool Initialize()
        {
            if (TableExists(mTableName))
            {
                return true;
            }
            try
            {
                // CreateTime is datetime on SQL Server and timestamp elsewhere; SubtaskId is
                // numeric(10, 0), so ids above 9,999,999,999 do not fit.
                ExecuteCmdWithExcep("CREATE TABLE " + mTableName + "(	" +
              "SubtaskId numeric(10, 0)," +
              "TaskName VARCHAR(40) NULL," +
              "	TaskPara1 VARCHAR(1200)," +
              "TaskPara2 VARCHAR(1200) NULL," +
              "TaskPara3 VARCHAR(300) NULL," +
              "	CreateTime " + (DBType == CSDBType.sqlserver ? "datetime" : "timestamp") + " NULL," +
              "	Status VARCHAR(40) NULL, " +
              "Note VARCHAR(1200) NULL" +
              ") ");


                // SQL Server's CREATE INDEX does not accept IF NOT EXISTS, so the clause is added
                // only for other databases, where it keeps a rerun from failing on an index left
                // by an earlier attempt.
                string ifNotExists = DBType == CSDBType.sqlserver ? "" : "IF NOT EXISTS ";
                // The SubtaskId index backs the id ranges and ordering used by the query methods,
                // and the status index backs their Status filters.
                ExecuteCmdWithExcep("CREATE  INDEX  " + ifNotExists + mTableName + "_main ON " + mTableName + " ( SubtaskId )");

                ExecuteCmdWithExcep("CREATE INDEX  " + ifNotExists + mTableName + "_status ON " + mTableName + " (	 Status )");

                ExecuteCmdWithExcep("CREATE INDEX  " + ifNotExists + mTableName + "_task ON " + mTableName + " (	 TaskName , TaskPara1 )");


                return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][bss]Initialize,ex:" + e.Message);
            }
            return false;
        }

        #region add

        /// <summary>
        /// Inserts every subtask inside one transaction and commits once after the loop; null or
        /// empty input returns before any connection is opened. An exception escaping the loop
        /// leaves the transaction uncommitted when the using block disposes it. A failed insert on
        /// its own is traced inside InternalAddSubTask and does not stop the batch.
        /// </summary>
        public void AddSubTasks(List<BackupSyncSubTask> SubTasks)
        {

            if (SubTasks == null    || SubTasks.Count == 0)
                return;

            using (CSDataBaseConnection Conn = this.GetDbConnection())
            {
                using (DbTransaction dbTransaction = Conn.StartTranscation())
                {

                    foreach (BackupSyncSubTask task in SubTasks)
                        InternalAddSubTask(task.SubtaskId, task.TaskName, task.TaskPara1, task.TaskPara2, task.TaskPara3, task.Status, Conn, dbTransaction);

                    dbTransaction.Commit();
                }
            }
        }
        #endregion 


        /// <summary>
        /// Applies status changes in one transaction. A subtask reported as finished is deleted
        /// from the table instead of being updated. Any other status is written together with its
        /// Note, or without touching Note when Note is null or empty.
        /// </summary>
        public void UpdateSubtaskStatus(List<BackupSyncSubTask> SubTasks)
        {
            if (SubTasks == null || SubTasks.Count == 0)
                return;

            using (CSDataBaseConnection Conn = this.GetDbConnection())
            {
                using (DbTransaction dbTransaction = Conn.StartTranscation())
                {

                    foreach (BackupSyncSubTask task in SubTasks)
                    {
                        // Compares against the enum name as text, here "finished", the same form
                        // used by the literal 'pending' and 'failed' statuses elsewhere in this
                        // class.
                        if (task.Status == SubtaskStatus.finished.ToString())
                            InternalDelSubTask(task.SubtaskId, Conn, dbTransaction);
                        else
                            InternalUpdateSubTask(task.SubtaskId, task.Status, task.Note,Conn, dbTransaction);
                    }
                    dbTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Deletes the given ids in one transaction; an id with no row simply deletes nothing.
        /// </summary>
        public void DeleteSubtasks(List<long> SubTasks)
        {

            if (SubTasks == null || SubTasks.Count == 0)
                return;

            using (CSDataBaseConnection Conn = this.GetDbConnection())
            {
                using (DbTransaction dbTransaction = Conn.StartTranscation())
                {

                    foreach (long  index in SubTasks)
                    {
                        InternalDelSubTask(index, Conn, dbTransaction);
                    }
                    dbTransaction.Commit();
                }
            }
        }


        #region reset
        /// <summary>
        /// Empties this task's table by deleting every row, unlike RestartTask, which keeps the
        /// rows and sets each one back to pending.
        /// </summary>
        public void ResetSubtasks()
        {
            Trace.WriteLine("[bss]ResetSubtasks:" + mTaskId);
            DbCommand Comm = CreateDBCmd("DELETE FROM " + mTableName);
            SetDBCommandTimeOut(Comm, 240);
            using (Comm)
            {
                SetDBCommandTimeOut(Comm, 1200);
                ExecuteNonQuery(Comm);
            }
        }
        /// <summary>
        /// Removes only rows whose Status is exactly failed; rows with any other status remain.
        /// </summary>
        public void ResetFailedSubtasks()
        {
            Trace.WriteLine("[bss]ResetSubtasks:" + mTaskId);
            DbCommand Comm = CreateDBCmd("DELETE FROM " + mTableName + " WHERE Status='failed'");
            SetDBCommandTimeOut(Comm, 240);
            using (Comm)
            {
                SetDBCommandTimeOut(Comm, 1200);
                ExecuteNonQuery(Comm);
            }
        }
        public void RestartTask()
        {
            Trace.WriteLine("[bss]Restart:" + mTaskId);
            // There is no WHERE clause, so every row still in the table, failed ones included,
            // goes back to pending.
            DbCommand Comm = CreateDBCmd("UPDATE " + mTableName + " SET Status='pending'");
            SetDBCommandTimeOut(Comm, 240);
            using (Comm)
            {
                SetDBCommandTimeOut(Comm, 1200);
                ExecuteNonQuery(Comm);

            }
        }
        #endregion


        #region Get SubTask

        /// <summary>
        /// Returns subtasks with the given status in the half-open id range [StartIndex, EndIndex).
        /// For 100 and 200 it yields ids 100 to 199, so adjacent ranges such as 100–200 and 200–300
        /// never share a row.
        /// </summary>
        public List<BackupSyncSubTask> GetSubTasks(String Status, long StartIndex, long EndIndex)
        {
            DbCommand dbCmd = CreateDBCmd("SELECT * FROM " + mTableName + " WHERE Status=@Status AND SubtaskId>=@StartIndex AND SubtaskId<@EndIndex");
            Trace.WriteLine("[cshell][bss][GetSubTasks]" + Status + "," + StartIndex + "," + EndIndex);
            using (dbCmd)
            {
                AddParameter(dbCmd, "Status", Status);
                AddParameter(dbCmd, "StartIndex", StartIndex);
                AddParameter(dbCmd, "EndIndex", EndIndex);
                SetDBCommandTimeOut(dbCmd, 240);
                DataTable dt = GetData(dbCmd);
                return GetSubtasksFromDataTable(dt);
            }
        }
        /// <summary>
        /// Fetches up to MaxCount subtasks with the given status, highest id first, shaped as
        /// SubTask for display with Note carried over as Reason.
        /// </summary>
        public List<SubTask> GetDisplaySubTasksByStaus(String Status,  long MaxCount)
        {

            DbCommand dbCmd = null;

            // MaxCount goes into the SQL text as TOP n on SQL Server or LIMIT n elsewhere; only
            // Status is passed as a parameter.
            if (DBType == CSDBType.sqlserver)
                dbCmd = CreateDBCmd("SELECT TOP " + MaxCount + " *  FROM " + mTableName + "  where Status=@Status ORDER BY SubtaskId DESC");
            else
                dbCmd = CreateDBCmd("SELECT  *  FROM " + mTableName + "  where   Status=@Status ORDER BY SubtaskId DESC" + " LIMIT " + MaxCount);

            using (dbCmd)
            {
                AddParameter(dbCmd, "Status", Status);
                SetDBCommandTimeOut(dbCmd, 240);
                DataTable dt = GetData(dbCmd);
                return GetDisplaySubtasksFromDataTable(dt);
            }
        }

        /// <summary>
        /// Runs the same query as GetDisplaySubTasksByStaus but maps the rows into full
        /// BackupSyncSubTask objects.
        /// </summary>
        public List<BackupSyncSubTask> GetSubTasks(String Status, long MaxCount)
        {

            DbCommand dbCmd = null;

            if (DBType == CSDBType.sqlserver)
                dbCmd = CreateDBCmd("SELECT TOP " + MaxCount + " *  FROM " + mTableName + "  where Status=@Status ORDER BY SubtaskId DESC");
            else
                dbCmd = CreateDBCmd("SELECT  *  FROM " + mTableName + "  where   Status=@Status ORDER BY SubtaskId DESC"+ " LIMIT "+MaxCount);

            using (dbCmd)
            {
                AddParameter(dbCmd, "Status", Status);
                SetDBCommandTimeOut(dbCmd, 240);
                DataTable dt = GetData(dbCmd);
                return GetSubtasksFromDataTable(dt);
            }
        }

        /// <summary>
        /// Counts all rows and returns -1 when the result has no row. The count is read through its
        /// text form, so it parses the same whatever integer type the provider returns.
        /// </summary>
        public long GetSubTaskCount()
        {
            DbCommand dbCmd = CreateDBCmd("SELECT count(*) as TotalCount FROM " + mTableName);
            using (dbCmd)
            {
                DataTable dt = GetData(dbCmd);
                if (dt.Rows == null || dt.Rows.Count == 0)
                    return -1;
                string cnt = dt.Rows[0]["TotalCount"].ToString();
                return Int64.Parse(cnt);
            }
        }

        /// <summary>
        /// Works like GetSubTaskCount but counts only rows with the given status.
        /// </summary>
        public long GetSubTaskCountByStatus(String Status)
        {
            DbCommand dbCmd = CreateDBCmd("SELECT count(*) as TotalCount FROM " + mTableName + @" WHERE  Status=@Status");
            using (dbCmd)
            {
                AddParameter(dbCmd, "Status", Status);
                DataTable dt = GetData(dbCmd);
                if (dt.Rows == null || dt.Rows.Count == 0)
                    return -1;
                string cnt = dt.Rows[0]["TotalCount"].ToString();
                return Int64.Parse(cnt);
            }
        }

        /// <summary>
        /// Reports the lowest id, the highest id and the number of rows whose status is anything
        /// other than pending. All three outputs start at 0 and stay 0 when nothing matches.
        /// </summary>
        public void GetNonPeningTaskStat(out Int64 MinIndex, out Int64 MaxIndex, out Int64 TotalCount)
        {
            DbCommand dbCmd = CreateDBCmd(@"SELECT MIN(SubtaskId) AS MinIndex, MAX(SubtaskId) AS MaxIndex, COUNT(SubtaskId) AS TotalCount FROM " + mTableName + @" WHERE  Status<>'pending'");
            MinIndex = 0;
            MaxIndex = 0;
            TotalCount = 0;
            using (dbCmd)
            {
                SetDBCommandTimeOut(dbCmd, 240);
                DataTable dt = GetData(dbCmd);
                if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    return;
                TotalCount = Int64.Parse(dt.Rows[0]["TotalCount"].ToString());
                // With no matching rows MIN and MAX come back as NULL, whose text is empty and
                // would make Int64.Parse throw, so the method returns here and leaves both at 0.
                if (TotalCount == 0)
                    return;
                MinIndex = Int64.Parse(dt.Rows[0]["MinIndex"].ToString());
                MaxIndex = Int64.Parse(dt.Rows[0]["MaxIndex"].ToString());
            }
        }


        /// <summary>
        /// Gives the same statistics for rows with exactly the given status; for example, failed
        /// rows 5, 9 and 12 give MinIndex 5, MaxIndex 12 and TotalCount 3.
        /// </summary>
        public void GetTaskStat(String Status, out Int64 MinIndex, out Int64 MaxIndex, out Int64 TotalCount)
        {
            DbCommand dbCmd = CreateDBCmd(@"SELECT MIN(SubtaskId) AS MinIndex, MAX(SubtaskId) AS MaxIndex, COUNT(SubtaskId) AS TotalCount FROM " + mTableName + @" WHERE Status=@Status");
            MinIndex = 0;
            MaxIndex = 0;
            TotalCount = 0;
            using (dbCmd)
            {
                AddParameter(dbCmd, "Status", Status);
                SetDBCommandTimeOut(dbCmd, 240);
                DataTable dt = GetData(dbCmd);
                if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    return;
                TotalCount = Int64.Parse(dt.Rows[0]["TotalCount"].ToString());
                if (TotalCount == 0)
                    return;
                MinIndex = Int64.Parse(dt.Rows[0]["MinIndex"].ToString());
                MaxIndex = Int64.Parse(dt.Rows[0]["MaxIndex"].ToString());
            }
        }

        #endregion
        #region Delete subTask

        /// <summary>
        /// Deletes one row with its own command, outside any transaction. Returns false only when
        /// the delete throws, and true even if no row had that id.
        /// </summary>
        public bool DeleteSubTask(long SubtaskId)
        {

            try
            {
                Trace.WriteLine("[bss]DeleteSubTask:,"  + SubtaskId);

                DbCommand dbCmd = CreateDBCmd(@"DELETE FROM " + mTableName + @" WHERE SubtaskId=@SubtaskId");
                using (dbCmd)
                {
                    AddParameter(dbCmd, "SubtaskId", SubtaskId);
                    ExecuteNonQuery(dbCmd);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[bss]DeleteSubTask,excep:," + SubtaskId + "," + e.ToString());
            }
            return false;
        }
        #endregion

        #region internal
        /// <summary>
        /// Runs on the caller's connection and transaction, so the update commits or is lost with
        /// the rest of the batch. An empty Note goes to the other overload, which leaves the stored
        /// Note as it was.
        /// </summary>
        private void InternalUpdateSubTask(long SubtaskId, string Status, string Note, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            if (string.IsNullOrEmpty(Note))
            {
                InternalUpdateSubTask(SubtaskId, Status, dbConn, DbT);
                return;
            }

            Trace.WriteLine("[bss]InternalUpdateSubTask:" + SubtaskId);
            DbCommand dbCmd = CreateDBCmd(@"UPDATE " + mTableName + @" SET Status=@Status, Note=@Note WHERE  SubtaskId=@SubtaskId");
            AddParameter(dbCmd, "SubtaskId", SubtaskId);
            AddParameter(dbCmd, "Status", Status);
            AddParameter(dbCmd, "Note", Note);
            using (dbCmd)
            {
                ExecuteNonQuery(dbConn, DbT, dbCmd);
            }
        }

        private void InternalUpdateSubTask(long SubtaskId, string Status, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[bss]InternalUpdateSubTask:" + SubtaskId);
            DbCommand dbCmd = CreateDBCmd(@"UPDATE " + mTableName + @" SET Status=@Status WHERE SubtaskId=@SubtaskId");
            AddParameter(dbCmd, "SubtaskId", SubtaskId);
            AddParameter(dbCmd, "Status", Status);
            using (dbCmd)
            {
                ExecuteNonQuery(dbConn, DbT, dbCmd);
            }
        }

        /// <summary>
        /// Removes the row with this id within the caller's transaction.
        /// </summary>
        private void InternalDelSubTask(long SubtaskId, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[bss]InternalDelubTask:," + SubtaskId);
            DbCommand dbCmd = CreateDBCmd(@"DELETE FROM " + mTableName + @" WHERE SubtaskId=@SubtaskId");
            AddParameter(dbCmd, "SubtaskId", SubtaskId);
            using (dbCmd)
            {
                ExecuteNonQuery(dbConn, DbT, dbCmd);
            }
        }

        /// <summary>
        /// Removes every row with this task name and TaskPara3, whatever its id or status.
        /// </summary>
        private void InternalDelSubTask(string TaskName, string TaskPara3, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[bss]InternalDelubTask:" + TaskName + "," + TaskPara3);
            DbCommand dbCmd = CreateDBCmd(@"DELETE FROM " + mTableName + @" WHERE TaskName=@TaskName AND TaskPara3=@TaskPara3");
            AddParameter(dbCmd, "TaskName", TaskName);
            AddParameter(dbCmd, "TaskPara3", TaskPara3);
            using (dbCmd)
            {
                ExecuteNonQuery(dbConn, DbT, dbCmd);
            }
        }

        /// <summary>
        /// Inserts one row stamped with the local time as CreateTime. For backupupdatedfile and
        /// deletefile it first removes existing rows of both names that have the same TaskPara3.
        /// The newest of these two operations therefore replaces any earlier one: adding deletefile
        /// after a queued backupupdatedfile for the same TaskPara3 leaves only the deletefile row.
        /// </summary>
        private void InternalAddSubTask(long SubtaskId, string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, string Status, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            if (String.Compare(TaskName, "backupupdatedfile") == 0)
            {
                InternalDelSubTask("backupupdatedfile", TaskPara3, dbConn, DbT);
                InternalDelSubTask("deletefile", TaskPara3, dbConn, DbT);
            }
            else if (String.Compare(TaskName, "deletefile") == 0)
            {
                InternalDelSubTask("backupupdatedfile", TaskPara3, dbConn, DbT);
                InternalDelSubTask("deletefile", TaskPara3, dbConn, DbT);
            }
            else if (String.Compare(TaskName, "rename") == 0)
            {
            }
            Trace.WriteLine("[bss]InternalAddSubTask:" + SubtaskId + "," + TaskPara1 + ", " + TaskPara2 + ", " + TaskPara3);
            DbCommand dbCmd = CreateDBCmd(@"INSERT INTO " + mTableName + "( SubtaskId,TaskName, TaskPara1, TaskPara2, TaskPara3, CreateTime, Status) Values ( @SubtaskId, @TaskName, @TaskPara1, @TaskPara2, @TaskPara3, @CreateTime, @Status)");

            AddParameter(dbCmd, "SubtaskId", SubtaskId);
            AddParameter(dbCmd, "TaskName", TaskName);
            AddParameter(dbCmd, "TaskPara1", TaskPara1);
            AddParameter(dbCmd, "TaskPara2", TaskPara2);
            AddParameter(dbCmd, "TaskPara3", TaskPara3);
            AddParameter(dbCmd, "CreateTime", DateTime.Now);
            AddParameter(dbCmd, "Status", Status);
            // An insert failure is traced and swallowed, so the caller's loop carries on and
            // commits the other rows; this catch does not undo the removals made above.
            try
            {
                using (dbCmd)
                {
                    ExecuteNonQuery(dbConn, DbT, dbCmd);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][btbl][add]ex:" + TaskName + "," + TaskPara1 + "," + e.ToString());
            }

        }	    // End InternalAddSubTask

        #endregion

        #region useful function

        /// <summary>
        /// Returns null for a missing table; a row with a non-string required column is traced and
        /// skipped, while TaskPara2, TaskPara3, CreateTime and Note are optional.
        /// </summary>
        private List<BackupSyncSubTask> GetSubtasksFromDataTable(DataTable dt)
        {
            if (dt == null)
            {
                Trace.WriteLine("[cshell][bss][GetSubtasksFromDataTable] null tabel");
                return null;
            }
            List<BackupSyncSubTask> ListRet = new List<BackupSyncSubTask>();

            foreach (DataRow r in dt.Rows)
            {
                try
                {
                    BackupSyncSubTask sT = new BackupSyncSubTask();
                    sT.TaskName = (string)r["TaskName"];
                    // SubtaskId may come back from the numeric column as a type other than long,
                    // such as decimal, so it goes through SafeConvertToLong rather than a cast.
                    sT.SubtaskId = SafeConvertToLong(r["SubtaskId"]);
                    sT.TaskPara1 = (string)r["TaskPara1"];
                    // Using as string gives null for DBNull instead of throwing, which keeps these
                    // two columns optional.
                    sT.TaskPara2 = r["TaskPara2"] as string;
                    sT.TaskPara3 = r["TaskPara3"] as string;
                    sT.Status = (string)r["Status"];
                    // A NULL CreateTime or Note throws on its cast; the exception is ignored and
                    // the property keeps its default.
                    try
                    {
                        sT.CreateTime = (DateTime)r["CreateTime"];
                    }
                    catch (Exception ex)
                    {
                    }
                    try
                    {
                        sT.CreateTime = (DateTime)r["CreateTime"];
                    }
                    catch (Exception ex)
                    {
                    }
                    try
                    {
                        sT.Note = (string)r["Note"];
                    }
                    catch (Exception ex)
                    {
                    }
                    ListRet.Add(sT);

                }
                catch (Exception e)
                {
                    Trace.WriteLine("[cshell][bstbl][gte]ex:" + e.ToString());
                }
            }
            return ListRet;
        }

        /// <summary>
        /// Maps rows for the display list. A row whose TaskName or TaskPara1 is not a string is
        /// traced and skipped, and a NULL Note leaves Reason unset. Returns null only for a null
        /// table.
        /// </summary>
        private List<SubTask> GetDisplaySubtasksFromDataTable(DataTable dt)
        {
            if (dt == null)
            {
                Trace.WriteLine("[cshell][bss][GetSubtasksFromDataTable] null tabel");
                return null;
            }
            List<SubTask> ListRet = new List<SubTask>();

            foreach (DataRow r in dt.Rows)
            {
                try
                {
                    SubTask sT = new SubTask();
                    sT.TaskName = (string)r["TaskName"];
                    sT.Index = SafeConvertToLong(r["SubtaskId"]);
                    sT.Para1 = (string)r["TaskPara1"];
                    sT.Para2 = r["TaskPara2"] as string;
                    try
                    {
                        sT.Reason = (string)r["Note"];
                    }
                    catch (Exception ex)
                    {}
                    ListRet.Add(sT);

                }
                catch (Exception e)
                {
                    Trace.WriteLine("[cshell][bstbl][getdisp]ex:" + e.ToString());
                }
            }
            return ListRet;
        }


        #endregion
    }
}
