/*
 * Contract for an encrypted SQLite database context, which is disposable and cloneable. It covers
 * opening, closing and rekeying with a password, and running statements and queries with parameter
 * arrays. It also manages attached databases, backup and restore, transactions, vacuuming and
 * schema migration. Session-tracking members start and stop change recording, and
 * PerformWithSessionTracking wraps an action and returns a Response that holds a Maybe of a long.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.StripLib.Data
{
    public interface ISQLCipherContext : IDisposable, ICloneable
    {
        bool      IsFipsMode { get; }
        String    Password { get; set; }
        IApplicationContext ApplicationContext { get; set; }
        Int32     SchemaVersion { get; set; }
        Boolean   UpgradedFormatOnOpen { get; }
        void      Open();
        bool      ValidateConnection();
        void      Close();
        void      Rekey(String password);
        int       ExecuteNonQuery(String query, params object[] args);
        void      ExecuteStatement(String statement);
        void      ExecuteStatement(String statement, params object[] args);
        object    QueryScalar(String statement);
        object    QueryScalar(String statement, params object[] args);
        /// <summary>
        /// The generic overloads return the scalar typed as T instead of as an object.
        /// </summary>
        T         QueryScalar<T>(String statement);
        T         QueryScalar<T>(String statement, params object[] args);
        IDataReader QueryReader(String statement);
        IDataReader QueryReader(String statement, params object[] args);
        IList<String> GetDatabaseAliasList();
        IList<DatabaseListing> GetDatabaseList();
        bool      DetachDatabase(string alias);
        bool      IsDatabaseAliasAttached(string alias);
        long      FileSize();
        string    CreateUUID();
        void      BackupToPath(string destinationFileName);
        void      Backup(string directory);
        void      Restore(string sourceFile);
        ISQLiteConnection DatabaseConnection { get; set; }
        /// <summary>
        /// Hands the commands an ISQLiteTransaction and reports the outcome as a bool.
        /// </summary>
        bool      RunInTransaction(Action<ISQLiteTransaction> commands);
        Response<Maybe<long>> PerformWithSessionTracking(Func<bool> action, SessionTrackingOptions options);
        Response<Maybe<long>> PerformWithSessionTracking<T>(Func<T> action, SessionTrackingOptions options);
        SessionSyncTrackingInfo GetLocalChangesetsTrackingInfo();
        void StartSessionTracking();
        /// <summary>
        /// StopSessionTracking has three overloads, taking no argument, a database alias or
        /// tracking info, and each returns a Maybe&lt;long&gt;.
        /// </summary>
        Maybe<long> StopSessionTracking();
        Maybe<long> StopSessionTracking(string alias);
        Maybe<long> StopSessionTracking(SessionSyncTrackingInfo trackingInfo);
        bool IsSessionTracking { get; }
        bool IsSessionTrackingDatabaseAttached();
        bool AttachSessionTrackingDatabase();
        bool AttachSessionTrackingDatabase(string alias);
        bool SyncKeyExists();
        void StartApplyingChangesets();
        void StopApplyingChangesets();
        /// <summary>
        /// The caller supplies a factory that builds a SchemaManager from this context.
        /// </summary>
        bool MigrateSchemaIfNeeded(Func<ISQLCipherContext,SchemaManager> createSchemaManager);

        void VacuumIfNecessary();
        /// <summary>
        /// This overload accepts optional tracking info wrapped in a Maybe.
        /// </summary>
        void VacuumIfNecessary(Maybe<SessionSyncTrackingInfo> trackingInfo);

        /// <summary>
        /// Subscribers to Opened receive the ISQLiteConnection.
        /// </summary>
        event EventHandler<ISQLiteConnection> Opened;
    }
}
