using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync.Extensions;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync {
    /// <summary>
    /// Base class for a sync run. Run wraps OnRun with cleanup, the completion event, optional
    /// timing stats and a restart of session tracking.
    /// </summary>
    public abstract class SessionSyncEvaluator<TSessionSyncState> : Evvefen.StripLib.Sync.ISessionSyncInformation {

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sync keys must be exactly this many bytes; the same constant is also the upper limit for
        /// max_schema in AttachCodebookMetadata.
        /// </summary>
        public const int BlobLiternalByteLength = 32;

        protected IApplicationContext applicationContext;
        protected ISQLCipherContext databaseContext;
        protected ICancellationService cancellationService;

        public string DetailedErrorMessage { get; set; }

        /// <summary>
        /// Called to initiate a synchronization request typically this is in a separate thread from
        /// the UI thread
        /// </summary>
        /// <param name="reporter">IProgressReporter to communicate to caller information about progress of the synchronization.</param>
        /// <returns>SessionSyncResultCode.Success on success or none zero return enum value on an error</returns>
        public virtual SessionSyncResultCode Run(IProgressReporter reporter) {
            // If the commit before StartNew throws, stopWatch has not been started, and the finally
            // block stops an idle stopwatch.
            Stopwatch stopWatch = new Stopwatch();
            SessionSyncResultCode retVal = SessionSyncResultCode.Success;
            try {
                // make sure we commit open transactions, rolling back no-op transactions
                // otherwise the PRAGMA statements used by sync engine attach will fail.
                DefaultUnitOfWork.Instance.Commit().GetAwaiter().GetResult();

                stopWatch = Stopwatch.StartNew();
                retVal = OnRun(reporter);
            } finally {
                // Cleanup runs before completion is reported, whether OnRun returned or threw.
                OnCleanup();
                stopWatch.Stop();

                // A cancelled run is reported as Cancel even when OnRun returned Success.
                if (retVal == SessionSyncResultCode.Success && !Stopped) {
                    reporter.RaiseComplete(new SyncResult(SyncResultType.Success), this);

                    TimeSpan elapsedTimeTaken = stopWatch.Elapsed;
                    logger.Info($"Sync completed successfully in {elapsedTimeTaken}");

                    if(ShouldReportSync()) {
                        logger.Debug("Reporting payload...");
                        var payloadExtras = new List<PayloadExtra> {
                                new PayloadExtra { Key = "ms", Value = elapsedTimeTaken.TotalMilliseconds.ToString() },
                                new PayloadExtra { Key = "op", Value = SyncOperation.GetOperationNameForStat() },
                                new PayloadExtra { Key = "st", Value = SyncServiceType.GetServiceTypeForStat() }
                        };

                        var syncContext = GetSyncContext();
                        if(syncContext != null && syncContext.FirstSyncWithThisRemote) {
                            payloadExtras.Add(new PayloadExtra { Key = "fst_tm_sync", Value = 1 });
                        }

                        StatsService.RecordEvent(StatsEventPayloadAction.SyncCompletedTimespan, payloadExtras);
                    }
                } else {
                    if(Stopped) {
                        reporter.RaiseComplete(new SyncResult(SyncResultType.Cancel), this);
                    } else {
                        // If all else... remap the ResultCode to the error message
                        var detailedMessage = string.IsNullOrEmpty(DetailedErrorMessage) ? retVal.ToLocalizedString() : DetailedErrorMessage;

                        PublishError(detailedMessage);
                        reporter.RaiseComplete(new SyncResult(SyncResultType.Error, Maybe<string>.Just(detailedMessage)), this);
                    }
                }

                // Session tracking is restarted on every exit path, including errors and
                // cancellation.
                databaseContext.StartSessionTracking();
            }

            return retVal;
        }

        /// <summary>
        /// Returns true if metadata about a sync should be reported
        /// </summary>
        /// <returns></returns>
        protected virtual bool ShouldReportSync() {
            var context = GetSyncContext();

            // Stats are sent only when the remote supports them and at least one change set moved
            // in either direction.
            return context != null && context.StatReportingSupported && (context.RemoteChangesetsApplied > 0 || context.LocalChangesetsTransferredToRemote > 0);
        }

        /// <summary>
        /// Performs implementation specific run logic
        /// </summary>
        /// <param name="reporter"></param>
        /// <returns></returns>
        public abstract SessionSyncResultCode OnRun(IProgressReporter reporter);

        /// <summary>
        /// Called when the evaluator is done executing. Should clean up any tempoary files etc.
        /// </summary>
        /// <returns></returns>
        public abstract void OnCleanup();

        /// <summary>
        /// The requested sync operation, e.g.; Send or Get
        /// </summary>
        /// <returns></returns>
        public abstract SyncOperation SyncOperation { get; }

        /// <summary>
        /// The type of sync service used
        /// </summary>
        /// <returns></returns>
        public abstract SyncServiceType SyncServiceType { get; }

        /// <summary>
        /// Returns a SessionSyncContext object.
        /// </summary>
        /// <returns></returns>
        public abstract SessionSyncContext GetSyncContext();

        /// <summary>
        /// Executes an action and maps its result to the next session state
        /// </summary>
        public abstract TSessionSyncState ExecuteEvent<T>(Func<Either<Error, T>> action, Func<T, TSessionSyncState> successAction);

        /// <summary>
        /// Event raised when progress updates are available.
        /// </summary>
        public event ProgressHandler OnProgress;

        /// <summary>
        /// Event raised when an error occurs
        /// </summary>
        public event ErrorOccurredHandler ErrorOccurred;

        /// <summary>
        /// cancellationService is not null-checked, but Stop and Stopped need it.
        /// </summary>
        protected SessionSyncEvaluator(IApplicationContext applicationContext, ISQLCipherContext databaseContext, ICancellationService cancellationService) {
            if (applicationContext == null)
                throw new ArgumentNullException("applicationContext");
            if (databaseContext == null)
                throw new ArgumentNullException("databaseContext");

            this.applicationContext = applicationContext;
            this.databaseContext = databaseContext;
            this.cancellationService = cancellationService;
        }

        public void Stop() {
            cancellationService.Cancel();
        }

        /// <summary>
        /// Creates the codebook metadata file that is used when allowing new codebook vaults to add sync support to a vault that
        /// was not created for sync.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="syncContext"></param>
        /// <returns></returns>
        protected virtual Guid CreateCodebookMetadata(string path, SessionSyncContext syncContext) {
            Guid uuid = Guid.NewGuid();
            // The key has to be formatted before the metadata file is created, because the file is
            // encrypted with it.
            syncContext.BlobLiteralSyncKey = FormatBlobLiteralKey(applicationContext.SyncKeyValue);
            applicationContext.CreateCodebookMetadata(path, syncContext.BlobLiteralSyncKey, uuid);
            return uuid;
        }

        protected virtual Either<SessionSyncResultCode, string> AttachCodebookMetadata(string metadataFilePath, IApplicationContext applicationContext, ISQLCipherContext sqlcipherContext, SessionSyncContext syncContext) {
            IDataReader reader = null;
            try {
                if(String.IsNullOrEmpty(syncContext.BlobLiteralSyncKey)) {
                    syncContext.BlobLiteralSyncKey = FormatBlobLiteralKey(applicationContext.SyncKeyValue);
                }

                string uuid = "";

                // The key is passed as a hex blob literal, so SQLCipher uses the raw key bytes and
                // skips key derivation.
                sqlcipherContext.ExecuteStatement("ATTACH DATABASE ? as ? KEY ?;", metadataFilePath, DatabaseAlias.Metadata, syncContext.BlobLiteralSyncKey);
                reader = sqlcipherContext.QueryReader("SELECT uuid, max_schema FROM " + DatabaseAlias.Metadata + ".identifier;");
                if(reader != null) {
                    // Only the first identifier row is read; an empty table counts as a missing
                    // uuid.
                    if (!reader.Read()) {
                        return new Either<SessionSyncResultCode, string>(SessionSyncResultCode.NoUuidError);
                    }

                    try {
                        uuid = reader.GetString(0);
                    }
                    catch (Exception) {
                        return new Either<SessionSyncResultCode, string>(SessionSyncResultCode.NoUuidError);
                    }

                    if (String.IsNullOrEmpty(uuid)) {
                        return new Either<SessionSyncResultCode, string>(SessionSyncResultCode.NoUuidError);
                    }

                    // only do the schema check if the uuid is okay
                    if (reader.GetInt32(1) > BlobLiternalByteLength) {
                        return new Either<SessionSyncResultCode, string>(SessionSyncResultCode.SchemaMismatchError);
                    }
                }

                Log("Attached " + metadataFilePath);
                return new Either<SessionSyncResultCode, string>(uuid);
            }
            catch(Exception e) {
                logger.Error(e, "Failed to attach codebook metadata file");
                return new Either<SessionSyncResultCode, string>(SessionSyncResultCode.AuthenticationError);
            } finally {
                if(reader != null) {
                    reader.Close();
                }
            }
        }

        protected virtual Either<Error, long> ApplyChangeset(string changesetFilePath, SessionSyncContext syncContext) {
            return this.ApplyChangeset(changesetFilePath, syncContext, this.databaseContext, Maybe<ConflictAuthority>.Nothing());
        }

        protected virtual Either<Error, long> ApplyChangeset(string changesetFilePath, SessionSyncContext syncContext, ISQLCipherContext sqlcipherContext, Maybe<ConflictAuthority> conflictAuthority) {
            Log("Attaching database file to apply changesets [file=" + changesetFilePath + "]");

            bool changesetAttached = false;
            try {
                // PRAGMA jounral_mode= cannot be set inside of a transaction, so
                // we have to force the database open, which will automatically perform
                // the schema upgrade for us. Use the versioned context here, since we
                // need to run and applyMigration callbacks in ChangesetsOutput.
                var changesets = new SQLCipherContext(changesetFilePath, syncContext.BlobLiteralSyncKey);

                changesets.Open();
                changesets.MigrateSchemaIfNeeded((x) => new ChangesetsOutput(x));
                changesets.Close();

                // now attach, begin transaction, call session_apply
                string attachCommand = "ATTACH DATABASE ? as ? KEY ?;";

                sqlcipherContext.ExecuteStatement(attachCommand, changesetFilePath, DatabaseAlias.Changeset, syncContext.BlobLiteralSyncKey);
                changesetAttached = true;
                sqlcipherContext.ExecuteStatement("BEGIN TRANSACTION;");

                // The count is of distinct csn values, so a change set split into several chunks
                // counts once; 0 is possible for an empty queue.
                var csnScalar = sqlcipherContext.QueryScalar<long>("SELECT COUNT(DISTINCT csn) FROM " + DatabaseAlias.Changeset + ".changeset_queue;");
                // Without a conflict authority, session_apply gets only the alias and uses its
                // default conflict handling.
                var sessionApplyCommand = (conflictAuthority.HasValue() ? String.Format("SELECT session_apply('{0}', {1});", DatabaseAlias.Changeset, conflictAuthority.Value.GetSessionExtensionValue()) : "SELECT session_apply('" + DatabaseAlias.Changeset + "');");
                sqlcipherContext.ExecuteStatement(sessionApplyCommand);

                sqlcipherContext.ExecuteStatement("COMMIT TRANSACTION;");

                sqlcipherContext.DetachDatabase(DatabaseAlias.Changeset);
                changesetAttached = false;
                Log(String.Format("Applied changesets from database file [changesets={0}, file={1}]", csnScalar, changesetFilePath));
                return Result(csnScalar);
            } catch(Exception ex) {
                logger.Error(ex, "Failed to apply changeset:" + changesetFilePath);
                if(sqlcipherContext != null)
                    sqlcipherContext.ExecuteStatement("ROLLBACK TRANSACTION;");
                if(sqlcipherContext != null && changesetAttached)
                    sqlcipherContext.DetachDatabase(DatabaseAlias.Changeset);
                return Error<long>(new Error(ex.Message));
            }
        }

        public string FormatBlobLiteralKey(byte[] value) {
            if (value.Length != SessionSyncEvaluator<TSessionSyncState>.BlobLiternalByteLength) {
                throw new ArgumentException("Invalid sync key length", "value");
            }

            // For example, bytes 0A 1B ... become x'0A1B...', 64 hex digits for 32 bytes.
            return String.Format("x'{0}'", BitConverter.ToString(value).Replace("-", ""));
        }

        /// <summary>
        /// Errors, whether returned or thrown, are both raised through ErrorOccurred and then
        /// mapped to failAction's state; exceptions never escape unless a handler or failAction
        /// throws.
        /// </summary>
        protected virtual TSessionSyncState Execute<T>(
            Func<Either<Error, T>> action,
            Func<T, TSessionSyncState> successAction,
            Func<TSessionSyncState> failAction) {

            try {
                Either<Error, T> returnValue = action();
                if (returnValue.ErrorExists()) {
                    Log("An error was returned from the action, error:" + returnValue.Error.Message);
                    if (ErrorOccurred != null) {
                        ErrorOccurred(returnValue.Error.Message);
                    }

                    return failAction();
                } else {
                    return successAction(returnValue.Value);
                }
            } catch (Exception ex) {
                Log("An error occurred:{0}", ex);

                if (ErrorOccurred != null) {
                    ErrorOccurred(ex.Message);
                }

                return failAction();
            }
        }

        protected Either<Error, T> Result<T>(T item) {
            return new Either<Error, T>(item);
        }

        protected Either<Error, T> Error<T>(Error error) {
            return new Either<Error, T>(error);
        }

        protected bool Stopped { get { return cancellationService.IsCancelled(); } }

        protected virtual void PublishProgress(int percent, string message, params object[] args) {
            if (OnProgress != null) {
                OnProgress(percent, string.Format(message, args));
            }
        }

        protected virtual void PublishError(string message) {
            if(ErrorOccurred != null) {
                ErrorOccurred(message);
            }
        }

        protected virtual void Log(string message, params object[] args) {
            // Unlike PublishProgress, the arguments go to NLog for formatting, not to
            // string.Format.
            logger.Info(message, args);
        }
    }
}
