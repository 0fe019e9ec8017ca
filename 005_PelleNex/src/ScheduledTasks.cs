/*
 * Stores scheduled task records in a Scheduler table and converts its rows to CYNOTIACheduledTask
 * objects. An Initialize overload binds the shared static handle from ClientOSEnv.GetSchedulerDB
 * and, depending on its argument or on DotNetOnlyClient, creates the table and its index. Every
 * other method uses that handle, so an Initialize overload must run first. Add, state change,
 * restart and delete each run one parameterized statement, while lookups return the first matching
 * row or all rows through GetTaskFromRow. Exceptions are caught and traced, and they surface as
 * false or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data;

namespace PelleNex
{
    public class ScheduledTasks
    {
        /// <summary>
        /// Shared by every method in this class. It is null until an Initialize overload runs and
        /// after UnInitialize.
        /// </summary>
        private static CSDatabaseInterface mDB = null;

        /// <summary>
        /// Creates the schema only when DotNetOnlyClient is set. Otherwise it returns true without
        /// touching the table.
        /// </summary>
        public static bool Initialize()
        {
            mDB = ClientOSEnv.GetSchedulerDB();
            return InitializeSchema();
        }

        /// <summary>
        /// Unlike the parameterless overload, passing true builds the schema regardless of
        /// DotNetOnlyClient. Passing false only binds the handle.
        /// </summary>
        public static bool Initialize(bool InitSchema)
        {
            mDB = ClientOSEnv.GetSchedulerDB();
            if (!InitSchema)
                return true;

            try
            {
                return InitializeSQLiteSchema();
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[subtasktbl]Init,exce:" + ex.Message);
            }
            return false;
        }

        public static void UnInitialize()
        {
            mDB = null;
        }

        private static bool InitializeSchema()
        {
            if (!ClientOSEnv.DotNetOnlyClient)
                return true;

            try
            {
                return InitializeSQLiteSchema();
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[subtasktbl]Init,exce:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Lets exceptions propagate to the callers, which trace them and return false. It returns
        /// true only when both statements succeed.
        /// </summary>
        private static bool InitializeSQLiteSchema()
        {
            mDB.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS Scheduler(TaskId TEXT, TaskHandler TEXT, TaskName TEXT, TaskDesc Text, TaskCmdLine Text, StartTime Text, ScheduleInfo BLOB, State INTEGER, LastRunTime Text, SubState INTEGER, TotalSubTasks INTEGER, VerStr Text, UserData1 Text, UserData2 Text, FileTrasnferCount INTEGER,FileTrasnferSize INTEGER, FileCabCount INTEGER,FileCabSize INTEGER)");
            // The composite index covers lookups by TaskId, such as those in GetTaskByTaskId,
            // SetTaskState and DeleteTask.
            mDB.ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS Index1 ON Scheduler(TaskId,StartTime)");
            return true;
        }

        /// <summary>
        /// Returns only the first row whose TaskDesc matches, so a duplicate description hides the
        /// later rows. Returns null when nothing matches or the query fails.
        /// </summary>
        public static CYNOTIACheduledTask GetTaskByDesc(string TaskDesc)
        {
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("Select * from Scheduler where TaskDesc==@TaskDesc");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "TaskDesc", TaskDesc);
                    DataTable dr = mDB.GetData(cmd);
                    if (dr == null || dr.Rows == null || dr.Rows.Count == 0)
                        return null;

                    return GetTaskFromRow(dr.Rows[0]);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetTaskByDesc,exec:" + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns the first row with this TaskId, or null when there is none or on error.
        /// </summary>
        public static CYNOTIACheduledTask GetTaskByTaskId(string TaskId)
        {
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("Select * from Scheduler where TaskId==@TaskId");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "TaskId", TaskId);
                    DataTable dr = mDB.GetData(cmd);
                    if (dr == null || dr.Rows == null || dr.Rows.Count == 0)
                    {
                        return null;
                    }

                    return GetTaskFromRow(dr.Rows[0]);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetTaskByDesc,exec:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// An empty list means the table had no rows, and null means the query threw. Rows that
        /// GetTaskFromRow cannot map are left out of the list.
        /// </summary>
        public static List<CYNOTIACheduledTask> GetScheduleTasks()
        {
            try
            {
                List<CYNOTIACheduledTask> items = new List<CYNOTIACheduledTask>();
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("Select * from Scheduler");
                using (cmd)
                {
                    DataTable dr = mDB.GetData(cmd);
                    if (dr == null || dr.Rows == null || dr.Rows.Count == 0)
                    {
                        GTrace.TraceE("[sts][GetscheduledTaks]no task");
                        return items;
                    }

                    GTrace.TraceI("[sts][GetscheduledTaks]" + dr.Rows.Count);
                    foreach (DataRow row in dr.Rows)
                    {
                        CYNOTIACheduledTask item = GetTaskFromRow(row);
                        if (item != null)
                            items.Add(item);
                    }

                    return items;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[sts][GetscheduledTaks]exec:" + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Writes only the eight listed columns. TaskHandler is always "NetClient", and the
        /// remaining columns, such as LastRunTime and TotalSubTasks, are left NULL until other code
        /// sets them.
        /// </summary>
        public static bool AddScheduledTask(CYNOTIACheduledTask ws)
        {
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("INSERT INTO Scheduler " +
                    "(TaskId,TaskName, TaskDesc,TaskCmdLine, StartTime, State, SubState, TaskHandler) " +
                    "VALUES (@TaskId,@TaskName, @TaskDesc,@TaskCmdLine, @StartTime, @State, @SubState,@TaskHandler) ");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "TaskId", ws.TaskId);
                    mDB.AddParameter(cmd, "TaskName", ws.TaskName);
                    mDB.AddParameter(cmd, "TaskDesc", ws.TaskDesc);
                    mDB.AddParameter(cmd, "TaskCmdLine", ws.TaskCmdLine);
                    mDB.AddParameter(cmd, "StartTime", ws.StartTime);
                    mDB.AddParameter(cmd, "State", ws.TaskState);
                    mDB.AddParameter(cmd, "SubState", ws.SubState);
                    mDB.AddParameter(cmd, "TaskHandler", "NetClient");

                    mDB.ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[stdb]AddScheduledTask,exec:" +  ws.TaskDesc + "," + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The enum is stored as its integer value. Returns true even when no row has this TaskId,
        /// since the affected-row count is not checked.
        /// </summary>
        public static bool SetTaskState(string TaskId, SyncTaskStatus State)
        {
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("UPDATE Scheduler Set State=@State WHERE TaskId=@TaskId");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "State", (int)State);
                    mDB.AddParameter(cmd, "TaskId", TaskId);

                    mDB.ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]SetTaskState,exec:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Makes a task due immediately by setting its StartTime to one minute before now and its
        /// State to 0.
        /// </summary>
        public static bool StartTaskNow(string TaskId)
        {
            try
            {
                DbCommand cmd = null;
                DateTime dtLocal = DateTime.Now;
                dtLocal = dtLocal.AddMinutes(-1).ToLocalTime();
                // Formats as zero-padded "yyyy-MM-dd HH:mm:ss". For example, 9:05:07 on 3 March
                // 2031 becomes "2031-03-03 09:05:07", which keeps text order the same as time
                // order.
                String StartTime = String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
                    dtLocal.Year, dtLocal.Month, dtLocal.Day, dtLocal.Hour, dtLocal.Minute, dtLocal.Second);

                // Rows whose State is 1 are left unchanged. Returns true even when nothing was
                // updated.
                cmd = mDB.CreateDBCmd("UPDATE Scheduler Set StartTime=@StartTime,  State=0 WHERE TaskId=@TaskId AND State <> 1");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "StartTime", StartTime);
                    mDB.AddParameter(cmd, "TaskId", TaskId);

                    mDB.ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]SetTaskState,exec:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Removes every row with this TaskId. A missing TaskId still yields true.
        /// </summary>
        public static bool DeleteTask(string TaskId)
        {
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("DELETE FROM Scheduler WHERE TaskId=@TaskId");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "TaskId", TaskId);

                    mDB.ExecuteNonQuery(cmd);
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]SetTaskState,exec:" + ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Reads each column through the DBUtils converters, so NULL handling depends on those
        /// helpers. Any exception during mapping is traced, and the method returns null.
        /// </summary>
        private static CYNOTIACheduledTask GetTaskFromRow(DataRow dr)
        {
            try
            {
                try
                {
                    CYNOTIACheduledTask ws = new CYNOTIACheduledTask();

                    ws.TaskId = DBUtils.SafeConvertToString(dr["TaskId"]);
                    ws.TaskName = DBUtils.SafeConvertToString(dr["TaskName"]);
                    ws.TaskDesc = DBUtils.SafeConvertToString(dr["TaskDesc"]);
                    ws.TaskState = DBUtils.SafeConvertToInt(dr["State"]);
                    ws.Total = DBUtils.SafeConvertToInt(dr["TotalSubTasks"]);
                    ws.StartTime = DBUtils.SafeConvertToString(dr["StartTime"]);
                    // ScheduleInfo, VerStr, TaskHandler, the UserData columns and the transfer/cab
                    // counters are not read into the object.
                    ws.LastRunTime = DBUtils.SafeConvertToString(dr["LastRunTime"]);
                    ws.TaskCmdLine = DBUtils.SafeConvertToString(dr["TaskCmdLine"]);
                    ws.SubState = DBUtils.SafeConvertToInt(dr["SubState"]);
                    return ws;
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[sts][GetTaskFromRow],exec:" + ex.ToString());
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
