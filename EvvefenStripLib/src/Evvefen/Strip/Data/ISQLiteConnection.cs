/*
 * Low-level SQLite connection contract over SQLitePCL that opens a file with a password, runs
 * statements and queries, and manages transactions. The PerformInTransaction overloads take an
 * action, a bool-returning function, or a transaction builder with a mode, and each reports a
 * bool. ExecuteQuery either maps rows through a DataMapper into a list or returns a raw
 * DbDataReader. The Opened and Closing events pass the connection to their handlers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Evvefen.StripLib.Data.Mappers;

namespace Evvefen.Strip.Data
{
    /// <summary>
    /// Declared in Evvefen.Strip.Data yet taking the StripLib connection type, so the Opened and
    /// Closing events below must spell out both namespaces in full.
    /// </summary>
    public delegate void SQLiteConnectionEventHandler(Evvefen.StripLib.Data.ISQLiteConnection connection);
}

namespace Evvefen.StripLib.Data
{
    public interface ISQLiteConnection
    {
        void Open(string filename, string password);

        string Filename { get; }

        ConnectionState State { get; }

        void Close();

        ISQLiteTransaction BeginTransaction(SQLiteTransactionMode mode);
        bool PerformInTransaction(Action<ISQLiteTransaction> action);
        bool PerformInTransaction(Func<ISQLiteTransaction, bool> action);
        bool PerformInTransaction(Func<SQLiteTransactionMode, ISQLiteTransaction> transactionBuilder, SQLiteTransactionMode mode, Action<ISQLiteTransaction> action);

        int ExecuteNonQuery(string sql, params object[] args);
        /// <summary>
        /// This overload runs the statement inside the given transaction.
        /// </summary>
        int ExecuteNonQuery(ISQLiteTransaction transaction, string sql, params object[] args);

        IList<T> ExecuteQuery<T>(DataMapper<T> mapper, string sql, params object[] args);
        DbDataReader ExecuteQuery(string sql, params object[] args);

        object ExecuteScalar(string sql, params object[] args);
        /// <summary>
        /// Takes a fallback value in addition to the SQL and its arguments.
        /// </summary>
        object ExecuteScalarWithDefault(string sql, object defaultValue, params object[] args);

        string CreateUUID();
        /// <summary>
        /// Exposes the underlying SQLitePCL database handle.
        /// </summary>
        SQLitePCL.sqlite3 Database { get; }

        void ChangePassword(string password);

        event Evvefen.Strip.Data.SQLiteConnectionEventHandler Opened;
        event Evvefen.Strip.Data.SQLiteConnectionEventHandler Closing;
    }
}
