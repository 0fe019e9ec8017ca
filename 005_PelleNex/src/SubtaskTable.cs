/*
 * Stores the subtasks of one task as rows in a per-task table and provides the queries and updates
 * that drive them. The constructor gets the database through ClientOSEnv and derives the table
 * name, and InitializeSchema creates the table and its indexes. The other methods read and write
 * rows addressed by TaskIndex and turn rows back into SubTask objects through GetTaskSubFromRow.
 * Batch writers share one connection and transaction, single writes run as standalone commands,
 * and Close drops the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace PelleNex
{
    public class SubtaskTable
    {
        /// <summary>
        /// Every SQL statement in this class splices this name into the text, so it must stay a
        /// valid identifier.
        /// </summary>
        string mTableName;
        CSDatabaseInterface mDB = null;
        string mTaskId = null;

        public SubtaskTable(string TaskId)
        {
            mTaskId = TaskId;

            // For SQLite every instance uses the same table name inside the database ClientOSEnv
            // returns for this TaskId. Other databases get "sub_" plus the id with braces removed
            // and hyphens turned into underscores, so "{1a-2b}" becomes "sub_1a_2b".
            mDB = ClientOSEnv.GetSubTaskDB(TaskId);
            if (mDB.Type == CSDBType.sqlite)
                mTableName = "SubTaskDBWorker";
            else
                mTableName = "sub_" + TaskId.Replace("{", "").Replace("}", "").Replace("-", "_");

            GTrace.TraceI("[subtasktbl]{new]" + mDB.Type + "," + mTableName);
        }

        /// <summary>
        /// Chooses the schema by database type; exceptions from either path are traced and turned
        /// into false, which matters because the PostgreSQL path does not catch its own.
        /// </summary>
        public bool InitializeSchema()
        {
            try
            {
                if (mDB.Type == CSDBType.sqlite)
                    return InitializeSQLiteSchema();
                else
                    return InitializePostGresSchema();
            }
            catch (Exception e)
            {
                GTrace.TraceE("[subtasktbl]Init,exce:"+e.Message); 
            }

            return false;
        }

        /// <summary>
        /// Any failure here is traced and the method returns false, so callers can tell a failed
        /// schema setup from a good one.
        /// </summary>
        bool InitializeSQLiteSchema()
        {
            try
            {
                GTrace.TraceI("[subtasktbl][InitializeSQLiteSchema]"+mTableName);
                // IF NOT EXISTS lets repeated calls leave the existing table, its rows and its
                // indexes in place.
                mDB.ExecuteCmdWithExcep(string.Format("CREATE TABLE IF NOT EXISTS {0}(TaskId TEXT, TaskName TEXT, TaskPara1 TEXT, TaskPara2 TEXT, TaskPara3 TEXT, TaskIndex INTEGER, TaskState INTEGER, LastRun TEXT,TaskSize INTEGER)", mTableName));
                // Index1 covers TaskIndex lookups and ranges, Index2 the state filters, and Index3
                // lookups by TaskPara1 and TaskName.
                mDB.ExecuteCmdWithExcep(string.Format("CREATE INDEX IF NOT EXISTS Index1 ON {0}(TaskIndex)", mTableName));
                mDB.ExecuteCmdWithExcep(string.Format("CREATE INDEX IF NOT EXISTS Index3 ON {0}(TaskPara1, TaskName)", mTableName));
                mDB.ExecuteCmdWithExcep(string.Format("CREATE INDEX IF NOT EXISTS Index2 ON {0}(TaskState)", mTableName));
                
            }
            catch (Exception e)
            {
                 GTrace.TraceE("[subtasktbl][InitializeSQLiteSchema]"+mTableName+","+e.ToString());
                 return false;
            }

            return true;
        }

        bool InitializePostGresSchema()
        {
            GTrace.TraceI("[subtasktbl][InitializePostGresSchema]" + mTableName);
            // CITEXT is PostgreSQL's case-insensitive text type, so equality tests on names and
            // parameters ignore case here, unlike SQLite TEXT; TaskSize is bigint to hold a long.
            mDB.ExecuteCmdWithExcep(string.Format("CREATE TABLE IF NOT EXISTS {0}(TaskName CITEXT, TaskPara1 CITEXT, TaskPara2 CITEXT, TaskPara3 CITEXT, TaskIndex INTEGER, TaskState INTEGER, LastRun TEXT,TaskSize bigint)", mTableName));
            // PostgreSQL index names belong to the schema, not the table, so each one is suffixed
            // with the table name to let several task tables coexist.
            mDB.ExecuteCmdWithExcep(string.Format("CREATE INDEX IF NOT EXISTS Index1_{0} ON {1}(TaskIndex)", mTableName, mTableName));
            mDB.ExecuteCmdWithExcep(string.Format("CREATE INDEX IF NOT EXISTS Index3_{0} ON {1}(TaskPara1, TaskName)", mTableName, mTableName));
            mDB.ExecuteCmdWithExcep(string.Format("CREATE INDEX IF NOT EXISTS Index2_{0} ON {1}(TaskState)", mTableName, mTableName));
            
            return true;
        }


        /// <summary>
        /// All rows go through one connection and one transaction and are committed together; an
        /// empty list commits nothing and returns true. SubTask.Reason is stored in the LastRun
        /// column. An exception from the connection, the transaction or the commit is traced and
        /// returns false.
        /// </summary>
        public bool AddSyncTasks(List<SubTask> tasks)
        {
            try
            {
                using (CSDataBaseConnection dbConn = mDB.GetDbConnection())
                {
                    using (DbTransaction tran = dbConn.StartTranscation())
                    {
                        foreach (var task in tasks)
                        {
                            GTrace.TraceI("[Task][AddBatch]" + task.TaskName + ", " + task.Para1 + "," + task.Para2 + ", " + task.TotalSize);
                            // InternalAddSubTask catches its own errors and returns false, so a
                            // failed row ends the batch and the transaction is not committed.
                            if (!InternalAddSubTask(
                                task.TaskName,
                                task.Para1,
                                task.Para2,
                                task.Para3,
                                task.Index,
                                task.TaskState,
                                task.Reason,
                                task.TotalSize, dbConn, tran))
                                return false;
                        }

                        tran.Commit();
                    }
                }

                return true;

            }
            catch (Exception e)
            {
                GTrace.TraceI("[Task][AddBatch][ex]" + mTaskId + "," + mTableName + e.ToString());
            }

            return false;
        }
        public bool AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, long TaskIndex, int TaskState, string LastRun, long TaskSize)
        {
            // Passing a null connection and transaction makes InternalAddSubTask run the insert as
            // a standalone command, outside any batch.
            return InternalAddSubTask(TaskName, TaskPara1, TaskPara2, TaskPara3, TaskIndex, TaskState, LastRun, TaskSize, null,null);
        }

        public long GetSubTaskCount()
        {
            // Returns -1 only when no row comes back; COUNT(*) itself yields one row, with 0 for
            // an empty table. Errors from the query or from long.Parse propagate to the caller.
            DbCommand dbCmd = mDB.CreateDBCmd("SELECT count(*) as TotalCount FROM " + mTableName);
            
            using (dbCmd)
            {
                DataTable dataTable = mDB.GetData(dbCmd);
                if (dataTable.Rows == null || dataTable.Rows.Count == 0)
                    return -1;

                string c = dataTable.Rows[0]["TotalCount"].ToString();
                long count = long.Parse(c);

                return count;
            }
        }

        public void GetNonPeningTaskStat(out long MinIndex, out long MaxIndex, out long TotalCount)
        {
            // Covers every row whose state is not 0, the state GetPendingTasks reads. With no such
            // rows, MIN and MAX are NULL, so they are parsed only when TotalCount is non-zero;
            // otherwise all three outputs stay 0.
            DbCommand dbCmd = mDB.CreateDBCmd("SELECT MIN(TaskIndex) AS MinIndex, MAX(TaskIndex) AS MaxIndex, COUNT(TaskIndex) AS TotalCount FROM " + mTableName + " WHERE  TaskState<>0");
            MinIndex = 0;
            MaxIndex = 0;
            TotalCount = 0;

            using (dbCmd)
            {
                mDB.SetDBCommandTimeOut(dbCmd, 240); // 4 minutes
                DataTable dataTable = mDB.GetData(dbCmd);

                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count != 0)
                {
                    TotalCount = long.Parse(dataTable.Rows[0]["TotalCount"].ToString());
                    if (TotalCount != 0)
                    {
                        MinIndex = long.Parse(dataTable.Rows[0]["MinIndex"].ToString());
                        MaxIndex = long.Parse(dataTable.Rows[0]["MaxIndex"].ToString());
                    }
                }
            }
        }

        public void UpdateSubtaskStatus(List<SubTask> SubTasks)
        {
            // Null or empty input returns without opening a connection.
            if (SubTasks == null || SubTasks.Count==0)
            {
                return;
            }

             // Every delete and update shares one transaction; an exception from any statement
             // propagates before Commit, so nothing in the batch is committed.
             using (CSDataBaseConnection dbConn = mDB.GetDbConnection())
            {
                using (DbTransaction tran = dbConn.StartTranscation())
                {
                    foreach (var subt in SubTasks)
                    {
                        // A completed subtask is deleted instead of updated, so rows in that state
                        // are never stored by this method.
                        if (subt.TaskState == (int)SyncTaskStatus.CYNOTIA_SCH_TASK_COMPLETED)
                            InternalDelSubTask(subt.Index, dbConn, tran);
                        else
                            InternalUpdateSubTask(subt.Index, subt.TaskState, subt.Reason, dbConn, tran);
                    }

                    tran.Commit();
                }
            }

            
        }

        public void RestartTask()
        {
            GTrace.TraceI("[sbtb]Restart:"+mTaskId);
            // Sets every row to state 0, the state GetPendingTasks reads, so all subtasks show as
            // pending again.
            DbCommand dbCmd = mDB.CreateDBCmd("UPDATE " + mTableName + " SET TaskState=0");
            mDB.SetDBCommandTimeOut(dbCmd, 240); // 4 minutes

            using (dbCmd)
            {
                // This later call replaces the 240-second timeout set above, so the effective
                // timeout is 60 * 20 = 1200 seconds.
                mDB.SetDBCommandTimeOut(dbCmd, 60 * 20);
                mDB.ExecuteNonQuery(dbCmd);
            }
        }
    
        public void GetTaskStat(int TaskState, out long MinIndex, out long MaxIndex, out long TotalCount)
        {
            // Same as GetNonPeningTaskStat but for a single state passed as a parameter; the
            // outputs stay 0 when no row has that state.
            DbCommand dbCmd = mDB.CreateDBCmd("SELECT MIN(TaskIndex) AS MinIndex, MAX(TaskIndex) AS MaxIndex, COUNT(TaskIndex) AS TotalCount FROM " + mTableName + " WHERE TaskState=@TaskState");
            MinIndex = 0;
            MaxIndex = 0;
            TotalCount = 0;

            using (dbCmd)
            {
                mDB.AddParameter(dbCmd, "TaskState", TaskState);
                mDB.SetDBCommandTimeOut(dbCmd, 240); // 4 minutes
                DataTable dataTable = mDB.GetData(dbCmd);

                if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count != 0)
                {
                    TotalCount = long.Parse(dataTable.Rows[0]["TotalCount"].ToString());
                    if (TotalCount != 0)
                    {
                        MinIndex = long.Parse(dataTable.Rows[0]["MinIndex"].ToString());
                        MaxIndex = long.Parse(dataTable.Rows[0]["MaxIndex"].ToString());
                    }
                }
            }
        }

        void InternalUpdateSubTask(long TaskIndex, int TaskState, string Reason, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            // Matches on TaskIndex alone, so every row with that index is updated; Reason goes
            // into the LastRun column, as AddSyncTasks does on insert.
            DbCommand dbCmd = mDB.CreateDBCmd("UPDATE " + mTableName + " SET TaskState=@TaskState, LastRun=@Reason WHERE TaskIndex=@TaskIndex");
            mDB.AddParameter(dbCmd, "TaskState", TaskState);
            mDB.AddParameter(dbCmd, "Reason", Reason);
            mDB.AddParameter(dbCmd, "TaskIndex", TaskIndex);

            using (dbCmd)
            {
                mDB.ExecuteNonQuery(dbConn, DbT, dbCmd);
            }
        }

        void InternalDelSubTask(long TaskIndex, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            // Runs inside the caller's connection and transaction; UpdateSubtaskStatus uses it for
            // subtasks in the completed state.
            DbCommand dbCmd = mDB.CreateDBCmd("DELETE FROM " + mTableName + " WHERE TaskIndex=@TaskIndex");
            mDB.AddParameter(dbCmd, "TaskIndex", TaskIndex);

            using (dbCmd)
            {
                mDB.ExecuteNonQuery(dbConn,DbT,dbCmd);
            }
        }
        bool InternalAddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, long TaskIndex, int TaskState, string LastRun, long TaskSize, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            // Values are bound as parameters; only the table name is formatted into the SQL text.
            string sql = string.Format("INSERT INTO {0} ( TaskName, TaskPara1, TaskPara2, TaskPara3, TaskIndex, TaskState, LastRun,TaskSize) "
                        + "VALUES ( @TaskName, @TaskPara1, @TaskPara2, @TaskPara3, @TaskIndex, @TaskState, @LastRun,@TaskSize)",
                        mTableName);

            DbCommand dbCmdInsert = null;
            try
            {
                dbCmdInsert = mDB.CreateDBCmd(sql);
           
                using (dbCmdInsert)
                {
                    mDB.AddParameter(dbCmdInsert, "TaskName", TaskName);
                    mDB.AddParameter(dbCmdInsert, "TaskPara1", TaskPara1);
                    mDB.AddParameter(dbCmdInsert, "TaskPara2", TaskPara2);
                    mDB.AddParameter(dbCmdInsert, "TaskPara3", TaskPara3);
                    mDB.AddParameter(dbCmdInsert, "TaskIndex", TaskIndex);
                    mDB.AddParameter(dbCmdInsert, "TaskState", TaskState);
                    mDB.AddParameter(dbCmdInsert, "LastRun", LastRun);
                    mDB.AddParameter(dbCmdInsert, "TaskSize", TaskSize);

                    // Both a connection and a transaction are needed to join a batch; if either is
                    // null, the insert runs standalone through the single-command overload.
                    if (dbConn != null && DbT != null)
                        mDB.ExecuteNonQuery(dbConn,DbT,dbCmdInsert);
                    else
                        mDB.ExecuteNonQuery(dbCmdInsert);
                }

                return true;
            }
            catch (Exception e)
            {
                // Errors are traced and reported as false rather than thrown, which lets
                // AddSyncTasks stop a batch on the first failed row.
                GTrace.TraceE("[Task][AddInternal][ex]" + mTaskId + "," + mTableName + "," + TaskName + "," + TaskPara1 + "," + e.Message);
            }
            
            return false;
        }

        public List<SubTask> GetSubTasks(int TaskState, long StartIndex, long EndIndex)
        {
            // The index range is half-open: StartIndex 0 and EndIndex 100 return indexes 0 to 99
            // in that state, so consecutive windows do not overlap.
            DbCommand dbCmd = mDB.CreateDBCmd("SELECT * FROM " + mTableName + " WHERE TaskState=@TaskState AND TaskIndex>=@StartIndex AND TaskIndex<@EndIndex");
            GTrace.TraceI("[stb][GetSubTasks]" + TaskState + "," + StartIndex + "," + EndIndex);

            List<SubTask> SubTasks = new List<SubTask>();
            using (dbCmd)
            {
                mDB.AddParameter(dbCmd, "TaskState", TaskState);
                mDB.AddParameter(dbCmd, "StartIndex", StartIndex);
                mDB.AddParameter(dbCmd, "EndIndex", EndIndex);
                mDB.SetDBCommandTimeOut(dbCmd, 240); // 4 minutes
                DataTable dataTable = mDB.GetData(dbCmd);

                // Query errors are not caught here, unlike GetFailedTasks and the similar list
                // queries below, which return null.
                if (dataTable == null || dataTable.Rows == null || dataTable.Rows.Count == 0)
                    return SubTasks;

                // Rows that GetTaskSubFromRow cannot convert come back as null and are skipped, so
                // the list may hold fewer items than the query returned.
                foreach (DataRow dr in dataTable.Rows)
                {
                    SubTask task = GetTaskSubFromRow(dr);
                    if (task != null)
                        SubTasks.Add(task);
                }

                return SubTasks;
            }
        }

        public List<SubTask> GetFailedTasks()
        {
            try
            {
                List<SubTask> SubTasks = new List<SubTask>();
                DbCommand dbCmd = null;

                // Selects states 3 and 8 by literal value and returns at most 100 rows, lowest
                // TaskIndex first; LIMIT works in both SQLite and PostgreSQL.
                string sql = string.Format("SELECT * FROM {0} WHERE  (TaskState =3 OR TaskState =8) ORDER BY TaskIndex ASC LIMIT 100", mTableName);

                dbCmd = mDB.CreateDBCmd(sql);
                using (dbCmd)
                {
                    DataTable dt = mDB.GetData(dbCmd);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return SubTasks;
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        SubTask task = GetTaskSubFromRow(dr);
                        if (task != null)
                            SubTasks.Add(task);
                    }

                    return SubTasks;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            // null marks a failed query, while an empty list means no rows matched, so callers
            // have to tell the two apart.
            return null;
        }

        public List<SubTask> GetRunningTasks()
        {
            try
            {
                List<SubTask> SubTasks = new List<SubTask>();
                DbCommand dbCmd = null;

                // State 1, with the same 100-row, lowest-index-first limit as GetFailedTasks.
                string sql = string.Format("SELECT * FROM {0} WHERE (TaskState = 1) ORDER BY TaskIndex ASC LIMIT 100", mTableName);
                GTrace.TraceI("[GetRunningTasks]"+sql);
                dbCmd = mDB.CreateDBCmd(sql);
                using (dbCmd)
                {
                    DataTable dt = mDB.GetData(dbCmd);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return SubTasks;
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        SubTask task = GetTaskSubFromRow(dr);
                        if (task != null)
                            SubTasks.Add(task);
                    }

                    return SubTasks;
                }
            }
            catch (Exception e)
            {
                 System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetRunningTasks task,exec:" + e.Message);
            }

            return null;
        }



        public List<SubTask> GetPendingTasks()
        {
            try
            {
                List<SubTask> SubTasks = new List<SubTask>();
                DbCommand dbCmd = null;

                // State 0, the state RestartTask resets every row to, with the same 100-row limit.
                string sql = string.Format("SELECT * FROM {0} WHERE  (TaskState =0) ORDER BY TaskIndex ASC LIMIT 100", mTableName);
                GTrace.TraceI("[GetPendingTasks]" + sql);
                dbCmd = mDB.CreateDBCmd(sql);
                using (dbCmd)
                {
                    DataTable dt = mDB.GetData(dbCmd);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return SubTasks;
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        SubTask task = GetTaskSubFromRow(dr);
                        if (task != null)
                            SubTasks.Add(task);
                    }

                    return SubTasks;
                }
            }
            catch (Exception e)
            {
                 System.Diagnostics.Trace.WriteLine("[cshell][stdb]Getpending task,exec:" + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns true whenever the statement runs, even if no row had that index; it returns
        /// false only when an exception is caught.
        /// </summary>
        public bool DeleteSubTask(long Index)
        {
            try
            {
                DbCommand dbCmd = null;

                string sql = string.Format("DELETE FROM {0} WHERE TaskIndex=@TaskIndex ", mTableName);

                dbCmd = mDB.CreateDBCmd(sql);
                using (dbCmd)
                {
                    mDB.AddParameter(dbCmd,"TaskIndex", Index);
                    mDB.ExecuteNonQuery(dbCmd);
                    return true;
                }
            }
            catch (Exception e)
            {
                 System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            return false;
        }

        public bool SetTaskState(SyncTaskStatus TaskState)
        {
            try
            {
                DbCommand dbCmd = null;

                // Both parameters carry the same value, so the <> @OldTaskState test only skips
                // rows already in the target state; rows in states 7 and 8 keep their state.
                string sql = string.Format("UPDATE {0} Set TaskState =@TaskState WHERE TaskState <> 7 AND TaskState<>8 AND TaskState <>@OldTaskState  ", mTableName);

                dbCmd = mDB.CreateDBCmd(sql);
                using (dbCmd)
                {
                    mDB.AddParameter(dbCmd,"TaskState", (int)TaskState);
                    mDB.AddParameter(dbCmd,"OldTaskState", (int)TaskState);
                    mDB.ExecuteNonQuery(dbCmd);
                    return true;
                }
            }
            catch (Exception e)
            {
                 System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            return false;
        }

        public bool SetTaskStateEx(SyncTaskStatus TaskState)
        {
            try
            {
                DbCommand dbCmd = null;

                // Unlike SetTaskState, this also overwrites rows in state 8 and rows already in
                // the target state; only state 7 is kept.
                string sql = string.Format("UPDATE {0} Set TaskState =@TaskState WHERE TaskState <> 7", mTableName);

                dbCmd = mDB.CreateDBCmd(sql);
                using (dbCmd)
                {
                    mDB.AddParameter(dbCmd, "TaskState", (int)TaskState);
                    mDB.ExecuteNonQuery(dbCmd);
                    return true;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            return false;
        }

        public int GetTaskCountByState(SyncTaskStatus TaskState)
        {
            try
            {
                DbCommand dbCmd = null;

                // COUNT returns one row even when nothing matches, so a state with no rows gives
                // 0, while -1 marks an error or a missing row.
                string sql = string.Format("SELECT COUNT(TaskState) FROM {0} WHERE TaskState=@TaskState ", mTableName);

                dbCmd = mDB.CreateDBCmd(sql);
                using (dbCmd)
                {
                    mDB.AddParameter(dbCmd,"TaskState", (int)TaskState);
                    DataTable dt = mDB.GetData(dbCmd);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return -1;
                    }

                    return DBUtils.SafeConvertToInt(dt.Rows[0][0]);
                }
            }
            catch (Exception e)
            {
                 System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            return -1;
        }

        /// <summary>
        /// Returns 0 for an empty table, so the next free index can be taken as this value plus
        /// one, and -1 on error.
        /// </summary>
        public long GetMaxTaskIndex()
        {
            try
            {
                DbCommand dbCmd = null;

                string sql = string.Format("SELECT Max(TaskIndex) AS LastIndex FROM {0} ", mTableName);

                dbCmd = mDB.CreateDBCmd(sql);
                using (dbCmd)
                {
                    DataTable dt = mDB.GetData(dbCmd);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return 0;
                    }

                    // Get the last value of the task index 
                    return DBUtils.SafeConvertToInt(dt.Rows[0][0]);
                }
            }
            catch (Exception e)
            {
                 System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            return -1;
        }
        public bool Close()
        {
            try
            {
                // CASCADE also drops objects that depend on the table in PostgreSQL; SQLite's DROP
                // TABLE has no CASCADE clause, so the plain form is used there.
                string sql = string.Format("DROP TABLE IF EXISTS {0} CASCADE", mTableName);
                if (mDB.Type == CSDBType.sqlite)
                    sql = string.Format("DROP TABLE IF EXISTS {0}", mTableName);

                // Returns whatever ExecuteCmd reports; any exception becomes false.
                return mDB.ExecuteCmd(sql);
            }
            catch (Exception)
            {
                ;
            }

            return false;

           
        }

        /// <summary>
        /// Maps one row to a SubTask: TaskId comes from this instance rather than the row, and the
        /// LastRun column fills Reason, matching how rows are written. Any conversion error is
        /// traced and yields null, which every caller here skips.
        /// </summary>
        SubTask GetTaskSubFromRow(DataRow dr)
        {
            try
            {
                try
                {
                    SubTask TaskSub = new SubTask();
                    TaskSub.TaskId = mTaskId;

                    TaskSub.Index = DBUtils.SafeConvertToLong(dr["TaskIndex"]);
                    TaskSub.Para1 = DBUtils.SafeConvertToString(dr["TaskPara1"]);
                    TaskSub.Para2 = DBUtils.SafeConvertToString(dr["TaskPara2"]);
                    TaskSub.Para3 = DBUtils.SafeConvertToString(dr["TaskPara3"]);
                    TaskSub.TotalSize = DBUtils.SafeConvertToLong(dr["TaskSize"]);
                    TaskSub.TaskName = DBUtils.SafeConvertToString(dr["TaskName"]);
                    TaskSub.TaskState = DBUtils.SafeConvertToInt(dr["TaskState"]);
                    TaskSub.Reason = DBUtils.SafeConvertToString(dr["LastRun"]);

                    return TaskSub;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("[cshell][stbl][gte]ex:" + ex.ToString());
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetTaskFromRow,exec:" + ex.Message);
            }

            return null;
        }

    }
}
