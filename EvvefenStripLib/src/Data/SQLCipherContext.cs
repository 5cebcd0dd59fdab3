using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using NLog;
using SQLitePCL;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.StripLib.Data
{
    /// <summary>
    /// An encrypted database file opened with a password (or an x'..' raw key) over one
    /// SQLiteConnection. Every open loads the session extension (x64\session.dll), whose SQL
    /// functions session_start, session_diff, session_stop and session_apply capture the changes
    /// made to SessionTrackingTables on "main" as changesets. A stopped session is stored as one
    /// changeset_queue row (chunk 0) with the next csn: in the session tracking database
    /// (changesets.db, attached as "local" with the sync key) the csn also advances
    /// evvefen_sync.local_queue_csn.
    /// </summary>
    public class SQLCipherContext : ISQLCipherContext
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Free space a file must have, and at least a quarter of its pages, before
        /// VacuumIfNecessary rebuilds it.
        /// </summary>
        private const long VacuumMinimumFreeBytes = 1024 * 1024;

        private readonly string filename;
        private ISQLiteConnection databaseConnection;
        private bool isSessionTracking;

        public event EventHandler<ISQLiteConnection> Opened;

        public SQLCipherContext(string filename, string password)
            : this(filename, password, null)
        {
        }

        public SQLCipherContext(string filename, string password, IApplicationContext applicationContext)
        {
            this.filename = filename;
            Password = password;
            ApplicationContext = applicationContext;
            DatabaseConnection = new SQLiteConnection();
        }

        /// <summary>
        /// The tables whose changes are synced, in the order their changes are recorded. Each call
        /// returns a new array.
        /// </summary>
        public static string[] SessionTrackingTables => new[]
        {
            "categories", "entries", "fields", "types", "attachments", "binaries", "thumbnails",
            "tombstone_deletes", "private_keys", "user_keys", "messages_log"
        };

        #region properties

        public string Password { get; set; }

        public IApplicationContext ApplicationContext { get; set; }

        public bool UpgradedFormatOnOpen { get; private set; }

        public bool IsSessionTracking => isSessionTracking;

        public ISQLiteConnection DatabaseConnection
        {
            get => databaseConnection;
            set
            {
                if (databaseConnection != null)
                {
                    databaseConnection.Opened -= OnConnectionOpened;
                }

                databaseConnection = value;

                if (databaseConnection != null)
                {
                    databaseConnection.Opened += OnConnectionOpened;
                }
            }
        }

        public int SchemaVersion
        {
            get => QueryScalar<int>("PRAGMA user_version;");
            set => ExecuteStatement($"PRAGMA user_version = {value.ToString(CultureInfo.InvariantCulture)};");
        }

        /// <summary>
        /// SQLCipher reports 1 when its crypto provider runs in FIPS mode; a build without that
        /// pragma returns no row.
        /// </summary>
        public bool IsFipsMode => Convert.ToString(QueryScalar("PRAGMA cipher_fips_status;"), CultureInfo.InvariantCulture) == "1";

        #endregion properties

        #region connection management

        /// <summary>
        /// Like SQLCipher itself, opening does not prove the key: the first read does. An existing
        /// file the key cannot read is offered to PRAGMA cipher_migrate once, which upgrades files
        /// written in an older SQLCipher format.
        /// </summary>
        public void Open()
        {
            DatabaseConnection.Open(filename, Password);
            UpgradedFormatOnOpen = false;

            if (!string.IsNullOrEmpty(Password) && File.Exists(filename) && new FileInfo(filename).Length > 0 && !ValidateConnection())
            {
                var migrateResult = Convert.ToString(QueryScalar("PRAGMA cipher_migrate;"), CultureInfo.InvariantCulture);
                UpgradedFormatOnOpen = migrateResult == "0" && ValidateConnection();
                logger.Info($"cipher_migrate on {Path.GetFileName(filename)} returned '{migrateResult}', upgraded:{UpgradedFormatOnOpen}");
            }
        }

        public bool ValidateConnection()
        {
            try
            {
                QueryScalar("SELECT count(*) FROM sqlite_master;");
                return true;
            }
            catch (Exception e)
            {
                logger.Info($"Unable to read {Path.GetFileName(filename)}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// A session still running is stopped first, so its changes reach the session tracking
        /// database when there is one.
        /// </summary>
        public void Close()
        {
            if (isSessionTracking && DatabaseConnection.State == ConnectionState.Open)
            {
                try
                {
                    StopSessionTracking();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to stop session tracking before close");
                }
            }

            isSessionTracking = false;
            DatabaseConnection.Close();
        }

        public void Rekey(string password)
        {
            DatabaseConnection.ChangePassword(password);
            Password = password;
            // The application's own vault now opens with the new master password.
            if (ReferenceEquals(ApplicationContext?.Connection, this)) ApplicationContext.RaiseStrongPasswordChanged(this);
        }

        /// <summary>
        /// A new, unopened context on the same file, password and application context.
        /// </summary>
        public object Clone()
        {
            return new SQLCipherContext(filename, Password, ApplicationContext);
        }

        public void Dispose()
        {
            Close();
        }

        private void OnConnectionOpened(ISQLiteConnection connection)
        {
            // A native session does not outlive its handle.
            isSessionTracking = false;

            try
            {
                SQLCipherExtentions.Initialize(connection);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to load the session extension, session tracking is unavailable");
            }

            Opened?.Invoke(this, connection);
        }

        #endregion connection management

        #region statements

        public int ExecuteNonQuery(string query, params object[] args)
        {
            return DatabaseConnection.ExecuteNonQuery(query, args);
        }

        public void ExecuteStatement(string statement)
        {
            ExecuteStatement(statement, new object[0]);
        }

        /// <summary>
        /// Steps the statement once and ignores any row, so it suits ATTACH, BEGIN, COMMIT,
        /// PRAGMA and SELECT session_...() alike. Unlike ExecuteNonQuery it never opens a
        /// transaction of its own.
        /// </summary>
        public void ExecuteStatement(string statement, params object[] args)
        {
            DatabaseConnection.ExecuteScalar(statement, args);
        }

        public object QueryScalar(string statement)
        {
            return QueryScalar(statement, new object[0]);
        }

        public object QueryScalar(string statement, params object[] args)
        {
            return DatabaseConnection.ExecuteScalar(statement, args);
        }

        public T QueryScalar<T>(string statement)
        {
            return QueryScalar<T>(statement, new object[0]);
        }

        /// <summary>
        /// No row or NULL gives default(T).
        /// </summary>
        public T QueryScalar<T>(string statement, params object[] args)
        {
            var value = QueryScalar(statement, args);
            if (value == null)
            {
                return default(T);
            }

            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        public IDataReader QueryReader(string statement)
        {
            return QueryReader(statement, new object[0]);
        }

        public IDataReader QueryReader(string statement, params object[] args)
        {
            return DatabaseConnection.ExecuteQuery(statement, args);
        }

        public bool RunInTransaction(Action<ISQLiteTransaction> commands)
        {
            return DatabaseConnection.PerformInTransaction(commands);
        }

        public string CreateUUID()
        {
            return DatabaseConnection.CreateUUID();
        }

        #endregion statements

        #region attached databases

        public IList<DatabaseListing> GetDatabaseList()
        {
            var databases = new List<DatabaseListing>();

            using (var reader = DatabaseConnection.ExecuteQuery("PRAGMA database_list;"))
            {
                while (reader.Read())
                {
                    databases.Add(new DatabaseListing(reader.GetString(reader.GetOrdinal("name")), reader.GetString(reader.GetOrdinal("file"))));
                }
            }

            return databases;
        }

        public IList<string> GetDatabaseAliasList()
        {
            return GetDatabaseList().Select(x => x.Alias).ToList();
        }

        public bool IsDatabaseAliasAttached(string alias)
        {
            return GetDatabaseList().Any(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// False, logged, when the alias is not attached or is still in use.
        /// </summary>
        public bool DetachDatabase(string alias)
        {
            try
            {
                ExecuteStatement("DETACH DATABASE ?;", alias);
                return true;
            }
            catch (Exception e)
            {
                logger.Info($"Unable to detach {alias}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Page count times page size, which reflects a VACUUM at once even in WAL mode.
        /// </summary>
        public long FileSize()
        {
            return QueryScalar<long>("PRAGMA page_count;") * QueryScalar<long>("PRAGMA page_size;");
        }

        #endregion attached databases

        #region backup

        /// <summary>
        /// Copies the still encrypted file. The WAL is checkpointed into it first and a read
        /// transaction keeps writers and checkpoints off the file while it is copied.
        /// </summary>
        public void BackupToPath(string destinationFileName)
        {
            ExecuteStatement("PRAGMA wal_checkpoint(TRUNCATE);");
            ExecuteStatement("BEGIN TRANSACTION;");
            try
            {
                QueryScalar("SELECT count(*) FROM sqlite_master;");
                File.Copy(filename, destinationFileName, true);
            }
            finally
            {
                ExecuteStatement("COMMIT TRANSACTION;");
            }
        }

        /// <summary>
        /// Backs up into the directory as name-yyyyMMddHHmmss.ext, stamped in UTC.
        /// </summary>
        public void Backup(string directory)
        {
            var timestamp = (ApplicationContext?.Clock ?? new SystemClock()).GetCurrentUtcDateTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var backupName = $"{Path.GetFileNameWithoutExtension(filename)}-{timestamp}{Path.GetExtension(filename)}";
            BackupToPath(Path.Combine(directory, backupName));
        }

        /// <summary>
        /// Replaces the file with the backup and reopens it; the backup must open with the current
        /// password.
        /// </summary>
        public void Restore(string sourceFile)
        {
            Close();
            File.Copy(sourceFile, filename, true);
            File.Delete(filename + "-wal");
            File.Delete(filename + "-shm");
            Open();
        }

        #endregion backup

        #region schema

        /// <summary>
        /// Reading the version proves the key, so a file the key cannot read throws here. A failed
        /// migration is logged and rolled back and gives false.
        /// </summary>
        public bool MigrateSchemaIfNeeded(Func<ISQLCipherContext, SchemaManager> createSchemaManager)
        {
            var schemaManager = createSchemaManager(this);
            var fromVersion = SchemaVersion;

            if (fromVersion >= schemaManager.CurrentVersion)
            {
                return true;
            }

            // ATTACH is refused inside the migration transaction, so the session tracking
            // database is attached before it starts. Without it the migration still runs.
            if (schemaManager.SupportsSessionTracking)
            {
                try
                {
                    AttachSessionTrackingDatabase();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Unable to attach the session tracking database before migration");
                }
            }

            try
            {
                logger.Info($"Migrating {Path.GetFileName(filename)} from schema version {fromVersion} to {schemaManager.CurrentVersion}");
                schemaManager.MigrateSchema(fromVersion, schemaManager.CurrentVersion);
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Schema migration of {Path.GetFileName(filename)} failed");

                if (isSessionTracking)
                {
                    EndSession();
                }

                return false;
            }
        }

        /// <summary>
        /// Rebuilds the main file when enough of it is free pages.
        /// </summary>
        public void VacuumIfNecessary()
        {
            VacuumIfNecessary("main");
        }

        /// <summary>
        /// Rebuilds the tracking database when it is attached on this connection; with no tracking
        /// info, or one not attached here, nothing is done.
        /// </summary>
        public void VacuumIfNecessary(Maybe<SessionSyncTrackingInfo> trackingInfo)
        {
            if (trackingInfo == null || trackingInfo.IsNothing() || trackingInfo.Value == null)
            {
                return;
            }

            var alias = FindAttachedAlias(trackingInfo.Value.DatabasePath);
            if (alias != null)
            {
                VacuumIfNecessary(alias);
            }
        }

        /// <summary>
        /// VACUUM cannot run inside a transaction or beside open statements, so it is skipped or
        /// its failure logged rather than thrown.
        /// </summary>
        private void VacuumIfNecessary(string alias)
        {
            try
            {
                if (DatabaseConnection.State != ConnectionState.Open || raw.sqlite3_get_autocommit(DatabaseConnection.Database) == 0)
                {
                    return;
                }

                var schema = QuoteIdentifier(alias);
                var freePages = QueryScalar<long>($"PRAGMA {schema}.freelist_count;");
                var pages = QueryScalar<long>($"PRAGMA {schema}.page_count;");
                var pageSize = QueryScalar<long>($"PRAGMA {schema}.page_size;");

                if (freePages * pageSize < VacuumMinimumFreeBytes || freePages * 4 < pages)
                {
                    return;
                }

                logger.Info($"Vacuuming {alias}: {freePages} of {pages} pages free");
                ExecuteStatement($"VACUUM {schema};");
            }
            catch (Exception e)
            {
                logger.Error(e, $"Vacuum of {alias} failed");
            }
        }

        #endregion schema

        #region session tracking

        public bool SyncKeyExists()
        {
            return QueryScalar<long>("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = ?;", SyncKey.Table.Name) > 0
                   && new SyncKeyRepository(DatabaseConnection).GetSyncKeyExists();
        }

        /// <summary>
        /// The changesets file of the application under the "local" alias and the sync key, or
        /// null when there is no application context or no sync key.
        /// </summary>
        public SessionSyncTrackingInfo GetLocalChangesetsTrackingInfo()
        {
            var changesetsFilename = ApplicationContext?.ChangesetsFilename;
            if (string.IsNullOrEmpty(changesetsFilename) || !SyncKeyExists())
            {
                return null;
            }

            return new SessionSyncTrackingInfo(changesetsFilename, DatabaseAlias.Local, new SyncKeyRepository(DatabaseConnection).GetSyncKey().RawValue);
        }

        public bool IsSessionTrackingDatabaseAttached()
        {
            return IsDatabaseAliasAttached(DatabaseAlias.Local);
        }

        public bool AttachSessionTrackingDatabase()
        {
            return AttachSessionTrackingDatabase(DatabaseAlias.Local);
        }

        /// <summary>
        /// Creates or upgrades the changesets file first. False when there is nothing to attach
        /// (no application context or no sync key); true when the alias is already attached.
        /// </summary>
        public bool AttachSessionTrackingDatabase(string alias)
        {
            if (IsDatabaseAliasAttached(alias))
            {
                return true;
            }

            var trackingInfo = GetLocalChangesetsTrackingInfo();
            if (trackingInfo == null)
            {
                return false;
            }

            var key = SyncKey.GetBlobLiteralKey(trackingInfo.SyncKey);
            PrepareChangesetsDatabase(trackingInfo.DatabasePath, key).Close();
            ExecuteStatement("ATTACH DATABASE ? AS ? KEY ?;", trackingInfo.DatabasePath, alias, key);
            logger.Debug($"Attached session tracking database as {alias}");
            return true;
        }

        /// <summary>
        /// Starts recording changes to SessionTrackingTables on main; a session already running is
        /// kept.
        /// </summary>
        public void StartSessionTracking()
        {
            var tables = SessionTrackingTables;
            QueryScalar("SELECT session_start(" + string.Join(", ", tables.Select(x => "?")) + ");", tables.Cast<object>().ToArray());
            isSessionTracking = true;
        }

        /// <summary>
        /// Stores the session in the session tracking database: through the attached "local" alias,
        /// else through the changesets file itself. With neither available the changes are
        /// dropped.
        /// </summary>
        public Maybe<long> StopSessionTracking()
        {
            if (!isSessionTracking)
            {
                return Maybe<long>.Nothing();
            }

            if (IsSessionTrackingDatabaseAttached())
            {
                return StopSessionTracking(DatabaseAlias.Local);
            }

            var trackingInfo = GetLocalChangesetsTrackingInfo();
            if (trackingInfo != null)
            {
                return StopSessionTracking(trackingInfo);
            }

            if (EndSession() != null)
            {
                logger.Debug("No session tracking database, captured changes dropped");
            }

            return Maybe<long>.Nothing();
        }

        /// <summary>
        /// Stores the session in the changeset_queue of a database attached under the alias.
        /// </summary>
        public Maybe<long> StopSessionTracking(string alias)
        {
            if (!isSessionTracking)
            {
                return Maybe<long>.Nothing();
            }

            var changeset = EndSession();
            if (changeset == null)
            {
                return Maybe<long>.Nothing();
            }

            var attached = GetDatabaseList().FirstOrDefault(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));
            return Maybe<long>.Just(StoreChangeset(this, alias, changeset, attached != null && IsLocalChangesetsFile(attached.Filename)));
        }

        /// <summary>
        /// Stores the session in the changeset_queue of the file named by the tracking info, keyed
        /// with its sync key. A file attached on this connection is written through its alias;
        /// otherwise it is opened on its own (created or upgraded as needed), so an alias already
        /// attached to another file is left alone.
        /// </summary>
        public Maybe<long> StopSessionTracking(SessionSyncTrackingInfo trackingInfo)
        {
            if (!isSessionTracking)
            {
                return Maybe<long>.Nothing();
            }

            var changeset = EndSession();
            if (changeset == null)
            {
                return Maybe<long>.Nothing();
            }

            var isLocal = IsLocalChangesetsFile(trackingInfo.DatabasePath);
            var alias = FindAttachedAlias(trackingInfo.DatabasePath);
            if (alias != null)
            {
                return Maybe<long>.Just(StoreChangeset(this, alias, changeset, isLocal));
            }

            using (var changesets = PrepareChangesetsDatabase(trackingInfo.DatabasePath, SyncKey.GetBlobLiteralKey(trackingInfo.SyncKey)))
            {
                return Maybe<long>.Just(StoreChangeset(changesets, "main", changeset, isLocal));
            }
        }

        public Response<Maybe<long>> PerformWithSessionTracking(Func<bool> action, SessionTrackingOptions options)
        {
            return PerformWithSessionTracking<bool>(action, options);
        }

        /// <summary>
        /// Runs the action inside its own session and returns the csn it was stored under (Nothing
        /// when the action changed nothing). A session already running is stopped with it and
        /// started again afterwards. An exception, or a bool action returning false, gives
        /// Failure.
        /// </summary>
        public Response<Maybe<long>> PerformWithSessionTracking<T>(Func<T> action, SessionTrackingOptions options)
        {
            options = options ?? new SessionTrackingOptions();
            var syncLockHeld = false;
            ISyncTriggerMonitor syncTriggerMonitor = null;

            try
            {
                if (options.RequestSyncLock && ApplicationContext != null)
                {
                    syncLockHeld = ApplicationContext.RequestSyncLock();
                }

                if (options.DisableSyncTriggerMonitor)
                {
                    syncTriggerMonitor = GetSyncTriggerMonitor();
                    syncTriggerMonitor?.Disable();
                }

                var wasTracking = isSessionTracking;
                T result;
                Maybe<long> csn;

                StartSessionTracking();
                try
                {
                    result = action();
                }
                finally
                {
                    csn = StopSessionTracking();
                    if (wasTracking)
                    {
                        StartSessionTracking();
                    }
                }

                if (result is bool succeeded && !succeeded)
                {
                    return Response<Maybe<long>>.Failure("The tracked action did not succeed");
                }

                return Response<Maybe<long>>.Success(csn);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to perform action with session tracking");
                return Response<Maybe<long>>.Failure(new Error(e.Message));
            }
            finally
            {
                syncTriggerMonitor?.EnableIfAllowed();
                if (syncLockHeld)
                {
                    ApplicationContext.ReleaseSyncLock();
                }
            }
        }

        /// <summary>
        /// While set, the tombstone triggers do not record the deletes that incoming changesets
        /// make.
        /// </summary>
        public void StartApplyingChangesets()
        {
            ExecuteStatement("UPDATE session_state SET state = ? WHERE id = ?;", 1, "applying_changeset");
        }

        public void StopApplyingChangesets()
        {
            ExecuteStatement("UPDATE session_state SET state = ? WHERE id = ?;", 0, "applying_changeset");
        }

        /// <summary>
        /// Ends the native session and returns its changeset, or null when nothing changed.
        /// </summary>
        private byte[] EndSession()
        {
            try
            {
                var changeset = QueryScalar("SELECT session_stop();") as byte[];
                return changeset != null && changeset.Length > 0 ? changeset : null;
            }
            finally
            {
                isSessionTracking = false;
            }
        }

        /// <summary>
        /// Appends the changeset under the next csn of the queue. In the session tracking database
        /// the csn also follows evvefen_sync.local_queue_csn (the queue is pruned, so its MAX alone
        /// could reuse a csn remotes have already seen) and local_queue_csn is moved to it.
        /// </summary>
        private long StoreChangeset(ISQLCipherContext queueContext, string alias, byte[] changeset, bool isLocalChangesets)
        {
            var queue = QuoteIdentifier(alias) + ".changeset_queue";
            var csn = queueContext.QueryScalar<long>($"SELECT IFNULL(MAX(csn), 0) FROM {queue};") + 1;

            if (isLocalChangesets)
            {
                csn = Math.Max(csn, QueryScalar<long>("SELECT IFNULL(MAX(local_queue_csn), 0) FROM evvefen_sync;") + 1);
            }

            queueContext.ExecuteStatement($"INSERT INTO {queue}(occurred_at, changeset, is_inverted, csn, chunk_index) VALUES(DATETIME('now'), ?, 0, ?, 0);", changeset, csn);

            if (isLocalChangesets)
            {
                ExecuteStatement("UPDATE evvefen_sync SET local_queue_csn = ?;", csn);
            }

            logger.Debug($"Stored changeset of {changeset.Length} bytes in {alias} as csn {csn}");
            return csn;
        }

        /// <summary>
        /// An open context on a changesets file with the changeset_queue schema in place. On a
        /// failure (a key that cannot read the file, a failed migration) the file is closed again.
        /// </summary>
        private SQLCipherContext PrepareChangesetsDatabase(string path, string key)
        {
            var changesets = new SQLCipherContext(path, key);
            try
            {
                changesets.Open();

                if (!changesets.MigrateSchemaIfNeeded(x => new ChangesetsOutput(x)))
                {
                    throw new SQLiteException($"Unable to prepare changesets database {Path.GetFileName(path)}");
                }

                return changesets;
            }
            catch
            {
                changesets.Close();
                throw;
            }
        }

        private ISyncTriggerMonitor GetSyncTriggerMonitor()
        {
            try
            {
                return ApplicationContext?.GetApplicationService<ISyncTriggerMonitor>();
            }
            catch (Exception e)
            {
                logger.Debug($"No sync trigger monitor available: {e.Message}");
                return null;
            }
        }

        private bool IsLocalChangesetsFile(string path)
        {
            return IsSameFile(path, ApplicationContext?.ChangesetsFilename);
        }

        private string FindAttachedAlias(string path)
        {
            return GetDatabaseList().FirstOrDefault(x => IsSameFile(x.Filename, path))?.Alias;
        }

        private static bool IsSameFile(string path, string otherPath)
        {
            return !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(otherPath)
                   && string.Equals(Path.GetFullPath(path), Path.GetFullPath(otherPath), StringComparison.OrdinalIgnoreCase);
        }

        private static string QuoteIdentifier(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        #endregion session tracking
    }
}
