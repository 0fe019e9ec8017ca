/*
 * Keeps per-user name/value settings in one table, clientnamedvalue, where each row is identified
 * by UserGuid, Name and Tag. Initialize must run first. It stores the database handle from
 * ClientOSEnv in the static mDB, which every other method shares, and it creates the table and
 * indexes if they are missing. AddOrUpdateSetting reads and then writes inside one transaction.
 * The readers run a parameterized SELECT and turn each DataRow into a NamedValue,
 * NamedValueWithTag, NamedValueWithOwner or string, skipping rows that fail conversion. The delete
 * methods and HasSettingWithNameStart let exceptions reach the caller, while the other readers
 * catch them and return null, a list or -1.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Data;

using Newtonsoft.Json;



using PelleNex;
using user;

namespace PelleNex
{
    public class ClientNamedValueTable
    {
        /// <summary>
        /// Null until Initialize assigns it. Methods called before that fail on it; those with a
        /// try/catch turn the failure into a null list, an empty list or -1.
        /// </summary>
        static CSDatabaseInterface mDB = null;

        /// <summary>
        /// Always returns true. An exception from GetNamedValueDB propagates to the caller, but
        /// table or index creation errors are only traced inside InitializeNamedValueTable.
        /// </summary>
        public static bool Initialize()
        {            
            mDB = ClientOSEnv.GetNamedValueDB();
            InitializeNamedValueTable();
            return true;
        }

        /// <summary>
        /// Creates the table and then each index, only when it is absent, so calling it again on an
        /// existing database does nothing. The UNIQUE (UserGuid, Name, Tag) constraint makes a
        /// second INSERT of the same triple fail, which is why AddOrUpdateSetting reads before it
        /// writes. A single catch covers all steps, so one failure stops every later index from
        /// being created and is only traced.
        /// </summary>
        static void InitializeNamedValueTable()
        {
            try
            {
                if (!mDB.TableExists("clientnamedvalue"))
                    mDB.ExecuteCmdWithExcep("CREATE TABLE clientnamedvalue(pkid  INTEGER PRIMARY KEY,"
                        + "\tUserGuid TEXT,"
                        + "\tName TEXT,"
                        + "\tValue TEXT,"
                        + "\tTag TEXT,"
                        + "\tCreateTime TEXT,"
                        + "\tLastAccessTime TEXT, UNIQUE (UserGuid,Name ASC,Tag ASC )) ");

               
                // Each index matches the WHERE clause of the methods below: this one serves the
                // exact-triple lookups of AddOrUpdateSetting, GetSettings and DeleteSetting; the
                // next serves UserGuid plus Tag in GetSettingsByTag and DeleteSettingByTag.
                if (!mDB.IndexExists("clientnamedvalue", "cs_Index_GetNamedValue"))
                    mDB.ExecuteCmdWithExcep("CREATE INDEX cs_Index_GetNamedValue ON clientnamedvalue(UserGuid, Name, Tag)");
                if (!mDB.IndexExists("clientnamedvalue", "cs_Index_GetValues"))
                    mDB.ExecuteCmdWithExcep("CREATE  INDEX cs_Index_GetValues ON clientnamedvalue(UserGuid,	Tag)");
                // Name plus Tag without a user serves GetValueEntries and GetAllValuesForTagName.
                if (!mDB.IndexExists("clientnamedvalue", "cs_index_nametag"))
                    mDB.ExecuteCmdWithExcep("CREATE  INDEX cs_index_nametag ON clientnamedvalue(Name,Tag)");

                // Tag alone serves GetAllValuesForTag.
                if (!mDB.IndexExists("clientnamedvalue", "cs_index_tag"))
                    mDB.ExecuteCmdWithExcep("CREATE INDEX cs_index_tag ON clientnamedvalue(Tag)");
                
                // UserGuid alone serves GetUserSettings and DeleteAllUserSettings.
                if (!mDB.IndexExists("clientnamedvalue", "cs_index_userguid"))
                    mDB.ExecuteCmdWithExcep("CREATE INDEX cs_index_userguid ON clientnamedvalue(UserGuid)");

            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][nvtbl]Init,exce[:" + e.Message);
            }
        }

        
        /// <summary>
        /// Insert-or-update on the (UserGuid, Name, Tag) key. Returns 1 on success and 0 on any
        /// exception, which is traced together with the key. The existence check and the write run
        /// on the same connection and transaction, so they see the same state. If either step
        /// throws, EndTranscation is skipped and the transaction is left to its disposal by the
        /// using block.
        /// </summary>
        public static int AddOrUpdateSetting(string UserGuid, string Name, string Value, string Tag)
        {
            try
            {
                using ( CSDataBaseConnection conn = mDB.GetDbConnection() )
                using ( IDisposable trans = conn.StartTranscation() )
                {
                    //detect by reading
                    bool leaseExists = false;
                    DbCommand cmd;
                    // This read must pass conn and trans to GetData, as the write does, so both
                    // statements stay inside the open transaction.
                    cmd = mDB.CreateDBCmd("SELECT * FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
                    using (cmd)
                    {
                        mDB.AddParameter(cmd, "UserGuid", UserGuid);
                        mDB.AddParameter(cmd, "Name", Name);
                        mDB.AddParameter(cmd, "Tag", Tag);
                        DataTable dt = mDB.GetData(conn, trans, cmd); // into datatable for read
                        // Any matching row selects the UPDATE path. A null table or one with no
                        // rows counts as absent, which leads to an INSERT.
                        if (dt != null && dt.Rows != null && dt.Rows.Count != 0)
                            leaseExists = true;
                    }

                    //update instead if possible
                    if (leaseExists)
                    {
                        // The update changes only Value and LastAccessTime, so CreateTime keeps
                        // the time of the first insert.
                        cmd = mDB.CreateDBCmd("Update clientnamedvalue SET Value=@Value, LastAccessTime=@LastAccessTime "
                                                    + "WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
                        mDB.AddParameter(cmd, "Value", Value);
                        mDB.AddParameter(cmd, "LastAccessTime", DateTime.Now);

                        mDB.AddParameter(cmd, "UserGuid", UserGuid);
                        mDB.AddParameter(cmd, "Name", Name);
                        mDB.AddParameter(cmd, "Tag", Tag);
                    }
                    else
                    {
                        // CreateTime and LastAccessTime come from two separate DateTime.Now calls
                        // in local time, so they can differ by a few ticks.
                        cmd = mDB.CreateDBCmd("INSERT INTO clientnamedvalue "
                                                    + "(UserGuid, Name, Value, Tag, CreateTime, LastAccessTime) "
                                                    + "Values (@UserGuid, @Name, @Value ,@Tag, @CreateTime,@LastAccessTime)");
                        mDB.AddParameter(cmd, "UserGuid", UserGuid);
                        mDB.AddParameter(cmd, "Name", Name);
                        mDB.AddParameter(cmd, "Value", Value);
                        mDB.AddParameter(cmd, "Tag", Tag);
                        mDB.AddParameter(cmd, "CreateTime", DateTime.Now);
                        mDB.AddParameter(cmd, "LastAccessTime", DateTime.Now);
                    }

                    // The SELECT command was already disposed by the earlier using, and cmd now
                    // refers to the UPDATE or INSERT command, which this block disposes.
                    using (cmd)
                    {
                        mDB.ExecuteNonQuery(conn, trans, cmd);
                    }

                    // Reached only after the write succeeded, so the transaction is ended only
                    // when both statements ran without throwing.
                    conn.EndTranscation(trans);
                }

                return 1;
                
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][nvtbl]AddOrUpdateSetting, excep:"
                                                     + UserGuid + "," + Name + "," + Tag + "," + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Exact match on all three key columns. Returns an empty list when nothing matches or
        /// GetData returns null, and null when an exception escapes the query. Callers therefore
        /// have to tell null (error) apart from empty (no setting).
        /// </summary>
        public static List<NamedValue> GetSettings(string UserGuid, string Name, string Tag)
        {
            List<NamedValue> rslt = new List<NamedValue>();

            Trace.WriteLine("[cshell][nvtbl]GetSettings:" + UserGuid + "," + Name + "," + Tag);
            
            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("SELECT * FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "UserGuid", UserGuid);
                    mDB.AddParameter(cmd, "Name", Name);
                    mDB.AddParameter(cmd, "Tag", Tag);
                    DataTable dt = mDB.GetData(cmd);
                    if (dt == null)
                        return rslt;

                    foreach (DataRow row in dt.Rows)
                    {
                        try
                        {
                            NamedValue item = new NamedValue();
                            // The direct string casts throw for DBNull, so a row with a NULL Name
                            // or Value is silently skipped by the inner catch rather than returned
                            // with null fields.
                            item.Name = (string)row["Name"];
                            item.Value = (string)row["Value"];
                            // A NULL LastAccessTime becomes the current time through
                            // SafeGetDateTime, not DateTime.MinValue.
                            item.LastAccessTime = SafeGetDateTime(row["LastAccessTime"]);
                            rslt.Add(item);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception eee)
            {
                Trace.WriteLine("[cshell][nvtbl][Getsettings]ex:" + UserGuid + ","
                    + Name + "," + Tag + eee.ToString());
                rslt = null;
            }

            return rslt;
        }

        /// <summary>
        /// Returns every Name/Value of one user under a Tag. Unlike the other readers, a null or
        /// empty Tag returns null before any query is run, and the list created above is discarded.
        /// Returns null on an exception and empty when there are no rows.
        /// </summary>
        public static List<NamedValue> GetSettingsByTag(string UserGuid, string Tag)
        {
            Trace.WriteLine("[cshell][nvtbl]GetSettingsByTag:" + UserGuid + "," + Tag);
            List<NamedValue> rslt = new List<NamedValue>();

            if ( string.IsNullOrEmpty(Tag))
                return null;

            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("SELECT * FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Tag=@Tag");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "UserGuid", UserGuid);
                    mDB.AddParameter(cmd, "Tag", Tag);
                    DataTable dt = mDB.GetData(cmd);
                    if (dt == null)
                        return rslt;

                    foreach (DataRow row in dt.Rows)
                    {
                        try
                        {
                            NamedValue item = new NamedValue();
                            item.Name = (string)row["Name"];
                            item.Value = (string)row["Value"];
                            item.LastAccessTime = SafeGetDateTime(row["LastAccessTime"]);
                            rslt.Add(item);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[cshell][nvtbl]RawGetSettingsByTag, excep:" + Tag + "," + ex.Message);
                rslt = null;
            }

            return rslt;
        }


        /// <summary>
        /// Reverse lookup across all users: returns the UserGuid text of each row whose Name, Tag
        /// and Value all match. Every exception is swallowed, so a failed query yields an empty or
        /// partly filled list that looks the same as a real "no match".
        /// </summary>
        public static List<string> GetValueEntries(string Name, string Value, string Tag)
        {
            List<string> rslt = new List<string>();
            Trace.WriteLine("[cshell][nvtbl]GetValueEntries:" + Name + "," + Value + "," + Tag);


            try
            {
                DbCommand cmd = mDB.CreateDBCmd("SELECT * from clientnamedvalue where Name=@Name AND Tag=@Tag AND Value=@Value");

                using (cmd)
                {
                    mDB.AddParameter(cmd, "@Name", Name);
                    mDB.AddParameter(cmd, "@Tag", Tag);
                    mDB.AddParameter(cmd, "@Value", Value);

                    DataTable dt = mDB.GetData(cmd);

                    if (dt != null)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            try
                            {
                                object userguid = dr["UserGuid"];                                
                                // ToString on DBNull gives an empty string, so a row with a NULL
                                // UserGuid adds "" to the result.
                                rslt.Add(userguid.ToString());
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return rslt;
        }

        /// <summary>
        /// Returns every setting of one user across all tags. ToString turns NULL columns into
        /// empty strings instead of skipping the row, unlike GetSettings. Exceptions are swallowed,
        /// leaving whatever was collected so far.
        /// </summary>
        public static List<NamedValueWithTag> GetUserSettings(string UserGuid)
        {
            List<NamedValueWithTag> rslt = new List<NamedValueWithTag>();
            try
            {
                DbCommand cmd = mDB.CreateDBCmd("SELECT * from clientnamedvalue where UserGuid=@UserGuid");

                using (cmd)
                {
                    mDB.AddParameter(cmd, "@UserGuid", UserGuid);


                    DataTable dt = mDB.GetData(cmd);

                    if (dt != null)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            NamedValueWithTag item = new NamedValueWithTag();
                            try
                            {
                                item.Name = dr["Name"].ToString();
                                item.Value = dr["Value"].ToString();
                                item.Tag = dr["Tag"].ToString();
                                rslt.Add(item);
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                }

            }
            catch (System.Exception)
            {
            }

            return rslt;
        }

        /// <summary>
        /// No try/catch, so database errors reach the caller, and the number of deleted rows is not
        /// reported.
        /// </summary>
        public static void DeleteSetting(string UserGuid, string Name, string Tag)
        {
            DbCommand cmd = null;

            Trace.WriteLine("[cshell][nvtbl]DeleteSetting:" + Name + "," + Tag);

            cmd = mDB.CreateDBCmd("DELETE FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);
                mDB.AddParameter(cmd, "Name", Name);
                mDB.AddParameter(cmd, "Tag", Tag);
                mDB.ExecuteNonQuery(cmd);
            }
        }


        /// <summary>
        /// Name is treated as a prefix: appending "%" makes, for example, "recent." match
        /// "recent.1" and "recent.abc". A % or _ inside Name still acts as a LIKE wildcard. A null
        /// Name concatenates to "%" in C#, which matches every name under the user and Tag. Returns
        /// empty on no rows and null on an exception.
        /// </summary>
        public static List<NamedValue> GetSettingsWithNameStart(string UserGuid, string Name, string Tag)
        {
            List<NamedValue> rslt = new List<NamedValue>();

            Trace.WriteLine("[cshell][nvtbl]RawGetSettingsWithNameStart:" + UserGuid + "," + Name + "," + Tag);

            try
            {
                DbCommand cmd = null;

                cmd = mDB.CreateDBCmd("SELECT * FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name LIKE @Name AND Tag=@Tag");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "UserGuid", UserGuid);
                    mDB.AddParameter(cmd, "Name", Name + "%");
                    mDB.AddParameter(cmd, "Tag", Tag);
                    DataTable dt = mDB.GetData(cmd);
                    if (dt == null)
                        return rslt;

                    foreach (DataRow row in dt.Rows)
                    {
                        try
                        {
                            NamedValue item = new NamedValue();
                            item.Name = (string)row["Name"];
                            item.Value = (string)row["Value"];
                            item.LastAccessTime = SafeGetDateTime(row["LastAccessTime"]);
                            rslt.Add(item);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception eee)
            {
                Trace.WriteLine("[cshell][nvtbl][Getsettingswithstart]ex:" + UserGuid + ","
                    + Name + "," + Tag + eee.ToString());
                rslt = null;
            }

            return rslt;
        }


        /// <summary>
        /// Counts the rows the same prefix pattern would match, and returns -1 when the result has
        /// no row. Errors are not caught here.
        /// </summary>
        public static long HasSettingWithNameStart(string UserGuid, string Name, string Tag)
        {
            DbCommand cmd = null;

            Trace.WriteLine("[cshell][nvtbl]HasSettingWithNameStart:" + Name + "," + Tag);

            cmd = mDB.CreateDBCmd("SELECT count(*) as TotalCount FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name LIKE @Name AND Tag=@Tag");
            using ( cmd )
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);
                mDB.AddParameter(cmd, "Name", Name + "%");
                mDB.AddParameter(cmd, "Tag", Tag);
                DataTable dt = mDB.GetData(cmd);

                if (dt.Rows == null || dt.Rows.Count == 0)
                    return -1;

                // Going through ToString and Int64.Parse gives the same result whether the
                // provider returns the count as int, long or decimal.
                string namestr = dt.Rows[0]["TotalCount"].ToString();
                long c = System.Int64.Parse(namestr);

                return c;
            }
        }

        /// <summary>
        /// Uses the same prefix rule as GetSettingsWithNameStart, so it deletes every name that
        /// starts with Name under that user and Tag; a null Name deletes all of them. Errors
        /// propagate to the caller.
        /// </summary>
        public static void DeleteSettingWithNameStart(string UserGuid, string Name, string Tag)
        {            
            DbCommand cmd = null;

            Trace.WriteLine("[cshell][nvtbl]DeleteSettingWithNameStart:" + Name + "," + Tag);

            cmd = mDB.CreateDBCmd("DELETE FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name LIKE @Name AND Tag=@Tag");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);
                mDB.AddParameter(cmd, "Name", Name + "%");
                mDB.AddParameter(cmd, "Tag", Tag);
                mDB.ExecuteNonQuery(cmd);
            }
        }


        /// <summary>
        /// Removes every row of the user across all tags; errors propagate to the caller.
        /// </summary>
        public static void DeleteAllUserSettings(string UserGuid)
        {
            DbCommand cmd = null;

            Trace.WriteLine("[cshell][nvtbl]DeleteAllUserSettings:" + UserGuid);

            cmd = mDB.CreateDBCmd("DELETE FROM clientnamedvalue WHERE UserGuid=@UserGuid");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);
                mDB.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Removes all names of one user under one Tag. The trace line does not include UserGuid.
        /// </summary>
        public static void DeleteSettingByTag(string UserGuid, string Tag)
        {
            DbCommand cmd = null;

            Trace.WriteLine("[cshell][nvtbl]DeleteSettingByTag:," + Tag);

            cmd = mDB.CreateDBCmd("DELETE FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Tag=@Tag");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);
                mDB.AddParameter(cmd, "Tag", Tag);
                mDB.ExecuteNonQuery(cmd);
            }
        }


        /// <summary>
        /// Lists one Tag's rows for all users, each carrying its owner's Guid. Returns null when
        /// GetData returns null or anything throws, and empty when nothing matches. Row conversion
        /// uses as-casts and internal catches, so NULL columns become null fields instead of
        /// dropping the row.
        /// </summary>
        public static List<NamedValueWithOwner> GetAllValuesForTag(string Tag)
        {
            Trace.WriteLine("[cshell][nvtbl]GetAllValuesForTag:" + Tag);

            try
            {
                DbCommand cmd = mDB.CreateDBCmd("SELECT * from clientnamedvalue where Tag=@Tag");

                using (cmd)
                {
                    mDB.AddParameter(cmd, "@Tag", Tag);

                    DataTable dt = mDB.GetData(cmd);

                    if (dt == null)
                        return null;

                    List<NamedValueWithOwner> rslt = new List<NamedValueWithOwner>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        NamedValueWithOwner item = GetNamedValueWithOwnerFromDataRow(dr);
                        rslt.Add(item);
                    }
                    return rslt;
                }
            }
            catch (System.Exception )
            {
            }


            return null;
        }


        /// <summary>
        /// Same as GetAllValuesForTag but also filtered by Name. Its trace line uses the
        /// GetAllValuesForTag label and logs only the Tag, which matters when reading logs.
        /// </summary>
        public static List<NamedValueWithOwner> GetAllValuesForTagName(string Name, string Tag)
        {
            Trace.WriteLine("[cshell][nvtbl]GetAllValuesForTag:" + Tag);

            try
            {
                DbCommand cmd = mDB.CreateDBCmd("SELECT * from clientnamedvalue where Name=@Name AND Tag=@Tag");

                using (cmd)
                {
                    mDB.AddParameter(cmd, "@Name", Name);
                    mDB.AddParameter(cmd, "@Tag", Tag);

                    DataTable dt = mDB.GetData(cmd);

                    if (dt == null)
                        return null;

                    List<NamedValueWithOwner> rslt = new List<NamedValueWithOwner>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        NamedValueWithOwner item = GetNamedValueWithOwnerFromDataRow(dr);
                        rslt.Add(item);
                    }
                    return rslt;
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }


        #region Table statistics

        //row count
        public static long GetDBRecordsCount()
        {
            // Counts the rows of every user in the table. Returns -1 when the result has no row or
            // when an exception occurs; the exception is traced under the PurgeDBRecordWorker
            // label.
            try
            {
                using (DbCommand cmd = mDB.CreateDBCmd("SELECT count(*) as TotalCount FROM clientnamedvalue "))
                {
                    cmd.CommandType = CommandType.Text;
                    DataTable dt = mDB.GetData(cmd);

                    if (dt.Rows == null || dt.Rows.Count == 0)
                        return -1;

                    string namestr = dt.Rows[0]["TotalCount"].ToString();
                    long c = System.Int64.Parse(namestr);

                    return c;
                }
            }
            catch (System.Exception ee)
            {
                System.Diagnostics.Trace.WriteLine("[PurgeDBRecordWorker]excep:" + ee.Message);
            }

            return -1;
        }
        #endregion


        #region helpers
        /// <summary>
        /// Builds an owner-aware item without throwing on NULLs: the as-casts yield null for
        /// DBNull, and GetGuid yields Guid.Empty. If the time cannot be converted, LastAccessTime
        /// keeps its default value.
        /// </summary>
        public static NamedValueWithOwner GetNamedValueWithOwnerFromDataRow(DataRow dr)
        {
            NamedValueWithOwner item = new NamedValueWithOwner();
            item.Name = dr["Name"] as string;
            item.Value = dr["Value"] as string;
            item.UserGuid = GetGuid(dr["UserGuid"]);
            try {
                item.LastAccessTime = SafeGetDateTime(dr["LastAccessTime"]);
            }
            catch(System.Exception) {
            }
            return item;
        }


        /// <summary>
        /// Converts a UserGuid column value to a Guid, falling back to Guid.Empty. DBNull gives
        /// Empty directly. On sqlserver the value is unboxed as a Guid, and a failed unbox also
        /// ends in Empty without trying the text path. Otherwise the value is parsed first as a
        /// string and then through ToString. For the value "abc", both constructors throw
        /// FormatException; the second one is caught by the outer handler, which returns Empty.
        /// </summary>
        public static Guid GetGuid(object o)
        {
            if (DBNull.Value.Equals(o))
            {
                return Guid.Empty;
            }
            else
            {

                try
                {
                    if (ClientNamedValueTable.mDB.Type == CSDBType.sqlserver)
                        return (Guid)o;

                    try
                    {
                        return new Guid((string)o);
                    }
                    catch (System.Exception )
                    {
                    }
                    return new Guid(o.ToString());
                }
                catch (System.Exception)
                {

                    return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// A NULL time reads as DateTime.Now. A boxed DateTime is returned as it is; anything else
        /// is parsed from its text with DateTime.Parse using the current culture. If that parse
        /// fails, the exception goes to the caller, where the per-row catches either skip the row
        /// or leave the default time.
        /// </summary>
        public static DateTime SafeGetDateTime(object o )
        {
            if (DBNull.Value.Equals(o))
            {
                return DateTime.Now;
            }
            else
            {               
                try
                {
                //for sqlite
                    return (DateTime)o;
                }
                catch (System.Exception)
                {
                }

                //for sqlserver
                return DateTime.Parse(o.ToString());
                
            }
        }

        /// <summary>
        /// DBNull becomes an empty string; any other non-string value makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public static string GetStr(object o)
        {
            if (DBNull.Value.Equals(o))
            {
                return "";
            }
            else
                return (string)o;
        }
        #endregion
    }
}
