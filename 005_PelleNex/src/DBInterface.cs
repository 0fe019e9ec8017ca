/*
 * Describes a database back end that runs SQL given as commands or text, returns rows as a
 * DataTable, checks for tables, columns, indexes and databases, and hands out a disposable
 * connection with transaction start and end calls. CSDBType lists four engines numbered 0 to 3.
 */
using System;

using System.Data;
using user;

using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace PelleNex
{
    public interface CSDataBaseConnection : IDisposable
    {
        DbTransaction StartTranscation();
        void EndTranscation(object DbT);
    }
    public enum CSDBType
    {
        sqlserver,
        mysql,
        postgres,
        sqlite
    }

    public interface CSDatabaseInterface
    {
        CSDBType Type{ get; }
        CSDBType SubType { get; }
        bool IsSQLExpress { get; }

        DbCommand CreateDBCmd(string Sql);
        void ExecuteNonQuery(DbCommand cmd);

        bool ExecuteCmd(string cmdtxt);
        void ExecuteCmdWithExcep(string cmdtxt);
        DataTable GetData(DbCommand cmd);
        DataTable GetData(string commandText);
        void AddParameter(DbCommand cmd, string parameterName, object value);
        bool TableExists(string TableName);
        bool ColExists(string TableName, string ColName);
        CSDataBaseConnection GetDbConnection();

        void SetDBCommandTimeOut(DbCommand cmd, int Seconds);
        bool IndexExists(string TableName, string IndexName);
        bool DatabaseExists(string DBName);
        /// <summary>
        /// These overloads take a connection from GetDbConnection and a transaction, so statements
        /// run on a connection and transaction the caller holds; the other overloads take no
        /// connection.
        /// </summary>
        void ExecuteNonQuery(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd);
        DataTable GetData(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd);
    }
}
