/*
 * Synchronizes the local encrypted SQLite database with the Codebook Cloud service by exchanging
 * changeset files. The public PerformSync runs preflight checks in a fixed order: sync delay,
 * application lock, authentication, subscription, cloned connection, sync key, user lookup and
 * remote high-water mark. It then hands the cloned context to an inner PerformSync. That method
 * prepares staging files, downloads and applies remote changesets, deduplicates, diffs against a
 * temp database when needed, pushes the staged upload, and calls itself again while the server
 * holds changes it has not applied. Instance fields carry state across that recursion, and
 * progress and results are raised as events that the constructor forwards to the application
 * context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using RestSharp;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.Extensions;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Several bool fields here are set to true and never cleared by this class: the cleanup flags,
    /// the diff flag and the conflict-retry flag. Each of those steps therefore happens at most
    /// once per service instance, across every sync that instance runs, including nested re-syncs.
    /// </summary>
    public class CodebookCloudSyncService : SyncService, ICodebookCloudSyncService
    {
        /// <summary>
        /// Used as the Name of every ChangesetRemote this class creates. Existing remotes are
        /// looked up by the cloud user's UUID, not by this name.
        /// </summary>
        public const string ChangesetRemoteName = "Codebook Cloud";
        private readonly ICodebookCloudClient codebookCloudClient;
        private readonly IMessageCoordinator messageCoordinator;
        private readonly IChangesetRemoteRepository changesetRemoteRepository;
        /// <summary>
        /// Highest CSN applied during the current fetch loop and the lower bound passed to
        /// GetChangesetsFromServer. The value -1 means nothing has been applied yet.
        /// </summary>
        private long appliedChangesetCSN = -1;
        /// <summary>
        /// CSNs left out when local queue rows are staged for upload. The list is joined into the
        /// NOT IN clause of StageLocalChangesForRemote and cleared before each re-sync.
        /// </summary>
        private readonly List<long> localCsnListToIgnore = new List<long>();
        /// <summary>
        /// ThreadLocal, so the flag records whether the calling thread took the application sync
        /// lock. The outer PerformSync finally block releases the lock only when this thread's
        /// value is true.
        /// </summary>
        private ThreadLocal<bool> syncAccessEventAcquired = new ThreadLocal<bool>(() => false);
        /// <summary>
        /// Guards PerformFirstTimeSyncDiff so the diff against the temp database runs at most once
        /// on this instance.
        /// </summary>
        private bool performedDiff = false;
        /// <summary>
        /// Set by PrepareEnvironmentForRestore and checked before a Restore operation, so local
        /// data is wiped only once even when the inner sync recurses.
        /// </summary>
        private bool localCleanupForRestorePerformed = false;
        private bool localCleanupForOverwritePerformed = false;
        private bool localCleanupForMergePerformed = false;
        /// <summary>
        /// Set by the outer PerformSync from the GetUser response before the inner PerformSync
        /// runs. The CreateUUID factories and the messaging calls read it later.
        /// </summary>
        private User codebookCloudUser;
        /// <summary>
        /// Set on the first Conflict push result, so a push conflict triggers at most one automatic
        /// re-sync on this instance.
        /// </summary>
        private bool receivedPushChangesetConflictResponse;

        /// <summary>
        /// Returned by PushChangesToServer. Ok is also the result when there was nothing to upload.
        /// </summary>
        public enum PushChangesetResult
        {
            Ok,
            Error,
            Conflict
        }

        /// <summary>
        /// Builds the file paths used during sync from the application context folders. Each member
        /// reads the folder again on every call.
        /// </summary>
        public class CodebookCloudDirectoryLocator
        {
            private readonly IApplicationContext applicationContext;

            public CodebookCloudDirectoryLocator(IApplicationContext applicationContext)
            {
                this.applicationContext = applicationContext;
            }

            public string RootDirectory => applicationContext.ApplicationCodebookCloudFolder;
            /// <summary>
            /// Fixed name, so there is only ever one staging file in the cloud folder at a time.
            /// </summary>
            public string GetStagingChangesetDatabaseFilePath() => Path.Combine(applicationContext.ApplicationCodebookCloudFolder, $"codebook-changesets-staging.db");
            /// <summary>
            /// One file per CSN. For example, csn 42 gives codebook-changesets-42.db in the cloud
            /// folder.
            /// </summary>
            public string GetNewChanagesetDatabaseFilePath(long csn) => Path.Combine(applicationContext.ApplicationCodebookCloudFolder, $"codebook-changesets-{csn}.db");
            /// <summary>
            /// Lives in the application sync folder, not in the cloud folder like the other paths.
            /// </summary>
            public string GetChangesetsDatabaseFilenamePath() => Path.Combine(applicationContext.ApplicationSyncFolder, "changesets.db");
        }

        /// <summary>
        /// Default wiring: the repository factory builds a ChangesetRemoteRepository over the
        /// application context's main connection with a system clock. The other constructor accepts
        /// any factory.
        /// </summary>
        public CodebookCloudSyncService(IApplicationContext applicationContext, ISQLCipherContext databaseContext, ICodebookCloudClient codebookCloudClient, IMessageCoordinator messageCoordinator)
            : this(applicationContext, databaseContext, codebookCloudClient, messageCoordinator, () => new ChangesetRemoteRepository(applicationContext.Connection.DatabaseConnection, new SystemClock()))
        {

        }

        /// <summary>
        /// Main constructor. It calls the repository factory once, then subscribes a forwarding
        /// handler to each of this class's own events that relays the event to applicationContext.
        /// Handlers added here sit first in each invocation list, so they run before any handler
        /// added later.
        /// </summary>
        public CodebookCloudSyncService(IApplicationContext applicationContext, ISQLCipherContext databaseContext, ICodebookCloudClient codebookCloudClient, IMessageCoordinator messageCoordinator, Func<IChangesetRemoteRepository> changesetRemoteRepositoryBuilder)
            : base(applicationContext, databaseContext)
        {
            this.codebookCloudClient = codebookCloudClient;
            this.messageCoordinator = messageCoordinator;
            // The factory is called exactly once, and the resulting repository serves every sync
            // this instance performs.
            changesetRemoteRepository = changesetRemoteRepositoryBuilder();

            // The message is logged at Info and again at Debug with a prefix. applicationContext?.
            // turns forwarding into a no-op when the context is null, but the logging still
            // happens.
            SyncRemoteServerUnavailable += (sender, message) =>
            {
                logger.Info(message);
                logger.Debug("Received SyncRemoteServerUnavailable event" + (message != null ? $":{message}" : string.Empty));
                applicationContext?.RaiseSyncServiceStatusChanged(sender, SyncServiceStatus.RemoteServerUnavailable, message);
            };

            SyncPreFlightCheckFailure += (sender, message) =>
            {
                logger.Info(message);
                logger.Debug("Received SyncPreFlightCheckFailure event" + (message != null ? $":{message}" : string.Empty));
                applicationContext?.RaiseSyncPreFlightCheckFailure(sender, message);
            };

            SyncStarted += (sender, message) =>
            {
                logger.Info(message);
                logger.Debug("Received SyncStarted event" + (message != null ? $":{message}" : string.Empty));
                applicationContext?.RaiseSyncStarted(sender, message);
            };

            SyncProgressChanged += (sender, message) =>
            {
                logger.Info(message);
                logger.Debug("Received SyncProgressChanged event" + (message != null ? $":{message}" : string.Empty));
                applicationContext?.RaiseSyncProgressChanged(sender, message);
            };

            // Shared-entry events are only logged at Debug, with the details object interpolated
            // into the text.
            SyncSharedEntriesReceived += (sender, message) =>
            {
                logger.Debug($"Received SyncSharedEntriesReceived event {message}");
                applicationContext?.RaiseSyncSharedEntriesReceived(sender, message);
            };

            SyncErrorOccurred += (sender, message) =>
            {
                logger.Info(message);
                logger.Debug("Received SyncErrorOccurred event" + (message != null ? $":{message}" : string.Empty));
                applicationContext?.RaiseSyncErrorOccurred(sender, message);
            };

            // The success args carry the configuration and result status built in
            // RaiseSyncCompleted. They are passed through unchanged.
            SyncCompleteSuccess += (sender, args) =>
            {
                logger.Debug("Received SyncCompleteSuccess event");
                applicationContext?.RaiseSyncCompleteSuccess(sender, args);
            };

            // SyncDone carries no payload. The outer PerformSync raises it from its finally block
            // after every run, whether the run succeeded, failed or exited early.
            SyncDone += (sender, arg) =>
            {
                logger.Debug("Received SyncDone event");
                applicationContext?.RaiseSyncDone(sender, arg);
            };
        }

        /// <summary>
        /// Starts a plain Sync with no conflict authority. The sender is null, so the start log
        /// reads "unknown sender".
        /// </summary>
        public override void Listen()
        {
            PerformSync(null, new SyncConfiguration
            {
                SyncOperation = SyncOperation.Sync,
                ConflictAuthority = Maybe<ConflictAuthority>.Nothing()
            });
        }

        public event EventHandler<MessageDetails> SyncRemoteServerUnavailable;
        public event EventHandler<MessageDetails> SyncPreFlightCheckFailure;
        public event EventHandler<MessageDetails> SyncStarted; 
        public event EventHandler<MessageDetails> SyncProgressChanged;
        public event EventHandler<MessageDetails> SyncErrorOccurred;
        public event EventHandler<SyncCompleteSuccessArgs> SyncCompleteSuccess;
        public event EventHandler<SharedEntryDetails> SyncSharedEntriesReceived;
        public event EventHandler SyncDone;

        public const string StripTempFilename = "strip-temp.db";

        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes. Only files strictly larger than this raise a user-visible
        /// progress message before they are uploaded or applied. The cast to long makes the
        /// multiplication use long arithmetic.
        /// </summary>
        private const long MinFileSizeForNotificationToUser = (long)1024 * 1024;
        /// <summary>
        /// Started by the outer PerformSync just before the inner call, then stopped and read after
        /// FinalizeSync. Its elapsed time goes into the completion stats as milliseconds.
        /// </summary>
        private Stopwatch syncStopwatch;

        /// <summary>
        /// Outer entry point. Each failed check raises a preflight or status event and returns.
        /// Because those returns sit inside the try, the finally block still releases the lock,
        /// closes the cloned context and raises SyncDone. Any exception, including one from the
        /// inner sync, becomes a SyncErrorOccurred event instead of escaping.
        /// </summary>
        public void PerformSync(object sender, SyncConfiguration configuration)
        {
            // Declared outside the try so the finally block can close it. It stays null when an
            // earlier check returns or cloning fails.
            ISQLCipherContext freshContext = null;

            var callingObjectName = sender == null ? "unknown sender" : sender.GetType().Name;
            logger.Info($"{configuration.SyncOperation} initiated from {callingObjectName}");
            
            try
            {           
                // Sync-delay check, done before the lock is taken. Example: allowed at 12:00 UTC
                // and the clock reads 11:59, so the run exits. At exactly 12:00 the comparison is
                // false and the sync goes ahead. FinalizeSync clears this timestamp after a
                // successful run.
                if(applicationContext.SyncAllowedUtcTimestamp != null && (DateTime)applicationContext.SyncAllowedUtcTimestamp > applicationContext.Clock.GetCurrentUtcDateTime())
                {
                    var message = $"Sync delayed, not allowed until after {((DateTime)applicationContext.SyncAllowedUtcTimestamp).ToLocalTime()}, exiting";
                    RaiseSyncPreFlightCheckFailure(message);
                    logger.Info(message);
                    return;
                }

                // The lock is taken before the remaining checks, so every later exit path goes
                // through the finally block, which releases it.
                if (AcquireApplicationSyncLock())
                {
                    syncAccessEventAcquired.Value = true;
                    logger.Debug("Acquired sync access event at beginning of sync");
                }
                else
                {
                    // Set explicitly so the finally block never releases a lock this thread did
                    // not acquire.
                    syncAccessEventAcquired.Value = false;
                    var message = "Unable to acquire sync access event, exiting";
                    RaiseSyncPreFlightCheckFailure(message);
                    logger.Info(message);
                    return;
                }

                // Checked before any server request in this method. A client that is not
                // authenticated exits as a preflight failure.
                if (!codebookCloudClient.Authenticated())
                {
                    var message = "Client not authenticated, exiting syncing";
                    logger.Info(message);
                    RaiseSyncPreFlightCheckFailure(message);
                    return;
                }

                // A null subscription status is treated the same as a subscription without cloud
                // sync.
                if (applicationContext.CurrentSubscriptionStatus == null || !applicationContext.CurrentSubscriptionStatus.IsCodebookCloudSyncAvailable())
                {
                    var message = "Valid subscription unavailable, exiting syncing";
                    logger.Info(message);
                    RaiseSyncPreFlightCheckFailure(message);
                    return;
                }

                try
                {
                    freshContext = (ISQLCipherContext)databaseContext.Clone();
                    freshContext.Open();
                    freshContext.ExecuteStatement("PRAGMA journal_mode = WAL;");
                }
                catch (Exception e)
                {
                    var message = "Failed to clone connection for sync, exiting sync";
                    logger.Error(e, message);
                    RaiseSyncPreFlightCheckFailure(message);
                    return;
                }

                // GetSyncKey reads from the service's own databaseContext, not from the clone. A
                // null key stops the sync before any user or server state is read.
                var syncKey = GetSyncKey();
                
                if (syncKey == null)
                {
                    var message = "Sync Key unavailable, stopping sync";
                    logger.Info(message);
                    RaiseSyncPreFlightCheckFailure(message);
                    return;
                }
                
                // On failure, the server's error object is passed along with the preflight failure
                // event.
                var getUserResponse = codebookCloudClient.GetUser();
                
                if (getUserResponse.Status == ResponseStatus.Failure)
                {
                    var message = "Unable to retrieve user information from Codebook Cloud";
                    logger.Info(message);
                    RaiseSyncPreFlightCheckFailure(message, getUserResponse.Error);
                    return;
                }

                this.codebookCloudUser = getUserResponse.Value;

                
                // The ChangesetRemote is found by the cloud user's UUID. When none exists, a new
                // one is saved with both CSNs at 0, which makes isFirstSync true below.
                var changesetRemote = changesetRemoteRepository.FindByUUID(this.codebookCloudUser.UserId);

                if (changesetRemote == null)
                {
                    changesetRemote = new ChangesetRemote
                    {
                        Name = ChangesetRemoteName,
                        Identifier = this.codebookCloudUser.Name,
                        CreateUUID = () => this.codebookCloudUser.UserId,
                        RemoteCSN = 0,
                        LocalCSN = 0
                    };
                    changesetRemoteRepository.Save(changesetRemote);
                }

                // RemoteCSN 0 means no server changeset has been recorded for this remote, so the
                // run is treated as a first sync.
                var isFirstSync = changesetRemote.RemoteCSN == 0 ? true : false;
                var haveKeyPair = messageCoordinator.RegisteredKeyPairExists(codebookCloudUser);
                // Counted before the high-water-mark request. It is used only in the nothing-to-do
                // shortcut below.
                var localChangeCount = GetLocalChangeCountSinceLastSync(syncKey, changesetRemote);
                
                var highWaterMarkResponse = codebookCloudClient.GetRemoteHighWaterMark();

                // High-water-mark failure. HTTP 400 is reported as the server having revoked this
                // client, and any other HTTP status as the server being unavailable. A non-HTTP
                // error is only logged. None of the three raises SyncErrorOccurred, and all return
                // before sync starts.
                if (highWaterMarkResponse.Status == ResponseStatus.Failure)
                {                   
                    logger.Error(() => highWaterMarkResponse.Error.ToString());

                    var httpError = highWaterMarkResponse.Error as HttpError;

                    if (httpError != null)
                    {
                        if (httpError.Response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        {
                            logger.Info($"Received {(int)httpError.Response.StatusCode} when requesting HWM, invoking RemoteServerRevokedClient");
                            applicationContext.RaiseSyncServiceStatusChanged(this, SyncServiceStatus.RemoteServerRevokedClient, null);
                        }
                        else
                        {
                            logger.Info($"Received {(int)httpError.Response.StatusCode} error when requesting HWM, invoking RemoteServerUnavailable");
                            applicationContext.RaiseSyncServiceStatusChanged(this, SyncServiceStatus.RemoteServerUnavailable, null);
                        }
                    }
                    return;
                }

                // Restore detection. RemoteDatabaseRestored is true only when both the server and
                // local restore timestamps exist and the server's is later. Example: server 10:00
                // and local 09:00 gives true. A null local value gives false, and FinalizeSync
                // then records the server value.
                configuration.ServerRestoredAtUtcTimestamp = highWaterMarkResponse.Value.RestoredAtUtcTimestamp;
                configuration.RemoteDatabaseRestored = configuration.ServerRestoredAtUtcTimestamp != null && applicationContext.LastRestoredAtUtcTimestamp != null &&
                                                       ((DateTime) configuration.ServerRestoredAtUtcTimestamp) > ((DateTime) applicationContext.LastRestoredAtUtcTimestamp);
                
                // Shortcut for plain Sync only. The run exits when all of these hold: not a first
                // sync, no local changes queued, a key pair exists, no messages wait, the HWM
                // equals the stored RemoteCSN, and contacts are unchanged. Example: RemoteCSN 12,
                // HWM 12 and zero local changes exits, while HWM 13 syncs. Merge, Restore and
                // Overwrite always proceed.
                if (configuration.SyncOperation == SyncOperation.Sync)
                {
                    var hwmStatus = highWaterMarkResponse.Value;
                    if (!isFirstSync && 
                        localChangeCount == 0 && 
                        haveKeyPair && 
                        !hwmStatus.MessagesExist &&
                        hwmStatus.HighWaterMark == changesetRemote.RemoteCSN &&
                        !hwmStatus.ContactsUpdated)
                    {
                        var message = "No local changes queued, no remote changes, no messages available, no contacts updated, exiting";
                        logger.Info(message);
                        RaiseSyncPreFlightCheckFailure(message);
                        return;
                    }
                }

                RaiseSyncStarted("Sync started with Codebook Cloud", $"{configuration.SyncOperation} started with Codebook Cloud on {applicationContext.Clock.GetCurrentDateTimestamp()}");
                
                // Reports the CSNs as stored before any work. FinalizeSync reports them again
                // after they have been updated.
                RaiseProgressChanged($"Local CSN: {changesetRemote.LocalCSN} Remote CSN: {changesetRemote.RemoteCSN}", "");
                
                syncStopwatch = Stopwatch.StartNew();

                // Hands over the cloned context. Everything from here on, including nested
                // re-syncs, shares this one context, which is closed only in the finally below.
                PerformSync(syncKey, configuration, changesetRemote, highWaterMarkResponse.Value, freshContext);

            }
            catch (Exception e)
            {
                var description = "An error occurred attempting to sync with Codebook Cloud";
                logger.Error(e, description);
                RaiseErrorOccurred(description, e.Message);
            }
            finally
            {
                // Releases only what this thread acquired, then resets the flag so a later run on
                // the same thread starts clean.
                if (syncAccessEventAcquired != null && syncAccessEventAcquired.Value == true)
                {
                    ReleaseApplicationSyncLock();
                    syncAccessEventAcquired.Value = false;
                    logger.Debug("Released sync access event");
                }
                freshContext?.Close();
                // Raised on every exit path, including the sync-delay exit that happens before the
                // lock is taken.
                SyncDone?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Opens changesets.db with the sync key, migrates its schema if needed, and counts
        /// distinct CSNs above the remote's LocalCSN. Example: LocalCSN 7 with queue rows at csn 7,
        /// 8, 8 and 9 gives 2, because chunks of one CSN count once.
        /// </summary>
        public virtual long GetLocalChangeCountSinceLastSync (SyncKey syncKey, ChangesetRemote changesetRemote)
        {
            var _ = applicationContext.ChangesetsFilename;
            var tmp = new SQLCipherContext(applicationContext.ChangesetsFilename, syncKey.GetBlobLiteralKey());
            tmp.Open();
            tmp.MigrateSchemaIfNeeded((x) => new ChangesetsOutput(x));
            var localChangeSince = tmp.QueryScalar<long>(@"SELECT COUNT(DISTINCT csn) FROM changeset_queue WHERE csn > ?", changesetRemote.LocalCSN);
            tmp.Close();
            return localChangeSince;
        }

        /// <summary>
        /// Virtual wrapper around the application-wide sync lock. The outer PerformSync pairs it
        /// with ReleaseApplicationSyncLock through the thread-local flag.
        /// </summary>
        public virtual bool AcquireApplicationSyncLock()
        {
            return applicationContext.RequestSyncLock();            
        }

        public virtual void ReleaseApplicationSyncLock()
        {
            applicationContext.ReleaseSyncLock();
        }

        /// <summary>
        /// Builds a repository on the service's databaseContext on each call. The key may be null,
        /// which the caller treats as a preflight failure.
        /// </summary>
        public virtual SyncKey GetSyncKey()
        {
            var syncKeyRepository = new SyncKeyRepository(databaseContext.DatabaseConnection);
            var syncKey = syncKeyRepository.GetSyncKey();
            return syncKey;
        }

        /// <summary>
        /// Inner sync on the cloned context. It prepares staging, then either pulls and applies
        /// remote changes or, for Overwrite, only initializes the key pair. It then deduplicates,
        /// diffs when needed and pushes the staged file. Finally it compares the server HWM and
        /// recurses while changes from other clients remain. Early returns skip FinalizeSync, so
        /// ChangesetRemote is not saved on those paths.
        /// </summary>
        public void PerformSync(SyncKey syncKey, SyncConfiguration configuration, ChangesetRemote changesetRemote, HighWaterMarkStatus highWaterMarkStatus, ISQLCipherContext dbContext)
        {
            // A new SyncEnvironment is built on every call, including each recursive one, so
            // per-run values such as FirstSync, the staging paths and the counters start fresh
            // each time.
            var environment = new SyncEnvironment(applicationContext, codebookCloudUser, syncKey, configuration, changesetRemote);

            // PrepareEnvironmentForSync in this class always returns true. The check only matters
            // for overriding implementations.
            if (!PrepareEnvironmentForSync(environment, dbContext))
            {
                logger.Info("Failed to prepare environment for sync, exiting");
                return;
            }

            if (environment.FirstSync)
                RaiseProgressChanged(string.Empty, Resources.FirstTimeSyncWithCodebookCloudMayTakeAFewMinutes);

            if (environment.Configuration.SyncOperation == SyncOperation.Sync ||
                environment.Configuration.SyncOperation == SyncOperation.Merge ||
                environment.Configuration.SyncOperation == SyncOperation.Restore)
            {
                var syncStatus = string.Format(Resources.ASyncOperationMayTakeSomeTimePleaseWaitTemplate, environment.Configuration.SyncOperation.ToNonLocalizedString().ToLower());
                RaiseProgressChanged(string.Empty, syncStatus);
            }

            // Overwrite skips downloading entirely. It still initializes the messaging key pair,
            // passing true where the fetch path passes false, and it does not use the list of
            // captured changesets.
            if (environment.Configuration.SyncOperation != SyncOperation.Overwrite)
            {
                if (!FetchAndApplyChangesFromServer(environment, ref highWaterMarkStatus, dbContext))
                {
                    logger.Info("Failed to apply remote changesets, exiting");
                    return;
                }
            }
            else
            {
                var capturedChangesets = new List<long>();
                var options = new SessionTrackingOptions
                {
                    DisableSyncTriggerMonitor = false,
                    RequestSyncLock = false
                };
                var result = this.messageCoordinator.InitializeKeyPair(environment.User, options, capturedChangesets, true);

                if (result != null && result.Status == ResponseStatus.Failure)
                    logger.Info("Failure to initialize key pair for messaging");
            }

            logger.Info("Performing deduplication");
            // Deduplication runs after the remote changes are applied, so duplicates arriving from
            // other clients are merged in the same run.
            PerformDeduplication(environment, dbContext);

            // The diff runs when the environment asks for temp-database diffing, or when the
            // server HWM is below the highest CSN this client has seen, for example HWM 5 against
            // 8 seen. PerformFirstTimeSyncDiff itself returns early after its first run on this
            // instance.
            if (environment.ShouldApplyToTempDatabaseForLaterDiffing() || highWaterMarkStatus.HighWaterMark < environment.MaxCSNOfSeenChangesets)
            {
                // until there's a better solution for handling databases without a migrations table and reduce
                // the amount of traffic required for each sync we need to apply changesets to a temp database and then
                // create a diff from that temp database to the local database
                logger.Info("Performing first time sync diff");
                PerformFirstTimeSyncDiff(environment, syncKey, highWaterMarkStatus.HighWaterMark, dbContext);
            }

            // Ends the applying mode that FetchAndApplyChangesFromServer started, before the
            // upload is staged and counted.
            dbContext.StopApplyingChangesets();

            // After the diff the temp database is no longer needed, so it is closed and its file
            // deleted, and the next run starts from a new file.
            environment.StripTempDatabase?.Close();
            if (applicationContext.FileSystem.FileExists(environment.StripTempFilePath))
            {
                applicationContext.FileSystem.DeleteFile(environment.StripTempFilePath);
            }

            // Counts rows in the staging file, which are chunks rather than distinct CSNs.
            // PushChangesToServer only uploads when the count is above zero.
            var tempContextForStagingDb = CreateDatabaseContextFromFileAndKey(environment.ChangesetFileToUpload, syncKey.GetBlobLiteralKey());
            tempContextForStagingDb.Open();
            var uploadCount = tempContextForStagingDb.QueryScalar<long>("select count(*) from changeset_queue;");
            logger.Info($"Queued {uploadCount} changeset(s) for upload");
            tempContextForStagingDb.Close();
            long maxCSNPushed;

            // maxCSNPushed stays -1 when nothing was uploaded or the upload failed. Otherwise it
            // is the server-assigned CSN used in the reconciliation below.
            var pushResult = PushChangesToServer(syncKey, configuration, dbContext, environment, uploadCount, out maxCSNPushed);
            if (pushResult != PushChangesetResult.Ok)
            {
                // Conflict retry. The flag limits this to one retry per instance. The retry
                // re-enters with the same HWM status, and the nested call prepares and stages
                // everything again. Every other failure returns without FinalizeSync, because
                // PushChangesToServer has already raised its events.
                if (pushResult == PushChangesetResult.Conflict && !receivedPushChangesetConflictResponse)
                {
                    this.receivedPushChangesetConflictResponse = true;
                    logger.Info("SendChangeset reported conflict, another client likely uploaded a competing consolidation changeset, attempting sync again.");
                    // Yes, reentrancy here... re-sync!
                    PerformSync(syncKey, configuration, changesetRemote, highWaterMarkStatus, dbContext);
                    return;
                }
                else
                {
                    return;
                }
            }

            // check HWM . . . if my remote csn was set to HWM + 1, then we are done, if not there are additional changes for us on the server
            var postSendHWM = codebookCloudClient.GetRemoteHighWaterMark();

            // If this request fails, reconciliation is skipped and the run goes straight to
            // FinalizeSync without this block updating RemoteCSN.
            if (postSendHWM.Status == ResponseStatus.Success)
            {
                var postSendHWMStatus = postSendHWM.Value;

                // Rows were uploaded but the server reports HWM 0. This is raised as an error and
                // the run returns before FinalizeSync.
                if (uploadCount > 0 && postSendHWMStatus.HighWaterMark == 0)
                {
                    logger.Info(Resources.PushToCodebookCloudSuccessfulButHWMReportsZeroMessage);
                    RaiseErrorOccurred(Resources.FailureOccurredDuringSyncWithCodebookCloud, Resources.PushToCodebookCloudSuccessfulButHWMReportsZeroMessage);
                    return;
                }

                // Contiguous case: nothing was pushed (-1), or the push got exactly HWM+1.
                // Example: HWM 10 and pushed 11 gives RemoteCSN 11, and a post-send HWM of 12
                // means another client followed, so the sync runs again. With -1, RemoteCSN
                // becomes 10.
                if (maxCSNPushed == -1 || (maxCSNPushed - highWaterMarkStatus.HighWaterMark) == 1)
                {
                    environment.ChangesetRemote.RemoteCSN = Math.Max(maxCSNPushed, highWaterMarkStatus.HighWaterMark);

                    if (postSendHWMStatus.HighWaterMark > environment.ChangesetRemote.RemoteCSN)
                    {
                        logger.Info("Codebook Cloud contains additional changes, performing additional sync");
                        localCsnListToIgnore.Clear();
                        PerformSync(syncKey, configuration, environment.ChangesetRemote, postSendHWMStatus, dbContext);
                    }
                }
                else
                {
                    // Gap case, for example HWM 10 but pushed 13, so CSNs 11 and 12 came from
                    // other clients. RemoteCSN stays at 10 and 13 is recorded in
                    // cc_remote_csns_pushed. GetChangesetsFromServer then passes it as the
                    // exclusion, so this client does not download its own upload while fetching 11
                    // and 12.
                    environment.ChangesetRemote.RemoteCSN = highWaterMarkStatus.HighWaterMark;
                    dbContext.ExecuteStatement("insert into cc_remote_csns_pushed (remote_csn) values(?);", maxCSNPushed);
                    logger.Info("Codebook Cloud contains additional changes, performing additional sync");
                    localCsnListToIgnore.Clear();
                    PerformSync(syncKey, configuration, environment.ChangesetRemote, postSendHWMStatus, dbContext);
                }
            }
           
            // Runs at each level of the recursion after any nested call returns. It also runs when
            // the post-send HWM request failed.
            FinalizeSync(configuration, environment);

            syncStopwatch?.Stop();

            var syncTimeSpan = syncStopwatch?.Elapsed;

            logger.Info($@"Sync completed successfully in {syncTimeSpan}");

            // Stats payload: elapsed milliseconds, operation name and service type, plus one flag
            // for each special path taken during this run.
            var payloadExtras = new List<PayloadExtra>
            {
                new PayloadExtra { Key = "ms", Value = syncTimeSpan?.TotalMilliseconds.ToString() },
                new PayloadExtra { Key = "op", Value = configuration.SyncOperation.GetOperationNameForStat() },
                new PayloadExtra { Key = "st", Value = SyncServiceType.CodebookCloud.GetServiceTypeForStat() }
            };

            if (environment.FirstSync)
            {
                payloadExtras.Add(new PayloadExtra { Key = "fst_tm_sync", Value = 1 });
            }

            if (environment.FirstChangesetIsOverwrite)
            {
                payloadExtras.Add(new PayloadExtra { Key = "fst_chg_overwrite", Value = 1 });
            }
            
            if (environment.FirstSyncAfterRefresh)
            {
                payloadExtras.Add(new PayloadExtra { Key = "snd_consol", Value = 1});
            }

            if (environment.AdditionalClientSyncAfterRefresh)
            {
                payloadExtras.Add(new PayloadExtra { Key = "rec_consol", Value = 1});
            }

            StatsService.RecordEvent(StatsEventPayloadAction.SyncCompletedTimespan, payloadExtras);

            // Completion event. Its status is SuccessNoChange only when no changeset files were
            // applied, no messages were processed and nothing was sent.
            RaiseSyncCompleted("Sync completed with Codebook Cloud", "Sync completed with Codebook Cloud on " + applicationContext.Clock.GetCurrentDateTimestamp() + ".", configuration, environment);                
        }

        /// <summary>
        /// Virtual factory for the staging database context. The caller opens and closes what it
        /// returns.
        /// </summary>
        public virtual ISQLCipherContext CreateDatabaseContextFromFileAndKey(string file, string password)
        {
            return new SQLCipherContext(file, password);
        }

        /// <summary>
        /// Persists ChangesetRemote, then sends the RemoteCSN to the server; a failed send is only
        /// logged at Debug. It clears the sync delay, and records the server restore timestamp when
        /// a restore was detected or no local value exists yet.
        /// </summary>
        public virtual void FinalizeSync(SyncConfiguration configuration, SyncEnvironment environment)
        {
            logger.Info("Finalizing sync with Codebook Cloud");
            // update the ChangesetRemote
            changesetRemoteRepository.Save(environment.ChangesetRemote);
            
            RaiseProgressChanged($"Local CSN: {environment.ChangesetRemote.LocalCSN} Remote CSN: {environment.ChangesetRemote.RemoteCSN}", "");

            var sendRemoteCSNResult = this.codebookCloudClient.SendRemoteCSN(environment.ChangesetRemote.RemoteCSN);

            if (sendRemoteCSNResult.Status == ResponseStatus.Failure)
            {
                logger.Debug("Failed to update Codebook Cloud remote CSN");
            }

            applicationContext.SyncAllowedUtcTimestamp = null;
            logger.Debug("Sync delay allowed timestamp cleared");

            if (configuration.RemoteDatabaseRestored || applicationContext.LastRestoredAtUtcTimestamp == null)
            {
                UpdateRestoredAtTimestamp(configuration);
            }
        }

        /// <summary>
        /// Stores the server value in user preferences when that service is available, and always
        /// in the application context. A null server value is stored as null.
        /// </summary>
        public virtual void UpdateRestoredAtTimestamp(SyncConfiguration configuration)
        {
            applicationContext.GetApplicationService<UserPreferences>()?.SetLastRestoredAtTimestamp(configuration.ServerRestoredAtUtcTimestamp);
            applicationContext.LastRestoredAtUtcTimestamp = configuration.ServerRestoredAtUtcTimestamp;
        }

        /// <summary>
        /// Sets LocalCSN from evvefen_sync, then uploads the staged file when it has rows.
        /// maxCSNPushed is -1 when nothing was sent or the upload failed. Otherwise it is the CSN
        /// the server assigned. An HTTP 409 returns Conflict with no error event, so the caller can
        /// retry.
        /// </summary>
        public virtual PushChangesetResult PushChangesToServer(SyncKey syncKey, SyncConfiguration configuration, ISQLCipherContext dbContext, SyncEnvironment environment, long uploadCount, out long maxCSNPushed)
        {
            logger.Debug("Entered PushChangesToServer");
            // Read before the upload decision, so LocalCSN advances even when nothing is sent.
            // IFNULL turns a missing local_queue_csn into 0. The new value is only persisted if
            // the caller reaches FinalizeSync.
            var maxCSNAfterConsolidation = dbContext.QueryScalar<long>("SELECT IFNULL(local_queue_csn, 0) FROM evvefen_sync;");
            environment.ChangesetRemote.LocalCSN = maxCSNAfterConsolidation;
            logger.Info($"Updating local CSN to {maxCSNAfterConsolidation} from local queue CSN");
            maxCSNPushed = -1;

            if (uploadCount > 0)
            {
                // The size comes from the file-system abstraction. FileInfo is used only for the
                // file name in logs and events.
                var fileSize = applicationContext.FileSystem.GetFileSize(environment.ChangesetFileToUpload);

                var fi = new FileInfo(environment.ChangesetFileToUpload);

                if (fileSize > MinFileSizeForNotificationToUser)
                {
                    RaiseProgressChanged(string.Empty, Resources.SendingLargeChangesetToCodebookCloud);
                }

                logger.Info("Sending " + fi.Name + " of size " + Displayable.GetFileSize(fileSize));

                // RaiseProgressChanged is passed as the progress callback, so upload progress
                // reaches SyncProgressChanged.
                var response = codebookCloudClient.SendChangeset(environment.ChangesetFileToUpload, environment.OverwriteOperation, environment.FirstSyncAfterRefresh, RaiseProgressChanged);

                if (response.Status == ResponseStatus.Success)
                {
                    logger.Info("Successfully uploaded changeset file " + fi.Name);
                    environment.ChangesSent = true;
                    applicationContext.RaiseSyncUploadCompleted(this, new MessageDetails("Uploaded changeset file " + fi.Name, Displayable.GetFileSize(fileSize)));
                    applicationContext.FileSystem.DeleteFile(environment.ChangesetFileToUpload);
                
                    // After an accepted refresh upload, the local restore timestamp is set to the
                    // server's, so the next run no longer detects a restore.
                    if (environment.FirstSyncAfterRefresh || environment.AdditionalClientSyncAfterRefresh)
                    {
                        applicationContext.LastRestoredAtUtcTimestamp = (DateTime)configuration.ServerRestoredAtUtcTimestamp;
                    }

                    maxCSNPushed = response.Value;
                    
                    // Queue cleanup after a successful upload. Local changeset_queue rows at or
                    // below the smallest local_csn in changeset_remotes are deleted, or every row
                    // when no remote exists. Example: remotes at local_csn 5 and 8 remove rows
                    // with csn <= 5. This step is skipped when the tracking database cannot be
                    // attached.
                    if (dbContext.AttachSessionTrackingDatabase())
                    {
                        logger.Info("Performing cleanup of changeset queue");
                        var deleteSql = @"WITH cr_csn AS (SELECT MIN(local_csn) as min_csn FROM changeset_remotes)
                                            DELETE FROM " + DatabaseAlias.Local + @".changeset_queue
                                                WHERE
                                                    (SELECT min_csn FROM cr_csn) IS NULL OR
                                                    csn <= (SELECT min_csn FROM cr_csn);";

                        dbContext.ExecuteStatement(deleteSql);
                        // The tracking info comes from the service's own databaseContext, while
                        // the vacuum runs on the cloned context.
                        dbContext.VacuumIfNecessary(Maybe<SessionSyncTrackingInfo>.Just(databaseContext.GetLocalChangesetsTrackingInfo()));
                        dbContext.DetachDatabase(DatabaseAlias.Local);
                    }
                }
                else
                {
                    // On failure maxCSNPushed stays -1, and SyncToServerFailed is raised before
                    // the status code is examined. Any non-409 HTTP error, and any non-HTTP error,
                    // also raises SyncErrorOccurred and returns Error.
                    logger.Info("Failed to send changeset to server, error:" + response.Error.Message);
                    applicationContext.RaiseSyncToServerFailed(this, new MessageDetails(Resources.ASyncErrorOccurredWithCodebookCloud, response.Error));

                    var httpError = response.Error as HttpError;

                    if(httpError != null)
                    {
                        var restResponse = httpError.Response;
                        if (restResponse != null && restResponse.StatusCode == System.Net.HttpStatusCode.Conflict)
                        {
                            return PushChangesetResult.Conflict;
                        }

                        RaiseErrorOccurred(httpError.Response.ErrorException.Message, httpError.Response.Content);
                    }
                    else
                    {
                        RaiseErrorOccurred("Unknown error occurred during upload to Codebook Cloud.", response.Error.Message);
                    }
                   
                    return PushChangesetResult.Error;
                }
            }
            return PushChangesetResult.Ok;
        }

        /// <summary>
        /// Downloads and applies server changesets in batches until the applied CSN reaches the
        /// HWM. After each batch it refreshes the HWM and writes it back through ref, so the caller
        /// works with the latest value. It then handles messaging: key-pair setup, contact key
        /// refresh and incoming messages, moving each captured session into the upload file. Last
        /// comes the merge step. It returns false only when a fetch or apply fails, and its finally
        /// closes the temp database on every path.
        /// </summary>
        public bool FetchAndApplyChangesFromServer(SyncEnvironment environment, ref HighWaterMarkStatus highWaterMarkStatus, ISQLCipherContext dbContext)
        {
            logger.Debug("Entered FetchAndApplyChangesFromServer");
            try
            {
                // HWM 0 means the server holds nothing. An HWM at or below the seen maximum means
                // nothing new. Example: seen 8 and HWM 10 fetches everything after 8.
                if (highWaterMarkStatus.HighWaterMark > 0 && 
                    highWaterMarkStatus.HighWaterMark > environment.MaxCSNOfSeenChangesets)
                {
                    // A seen maximum of 0 or less becomes -1 for the first request.
                    appliedChangesetCSN = environment.MaxCSNOfSeenChangesets > 0 ? environment.MaxCSNOfSeenChangesets : -1;

                    // Each applied file sets appliedChangesetCSN to its MaxCSN. The HWM it is
                    // compared against may grow during the loop through the refresh at the bottom.
                    while (appliedChangesetCSN < highWaterMarkStatus.HighWaterMark)
                    {
                        logger.Debug($"Requesting changes from server with HWM of {appliedChangesetCSN}");

                        var changesetFilesResponse = GetChangesetsFromServer(appliedChangesetCSN, environment.DirectoryLocator, dbContext);

                        if (changesetFilesResponse != null && changesetFilesResponse.Status == ResponseStatus.Success)
                        {
                            var changesetFiles = changesetFilesResponse.Value;

                            if (changesetFiles.Count > 0)
                            {
                                logger.Info(string.Format("Retrieved {0} changeset file(s) for processing", changesetFiles.Count));

                                for (var i = 0; i < changesetFiles.Count; i++)
                                {
                                    var changesetFile = changesetFiles[i];

                                    // Runs for the first file of every batch, not only the first
                                    // batch. It decides the restore flags, may switch to restore
                                    // preparation for an overwrite, and starts applying mode and
                                    // session tracking on the main database and, when diffing, on
                                    // a fresh temp database.
                                    if (i == 0)
                                    {
                                        if(environment.Configuration.RemoteDatabaseRestored)
                                        {
                                            // A non-consolidation first file, or a consolidation
                                            // received before the server restore time, means this
                                            // client must send the consolidation. A consolidation
                                            // received after the restore time means another client
                                            // already did. A consolidation received exactly at the
                                            // restore time sets neither flag.
                                            if(!changesetFile.IsConsolidation || changesetFile.ReceivedAt < environment.Configuration.ServerRestoredAtUtcTimestamp)
                                            {
                                                environment.FirstSyncAfterRefresh = true;
                                                logger.Info("First sync after refresh identified");
                                            }

                                            if (changesetFile.IsConsolidation && changesetFile.ReceivedAt > environment.Configuration.ServerRestoredAtUtcTimestamp)
                                            {
                                                environment.AdditionalClientSyncAfterRefresh = true;
                                                logger.Info("Additional client sync after refresh identified");
                                            }

                                            if (environment.FirstSyncAfterRefresh || environment.AdditionalClientSyncAfterRefresh)
                                            {
                                                var message = Resources.AServerSideDatabaseRefreshHasOccurredPleaseWait;
                                                RaiseProgressChanged(string.Empty, message);
                                            }
                                        }

                                        // During plain Sync, an overwrite as the first remote
                                        // changeset wipes local data through the restore
                                        // preparation before applying. The exception is when this
                                        // run has already been identified as the first sync after
                                        // a refresh.
                                        if (environment.Configuration.SyncOperation == SyncOperation.Sync && changesetFile.IsOverwrite && !environment.FirstSyncAfterRefresh)
                                        {
                                            environment.FirstChangesetIsOverwrite = true;
                                            logger.Info("First remote changeset is an overwrite, preparing local environment for restore");
                                            PrepareEnvironmentForRestore(environment, dbContext);
                                        }

                                        dbContext.StartApplyingChangesets();
                                        dbContext.StartSessionTracking();

                                        if (environment.ShouldApplyToTempDatabaseForLaterDiffing())
                                        {
                                            // Created without sample data. It receives the same
                                            // files as the main database, applied without a
                                            // conflict authority, and PerformFirstTimeSyncDiff
                                            // later diffs against it.
                                            environment.StripTempDatabase = InitializeApplicationDatabase(environment.StripTempFilePath, environment.SyncKey,
                                                false);
                                            environment.StripTempDatabase.StartSessionTracking();
                                        }
                                    }

                                    var fileSize = applicationContext.FileSystem.GetFileSize(changesetFile.FilenamePath);

                                    if (fileSize > MinFileSizeForNotificationToUser)
                                    {
                                        RaiseProgressChanged(string.Empty, Resources.ApplyingLargeChangesetFromCodebookCloud);
                                    }

                                    var fi = new FileInfo(changesetFile.FilenamePath);
                                    logger.Info("Applying " + fi.Name + " of size " + Displayable.GetFileSize(fileSize) + " to main database");
                                    // Applied with the configured conflict authority. On failure
                                    // the error is raised and false returned, and the downloaded
                                    // file is not deleted.
                                    var applyResult = ApplyChangeset(changesetFile.FilenamePath, environment.SyncKey, dbContext, environment.Configuration.ConflictAuthority);

                                    if (applyResult.ErrorExists())
                                    {
                                        logger.Info("No changes applied from changeset:" + changesetFile.FilenamePath);
                                        RaiseErrorOccurred(applyResult.Error.Message, applyResult.Error.Details);
                                        return false;
                                    }

                                    if (environment.ShouldApplyToTempDatabaseForLaterDiffing())
                                    {
                                        logger.Info("Applying " + fi.Name + " of size " + Displayable.GetFileSize(fileSize) + " to temp database");
                                        var tempApplyResult = ApplyChangeset(changesetFile.FilenamePath, environment.SyncKey, environment.StripTempDatabase, Maybe<ConflictAuthority>.Nothing());

                                        if (tempApplyResult.ErrorExists())
                                        {
                                            logger.Error("Failed to apply changeset:" + changesetFile.FilenamePath + " to temporary database", tempApplyResult.Error);
                                            RaiseErrorOccurred(tempApplyResult.Error.Message, tempApplyResult.Error.Details);
                                            return false;
                                        }

                                        logger.Info($"Applied {tempApplyResult.Value} changesets to temp database");
                                    }

                                    // A file is deleted only after it was applied to every target,
                                    // and only then does appliedChangesetCSN move to its MaxCSN.
                                    applicationContext.FileSystem.DeleteFile(changesetFile.FilenamePath);

                                    appliedChangesetCSN = changesetFile.MaxCSN;
                                }

                                // Stops the tracking started for this batch's first file. The
                                // counter adds files, not CSNs.
                                dbContext.StopSessionTracking();
                                environment.ChangesetsReceived += changesetFiles.Count;
                                applicationContext.RaiseSyncDownloadCompleted(this, new MessageDetails($"Applied {changesetFiles.Count} changeset file(s) from Codebook Cloud", string.Empty));
                            }
                            else
                            {
                                // An empty batch leaves appliedChangesetCSN unchanged. The loop
                                // condition is checked again after the HWM refresh below.
                                logger.Info("No changeset files retrieved from CC server");
                            }
                        }
                        else
                        {
                           
                            var errorDescription = string.Empty;
                            if (changesetFilesResponse != null)
                            {
                                errorDescription = changesetFilesResponse.Error.Message;
                            }
                            else
                            {
                                errorDescription = Resources.FailureWhenRetrievingChangesFromCodebookCloud;
                            }

                            logger.Error("Error requesting changes from server: " + errorDescription);

                            RaiseErrorOccurred(Resources.ASyncErrorOccurredWithCodebookCloud, errorDescription);

                            return false;
                        }

                        // check highWaterMarkStatus for additional changes
                        var refreshedHighWaterMarkResult = codebookCloudClient.GetRemoteHighWaterMark();

                        // Only the ref value is replaced. The loop condition then reads the new
                        // HWM, so changesets that other clients uploaded during the download are
                        // fetched within the same call.
                        if (refreshedHighWaterMarkResult.Status == ResponseStatus.Success && highWaterMarkStatus.HighWaterMark != refreshedHighWaterMarkResult.Value.HighWaterMark)
                        {
                            logger.Info("New changesets arrived in CC during changeset retrival, requesting new changesets");
                            highWaterMarkStatus = refreshedHighWaterMarkResult.Value;
                        }
                    }
                }
                else
                {
                    logger.Info("No new changeset files available from CC server");
                }

                // Key-pair setup runs after downloading, whether or not any changesets arrived,
                // and passes false where the Overwrite path passes true.
                var capturedChangesets = new List<long>();
                var options = new SessionTrackingOptions
                {
                    DisableSyncTriggerMonitor = false,
                    RequestSyncLock = false
                };
               
                var result = this.messageCoordinator.InitializeKeyPair(environment.User, options, capturedChangesets, false);

                if (result != null && result.Status == ResponseStatus.Failure)
                    logger.Info("Failure to initialize key pair for messaging");

                else
                {
                    // InitializeKeyPair fills the captured list. Its CSNs are copied into the
                    // upload file except on a first sync.
                    if (!environment.FirstSync && capturedChangesets.Count > 0)
                    {
                        logger.Debug("Moving captured changesets from InitializeKeyPair to output queue");

                        foreach (var capturedChangesetCSN in capturedChangesets)
                            MoveCapturedSessionIntoChangesetFile(dbContext, environment.SyncKey, capturedChangesetCSN, environment.ChangesetFileToUpload);
                    }

                    // If the remote HWM was updated with the contactsUpdated flag, refresh public keys
                    if (highWaterMarkStatus.ContactsUpdated)
                    {
                        logger.Info("Updated keys detected, preparing refresh");
                        // A returned CSN is moved into the upload file. The server flag is cleared
                        // after any successful refresh, even one without a CSN, and a failed clear
                        // is only logged.
                        var refreshResult = messageCoordinator.RefreshPublicKeys(codebookCloudClient);
                        if (refreshResult.Status == ResponseStatus.Success)
                        {
                            if (refreshResult.Value.HasValue())
                            {
                                logger.Debug("Refresh contact successful");
                                var capturedChangesetCSN = refreshResult.Value.Value;
                                MoveCapturedSessionIntoChangesetFile(dbContext, environment.SyncKey, capturedChangesetCSN, environment.ChangesetFileToUpload);
                            }

                            // Clear contactsUpdated after updating contacts
                            var deleteContactsUpdatedRequest = this.codebookCloudClient.DeleteContactsUpdated();
                            if (deleteContactsUpdatedRequest.Status == ResponseStatus.Failure)
                            {
                                this.logger.Error($"Failure to send delete contacts updated {deleteContactsUpdatedRequest.Error}");
                            }
                        }
                    }

                    // Messages are fetched only when no local contacts are pending. Otherwise they
                    // are left on the server and only a Debug line is written.
                    var pendingContactsExist = messageCoordinator.HasPendingContacts();

                    if (highWaterMarkStatus.MessagesExist && pendingContactsExist)
                        logger.Debug("Remote messages exist, but local contacts are pending, not processing messsages");

                    if (highWaterMarkStatus.MessagesExist && !pendingContactsExist)
                    {
                        logger.Debug("Checking for remote messages");
                        // Each shared-entry detail delivered during retrieval is raised as
                        // SyncSharedEntriesReceived. The returned CSNs are counted as messages and
                        // moved into the upload file.
                        var messageResult = messageCoordinator.GetMessages(environment.User, options, details => SyncSharedEntriesReceived?.Invoke(this, details));

                        if (messageResult.Status == ResponseStatus.Failure)
                        {
                            logger.Error("Failure getting messages: " + messageResult.Error.Message);
                        }
                        else
                        {
                            environment.MessagesReceived += messageResult.Value.Count;
                            foreach (var capturedChangesetCSN in messageResult.Value)
                                MoveCapturedSessionIntoChangesetFile(dbContext, environment.SyncKey, capturedChangesetCSN, environment.ChangesetFileToUpload);
                        }
                    }
                }

                if (environment.MergeOperation && applicationContext.FileSystem.FileExists(environment.MergeChangesetDatabaseFile))
                {
                    // A restore has taken place, prepared a diff of the local database content converted to changesets
                    // (stored in the merge changeset database file). A session was started during restore preparation.
                    // We want to generate a diff between the restored database and the contents of the local database but
                    // not include the restored database content in the diff. So, we end the session and use that changeset to ignore
                    // any changes already seen in the following operations (apply the changeset that is the merge down to our local database
                    // end the session which will generate a diff of the actual local database changes made as a result of the restore)
                    dbContext.StartSessionTracking();
                    dbContext.ExecuteNonQuery("DELETE FROM tombstone_deletes;");   // clear any tombstone deletes from restore
                    // The CSN of this first session, if there is one, covers only the clearing of
                    // tombstone_deletes and is queued for upload before the merge file is applied.
                    var mergeCsn = dbContext.StopSessionTracking();

                    if (mergeCsn.HasValue())
                    {
                        MoveCapturedSessionIntoChangesetFile(dbContext, environment.SyncKey, mergeCsn.Value, environment.ChangesetFileToUpload);
                    }

                    // The second session captures exactly what applying the merge file changed.
                    // The merge file is deleted only when that CSN was copied into the upload
                    // file, and tracking is restarted afterwards.
                    dbContext.StartSessionTracking();
                    ApplyChangeset(environment.MergeChangesetDatabaseFile, environment.SyncKey, dbContext,  environment.Configuration.ConflictAuthority);
                    var actualMergeCsn = dbContext.StopSessionTracking();

                    if (actualMergeCsn.HasValue())
                    {
                        logger.Info("Diff was generated from local database converted to changeset diffed against local database generated from restore");
                        // Move captured session CSN into changesets file for later push, continue session tracking to catch subsequent changes
                        if (MoveCapturedSessionIntoChangesetFile(dbContext, environment.SyncKey, actualMergeCsn.Value, environment.ChangesetFileToUpload).Item1)
                        {
                            applicationContext.FileSystem.DeleteFile(environment.MergeChangesetDatabaseFile);
                        }
                    }

                    dbContext.StartSessionTracking();
                }

                // Reached after messaging even if key-pair setup failed. Messaging failures are
                // logged and do not fail the sync.
                return true;
            }
            finally
            {
                environment.StripTempDatabase?.Close();
            }
        }

        /// <summary>
        /// Deletes the previous staging and merge files and makes sure the upload database exists.
        /// It then applies the one-time cleanup for Restore, Overwrite or Merge, and for a regular
        /// sync stages queued local changes newer than LocalCSN.
        /// </summary>
        public virtual bool PrepareEnvironmentForSync(SyncEnvironment environment, ISQLCipherContext dbContext)
        {
            logger.Debug("Entered PrepareEnvironmentForSync");
            logger.Info($"Preparing environment for {environment.Configuration.SyncOperation.ToNonLocalizedString().ToLower()}");

            // delete changeset to upload file if it exists
            if (applicationContext.FileSystem.FileExists(environment.ChangesetFileToUpload))
                applicationContext.FileSystem.DeleteFile(environment.ChangesetFileToUpload);

            if (applicationContext.FileSystem.FileExists(environment.MergeChangesetDatabaseFile))
                applicationContext.FileSystem.DeleteFile(environment.MergeChangesetDatabaseFile);
            
            // ensure that changeset database is available
            InitializeChangesetsDatabase(environment.ChangesetFileToUpload, environment.SyncKey).Close();
            
            // if the first sync, delete any old temp files which should not be there, but may be if last sync terminated unexpectedly
            if (environment.FirstSync && applicationContext.FileSystem.FileExists(environment.StripTempFilePath))
                applicationContext.FileSystem.DeleteFile(environment.StripTempFilePath);

            // Remove changeset remotes to ensure local database is caught up with latest changes
            if (environment.RestoreOperation && !localCleanupForRestorePerformed)
            {
                PrepareEnvironmentForRestore(environment, dbContext);
            }
            
            // Overwrite resets the remotes and deletes changesets.db, then closes and removes any
            // temp database. The flag makes this happen once per instance.
            if (environment.OverwriteOperation && !localCleanupForOverwritePerformed)
            {
                PerformLocalCleanupForOverwrite(environment, dbContext);

                environment.StripTempDatabase?.Close();
                if (applicationContext.FileSystem.FileExists(environment.StripTempFilePath))
                {
                    applicationContext.FileSystem.DeleteFile(environment.StripTempFilePath);
                }

                localCleanupForOverwritePerformed = true;
            }
            
            // Merge stops tracking, creates the merge file and resets the remotes to zero CSNs. It
            // then exports the whole local database as changesets into the merge file and wipes
            // local data through the restore cleanup; the export must finish before the wipe. The
            // merge file is applied again later, in FetchAndApplyChangesFromServer.
            if (environment.MergeOperation && !localCleanupForMergePerformed)
            {
                dbContext.StopSessionTracking();

                InitializeChangesetsDatabase(environment.MergeChangesetDatabaseFile, environment.SyncKey).Close();

                // Convert local database content to a changeset used to determine what has already been processed
                // Remove all existing changeset remotes effectively putting it in the same state as if just reset
                changesetRemoteRepository.DeleteAll();
                environment.ChangesetRemote = new ChangesetRemote
                {
                    Name = ChangesetRemoteName,
                    Identifier = environment.User.Name,
                    CreateUUID = () => environment.User.UserId,
                    RemoteCSN = 0,
                    LocalCSN = 0
                };
                changesetRemoteRepository.Save(environment.ChangesetRemote);

                // This leverages session tracking to generate a changeset of the local database which removes
                // duplicate records and then is used to figure out what local changes have not been seen
                ConvertLocalDatabaseToChangeset(environment.DirectoryLocator, environment.SyncKey, environment.MergeChangesetDatabaseFile, dbContext);

                // This cleans up the queue so that we don't get overwhelmed retrieving and processing old changesets with the local converted to
                // changeset content being used to determine what has already been seen allowing us to only merge in changes that happened after
                // the restore
                PerformLocalCleanupForRestore(environment.ChangesetRemote, environment.MaxCSNOfSeenChangesets, dbContext);

                localCleanupForMergePerformed = true;

                // Clearing the conflict authority makes the downloads in this merge apply without
                // one.
                environment.Configuration.ConflictAuthority = Maybe<ConflictAuthority>.Nothing();
            }
            
            // Regular sync only. The count uses the same query as
            // GetLocalChangeCountSinceLastSync, and staging happens only when at least one CSN is
            // newer than LocalCSN.
            if (!environment.FirstSync && !environment.RestoreOperation && !environment.MergeOperation)
            {
                var _ = applicationContext.ChangesetsFilename;
                var tmp = new SQLCipherContext(applicationContext.ChangesetsFilename, environment.SyncKey.GetBlobLiteralKey());
                tmp.Open();
                tmp.MigrateSchemaIfNeeded((x) => new ChangesetsOutput(x));
                var localChangeSince = tmp.QueryScalar<long>(@"SELECT COUNT(DISTINCT csn) FROM changeset_queue WHERE csn > ?", environment.ChangesetRemote.LocalCSN);
                tmp.Close();

                if (localChangeSince == 0)
                {
                    logger.Debug("No local changes queued");
                    RaiseProgressChanged("No local changes queued", string.Empty);
                }
                else
                {
                    logger.Trace($"{localChangeSince} local changesets queued since last sync in {applicationContext.ChangesetsFilename}");
                    StageLocalChangesForRemote(environment.ChangesetFileToUpload, environment.SyncKey, environment.ChangesetRemote.LocalCSN, dbContext);
                }
            }

            return true;
        }

        /// <summary>
        /// Used by the Restore operation and when an overwrite is the first remote changeset. It
        /// stops tracking, replaces every changeset remote with one at zero CSNs, wipes local user
        /// data and marks the restore cleanup as done.
        /// </summary>
        private void PrepareEnvironmentForRestore(SyncEnvironment environment, ISQLCipherContext dbContext)
        {
            dbContext.StopSessionTracking();
            
            changesetRemoteRepository.DeleteAll();
            environment.ChangesetRemote = new ChangesetRemote
            {
                Name = ChangesetRemoteName,
                Identifier = environment.User.Name,
                CreateUUID = () => environment.User.UserId,
                RemoteCSN = 0,
                LocalCSN = 0
            };
            changesetRemoteRepository.Save(environment.ChangesetRemote);
            
            PerformLocalCleanupForRestore(environment.ChangesetRemote, environment.MaxCSNOfSeenChangesets, dbContext);

            localCleanupForRestorePerformed = true;
        }

        /// <summary>
        /// Opens, and creates if needed, an application-schema database at the path with the sync
        /// key. The caller owns the returned context and must close it.
        /// </summary>
        public virtual ISQLCipherContext InitializeApplicationDatabase(string filePath, SyncKey syncKey, bool includeSampleData)
        {
            var temp = new SQLCipherContext(filePath, syncKey.GetBlobLiteralKey());
            temp.Open();
            temp.MigrateSchemaIfNeeded((x) => new ApplicationSchemaManager(applicationContext, x, includeSampleData));
            return temp;
        }

        /// <summary>
        /// Same as InitializeApplicationDatabase, but with the changesets schema. The caller closes
        /// the returned context.
        /// </summary>
        public virtual ISQLCipherContext InitializeChangesetsDatabase(string changesetFileToUpload, SyncKey syncKey)
        {
            var changesetsOutput = new SQLCipherContext(changesetFileToUpload, syncKey.GetBlobLiteralKey());
            changesetsOutput.Open();
            changesetsOutput.MigrateSchemaIfNeeded((x) => new ChangesetsOutput(x));
            return changesetsOutput;
        }

        /// <summary>
        /// The value from cc_remote_csns_pushed is passed as the exclusion, so files this client
        /// uploaded across a CSN gap are not downloaded again. Downloaded files are written to the
        /// cloud root folder.
        /// </summary>
        public virtual Response<List<ChangesetFile>> GetChangesetsFromServer(long maxCSNOfSeenChangesets, CodebookCloudDirectoryLocator directoryLocator, ISQLCipherContext dbContext)
        {
            var unwantedCSNs = dbContext.QueryScalar<string>("select remote_csn from cc_remote_csns_pushed;");

            logger.Debug($"Requesting changesets from CC max csn:{maxCSNOfSeenChangesets} exclusion csn:{unwantedCSNs}");

            return codebookCloudClient.GetChanges(maxCSNOfSeenChangesets, unwantedCSNs, directoryLocator.RootDirectory, RaiseProgressChanged);
        }

        /// <summary>
        /// Local cleanup that is performed when a download of all changes makes sense for the environment. So, it
        /// is also the same local cleanup as restore.
        /// </summary>
        /// <param name="environment"></param>
        /// <param name="dbContext"></param>
        public virtual void PerformLocalCleanupForOverwrite(SyncEnvironment environment, ISQLCipherContext dbContext)
        {
            // The finally block only logs completion. Exceptions still propagate to
            // PrepareEnvironmentForSync.
            try
            {
                // Always stop session tracking to ensure that no in progress sessions are disrupted
                dbContext.StopSessionTracking();

                // The rows are deleted with SQL on the clone, and the fresh remote is saved
                // through the repository, which uses the application connection.
                DeleteAllChangesetRemotes(dbContext);
                environment.ChangesetRemote = new ChangesetRemote
                {
                    Name = ChangesetRemoteName,
                    Identifier = environment.User.Name,
                    CreateUUID = () => environment.User.UserId,
                    RemoteCSN = 0,
                    LocalCSN = 0
                };
                changesetRemoteRepository.Save(environment.ChangesetRemote);
                // changesets.db is detached from both the service's context and the sync clone, so
                // neither connection has it attached when it is deleted.
                if (applicationContext.FileSystem.FileExists(applicationContext.ChangesetsFilename))
                {
                    DetachDatabaseIfAttached(databaseContext, applicationContext.ChangesetsFilename);
                    DetachDatabaseIfAttached(dbContext, applicationContext.ChangesetsFilename);
                    applicationContext.FileSystem.DeleteFile(applicationContext.ChangesetsFilename);
                    logger.Info("Deleted changesets.db");
                }              
            }
            finally
            {
                logger.Info("Completed local cleanup for overwrite");
            }
        }

        /// <summary>
        /// Resets both CSNs on the passed remote object, which is not saved here. It then stops
        /// tracking and wipes user data. A failed wipe is raised as an error event but not thrown.
        /// </summary>
        public virtual void PerformLocalCleanupForRestore(ChangesetRemote remote, long maxCSNOfSeenChangesets, ISQLCipherContext dbContext)
        {
            try
            {
                maxCSNOfSeenChangesets = 0;
                remote.LocalCSN = 0;
                remote.RemoteCSN = 0;

                // Always stop session tracking to ensure that no in progress sessions are disrupted
                dbContext.StopSessionTracking();

                if (!DeleteAllUserDataAndChangesetQueueItems(dbContext))
                {
                    RaiseErrorOccurred("Failed to delete local user data", string.Empty);
                }
            }
            finally
            {
                logger.Info("Completed local cleanup for restore");
            }
        }

        /// <summary>
        /// Finds the alias whose filename matches by ordinal comparison and detaches it.
        /// SingleOrDefault throws if two aliases point at the same file.
        /// </summary>
        private void DetachDatabaseIfAttached(ISQLCipherContext context, string filename)
        {
            var dbAlias = context.GetDatabaseList().Where(x => string.CompareOrdinal(x.Filename, filename) == 0).Select(x => x.Alias).SingleOrDefault();
            if (!string.IsNullOrEmpty(dbAlias))
            {
                context.DetachDatabase(dbAlias);
            }
        }

        private void DeleteAllChangesetRemotes(ISQLCipherContext dbContext)
        {
            logger.Info("Deleting all changeset remotes");

            var deleteChangesetRemoteLocalSql = @"DELETE FROM changeset_remotes;";
            dbContext.ExecuteNonQuery(deleteChangesetRemoteLocalSql);
        }

        /// <summary>
        /// Clears every user-data and messaging table through one RunInTransaction call. It then
        /// purges the local changeset queue with the same smallest-local_csn rule used after a
        /// push, vacuums and detaches the Local alias. The return value reflects the transaction's
        /// result.
        /// </summary>
        private bool DeleteAllUserDataAndChangesetQueueItems(ISQLCipherContext dbContext)
        {
            logger.Info("Deleting all user data and changeset queue data");
            
            var userDataDeletionAndPurgeSucceeded = false;
            
            var deletionSucceeded = dbContext.RunInTransaction(t =>
            {
                logger.Debug("Deleting contents from categories");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM categories;");

                logger.Debug("Deleting contents from entries");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM entries;");

                logger.Debug("Deleting contents from fields");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM fields;");

                logger.Debug("Deleting contents from types");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM types;");

                logger.Debug("Deleting contents from tags");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM tags;");

                logger.Debug("Deleting contents from entries_tags");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM entries_tags;");

                logger.Debug("Deleting contents from attachments");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM attachments;");

                logger.Debug("Deleting contents from thumbnails");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM thumbnails;");

                logger.Debug("Deleting contents from binaries");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM binaries;");

                logger.Debug("Deleting contents from tombstone_deletes");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM tombstone_deletes;");

                logger.Debug("Deleting contents from private_keys");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM private_keys;");

                logger.Debug("Deleting contents from cc_remote_csns_pushed");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM cc_remote_csns_pushed;");

                logger.Debug("Deleting contents from user_keys");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM user_keys;");

                logger.Debug("Deleting contents from messages_log");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM messages_log;");
            });

            // Attaches on dbContext when it is not already attached there. Afterwards
            // the Local alias is detached unconditionally.
            if (!dbContext.IsSessionTrackingDatabaseAttached())
            {
                dbContext.AttachSessionTrackingDatabase();
            }

            // Rows at or below the smallest local_csn across remotes are removed. With no remote
            // rows at all, every queue row is removed.
            var deleteChangesetQueueLocalSql = @"WITH cr_csn AS (SELECT MIN(local_csn) as min_csn FROM changeset_remotes)
                                            DELETE FROM " + DatabaseAlias.Local + @".changeset_queue
                                                WHERE
                                                    (SELECT min_csn FROM cr_csn) IS NULL OR
                                                    csn <= (SELECT min_csn FROM cr_csn);";
            dbContext.ExecuteStatement(deleteChangesetQueueLocalSql);

            dbContext.VacuumIfNecessary(Maybe<SessionSyncTrackingInfo>.Just(dbContext.GetLocalChangesetsTrackingInfo()));
            dbContext.DetachDatabase(DatabaseAlias.Local);

            userDataDeletionAndPurgeSucceeded = true;
            
            return deletionSucceeded && userDataDeletionAndPurgeSucceeded;
        }

        /// <summary>
        /// Merges duplicate types and categories by case-insensitive name under session tracking,
        /// so the merges are recorded for upload. It then purges tombstoned rows. It returns
        /// whether the dedup session was copied into the upload file, which is false on a first
        /// sync or a Merge.
        /// </summary>
        public virtual bool PerformDeduplication(SyncEnvironment environment, ISQLCipherContext dbContext)
        {
            logger.Debug("Entered PerformDeduplication");

            var syncKey = environment.SyncKey;
            var changesetFileToUpload = environment.ChangesetFileToUpload;
            var configuration = environment.Configuration;

            var changeExists = false;
            // we want to record deduplication
            dbContext.StartSessionTracking();
            var connection = dbContext.DatabaseConnection;

            var fieldTypeRepository = new FieldTypeRepository(connection);
            var categoryRepository = new CategoryRepository(connection);

            // Ordering: lowercase name, then ids beginning with zt- first, then id. Categories are
            // loaded before any type is merged.
            var categories = categoryRepository.GetAllOrderBy("LOWER(categories.name), LOWER(categories.id) LIKE 'zt-%%' DESC, categories.id");

            fieldTypeRepository.GetAllOrderBy("LOWER(types.name), LOWER(types.id) LIKE 'zt-%%' DESC, types.id").RemoveDuplicates((original, duplicate) =>
            {
                fieldTypeRepository.PerformInTransaction(t =>
                {
                    // A duplicate whose id starts with zt- is kept and the original is deleted;
                    // otherwise the duplicate is deleted. Example: original zt-a with duplicate b
                    // deletes b. Original b with duplicate zt-a also deletes b. The StartsWith
                    // check is case-sensitive, unlike the ordering.
                    var idToDelete = duplicate.id.StartsWith("zt-") ? original.id : duplicate.id;
                    var idToKeep = string.CompareOrdinal(idToDelete, duplicate.id) == 0 ? original.id : duplicate.id;

                    var result = connection.ExecuteNonQuery(t, "DELETE FROM types WHERE id = ?;", new object[] { idToDelete });
                    logger.Info($"Duplicate type identified, original id:{idToKeep}, duplicate id:{idToDelete}, delete count:{result}");
                    // Fields pointing at the deleted type are repointed in the same transaction.
                    result = connection.ExecuteNonQuery(t, "UPDATE fields SET type_id = ? WHERE type_id = ?;",
                        new object[] { idToKeep, idToDelete });
                    logger.Info($"Updated {result} fields to reference original type with id:{idToKeep}");
                });
            });

            categories.RemoveDuplicates((original, duplicate) =>
            {
                categoryRepository.PerformInTransaction(t =>
                    {
                        // Same rule as for types: an id beginning with zt- on the duplicate makes
                        // the original the one deleted.
                        var idToDelete = duplicate.id.StartsWith("zt-") ? original.id : duplicate.id;
                        var idToKeep = string.CompareOrdinal(idToDelete, duplicate.id) == 0 ? original.id : duplicate.id;

                        var result = connection.ExecuteNonQuery(t, "DELETE FROM categories WHERE id = ?;",
                            new object[] { idToDelete });
                        logger.Info($"Duplicate category identified, original id:{idToKeep}, duplicate id:{idToDelete}, delete count:{result}");
                        // Entries pointing at the deleted category are moved to the kept one
                        // within the same transaction.
                        result = connection.ExecuteNonQuery(t, "UPDATE entries SET category_id = ? WHERE category_id = ?;",
                            new object[] { idToKeep, idToDelete });
                        logger.Info($"Updated {result} entries to reference original category with id:{idToKeep}");
                });
            });

            var csnToPushAfterDedup = dbContext.StopSessionTracking();

            // Captured dedup changes are queued for upload only outside a first sync and a Merge.
            if (csnToPushAfterDedup.HasValue() && !environment.FirstSync && configuration.SyncOperation != SyncOperation.Merge)
            {
                changeExists = MoveCapturedSessionIntoChangesetFile(dbContext, syncKey, csnToPushAfterDedup.Value, changesetFileToUpload).Item1;
            }

            // Rows listed in tombstone_deletes are removed. Types, categories, binaries and
            // thumbnails are removed only while nothing references them through fields.type_id,
            // entries.category_id or attachments.attachment_id. Tracking has already stopped, so
            // these deletes are not captured for upload.
            var deleteTypesCount = dbContext.ExecuteNonQuery(@"DELETE FROM types WHERE id IN (SELECT id FROM tombstone_deletes WHERE table_name = 'types') AND id NOT IN (SELECT type_id FROM fields);");

            var deleteFieldsCount = dbContext.ExecuteNonQuery(@"DELETE from fields WHERE id IN (SELECT id FROM tombstone_deletes WHERE table_name = 'fields');");

            var deleteEntriesCount = dbContext.ExecuteNonQuery(@"DELETE from entries WHERE id IN (SELECT id FROM tombstone_deletes WHERE table_name = 'entries');");

            var deleteCategoriesCount = dbContext.ExecuteNonQuery(@"DELETE FROM categories WHERE id IN (SELECT id FROM tombstone_deletes WHERE table_name = 'categories') AND id NOT IN (SELECT category_id FROM entries);");

            var deleteBinariesCount = dbContext.ExecuteNonQuery(@"DELETE FROM binaries WHERE id in (SELECT id FROM tombstone_deletes WHERE table_name = 'binaries') AND id NOT IN (SELECT attachment_id FROM attachments);");

            var deleteThumbnailsCount = dbContext.ExecuteNonQuery(@"DELETE FROM thumbnails WHERE id in (SELECT id FROM tombstone_deletes WHERE table_name = 'thumbnails') AND id NOT IN (SELECT attachment_id FROM attachments);");

            var deleteAttachmentsCount = dbContext.ExecuteNonQuery(@"DELETE FROM attachments WHERE id in (SELECT id FROM tombstone_deletes WHERE table_name = 'attachments');");

            logger.Info(string.Format("Deleted {0} categories, {1} entries, {2} fields, {3} types, {4} attachments, {5} thumbnails, and {6} binaries based on tombstone_deletes records",
                deleteCategoriesCount, deleteEntriesCount, deleteFieldsCount, deleteTypesCount, deleteAttachmentsCount, deleteThumbnailsCount, deleteBinariesCount));

            return changeExists;
        }

        /// <summary>
        /// Attaches the local tracking database and the staging file, copies queue rows whose csn
        /// is above localCsn and not in the ignore list, then detaches both and returns the number
        /// of rows copied. Example: localCsn 7 with two chunks at csn 8 and one at csn 9 copies 3
        /// rows.
        /// </summary>
        private Response<int> StageLocalChangesForRemote(string changesetFileToUpload, SyncKey syncKey, long localCsn, ISQLCipherContext dbContext)
        {
            dbContext.AttachSessionTrackingDatabase();

            dbContext.ExecuteNonQuery("ATTACH DATABASE ? as ? KEY ?;", changesetFileToUpload, DatabaseAlias.Changeset,
                 syncKey.GetBlobLiteralKey());

            var copyChangesetQueueItemsSql = @"INSERT INTO " + DatabaseAlias.Changeset + @".changeset_queue(occurred_at, csn, chunk_index, changeset, is_inverted) 
                                                  SELECT occurred_at, csn, chunk_index, changeset, is_inverted FROM " + DatabaseAlias.Local + @".changeset_queue 
                                                  WHERE csn > ? AND csn NOT IN (" + string.Join(",", localCsnListToIgnore.ToArray()) + ");";

            var count = dbContext.ExecuteNonQuery(copyChangesetQueueItemsSql, localCsn);
            
            dbContext.DetachDatabase(DatabaseAlias.Local);

            dbContext.DetachDatabase(DatabaseAlias.Changeset);
            
            return Response<int>.Success(count);
        }

        /*
        When a first time sync is completed, we want to begin tracking changes to the local database. In order to ensure there are no local
        changes that are not tracked that need to be known by the server and other subscribers, a diff is generated between the local database
        and a temporary database which has all changesets from the server applied to it. Those diff changes represent any local changes that were
        made outside of session tracking and need to be applied as part of the consolidation of the local database.
        */
        public virtual void PerformFirstTimeSyncDiff(SyncEnvironment environment, SyncKey syncKey, long serverHwm, ISQLCipherContext dbContext)
        {
            logger.Debug("Entered PerformFirstTimeSyncDiff");
            // One-shot guard. A nested re-sync that asks for the diff again returns here.
            if (performedDiff)
            {
                logger.Info("First time diff has already occurred, exiting");
                return;
            }

            performedDiff = true;

            try
            {
                var fileToDiffAgainst = environment.StripTempFilePath;
                var changesetPath = environment.ChangesetFileToUpload;
                // Reopens or creates the temp file. If changesets were applied to it during the
                // fetch it holds the server state; otherwise it is empty and the diff covers every
                // local row. It is closed so it can be attached below.
                environment.StripTempDatabase = InitializeApplicationDatabase(environment.StripTempFilePath, environment.SyncKey, false);
                environment.StripTempDatabase.Close();

                dbContext.StartSessionTracking();

                dbContext.ExecuteNonQuery("ATTACH DATABASE ? as ? KEY ?;", fileToDiffAgainst, DatabaseAlias.Migrate, syncKey.GetBlobLiteralKey());

                // Arguments for session_diff: the attached alias first, then each tracked table
                // except tombstone_deletes, each single-quoted and comma-joined.
                var diffTables = SQLCipherContext.SessionTrackingTables.Except(new[] {"tombstone_deletes"}).ToArray().Prepend(DatabaseAlias.Migrate);
                var diffTablesString = String.Join(",", diffTables.Select(x => "'" + x + "'"));
                
                var sql = "SELECT session_diff(" + diffTablesString + ");";
                dbContext.ExecuteStatement(sql);

                // Makes sure changesets.db has its schema before StopSessionTracking writes the
                // captured session into it under the Local alias.
                var changesetsFilename = applicationContext.ChangesetsFilename;
                var changesetsContext = new SQLCipherContext(applicationContext.ChangesetsFilename, syncKey.GetBlobLiteralKey());
                changesetsContext.Open();
                changesetsContext.MigrateSchemaIfNeeded((x) => new ChangesetsOutput(x));
                changesetsContext.Close();

                var sessionTrackingInfo =
                    new SessionSyncTrackingInfo(changesetsFilename, DatabaseAlias.Local, syncKey.RawValue);
                var response = dbContext.StopSessionTracking(sessionTrackingInfo);

                var detached = dbContext.DetachDatabase(DatabaseAlias.Migrate);
                logger.Debug($"Detach database {fileToDiffAgainst} result:{detached}");

                if(response.HasValue())
                {
                    // Removed from the local queue as it is moved, so this diff exists only in the
                    // upload file.
                    MoveCapturedSessionIntoChangesetFile(dbContext, syncKey, response.Value, changesetPath, true);
                    logger.Info("First time sync changeset queued for transfer");
                }
                else
                {
                    logger.Info("No changeset generated during first time sync diff");
                }
            }
            catch (Exception e)
            {
                // Errors are raised as an event and then swallowed. The inner sync carries on and
                // still uploads whatever was staged.
                logger.Error(e, "An error occurred during first time sync");
                RaiseErrorOccurred("An error occurred during first time sync diff", e.Message);
            }
        }

        /// <summary>
        /// Copies every queue row of one CSN from the Local tracking database into the changeset
        /// file attached as Remote. Each alias is attached only if missing, and only what was
        /// attached here is detached. Returns (success, rows copied); on an exception it logs and
        /// reports success false.
        /// </summary>
        public Tuple<bool, long> MoveCapturedSessionIntoChangesetFile(ISQLCipherContext sqlcipherContext, SyncKey syncKey, long csnToMove, string changesetFilePath, bool removeChangesetFromSource = false)
        {
            long insertChangesetCount = 0;
            bool success = false;
            bool detachLocal = false;
            bool detachRemote = false;

            try
            {
                if (!sqlcipherContext.IsDatabaseAliasAttached(DatabaseAlias.Remote))
                {
                    var attachCommandText = @"ATTACH DATABASE ? as ? KEY ?;";
                    sqlcipherContext.QueryScalar(attachCommandText, changesetFilePath, DatabaseAlias.Remote, syncKey.GetBlobLiteralKey());
                    detachRemote = true;
                }

                if (!sqlcipherContext.IsDatabaseAliasAttached(DatabaseAlias.Local))
                {
                    sqlcipherContext.AttachSessionTrackingDatabase();
                    detachLocal = true;
                }

                var setChangesetQueueCsnCommandText = @"INSERT INTO " + DatabaseAlias.Remote + @".changeset_queue(occurred_at, csn, chunk_index, changeset, is_inverted) 
                                                  SELECT occurred_at, csn, chunk_index, changeset, is_inverted FROM " + DatabaseAlias.Local + @".changeset_queue 
                                                  WHERE csn = ?;";

                insertChangesetCount = sqlcipherContext.ExecuteNonQuery(setChangesetQueueCsnCommandText, csnToMove);

                if (removeChangesetFromSource)
                {
                    sqlcipherContext.ExecuteNonQuery("DELETE FROM " + DatabaseAlias.Local + ".changeset_queue WHERE csn = ?;", csnToMove);
                }

                if (detachRemote)
                {
                    sqlcipherContext.DetachDatabase(DatabaseAlias.Remote);
                }

                if (detachLocal)
                {
                    sqlcipherContext.DetachDatabase(DatabaseAlias.Local);
                }

                success = true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to move captured session into changeset file");
            }

            return new Tuple<bool, long>(success, insertChangesetCount);
        }

        /// <summary>
        /// Applies every changeset in a file to the target context inside one exclusive transaction
        /// and returns the number of distinct CSNs, or a message on failure. If an apply fails, it
        /// renumbers the file's CSNs and retries once within the same transaction, rolling back if
        /// the retry also fails.
        /// </summary>
        public virtual Either<MessageDetails, long> ApplyChangeset(string changesetFilePath, SyncKey syncKey, ISQLCipherContext sqlcipherContext, Maybe<ConflictAuthority> conflictAuthority)
        {
            bool success = false;
            var changesetFile = new FileSource(changesetFilePath);
            long csnCount = -1L;
            
            logger.Debug("Attaching " + changesetFile.Name + " file to apply changesets");

            try
            {
                // Opening the file on its own connection and migrating its schema checks that the
                // sync key opens it. Any exception here is returned as the key-mismatch message
                // before anything is attached.
                try
                {
                    var sqlCipherContext = new SQLCipherContext(changesetFilePath, syncKey.GetBlobLiteralKey());
                    sqlCipherContext.Open();
                    sqlCipherContext.MigrateSchemaIfNeeded((x) => new ChangesetsOutput(x));
                    sqlCipherContext.Close();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failure to open changeset " + changesetFilePath);
                    return new Either<MessageDetails, long>(new MessageDetails(Resources.SyncKeyMismatch, Resources.SyncKeyMismatchDescription));
                }

                var attachCommandText = @"ATTACH DATABASE ? as ? KEY ?;";
                sqlcipherContext.ExecuteStatement(attachCommandText, changesetFilePath, DatabaseAlias.Changeset, syncKey.GetBlobLiteralKey());

                logger.Debug("Attached database " + changesetFile.Name);
                var startTransactionCommandText = "BEGIN EXCLUSIVE TRANSACTION;";
                sqlcipherContext.ExecuteStatement(startTransactionCommandText);
                logger.Debug("Transaction started before applying changesets");

                // Marks that the transaction has begun, so the failure path knows a ROLLBACK is
                // needed.
                success = true;

                // Counted before applying, and this count is what a success returns.
                csnCount = sqlcipherContext.QueryScalar<long>("SELECT COUNT(DISTINCT csn) FROM " + DatabaseAlias.Changeset + ".changeset_queue;");

                // With a conflict authority, its session-extension value becomes the second
                // argument of session_apply. Without one, only the alias is passed.
                var sessionApplyCommandText = conflictAuthority.HasValue() ? 
                    String.Format("SELECT session_apply('{0}', {1});", DatabaseAlias.Changeset, conflictAuthority.Value.GetSessionExtensionValue()) : 
                    "SELECT session_apply('" + DatabaseAlias.Changeset + "');";

                sqlcipherContext.ExecuteStatement(sessionApplyCommandText);

                logger.Debug("Completed applying changesets");

                var endTransactionCommandText = "COMMIT TRANSACTION;";
                sqlcipherContext.ExecuteStatement(endTransactionCommandText);

                logger.Debug("Transaction committed after applying changesets");

                var detached = sqlcipherContext.DetachDatabase(DatabaseAlias.Changeset);

                logger.Info($"Applied {csnCount} changeset(s) from {changesetFile.Name}");
                logger.Debug($"Detached {changesetFile.Name} from main database status:{detached}");
                return new Either<MessageDetails, long>(csnCount);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to apply changeset:" + changesetFilePath);

                // https://www.sqlite.org/sessionintro.html#_changesets_and_indexed_database_schema_
                // While the assumption that primary keys do not change holds for most databases, this is not the case when using "without rowid" tables.
                // For cases such as description of entry which is `description` in addition to being primary key.

                logger.Info("Attempting to correct CSN sequencing");

                try
                {
                    // Recovery: rows are read in rowid order as rowid, csn and chunk_index,
                    // renumbered by ChangesetQueueItemSequencer and written back. The apply is
                    // then retried in the transaction that is still open.
                    var sql = @"select rowid, csn, chunk_index from " + DatabaseAlias.Changeset + @".changeset_queue order by rowid;";

                    var queueItems = GetAllChangesetQueueItems(sqlcipherContext, sql);
                    var sequencer = new ChangesetQueueItemSequencer();

                    foreach (var item in sequencer.Sequence(queueItems))
                    {
                        sqlcipherContext.ExecuteStatement(
                            @"update " + DatabaseAlias.Changeset + @".changeset_queue set csn = ? where rowid = ?;",
                            item.Csn, item.RowId);
                    }

                    logger.Info("CSN sequencing complete, attempting to apply changeset again");

                    var sessionApplyCommandText = conflictAuthority.HasValue() ?
                        String.Format("SELECT session_apply('{0}', {1});", DatabaseAlias.Changeset, conflictAuthority.Value.GetSessionExtensionValue()) :
                        "SELECT session_apply('" + DatabaseAlias.Changeset + "');";

                    sqlcipherContext.ExecuteStatement(sessionApplyCommandText);

                    logger.Debug("Completed applying changesets");

                    var endTransactionCommandText = "COMMIT TRANSACTION;";
                    sqlcipherContext.ExecuteStatement(endTransactionCommandText);

                    logger.Debug("Transaction committed after applying changesets");

                    var detached = sqlcipherContext.DetachDatabase(DatabaseAlias.Changeset);

                    logger.Info($"Applied {csnCount} changeset(s) from {changesetFile.Name}");
                    logger.Debug($"Detached {changesetFile.Name} from main database status:{detached}");
                    return new Either<MessageDetails, long>(csnCount);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to fix up changeset");
                }

                // Both attempts failed. The transaction is rolled back if it was begun, the file
                // is detached, and the returned message names the file and carries the first
                // exception's text.
                if (success && sqlcipherContext != null)
                {
                    var rollbackTransactionCommandText = @"ROLLBACK TRANSACTION;";
                    sqlcipherContext.ExecuteStatement(rollbackTransactionCommandText);
                }

                if (sqlcipherContext.IsDatabaseAliasAttached(DatabaseAlias.Changeset))
                {
                    sqlcipherContext.DetachDatabase(DatabaseAlias.Changeset);
                }

                return new Either<MessageDetails, long>(new MessageDetails(string.Format(Resources.FailureToApplyChangesetTemplate, changesetFile.Name), ex.Message));
            }
            finally
            {
                // ensure the database is detached if for some reason it isn't
                if (sqlcipherContext.IsDatabaseAliasAttached(DatabaseAlias.Changeset))
                {
                    // Runs after every return path as a last guard. A failed detach is logged
                    // together with the list of attached aliases.
                    logger.Info($"Changesets database still attached, attempting to detach");
                    var detached = sqlcipherContext.DetachDatabase(DatabaseAlias.Changeset);
                    logger.Info($"Changesets database detached in finally:{detached}");
                    if (!detached)
                        logger.Info($"Databases currently attached: {string.Join(",", sqlcipherContext.GetDatabaseAliasList())}");
                }
            }
        }

        /// <summary>
        /// Reads columns by position, so the query must select rowid, csn and chunk_index in that
        /// order. A null reader yields an empty list.
        /// </summary>
        public IList<ChangesetQueueItem> GetAllChangesetQueueItems(ISQLCipherContext context, string query)
        {
            var collection = new List<ChangesetQueueItem>();

            var reader = context.QueryReader(query);

            if (reader != null)
            {
                while (reader.Read())
                {
                    var item = new ChangesetQueueItem();
                    item.RowId = reader.GetInt32(0);
                    item.Csn = reader.GetInt32(1);
                    item.ChunkIndex = reader.GetInt32(2);
                    collection.Add(item);
                }

                reader.Close();
            }

            return collection;
        }

        /// <summary>
        /// Exports the whole local database as changesets by diffing it against a freshly created
        /// empty database and writing the captured session into the export file. Returns true or an
        /// Error. The temp file is deleted in the finally block, and a delete failure is only
        /// logged.
        /// </summary>
        public virtual Either<Error, bool> ConvertLocalDatabaseToChangeset(CodebookCloudDirectoryLocator directoryLocator, SyncKey syncKey, string changesetExportFilePath, ISQLCipherContext dbContext)
        {
            var tempExportFilePath = string.Empty;

            try
            {
                // Fixed file name in the cloud root. Any leftover file is removed first so the
                // diff base starts empty.
                tempExportFilePath = Path.Combine(directoryLocator.RootDirectory, "temp-strip.db");

                if (applicationContext.FileSystem.FileExists(tempExportFilePath))
                {
                    applicationContext.FileSystem.DeleteFile(tempExportFilePath);
                }

                var temp = new SQLCipherContext(tempExportFilePath, syncKey.GetBlobLiteralKey(), applicationContext);
                temp.Open();
                temp.MigrateSchemaIfNeeded((c) => new ApplicationSchemaManager(applicationContext, c));
                temp.Close();

                dbContext.StartSessionTracking();
                dbContext.ExecuteNonQuery("ATTACH DATABASE ? as ? KEY ?;", tempExportFilePath, DatabaseAlias.Migrate, syncKey.GetBlobLiteralKey());

                var diffTables = SQLCipherContext.SessionTrackingTables.Except(new[] { "tombstone_deletes" }).ToArray().Prepend(DatabaseAlias.Migrate);
                var diffTablesString = String.Join(",", diffTables.Select(x => "'" + x + "'"));
                var sql = "SELECT session_diff(" + diffTablesString + ");";
                dbContext.ExecuteStatement(sql);

                var syncKeyRepository = new SyncKeyRepository(dbContext.DatabaseConnection);

                // Checked on the clone's connection after the diff has run but before the session
                // is written out.
                if (!syncKeyRepository.GetSyncKeyExists())
                {
                    return new Either<Error, bool>(new Error("Sync Key unavailable"));
                }

                // The session is written to the export file under a dedicated alias, which is
                // detached together with the Migrate alias.
                var sessionTrackingInfo =
                    new SessionSyncTrackingInfo(changesetExportFilePath, DatabaseAlias.CodebookCloudSyncServiceChangesets, syncKey.RawValue);
                dbContext.StopSessionTracking(sessionTrackingInfo);

                dbContext.DetachDatabase(DatabaseAlias.Migrate);
                dbContext.DetachDatabase(DatabaseAlias.CodebookCloudSyncServiceChangesets);
                
                return new Either<Error, bool>(true);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to convert local strip.db to changeset");
                return new Either<Error, bool>(new Error(e.Message));
            }
            finally
            {
                try
                {
                    if (applicationContext.FileSystem.FileExists(tempExportFilePath))
                    {
                        applicationContext.FileSystem.DeleteFile(tempExportFilePath);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to delete file resource");
                }
            }
        }

        #region Event Raisers

        /// <summary>
        /// Preflight events carry empty details unless a server error is passed to the other
        /// overload.
        /// </summary>
        private void RaiseSyncPreFlightCheckFailure(string message)
        {            
            RaiseEvent(SyncPreFlightCheckFailure, this, new MessageDetails(message, string.Empty));
        }

        private void RaiseSyncPreFlightCheckFailure(string message, Error details)
        {
            RaiseEvent(SyncPreFlightCheckFailure, this, new MessageDetails(message, details));
        }

        private void RaiseSyncRemoteServerUnavailable(MessageDetails message)
        {
            RaiseEvent(SyncRemoteServerUnavailable, this, message);
        }

        private void RaiseSyncStarted(string message, string details)
        {
            RaiseEvent(SyncStarted, this, new MessageDetails(message, details));
        }

        private void RaiseProgressChanged(string message, string details)
        {
            RaiseEvent(SyncProgressChanged, this, new MessageDetails(message, details));
        }

        /// <summary>
        /// The status is chosen from the environment's counters: no changeset files received, no
        /// messages and nothing sent gives SuccessNoChange, and anything else gives Success.
        /// </summary>
        private void RaiseSyncCompleted(string message, string details, SyncConfiguration configuration, SyncEnvironment environment)
        {
            RaiseEvent(SyncCompleteSuccess, this, new SyncCompleteSuccessArgs
            {
                Message = message,
                Details = details,
                SyncConfiguration = configuration,
                ResponseStatus = environment.ChangesetsReceived == 0 && environment.MessagesReceived == 0 && !environment.ChangesSent
                    ? CodebookCloudSyncResult.SuccessNoChange : CodebookCloudSyncResult.Success,
                MessageCountProcessed = environment.MessagesReceived
            });
        }

        private void RaiseErrorOccurred(Error error)
        {
            RaiseEvent(SyncErrorOccurred, this, new MessageDetails(error.Message, string.Empty));
        }

        private void RaiseErrorOccurred(string message, string detail)
        {
            RaiseEvent(SyncErrorOccurred, this, new MessageDetails(message, detail));
        }

        /// <summary>
        /// Walks the invocation list and calls each handler in order. A handler that throws stops
        /// the remaining ones, and the exception reaches the caller.
        /// </summary>
        private void RaiseEvent<TArgs>(EventHandler<TArgs> eventToRaise, object sender, TArgs args)
        {
            if (eventToRaise != null)
            {
                foreach (EventHandler<TArgs> handler in eventToRaise.GetInvocationList())
                {
                    handler?.Invoke(sender, args);
                }
            }
        }
        #endregion
    }
}
