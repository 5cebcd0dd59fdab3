/*
 * Wraps one native SQLite handle, opened through SQLitePCL with an optional encryption key, and
 * runs SQL on it under a single lock. Open applies the key and caches the filename and password,
 * and VerifyConnectionState, called before most operations, uses that cache to reopen a keyed
 * database that has been closed. Writes go through BeginTransaction, PerformInTransaction or
 * ExecuteNonQuery, which wraps a lone INSERT, UPDATE or DELETE in its own transaction. Reads
 * return an SQLiteDataReader that owns and finalizes its prepared statement. Close finalizes any
 * statements still open before closing the handle, and Dispose just calls Close.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using NLog;
using SQLitePCL;
using Evvefen.Strip.Data;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Core.Extensions;

namespace Evvefen.StripLib.Data
{
    public class SQLiteConnection : ISQLiteConnection, IDisposable
    {
        #region event definitions

        /// <summary>
        /// Raised inside the lock at the end of every Open that does not throw, including reopens
        /// triggered by VerifyConnectionState.
        /// </summary>
        public event SQLiteConnectionEventHandler Opened;
        /// <summary>
        /// Raised by Close before the lock is taken, and only while a handle is held; exceptions
        /// from handlers are logged and do not stop the close.
        /// </summary>
        public event SQLiteConnectionEventHandler Closing;

        #endregion event definitions

        #region private fields

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null means closed: State, VerifyConnectionState and Close all test this field, and Close
        /// sets it back to null only after sqlite3_close returns SQLITE_OK.
        /// </summary>
        private sqlite3 database;
        /// <summary>
        /// Last filename and key given to Open or ChangePassword; a non-empty cachedPassword is
        /// what lets VerifyConnectionState reopen the file after a Close.
        /// </summary>
        private string cachedPassword = string.Empty, cachedFilename = string.Empty;
        /// <summary>
        /// Every operation locks this one object. Monitor locks are re-entrant on the same thread,
        /// so nested calls such as PerformInTransaction into BeginTransaction into
        /// VerifyConnectionState into Open do not deadlock.
        /// </summary>
        private readonly object locker = new object();

        #endregion private fields

        #region properties

        /// <summary>
        /// Returns the raw handle without taking the lock; SQLiteTransaction runs COMMIT and
        /// ROLLBACK through it, and it is null once Close has succeeded.
        /// </summary>
        public sqlite3 Database
        {
            get => database;
        }

        public string Filename
        {
            get => cachedFilename;
        }

        #endregion properties

        #region constructors

        /// <summary>
        /// Creates a closed connection; until Open runs, operations that call VerifyConnectionState
        /// throw ApplicationException because no password is cached yet.
        /// </summary>
        public SQLiteConnection()
        {
        }

        #endregion constructors

        #region connection management

        /// <summary>
        /// Opens without a key, as for ":memory:".
        /// </summary>
        public virtual void Open(string filename)
        {
            Open(filename, null);
        }

        public virtual void Open(string filename, string password)
        {
            lock (locker)
            {
                // The native provider is initialised on every Open, reopens included.
                SQLitePCL.Batteries_V2.Init();
                // A nonzero result code throws SQLiteException before any key, filename or event
                // is applied.
                var rc = raw.sqlite3_open(filename, out database);
                if (rc != 0)
                {
                    throw new SQLiteException($"Failed to open database rc:{rc}");
                }

                if (!string.IsNullOrEmpty(password))
                {
                    // Single quotes are doubled so the key stays one SQL string literal: a
                    // password of it's is sent as 'it''s'.
                    rc = raw.sqlite3_exec(database, $"PRAGMA key = '{password.Replace("'", "''")}';");

                    if (rc != 0)
                    {
                        throw new SQLiteException($"Failed to key database rc:{rc}");
                    }

                    // The password is cached only when one is given, so VerifyConnectionState
                    // can reopen only keyed databases.
                    cachedPassword = password;
                }
                // Cached for every file, so one keyed later by ChangePassword reopens as itself.
                cachedFilename = filename;

                var licenseKey =
                    "YOUR_SQLCIPHER_LICENSE_KEY";
                rc = raw.sqlite3_exec(database, $"PRAGMA cipher_license = '{licenseKey}';");
                if (rc != 0)
                {
                    throw new SQLiteException("Failed to apply license key");
                }

                // Extension loading is switched on for this handle, and statement tracking is
                // enabled so that Close can walk leftover statements with sqlite3_next_stmt.
                raw.sqlite3_enable_load_extension(database, 1);
                database.enable_sqlite3_next_stmt(true);

                Opened?.Invoke(this);
            }
        }

        /// <summary>
        /// Reflects only whether a handle is held; it never reports Broken or Connecting, and a
        /// handle kept after a failed sqlite3_close still reads as Open.
        /// </summary>
        public ConnectionState State
        {
            get
            {
                lock (locker)
                {
                    return database == null ? ConnectionState.Closed : ConnectionState.Open;
                }
            }
        }

        /// <summary>
        /// DEFERRED waits for the first access to take locks, IMMEDIATE starts a write transaction
        /// at once, and EXCLUSIVE asks for an exclusive lock. The returned object keeps no state,
        /// so Commit or Rollback must be called on it once; SQLite rejects a BEGIN while another
        /// transaction is open on the handle, which throws SQLiteException here.
        /// </summary>
        public virtual ISQLiteTransaction BeginTransaction(SQLiteTransactionMode mode)
        {
            lock (locker)
            {
                VerifyConnectionState();

                var txCommand = string.Empty;

                switch (mode)
                {
                    case SQLiteTransactionMode.DEFERRED:
                        txCommand = "BEGIN TRANSACTION;";
                        break;
                    case SQLiteTransactionMode.IMMEDIATE:
                        txCommand = "BEGIN IMMEDIATE;";
                        break;
                    case SQLiteTransactionMode.EXCLUSIVE:
                        txCommand = "BEGIN EXCLUSIVE;";
                        break;
                    default:
                        // Any value outside the three named modes throws before any SQL is run.
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }

                var rc = raw.sqlite3_exec(database, txCommand);
                if (rc != 0)
                {
                    throw new SQLiteException(
                        $"Unable to begin transaction rc:{rc} error:{raw.sqlite3_errmsg(database).utf8_to_string()}");
                }

                return new SQLiteTransaction(this);
            }
        }

        /// <summary>
        /// Runs action in a DEFERRED transaction, committing when it returns and rolling back when
        /// it throws; any exception is logged and turned into a false result instead of being
        /// rethrown.
        /// </summary>
        public virtual bool PerformInTransaction(Action<ISQLiteTransaction> action)
        {
            return PerformInTransaction(BeginTransaction, SQLiteTransactionMode.DEFERRED, action);
        }

        /// <summary>
        /// The Func form lets action return false to roll back without throwing; exceptions are
        /// handled the same way as in the Action form.
        /// </summary>
        public bool PerformInTransaction(Func<ISQLiteTransaction, bool> action)
        {
            return PerformInTransaction(BeginTransaction, SQLiteTransactionMode.DEFERRED, action);
        }

        /// <summary>
        /// transactionBuilder is called outside the try, so if it throws, the exception reaches the
        /// caller instead of becoming a false result. A failed Commit is caught like a failure in
        /// action: it is logged and ROLLBACK is sent.
        /// </summary>
        public virtual bool PerformInTransaction(Func<SQLiteTransactionMode, ISQLiteTransaction> transactionBuilder, SQLiteTransactionMode mode, Action<ISQLiteTransaction> action)
        {
            lock (locker)
            {
                var result = false;
                VerifyConnectionState();

                ISQLiteTransaction transaction = transactionBuilder(mode);

                try
                {
                    action(transaction);

                    // Commit throws on any nonzero code, so reaching the next line means the
                    // transaction was committed.
                    var commitResult = transaction.Commit();
                    logger.Trace($"PerformInTransaction commit rc:{commitResult}");
                    result = true;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An error occurred within the transaction");
                    transaction?.Rollback();
                }
                return result;
            }
        }

        /// <summary>
        /// Result is true only when action returns true and COMMIT succeeds; false from action
        /// rolls back, and an exception from action or Commit is logged, rolled back and also gives
        /// false.
        /// </summary>
        public virtual bool PerformInTransaction(Func<SQLiteTransactionMode, ISQLiteTransaction> transactionBuilder, SQLiteTransactionMode mode, Func<ISQLiteTransaction, bool> action)
        {
            lock (locker)
            {
                var result = false;
                VerifyConnectionState();

                ISQLiteTransaction transaction = transactionBuilder(mode);

                try
                {
                    if (action(transaction))
                    {
                        var commitResult = transaction.Commit();
                        logger.Trace($"PerformInTransaction commit success: {commitResult}");
                        result = true;
                    }
                    else
                    {
                        var rollbackResult = transaction?.Rollback();
                        logger.Trace($"PerformInTransaction rollback: {rollbackResult}");
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An error occurred within the transaction");
                    transaction?.Rollback();
                }
                return result;
            }
        }

        public virtual int ExecuteNonQuery(string sql, params object[] args)
        {
            return ExecuteNonQuery(null, sql, args);
        }

        /// <summary>
        /// When transaction is null and the SQL begins with INSERT, UPDATE or DELETE, a DEFERRED
        /// transaction is begun and committed around this one statement, so pass the active
        /// transaction whenever one is open, because a second BEGIN fails. Other statements with a
        /// null transaction run in autocommit. Returns sqlite3_changes for the statement.
        /// </summary>
        public virtual int ExecuteNonQuery(ISQLiteTransaction transaction, string sql, params object[] args)
        {
            lock (locker)
            {
                var result = 0;
                var succeeded = false;
                // auto governs both the commit after stepping and the rollback in finally, so only
                // a transaction begun here is ever ended here.
                var auto = transaction == null && IsInsertUpdateOrDeleteStatement(sql);
                sqlite3_stmt stmt = null;

                VerifyConnectionState();

                try
                {
                    if (auto)
                    {
                        transaction = BeginTransaction(SQLiteTransactionMode.DEFERRED);
                    }

                    stmt = InternalPrepare(sql, args);
                    var rc = raw.sqlite3_step(stmt);
                    // The statement must finish in one step; a query that yields a row returns
                    // SQLITE_ROW and throws here, which also rolls back an auto transaction.
                    if (rc != raw.SQLITE_DONE)
                    {
                        var errorDescription = raw.sqlite3_errmsg(Database).utf8_to_string();
                        throw new SQLiteException($"Only INSERT, UPDATE, or DELETE commands are supported for ExecuteNonQuery rc:{rc} error:{errorDescription}");
                    }
                    if (transaction != null && auto)
                        transaction.Commit();
                    // COMMIT is not an INSERT, UPDATE or DELETE, so sqlite3_changes still reports
                    // the statement's own count after the commit: a DELETE matching 3 rows returns
                    // 3.
                    result = raw.sqlite3_changes(Database);
                    succeeded = true;
                }
                finally
                {
                    // The statement is finalized on every path, whether stepping succeeded or
                    // threw.
                    if (stmt != null)
                        raw.sqlite3_finalize(stmt);
                    if (!succeeded && transaction != null && auto)
                        transaction.Rollback();
                }

                return result;
            }
        }

        /// <summary>
        /// The lock covers only preparation; the returned reader steps the statement outside it,
        /// and the caller must dispose or close the reader to finalize the statement.
        /// </summary>
        public virtual DbDataReader ExecuteQuery(string sql, params object[] args)
        {
            lock (locker)
            {
                var stmt = InternalPrepare(sql, args);
                return new SQLiteDataReader(Database, stmt);
            }
        }

        /// <summary>
        /// The reader is disposed as soon as mapper.Map returns, so the mapper must read every row
        /// it needs before returning.
        /// </summary>
        public virtual IList<T> ExecuteQuery<T>(DataMapper<T> mapper, string sql, params object[] args)
        {
            lock (locker)
            {
                using (var reader = this.ExecuteQuery(sql, args))
                {
                    return mapper.Map(reader);
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there are no rows; later rows
        /// are never stepped.
        /// </summary>
        public virtual object ExecuteScalar(string sql, params object[] args)
        {
            lock (locker)
            {
                object result = null;

                using (var reader = this.ExecuteQuery(sql, args))
                {
                    if (reader.Read()) result = reader[0];
                }

                return result;
            }
        }

        /// <summary>
        /// defaultValue is returned only when there is no row; a row whose first column is NULL
        /// gives null, not defaultValue.
        /// </summary>
        public virtual object ExecuteScalarWithDefault(string sql, object defaultValue, params object[] args)
        {
            lock (locker)
            {
                using (var reader = ExecuteQuery(sql, args))
                {
                    return reader.Read() ? reader[0] : defaultValue;
                }
            }
        }

        /// <summary>
        /// Generates a new GUID in memory; the database is not consulted.
        /// </summary>
        public virtual string CreateUUID()
        {
            return Guid.NewGuid().ToString();
        }

        public void ChangePassword(string password)
        {
            lock (locker)
            {
                VerifyConnectionState();
                var rc = raw.sqlite3_exec(database, $"PRAGMA rekey = '{password.Replace("'", "''")}';");

                if (rc != 0)
                {
                    throw new SQLiteException($"Failed to key database rc:{rc}");
                }

                cachedPassword = password;
            }
        }

        /// <summary>
        /// Repeated calls end early once the handle is null, so Dispose after Close does nothing
        /// more. A keyed connection keeps its cached password, so a later operation that verifies
        /// the connection reopens it.
        /// </summary>
        public virtual void Close()
        {
            try
            {
                if (database != null)
                {
                    logger.Debug("Invoking Closing event");
                    Closing?.Invoke(this);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error occurred triggering Closing event");
            }

            lock (locker)
            {
                try
                {
                    logger.Debug("Attempting to close database connection");
                    if (database == null)
                    {
                        logger.Debug("Database connection already closed, exiting");
                        return;
                    }

                    logger.Debug("Attempt to shutdown any existing SQL operations before close");
                    sqlite3_stmt stmt = null;
                    // stmt is reset to null after each finalize so the next call starts again from
                    // the head of the list, which no longer holds the finalized statement; the
                    // loop ends when none remain.
                    while ((stmt = raw.sqlite3_next_stmt(database, stmt)) != null)
                    {
                        logger.Debug("Closing leaked statement");
                        raw.sqlite3_finalize(stmt);
                        stmt = null;
                    }

                    // Only SQLITE_OK clears the handle; any other code is logged and leaves
                    // database set, so State keeps reporting Open.
                    var rc = raw.sqlite3_close(database);
                    logger.Debug($"sqlite3_close returned {rc}");

                    if (rc == raw.SQLITE_OK)
                    {
                        database.Dispose();
                        database = null;
                        // After the handle is disposed, a full collection is forced and the method
                        // waits for pending finalizers before returning.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        logger.Debug("Database close operation successful");
                    }
                    else
                    {
                        logger.Error($"Unhandled result code {rc} when closing, exiting");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An error occurred closing the database connection");
                }
            }
        }

        #endregion connection management

        #region internal methods

        /// <summary>
        /// Arguments bind to positions 1 to N in array order. A value of a type with no binding
        /// throws; a binding failure from SQLite is logged at Info and the statement is still
        /// returned.
        /// </summary>
        protected sqlite3_stmt InternalPrepare(string sql, params object[] args)
        {
            lock (locker)
            {
                VerifyConnectionState();

                sqlite3_stmt stmt;
                // A preparation failure throws with SQLite's error message before any argument is
                // looked at.
                var rc = raw.sqlite3_prepare_v2(Database, sql, out stmt);
                if (rc != raw.SQLITE_OK)
                {
                    throw new SQLiteException($"Failed to prepare SQL statement rc:{rc} error:{raw.sqlite3_errmsg(Database).utf8_to_string()}");
                }

                if (args != null)
                {
                    for (var i = 0; i < args.Length; i++)
                    {
                        var arg = args[i];
                        rc = raw.SQLITE_ERROR;

                        // Checks run in order: null, string, 32-bit number, 64-bit number. A
                        // boolean or byte array falls through to the separate branches below, and
                        // any other value finalizes the statement and throws.
                        if (arg == null)
                        {
                            rc = raw.sqlite3_bind_null(stmt, i + 1);
                        }
                        else if (arg.IsString())
                        {
                            rc = raw.sqlite3_bind_text(stmt, i + 1, Convert.ToString(arg));
                        }
                        else if (arg.Is32BitNumber())
                        {
                            rc = raw.sqlite3_bind_int(stmt, i + 1, Convert.ToInt32(arg));
                        }
                        else if (arg.Is64BitNumber())
                        {
                            rc = raw.sqlite3_bind_int64(stmt, i + 1, Convert.ToInt64(arg));
                        }
                        else if (!arg.IsBoolean() && !(arg is byte[]))
                        {
                            // No branch binds it, and left unbound it would read as NULL.
                            raw.sqlite3_finalize(stmt);
                            throw new ArgumentException($"Value of type {arg.GetType().Name} at index:{i} cannot be bound");
                        }

                        if (arg.IsBoolean())
                        {
                            // The value is converted by its text: "True" or "False" parse as
                            // booleans; otherwise integer text gives 1 only for 1, so "2" binds 0,
                            // and any other text throws.
                            int boolInt;

                            if (bool.TryParse(arg?.ToString(), out var boolValue))
                            {
                                boolInt = boolValue ? 1 : 0;
                            }
                            else if (int.TryParse(arg?.ToString(), out var intValue))
                            {
                                boolInt = intValue == 1 ? 1 : 0;
                            }
                            else
                            {
                                throw new ArgumentException($"Value:{arg} cannot be bound as a boolean value");
                            }

                            rc = raw.sqlite3_bind_int(stmt, i + 1, boolInt);
                        }

                        if(arg is byte[])
                        {
                            // Byte arrays bind as BLOBs.
                            rc = raw.sqlite3_bind_blob(stmt, i + 1, (byte[])arg);
                        }

                        // A binding failure does not stop the loop; the statement is still
                        // returned with that parameter left unset.
                        if (rc != raw.SQLITE_OK)
                        {
                            logger.Info($"Error:{rc} while binding parameter index:{i}");
                        }
                    }
                }
                return stmt;
            }
        }

        /// <summary>
        /// With a null handle, the database is reopened only when a password is cached, using the
        /// cached filename; with no cached password this throws ApplicationException rather than
        /// SQLiteException.
        /// </summary>
        protected void VerifyConnectionState()
        {
            lock (locker)
            {
                if (database == null)
                {
                    if (!string.IsNullOrEmpty(cachedPassword))
                    {
                        Open(cachedFilename, cachedPassword);
                    }
                    else
                    {
                        throw new ApplicationException("Database connection is null");
                    }
                }
            }
        }

        /// <summary>
        /// Uppercases the text and checks only its very start, so "insert into t" counts but "
        /// INSERT", "REPLACE" or a statement beginning with WITH does not; null or empty gives
        /// false.
        /// </summary>
        private bool IsInsertUpdateOrDeleteStatement(string sql)
        {
            if(string.IsNullOrEmpty(sql)) return false;

            var checkStatement = sql.ToUpper();
            return checkStatement.StartsWith("INSERT") || checkStatement.StartsWith("UPDATE") || checkStatement.StartsWith("DELETE");
        }

        #endregion internal methods

        #region IDispose

        /// <summary>
        /// Only Close runs, so disposing has the same effects, including the Closing event and
        /// finalizing leftover statements.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #endregion IDispose
    }
}
