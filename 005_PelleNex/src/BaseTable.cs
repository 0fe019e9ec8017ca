/*
 * Gives table classes one place to reach their database: every member forwards to the
 * CSDatabaseInterface held in mDB. A derived class must assign mDB, as BackupSyncSubTaskTable does
 * in its constructor, before any call. Deriving from DBUtils puts the SafeConvert helpers in scope
 * without qualification.
 */
using System;
using System.Data;
using System.Data.Common;


namespace PelleNex
{
    public class   BaseTable:DBUtils
	{
        /// <summary>
        /// Starts as null, and DBType and every forwarding method dereference it, so a call made
        /// before a derived class assigns it throws NullReferenceException.
        /// </summary>
        protected CSDatabaseInterface mDB = null;

		
        public CSDBType DBType
        {
            get { return mDB.Type; }
        }



        #region interface method
        public void ExecuteCmdWithExcep(string cmdtxt)
        {
            mDB.ExecuteCmdWithExcep(cmdtxt);
        }
        public bool TableExists(string tblname)
        {
            return mDB.TableExists(tblname);
        }




        public void AddParameter(DbCommand Comm, String Name, Object value)
        {
            mDB.AddParameter(Comm, Name, value);
        }
        /// <summary>
        /// Batch overload that runs the command on a connection and transaction supplied by the
        /// caller, unlike the one-argument form.
        /// </summary>
        public void ExecuteNonQuery(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd)
        {
            mDB.ExecuteNonQuery(Conn, DbT, cmd);
        }
        public void ExecuteNonQuery(DbCommand cmd)
        {
            mDB.ExecuteNonQuery(cmd);
        }
        public CSDataBaseConnection GetDbConnection()
        {
            return mDB.GetDbConnection();
        }
        public DbCommand CreateDBCmd(String sql)
        {
            return mDB.CreateDBCmd(sql);
        }

        public void SetDBCommandTimeOut(DbCommand Comm, int Seconds)
        {
            mDB.SetDBCommandTimeOut(Comm, Seconds);
        }

        public DataTable GetData(DbCommand cmd)
        {
            return mDB.GetData(cmd);
        }




        #endregion


    }
}
