using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Evvefen.StripLib.Data
{
    public abstract class SchemaManager
    {
        protected ISQLCipherContext _connection;
        /// <summary>
        /// Read once in the constructor, so changing the config later has no effect on an existing
        /// instance.
        /// </summary>
        private readonly bool ignoreErrorInMigration;

        public abstract int CurrentVersion { get; }
        /// <summary>
        /// When true, MigrateSchema wraps the whole migration in StartSessionTracking and
        /// StopSessionTracking on the context.
        /// </summary>
        public abstract bool SupportsSessionTracking { get; }

        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        protected SchemaManager(ISQLCipherContext connection)
        {
            _connection = connection;
            ignoreErrorInMigration = GetIgnoreErrorOnMigrationSetting();
        }

        /// <summary>
        /// Hook called only after a real upgrade (fromVersion below toVersion) has set
        /// user_version, and before the transaction commits.
        /// </summary>
        public virtual void MigrationChangesApplied()
        {
        }

        /// <summary>
        /// Runs each version's step in order, then commits. For example, from 3 to 5 the
        /// pre-increment applies 4 and 5, and stops when the counter reaches 6. Any exception is
        /// logged, rolls back the transaction if one was begun, and is rethrown, so Commit is
        /// reached only on success.
        /// </summary>
        public void MigrateSchema(int fromVersion, int toVersion)
        {
            ISQLiteTransaction transaction = null;
            int migrationVersion = fromVersion;

            try
            {
                if (this.SupportsSessionTracking)
                {
                    this._connection.StartSessionTracking();
                }

                transaction = this._connection.DatabaseConnection.BeginTransaction(SQLiteTransactionMode.DEFERRED);

                // A false result from ApplyMigration ends the loop early, and later versions are
                // not attempted.
                while (++migrationVersion <= toVersion)
                {
                    if (!ApplyMigration(transaction, migrationVersion))
                    {
                        break;
                    }
                }

                // When fromVersion is equal to or above toVersion, the loop never runs and
                // user_version is left unchanged.
                if (fromVersion < toVersion)
                {
                    this._connection.DatabaseConnection.ExecuteScalar($"PRAGMA user_version = {toVersion};");
                    this.MigrationChangesApplied();
                }

                if (this.SupportsSessionTracking)
                {
                    this._connection.StopSessionTracking();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Migrate schema error");

                // The null check covers failures in StartSessionTracking or BeginTransaction,
                // which happen before a transaction exists.
                transaction?.Rollback();
                throw;
            }

            transaction.Commit();
        }

        /// <summary>
        /// Allows an implementor to specify additional SQL migrations to run to ensure schema is at a valid state prior to 
        /// submitting user provided migrations.
        /// </summary>
        protected virtual IEnumerable<string> GetPrefixMigrations()
        {
            return new string[0];
        }

        /// <summary>
        /// Runs statements that carry arguments. Order: beforeMigrationRun, then prefix statements,
        /// then the given statements, then afterMigrationRun.
        /// </summary>
        protected void RunMigrations(ISQLiteTransaction transaction, int schemaVersion, IEnumerable<SQLiteStatement> migrations, Action<ISQLCipherContext> beforeMigrationRun = null, Action<ISQLCipherContext> afterMigrationRun = null)
        {
            void ApplyMigrationString(string migration)
            {
                try
                {
                    logger.Trace("running migration {0} statement: {1}", schemaVersion, migration);
                    this._connection.DatabaseConnection.ExecuteScalar(migration);
                }
                catch (Exception ex)
                {
                    // With the setting on, the failed statement is logged and the remaining
                    // statements still run. Otherwise the ApplicationException aborts the run and
                    // reaches MigrateSchema's rollback.
                    if (this.ignoreErrorInMigration)
                    {
                        var message = string.Format("Failed to execute migration {0} with statement'{1}', ignoring error and continuing.", schemaVersion, migration);
                        logger.Error(ex, message);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("migration {0} failed", schemaVersion), ex);
                    }
                }
            }

            void ApplyMigration(SQLiteStatement migration)
            {
                try
                {
                    logger.Trace("running migration {0} statement: {1}", schemaVersion, migration.SQL);
                    this._connection.DatabaseConnection.ExecuteScalar(migration.SQL, migration.Args);
                }
                catch (Exception ex)
                {
                    if (this.ignoreErrorInMigration)
                    {
                        var message = string.Format("Failed to execute migration {0} with statement'{1}', ignoring error and continuing.", schemaVersion, migration.SQL);
                        logger.Error(ex, message);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("migration {0} failed", schemaVersion), ex);
                    }
                }
            }

            if (beforeMigrationRun != null)
            {
                beforeMigrationRun(this._connection);
            }

            // Null or empty prefix entries are skipped. Prefix statements go through the
            // plain-string path because they carry no arguments.
            foreach (string preMigration in this.GetPrefixMigrations())
            {
                if (!String.IsNullOrEmpty(preMigration))
                {
                    ApplyMigrationString(preMigration);
                }
            }

            foreach (SQLiteStatement sm in migrations)
            {
                ApplyMigration(sm);
            }

            if (afterMigrationRun != null)
            {
                afterMigrationRun(this._connection);
            }
        }

        /// <summary>
        /// Same sequence and error handling as the overload above, for migrations given as plain
        /// SQL strings without arguments.
        /// </summary>
        protected void RunMigrations(ISQLiteTransaction transaction, int schemaVersion, IEnumerable<string> migrations, Action<ISQLCipherContext> beforeMigrationRun = null, Action<ISQLCipherContext> afterMigrationRun = null)
        {

            void ApplyMigration(string migration)
            {
                try
                {
                    logger.Trace("running migration {0} statement: {1}", schemaVersion, migration);
                    this._connection.DatabaseConnection.ExecuteScalar(migration);
                }
                catch (Exception ex)
                {
                    if (this.ignoreErrorInMigration)
                    {
                        var message = string.Format("Failed to execute migration {0} with statement'{1}', ignoring error and continuing.", schemaVersion, migration);
                        logger.Error(ex, message);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("migration {0} failed", schemaVersion), ex);
                    }
                }

            }
            if (beforeMigrationRun != null)
            {
                beforeMigrationRun(this._connection);
            }

            foreach (string preMigration in this.GetPrefixMigrations())
            {
                if (!String.IsNullOrEmpty(preMigration))
                {
                    ApplyMigration(preMigration);
                }
            }
            
            foreach (string m in migrations)
            {
                ApplyMigration(m);
            }

            if (afterMigrationRun != null)
            {
                afterMigrationRun(this._connection);
            }
        }

        /// <summary>
        /// Yields true only when the "ignore-error-on-migration" app setting parses as a boolean
        /// true. A missing key, unparsable text or any exception while reading the configuration
        /// leaves the result false.
        /// </summary>
        private bool GetIgnoreErrorOnMigrationSetting()
        {
            bool ignoreError = false;
            try
            {
                bool.TryParse(ConfigurationManager.AppSettings["ignore-error-on-migration"], out ignoreError);
            }
            catch (Exception)
            {
            }

            return ignoreError;
        }

        /// <summary>
        /// Applies the single step for schemaVersion within the open transaction. Returning false
        /// tells MigrateSchema to skip the versions after it.
        /// </summary>
        public abstract bool ApplyMigration(ISQLiteTransaction transaction, int schemaVersion);
    }
}
