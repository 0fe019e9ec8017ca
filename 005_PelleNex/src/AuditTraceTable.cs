/*
 * Reads audit trace rows from the audit database obtained in the constructor and turns them into
 * AuditTrace objects. GetRecords builds a row-limited query in the dialect of that database and
 * hands the resulting table to the static mapper. The mapper can also be used on its own for any
 * table with Type, Trace and DT columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace PelleNex
{
    public class AuditTraceTable
    {
        private CSDatabaseInterface mDB = null;

        public AuditTraceTable()
        {
            mDB = ClientOSEnv.GetAuditTraceDB();
        }
        public List<AuditTrace> GetRecords(int max)
        {
            try
            {
                DataTable dt;
                // SQL Server limits rows with TOP, and every other database type here uses a
                // trailing LIMIT; for max 50 the query becomes SELECT TOP 50 ... or ... LIMIT 50.
                if (mDB.Type == CSDBType.sqlserver)
                {
                    dt = mDB.GetData("SELECT TOP " + max.ToString() + " * FROM AuditTrace");
                }
                else
                {
                    dt = mDB.GetData("SELECT * FROM AuditTrace LIMIT " + max.ToString());
                }
                return GetAuditTraceFromDataTable(dt);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][AuditTraceTable][LA]ex:" + e.Message);
            }

            // Reached only after an exception, so callers get null rather than an empty list.
            return null;
        }

        public static List<AuditTrace> GetAuditTraceFromDataTable(DataTable dt)
        {
            if (dt == null)
            {
                Trace.WriteLine("[cshell][AuditTraceTable]null table");
                return null;
            }
            if (dt.Rows == null)
            {
                Trace.WriteLine("[cshell][AuditTraceTable]null rows");
                return null;
            }
            List<AuditTrace> ListRet = new List<AuditTrace>();
            foreach (DataRow r in dt.Rows)
            {
                try
                {
                    // A row whose Trace or DT is not a string, such as a DBNull, throws on the
                    // cast and is skipped, while a missing Type becomes 0.
                    AuditTrace at = new AuditTrace(DBUtils.SafeConvertToInt(r["Type"]), (string)r["Trace"], (string)r["DT"]);
                    ListRet.Add(at);
                }
                catch (Exception except)
                {
                    Trace.WriteLine("[cshell][audit][get]ex:" + except.ToString());
                }
            }
            return ListRet;

        }
    }
}
