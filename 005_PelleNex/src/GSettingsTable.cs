/*
 * Stores named settings as rows of Name, an integer type code and a text Value in a GSettings
 * table, and reads them back as GSettingRecord objects. Each GSettingsTable is bound at
 * construction to either the user settings database or the general one. Writers return false only
 * when an exception is thrown; readers return null on failure. AddOrUpdateRecord first looks the
 * name up through GetSettingRecord and then chooses an insert or an update.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace PelleNex
{
    //Generic Setting table
    //also support DotNetOnlyClient
    public class GSettingRecord
    {
        public string Name { set; get; }
        public string Value { set; get; }

        /// <summary>
        /// Raw type code as read from the DateType column; ValueType interprets it.
        /// </summary>
        public int Type { set; get; }

        /// <summary>
        /// Maps the stored integer type code to GSettingType. Codes outside 1 to 6 read as
        /// CYNOTIA_SETTING_UNKNOWN.
        /// </summary>
        public GSettingType ValueType
        {
            get
            {
                switch (Type)
                {
                    case 1:
                        return GSettingType.CYNOTIA_SETTING_DWORD;

                    case 2:
                        return GSettingType.CYNOTIA_SETTING_STRING;

                    case 3:
                        return GSettingType.CYNOTIA_SETTING_DATE;

                    case 4:
                        return GSettingType.CYNOTIA_SETTING_BOOLEAN;

                    case 5:
                        return GSettingType.CYNOTIA_SETTING_INFO;

                    case 6:
                        return GSettingType.CYNOTIA_SETTING_FILETIME;

                    default:
                        return GSettingType.CYNOTIA_SETTING_UNKNOWN;
                }
            }
        }
    }

    public class GSettingsTable
    {
        CSDatabaseInterface mDB = null;

        /// <summary>
        /// UserSettings selects the user settings database, and false selects the general one. The
        /// table and index are created only when ClientOSEnv.DotNetOnlyClient is set; otherwise the
        /// constructor creates nothing.
        /// </summary>
        public GSettingsTable(bool UserSettings)
        {
            if(UserSettings)
                mDB = ClientOSEnv.GetUserSettingsDB();
            else
                mDB = ClientOSEnv.GetSettingsDB();

            if (ClientOSEnv.DotNetOnlyClient)
                InitializeSchema();
        }

        public void Unitialize()
        {
            // Drops the reference. Later calls hit a null reference inside their try blocks, so
            // they log and return false or null.
            mDB = null;
        }

        void InitializeSchema()
        {
            try
            {
                GTrace.TraceI("[GSettsing][InitializeSQLiteSchema]");
                // Schema errors are logged and swallowed, so construction still succeeds. The type
                // code is stored in the DateType column.
                mDB.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS GSettings(Name TEXT,  DateType INTEGER, Value TEXT)");
                // The Name index is not unique, so the table can hold several rows for one name.
                mDB.ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS Inde2 ON GSettings(Name)");
            }
            catch (Exception e)
            {
                GTrace.TraceE("[GSettsing][InitializeSQLiteSchema][ex]" + e.Message);
            }
        }

        /// <summary>
        /// Inserts without checking for an existing name; AddOrUpdateRecord does that check first.
        /// </summary>
        public bool AddNewRecord(string Name, long Type, string Value)
        {
            try
            {
                using (DbCommand Cmd = mDB.CreateDBCmd("INSERT INTO GSettings(Name,DateType,Value) VALUES(@Name,@Type,@Value)"))
                {
                    Cmd.CommandType = System.Data.CommandType.Text;
                    mDB.AddParameter(Cmd, "Name", Name);
                    mDB.AddParameter(Cmd, "Type", Type);
                    mDB.AddParameter(Cmd, "Value", Value);

                    mDB.ExecuteNonQuery(Cmd);
                    
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][stbl][add]ex:" + Name + "," + ex.ToString());
            }

            return false;
        }


        /// <summary>
        /// Changes every row with this name. A missing name changes nothing and still returns true.
        /// </summary>
        public bool UpdateRecord(string Name, long Type, string Value)
        {
            try
            {
                using (DbCommand Cmd=mDB.CreateDBCmd("UPDATE GSettings Set DateType=@Type, Value=@Value WHERE Name=@Name"))
                {
                    Cmd.CommandType = System.Data.CommandType.Text;

                    mDB.AddParameter(Cmd, "Name", Name);
                    mDB.AddParameter(Cmd, "Type", Type);
                    mDB.AddParameter(Cmd, "Value", Value);

                    mDB.ExecuteNonQuery(Cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][stbl][update]ex:" + Name + "," + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Removes every row with this name and returns true even when none existed.
        /// </summary>
        public bool DeleteRecord(string Name)
        {
            try
            {
                using (DbCommand Cmd = mDB.CreateDBCmd("DELETE FROM GSettings WHERE Name=@Name"))
                {
                    Cmd.CommandType = System.Data.CommandType.Text;

                    mDB.AddParameter(Cmd, "Name", Name);

                    mDB.ExecuteNonQuery(Cmd);
                }

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][stbl][delete]ex:" + Name + "," + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Runs two separate statements: a lookup, then an insert or an update. The enum is stored
        /// as its integer value, which ValueType maps back.
        /// </summary>
        public bool AddOrUpdateRecord(string Name, GSettingType type, string Value)
        {
            GSettingRecord hit = GetSettingRecord(Name);
            if(hit!=null)
                return UpdateRecord(Name, (int)type, Value);
            else
                return AddNewRecord(Name,(int)type,Value);
        }

 
        /// <summary>
        /// When several rows share the name, the first row returned is used. Null means either no
        /// row or an error.
        /// </summary>
        public GSettingRecord GetSettingRecord(string Name)
        {
            try
            {
                string MagicSQL = "SELECT *  FROM GSettings  where (Name=@Name)";

                using (DbCommand Cmd = mDB.CreateDBCmd(MagicSQL))
                {
                    mDB.AddParameter(Cmd, "Name", Name);

                    DataTable dt = mDB.GetData(Cmd);

                    List<GSettingRecord> records=GetSettingsFromDataTable(dt);
                    if (records == null || records.Count == 0)
                        return null;

                    return records[0];
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[GSettings][LA]ex:" + ex.Message);
            }

            return null;
        }

        public List<GSettingRecord> LoadAllRecords()
        {
            try
            {
  
                DataTable dt = mDB.GetData("SELECT * FROM GSettings");
                return GetSettingsFromDataTable(dt);
   
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][GSettings][LA]ex:" + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Static, so it can convert any table with Name, Value and DateType columns. A row whose
        /// Name or Value is not a string, such as a database null, fails its cast and is logged and
        /// skipped.
        /// </summary>
        public static List<GSettingRecord> GetSettingsFromDataTable(DataTable dt)
        {
            if (dt == null)
            {
                Trace.WriteLine("[cshell][GSettings]null table");
                return null;
            }

            if (dt.Rows == null)
            {
                Trace.WriteLine("[cshell][GSettings]null rows");
                return null;
            }

            List<GSettingRecord> OutList = new List<GSettingRecord>();

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    GSettingRecord rcd = new GSettingRecord();
                    rcd.Name = (string)dr["Name"];
                    rcd.Value = (string)dr["Value"];
                    // The type code is read as a long and then narrowed to int.
                    rcd.Type =(int)SafeConvertToLong(dr["DateType"]);
                    OutList.Add(rcd);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[cshell][stbl][get]ex:" + ex.ToString());
                }
            }

            return OutList;
        }
        /// <summary>
        /// DBNull gives 0, and a boxed long unboxes directly. Any other boxed type fails the
        /// unboxing cast and is parsed from its text: an int 5 becomes "5", then 5. Non-numeric
        /// text throws FormatException to the caller, and a null argument throws from ToString.
        /// </summary>
        public static long SafeConvertToLong(object o)
        {
            if (DBNull.Value.Equals(o))
                return 0;

            try
            {            
                return (long)o;
            }
            catch (Exception)
            {
            }
            
            return Int64.Parse(o.ToString());
        }     
    }
}
