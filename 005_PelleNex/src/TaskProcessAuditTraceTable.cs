/*
 * Keeps a per-task audit log of typed, timestamped trace entries in a database table, using
 * helpers inherited from BaseTable. Initialize creates the table and its indexes once, and
 * AddTraceEntry appends a row stamped with the local time. GetAuditTrace reads the newest rows
 * back, mapping each one through GetAuditType and SafeGetDateTime, static converters that accept
 * DBNull and boxed values of other types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace PelleNex
{
    class TaskProcessAuditTraceTable:BaseTable
    {
        string mTableName;
        string mTaskId = null;

        public TaskProcessAuditTraceTable(string TaskId)
        {
            mTaskId = TaskId;
            // Table naming follows the same rule as SubtaskTable: a fixed name for SQLite,
            // otherwise "sub_" plus the task id with braces removed and hyphens turned into
            // underscores.
            mDB = ClientOSEnv.GetTaskProcessAuditDB(TaskId);
            if (mDB.Type == CSDBType.sqlite)
                mTableName = "TaskAuditTrace";
            else
                mTableName = "sub_" + TaskId.Replace("{", "").Replace("}", "").Replace("-", "_");
        }
        public bool Initialize()
        {
           
            // An existing table returns true at once, so the indexes are created only together
            // with a new table.
            if (TableExists(mTableName))
                return true;

            try
            {
				// Type is numeric(10, 0), so reads may return it boxed as a type other than int;
				// GetAuditType handles that case.
				ExecuteCmdWithExcep("CREATE TABLE " + mTableName + "(Type numeric(10, 0),Subject VARCHAR(100),Trace VARCHAR(2400),"+
					"\tTraceTime timestamp NULL )");
 				ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS " + mTableName + "_type " + " ON " + mTableName + " ( Type )");
				ExecuteCmdWithExcep("CREATE INDEX  IF NOT EXISTS " + mTableName + "_time " + " ON " + mTableName 
                    + " (	 TraceTime )");


				return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][bss]Initialize,ex:" + e.Message);
            }

			return false;
        }


		public bool AddTraceEntry(TaskProcessAuditType AType, string Subject, string Trace)
        {
			DbCommand dbCmd = CreateDBCmd("INSERT INTO " + mTableName + "( Type,Subject, Trace, TraceTime) Values ( @Type, @Subject, @Trace, @TraceTime)");
            AddParameter(dbCmd, "Type", (int)AType);
            AddParameter(dbCmd, "Subject", Subject);
            AddParameter(dbCmd, "Trace", Trace);
            // TraceTime is the local clock at insert time, not UTC, and GetAuditTrace compares
            // against it directly.
            AddParameter(dbCmd, "TraceTime", DateTime.Now);

            try
            {
                using (dbCmd)
                {
                    ExecuteNonQuery(dbCmd);
                }

                return true;
            }
            catch (Exception e)
            {
                GTrace.TraceE("[[add]ex:" + AType + "," + Subject + "," + e.ToString());
            }


            return false;
        }

        public List<TaskProcessAuditEntrty> GetAuditTrace(long TraceTimeTick, int MaxEntry)
        {
            List<TaskProcessAuditEntrty> TaskAuditTrace = new List<TaskProcessAuditEntrty>();



            try
            {
                DbCommand dbCmd = null;
                // A tick value of 0 returns the newest MaxEntry rows; any other value becomes a
                // DateTime, and only rows strictly newer than it are returned, still newest first
                // and capped at MaxEntry. MaxEntry is concatenated into the SQL text.
                if (TraceTimeTick == 0)
                    dbCmd = mDB.CreateDBCmd("SELECT * FROM " + mTableName + " ORDER BY TraceTime DESC LIMIT " + MaxEntry);
                else
                {
                    dbCmd = mDB.CreateDBCmd("SELECT * FROM " + mTableName + " WHERE TraceTime>@TraceTime  ORDER BY TraceTime DESC LIMIT " + MaxEntry);
                    mDB.AddParameter(dbCmd, "TraceTime", new DateTime(TraceTimeTick));
                }
                using (dbCmd)
                {
                    DataTable dataTable = mDB.GetData(dbCmd);

                    if (dataTable == null)
                        return TaskAuditTrace;

                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // A row that fails to convert, for example a NULL Subject that cannot be
                        // cast to string, is skipped without a trace.
                        try
                        {
                            TaskProcessAuditEntrty ent = new TaskProcessAuditEntrty();

                            ent.AuditType = GetAuditType(dataRow["Type"]);
                            ent.Subject = (string)dataRow["Subject"];
                            ent.Trace = (string)dataRow["Trace"];
                            ent.TraceTime = SafeGetDateTime(dataRow["TraceTime"]);
                            TaskAuditTrace.Add(ent);
                        }
                        catch (Exception)
                        {
                        }
                    }


                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[taudit][ex]" + mTableName + "," + e.ToString());
                // null marks a failed query, while a null DataTable gives an empty list instead.
                TaskAuditTrace = null;
            }

            return TaskAuditTrace;

        }
        public static TaskProcessAuditType GetAuditType(object o)
        {
            if (DBNull.Value.Equals(o))
            {
                return TaskProcessAuditType.info;
            }
            else
            {
                int iType = 0;
                try
                {
                    // Unboxing works only for a boxed int; any other numeric type throws and falls
                    // back to parsing its text, so a boxed decimal 2 prints "2" and maps to error.
                    iType = (int)o;
                }
                catch (Exception)
                {
                    iType = int.Parse(o.ToString());
                }

                // 0 is info, 1 is warning, and every other value is error.
                if (iType == 0)
                    return TaskProcessAuditType.info;
                else if (iType == 1)
                    return TaskProcessAuditType.warning;
                else
                    return TaskProcessAuditType.error;
            }
        }

        public static DateTime SafeGetDateTime(object o)
        {
            if (DBNull.Value.Equals(o))
            {
                // A NULL time is reported as the current local time rather than failing the row.
                return DateTime.Now;
            }
            else
            {
                try
                {
                    return (DateTime)o;
                }
                catch (Exception)
                {
                    ;                 
                }

                // Parsing uses the current culture's date format.
                return DateTime.Parse(o.ToString());
            }



        }
    }
}
