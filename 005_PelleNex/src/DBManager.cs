/*
 * Gives each named database its own SQLite file under ProfilePath, and hands out one shared
 * SqliteDatabase per name, created on first request and cached in mDBs. SqliteDatabase opens a new
 * connection for each standalone command and closes it afterwards. Its overloads that take a
 * CSDataBaseConnection run on that open connection and its transaction, so several commands can
 * share one. Fill reads results into a DataTable of object columns, turning the text of
 * date-declared columns into DateTime. Changing ProfilePath empties the cache, so later getters
 * open files in the new folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    /// <summary>
    /// The client's databases: one SQLite file for each getter of OSEnvInterface, under the
    /// profile folder, and one for each TaskId for the per-task getters (their table names are
    /// fixed on SQLite). ProfilePath defaults to ClientOSEnv.ProfilePathRoot.
    /// </summary>
    public static class DBManager
    {
        /// <summary>
        /// Keys ignore case, so SubTask_A and SubTask_a share one entry and one file.
        /// </summary>
        static readonly Dictionary<string, SqliteDatabase> mDBs = new Dictionary<string, SqliteDatabase>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null means ClientOSEnv.ProfilePathRoot, read again on every access of ProfilePath.
        /// </summary>
        static string mProfilePath = null;

        public static string ProfilePath
        {
            get { return mProfilePath ?? ClientOSEnv.ProfilePathRoot; }
            set
            {
                // This takes the same lock as Get, so a Get finishes with the old folder or starts
                // after the clear. Databases handed out earlier stay bound to their old files.
                lock (mDBs)
                {
                    mProfilePath = value;
                    mDBs.Clear();
                }
            }
        }

        public static CSDatabaseInterface GetNamedValueDB() { return Get("NamedValue", null); }

        public static CSDatabaseInterface GetSettingsDB() { return Get("Settings", null); }

        public static CSDatabaseInterface GetUserSettingsDB() { return Get("UserSettings", null); }

        public static CSDatabaseInterface GetSchedulerDB() { return Get("Scheduler", null); }

        public static CSDatabaseInterface GetRecentFilesDB() { return Get("RecentFiles", null); }

        /// <summary>
        /// Each PartNo has its own file: PartNo 3, for example, gives FileSys3.db.
        /// </summary>
        public static CSDatabaseInterface GetFileSysDB(int PartNo) { return Get("FileSys" + PartNo, null); }

        /// <summary>
        /// The TaskId is made file-name safe and prefixed, so each task gets its own file. Ids
        /// differing only in replaced characters, such as a:b and a|b, map to the same file, and a
        /// null TaskId throws in SafeName.
        /// </summary>
        public static CSDatabaseInterface GetSubTaskDB(string TaskId) { return Get("SubTask_" + SafeName(TaskId), null); }

        public static CSDatabaseInterface GetTaskProcessAuditDB(string TaskId) { return Get("TaskAudit_" + SafeName(TaskId), null); }

        public static CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId) { return Get("BackupSyncSubTask_" + SafeName(TaskId), null); }

        /// <summary>
        /// The core reads the AuditTrace table but never creates it.
        /// </summary>
        public static CSDatabaseInterface GetAuditTraceDB()
        {
            return Get("AuditTrace", "CREATE TABLE IF NOT EXISTS AuditTrace (Type INTEGER, Trace TEXT, DT TEXT)");
        }

        /// <summary>
        /// The core reads the Locks table but never creates it.
        /// </summary>
        public static CSDatabaseInterface GetFileLockDB()
        {
            return Get("FileLock", "CREATE TABLE IF NOT EXISTS Locks (Uri TEXT, ProcessId INTEGER, HasLock INTEGER, Opened INTEGER)");
        }

        /// <summary>
        /// Every character not allowed in a file name becomes '_', so a/b becomes a_b.
        /// </summary>
        static string SafeName(string TaskId)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                TaskId = TaskId.Replace(c, '_');
            return TaskId;
        }

        /// <summary>
        /// Lookup, creation and caching all happen under the lock, so concurrent first calls for
        /// one name build a single SqliteDatabase. The folder is created if needed, and SQLite
        /// creates the file when the SqliteDatabase constructor first opens it.
        /// </summary>
        static CSDatabaseInterface Get(string Name, string Schema)
        {
            lock (mDBs)
            {
                SqliteDatabase db;
                if (!mDBs.TryGetValue(Name, out db))
                {
                    string folder = ProfilePath;
                    Directory.CreateDirectory(folder);
                    db = new SqliteDatabase(Path.Combine(folder, Name + ".db"));
                    // Schema runs only when this process first opens the name, and getters that
                    // pass null create nothing.
                    if (Schema != null)
                        db.ExecuteCmdWithExcep(Schema);
                    mDBs[Name] = db;
                }
                return db;
            }
        }
    }

    /// <summary>
    /// CSDatabaseInterface over one SQLite file. Commands without a connection get one of their
    /// own; commands given a CSDataBaseConnection run on it and its transaction.
    /// </summary>
    public class SqliteDatabase : CSDatabaseInterface
    {
        readonly string mConnStr;

        public SqliteDatabase(string FilePath)
        {
            // DefaultTimeout is the default command timeout, in seconds.
            mConnStr = new SqliteConnectionStringBuilder { DataSource = FilePath, DefaultTimeout = 60 }.ToString();
            // The journal mode is kept in the file, so it is set once, not on every connection.
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL;";
                cmd.ExecuteNonQuery();
            }
        }

        public CSDBType Type { get { return CSDBType.sqlite; } }
        public CSDBType SubType { get { return CSDBType.sqlite; } }
        public bool IsSQLExpress { get { return false; } }

        /// <summary>
        /// Each call returns a new open connection, which the caller must dispose.
        /// </summary>
        internal SqliteConnection Open()
        {
            SqliteConnection c = new SqliteConnection(mConnStr);
            c.Open();
            return c;
        }

        public DbCommand CreateDBCmd(string Sql)
        {
            // The command starts with no connection; the execute methods attach one and then
            // detach it.
            return new SqliteCommand(Sql);
        }

        public void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            // A name without an @, $ or : prefix gets @, so n becomes @n and matches @n in the
            // SQL.
            if (!parameterName.StartsWith("@") && !parameterName.StartsWith("$") && !parameterName.StartsWith(":"))
                parameterName = "@" + parameterName;
            // Unsigned values are stored as signed 64-bit. A ulong above long.MaxValue wraps
            // negative (ulong.MaxValue becomes -1), while a uint always fits. Null is stored as
            // DBNull.
            if (value is ulong)
                value = unchecked((long)(ulong)value);
            else if (value is uint)
                value = (long)(uint)value;
            // A name given twice keeps one parameter with the last value: the provider refuses
            // duplicates.
            SqliteParameterCollection ps = ((SqliteCommand)cmd).Parameters;
            if (ps.Contains(parameterName))
                ps[parameterName].Value = value ?? DBNull.Value;
            else
                ps.AddWithValue(parameterName, value ?? DBNull.Value);
        }

        /// <summary>
        /// Opens a connection for this command alone and detaches it afterwards, so the command
        /// object can be run again.
        /// </summary>
        public void ExecuteNonQuery(DbCommand cmd)
        {
            using (SqliteConnection c = Open())
            {
                cmd.Connection = c;
                cmd.ExecuteNonQuery();
                cmd.Connection = null;
            }
        }

        /// <summary>
        /// A failure is traced and reported as false rather than thrown; ExecuteCmdWithExcep is the
        /// throwing form.
        /// </summary>
        public bool ExecuteCmd(string cmdtxt)
        {
            try
            {
                ExecuteCmdWithExcep(cmdtxt);
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[db]" + cmdtxt + "," + ex.Message);
                return false;
            }
        }

        public void ExecuteCmdWithExcep(string cmdtxt)
        {
            using (DbCommand cmd = CreateDBCmd(cmdtxt))
                ExecuteNonQuery(cmd);
        }

        public DataTable GetData(DbCommand cmd)
        {
            using (SqliteConnection c = Open())
            {
                cmd.Connection = c;
                DataTable dt = Fill(cmd);
                cmd.Connection = null;
                return dt;
            }
        }

        public DataTable GetData(string commandText)
        {
            using (DbCommand cmd = CreateDBCmd(commandText))
                return GetData(cmd);
        }

        static DataTable Fill(DbCommand cmd)
        {
            DataTable dt = new DataTable();
            using (DbDataReader r = cmd.ExecuteReader())
            {
                // Columns declared timestamp or datetime read back as DateTime, as the callers cast
                // them; SQLite keeps them as text.
                bool[] isDate = new bool[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++)
                {
                    // Columns are typed object, so each value keeps the type the reader returns,
                    // such as long, double, string, byte[] or DBNull.
                    dt.Columns.Add(r.GetName(i), typeof(object));
                    string t = r.GetDataTypeName(i);
                    // The declared type is matched whole, ignoring case: DATETIME is converted,
                    // but a column declared date or timestamp(3) is not.
                    isDate[i] = string.Equals(t, "timestamp", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "datetime", StringComparison.OrdinalIgnoreCase);
                }
                while (r.Read())
                {
                    object[] values = new object[r.FieldCount];
                    r.GetValues(values);
                    for (int i = 0; i < values.Length; i++)
                    {
                        DateTime d;
                        // Text that doesn't parse stays a string, and dates stored as numbers are
                        // left as they are.
                        if (isDate[i] && values[i] is string && DateTime.TryParse((string)values[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                            values[i] = d;
                    }
                    dt.Rows.Add(values);
                }
            }
            return dt;
        }

        public bool TableExists(string TableName)
        {
            // sqlite_master names are compared with =, which is case-sensitive for text.
            return Count("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@n", TableName) > 0;
        }

        public bool IndexExists(string TableName, string IndexName)
        {
            // TableName isn't used, so an index with that name on any table counts.
            return Count("SELECT count(*) FROM sqlite_master WHERE type='index' AND name=@n", IndexName) > 0;
        }

        public bool ColExists(string TableName, string ColName)
        {
            using (DbCommand cmd = CreateDBCmd("SELECT count(*) FROM pragma_table_info(@t) WHERE name=@n"))
            {
                AddParameter(cmd, "t", TableName);
                AddParameter(cmd, "n", ColName);
                return Convert.ToInt64(GetData(cmd).Rows[0][0]) > 0;
            }
        }

        public bool DatabaseExists(string DBName)
        {
            // Each database is its own file, created when it is opened, so this always reports
            // true.
            return true;
        }

        long Count(string sql, string name)
        {
            using (DbCommand cmd = CreateDBCmd(sql))
            {
                AddParameter(cmd, "n", name);
                return Convert.ToInt64(GetData(cmd).Rows[0][0]);
            }
        }

        public CSDataBaseConnection GetDbConnection()
        {
            // The caller owns the returned connection and must dispose it.
            return new SqliteDBConnection(Open());
        }

        public void SetDBCommandTimeOut(DbCommand cmd, int Seconds)
        {
            cmd.CommandTimeout = Seconds;
        }

        /// <summary>
        /// The caller's connection stays open and the command stays bound to it; nothing is
        /// disposed here.
        /// </summary>
        public void ExecuteNonQuery(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd)
        {
            Bind(Conn, DbT, cmd);
            cmd.ExecuteNonQuery();
        }

        public DataTable GetData(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd)
        {
            Bind(Conn, DbT, cmd);
            return Fill(cmd);
        }

        static void Bind(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd)
        {
            cmd.Connection = ((SqliteDBConnection)Conn).Connection;
            // A DbT that isn't a DbTransaction binds none. While the connection has a transaction
            // open, the provider refuses a command whose Transaction isn't that one.
            cmd.Transaction = DbT as DbTransaction;
        }
    }

    /// <summary>
    /// One open connection; disposing it rolls back what was not committed.
    /// </summary>
    public class SqliteDBConnection : CSDataBaseConnection
    {
        public SqliteDBConnection(SqliteConnection c)
        {
            Connection = c;
        }

        public SqliteConnection Connection { get; private set; }

        public DbTransaction StartTranscation()
        {
            // The transaction belongs to this connection; pass it as DbT to SqliteDatabase's
            // connection overloads.
            return Connection.BeginTransaction();
        }

        /// <summary>
        /// DbT must be the transaction StartTranscation returned for this connection; any other
        /// object fails the cast.
        /// </summary>
        public void EndTranscation(object DbT)
        {
            ((DbTransaction)DbT).Commit();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
