/*
 * Runs one synchronization of the application database against a remote folder reached through a
 * provider, as a state machine. OnRun starts at Init and feeds each returned state back into Run
 * until Done or a stop, then runs any lock, detach and local-file cleanup states that were not
 * reached. Along the way it takes a remote sync.lock, fetches or creates codebook-metadata.db,
 * downloads listed changeset files newer than the stored remote CSN, and applies them. It then
 * stages local changes with renumbered CSNs, uploads the staged file and the metadata, and records
 * the local and remote CSNs in changeset_remotes. All states share one CloudSessionSyncContext,
 * which carries CSNs, file lists, flags and the result code between them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Stats;

namespace Evvefen.StripLib.Sync.Cloud
{
    /// <summary>
    /// Each case in Run does one step and returns the next state. ExecuteEvent routes a failed step
    /// to Cancel. Cancel has no case of its own, so it falls to the default branch and yields Done,
    /// and every failure still ends the loop in OnRun and reaches its cleanup.
    /// </summary>
    public class CloudSessionSyncEvaluator : SessionSyncEvaluator<CloudSessionSyncState>
    {
        /// <summary>
        /// Remote folder, relative to the provider root, that holds sync.lock, codebook-metadata.db
        /// and every uploaded changeset file. Restore and Overwrite delete and recreate it in Init,
        /// and a failed legacy migration deletes it.
        /// </summary>
        public const string RemoteShardsDirectory = "Evvefen/Shards";

        protected readonly IClock Clock;
        protected readonly ISessionSyncProvider Provider;
        protected readonly IApplicationContext ApplicationContext;

        public const string SyncLockFilename = "sync.lock";
        public const string StripDatabaseFile = "strip.db";
        public const string CodebookMetadataFile = "codebook-metadata.db";
        public const string StripRemoteFilename = "strip-remote.db";
        public const string StripTempFilename = "strip-temp.db";
        public const string mergeDatabaseFilename = "merge.db";

        /// <summary>
        /// Remote location of the legacy single-file database. PerformStripDatabaseMigration
        /// downloads and converts it, and the DeleteRemoteStripDatabase state removes it once the
        /// context flag of the same name is set.
        /// </summary>
        private string RemoteEvvefenStripDatabasePath = string.Format("/Evvefen/{0}", StripDatabaseFile);
        /// <summary>
        /// Built from the two constants, so the lock lives inside the Shards folder and disappears
        /// whenever that folder is deleted and recreated.
        /// </summary>
        private static readonly string RemoteSyncLockFile = string.Format("{0}/{1}", RemoteShardsDirectory, SyncLockFilename);
        /// <summary>
        /// Where the metadata file is looked for on the remote; it is taken once from the directory
        /// locator in the constructor.
        /// </summary>
        private readonly string RemoteCodebookMetadataFilePath;
        /// <summary>
        /// States run inside the OnRun loop, recorded in order. The cleanup in OnRun skips any
        /// state listed here, and DeleteSyncLock reads it to learn whether this client created the
        /// lock. Init is never added, because it runs before the loop.
        /// </summary>
        private readonly IList<CloudSessionSyncState> processedStates = new List<CloudSessionSyncState>();

        // A sync.lock file younger than 2 minutes means another client
        // is currently syncing.
        private const uint SyncLockThresholdInMinutes = 2;
        /// <summary>
        /// Messages raised through SyncNotification when an existing lock is found, read from the
        /// localized resources when the type is initialized.
        /// </summary>
        public static string SyncLockDeletedRestartIfNoClients = Resources.SyncLockDeletedRestartIfNoClients;
        public static string AnotherClientSyncingTryLater = Resources.AnotherClientSyncingTryLater;

        public delegate void StatusPublishedHandler(string message);

        /// <summary>
        /// Raised only from GetSyncLockModificationTime, with one of the two messages above. When
        /// nothing is subscribed, no message is sent.
        /// </summary>
        public event StatusPublishedHandler SyncNotification = null;

        /// <summary>
        /// Supplies every local path the states use: the sync root, the changesets output file and
        /// the metadata creation path.
        /// </summary>
        private readonly ISessionSyncDirectoryLocator directoryLocator;

        /// <summary>
        /// Called at the start of every OnRun, so each run gets a new context. GetSyncContext
        /// returns the context from the latest run.
        /// </summary>
        private readonly Func<CloudSessionSyncContext> sessionSyncContextBuilder;

        /// <summary>
        /// The chosen SyncOperation decides what Init deletes and whether ApplyChangesets also
        /// fills and diffs the temporary database. Its ConflictAuthority is used when a cloud merge
        /// applies merge.db.
        /// </summary>
        public SyncConfiguration SyncConfiguration;
        private readonly SyncServiceType syncServiceType;

        private CloudSessionSyncContext context;

        /// <summary>
        /// Convenience constructor that builds the standard directory locator from the application
        /// context and passes everything else through unchanged.
        /// </summary>
        public CloudSessionSyncEvaluator(
            ISessionSyncProvider provider,
            IApplicationContext applicationContext,
            ICancellationService cancellationService,
            Func<CloudSessionSyncContext> sessionSyncContextBuilder,
            SyncConfiguration syncConfiguration,
            SyncServiceType syncServiceType)
            : this(
                  provider,
                  applicationContext,
                  new CloudSessionSyncDirectoryLocator(applicationContext),
                  cancellationService,
                  sessionSyncContextBuilder,
                  syncConfiguration,
                  syncServiceType
                  )
        {

        }

        /// <summary>
        /// Fails fast on a null provider or on a context without a clock, since the lock age check
        /// reads the clock. The base receives the context's own connection as its database.
        /// </summary>
        public CloudSessionSyncEvaluator(
            ISessionSyncProvider provider,
            IApplicationContext applicationContext,
            ISessionSyncDirectoryLocator syncDirectoryLocator,
            ICancellationService cancellationService,
            Func<CloudSessionSyncContext> sessionSyncContextBuilder,
            SyncConfiguration syncConfiguration,
            SyncServiceType syncServiceType
            ) : base(applicationContext, applicationContext.Connection, cancellationService)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            if (applicationContext.Clock == null)
            {
                throw new NullReferenceException("Clock instance is null");
            }

            Provider = provider;
            Clock = applicationContext.Clock;
            ApplicationContext = applicationContext;
            RemoteCodebookMetadataFilePath = syncDirectoryLocator.GetCodebookMetadataRemoteStoragePath();
            directoryLocator = syncDirectoryLocator;
            this.sessionSyncContextBuilder = sessionSyncContextBuilder;
            this.SyncConfiguration = syncConfiguration;
            this.syncServiceType = syncServiceType;
        }

        /// <summary>
        /// The result code is captured in finally before the cleanup states run, so a code set by a
        /// failing cleanup step never reaches the caller. An exception thrown from the loop still
        /// propagates once cleanup has finished.
        /// </summary>
        public override SessionSyncResultCode OnRun(IProgressReporter reporter)
        {
            this.context = sessionSyncContextBuilder();
            SessionSyncResultCode result;
            try
            {
                // Temporarily stop changeset tracking until sync is complete
                databaseContext.StopSessionTracking();

                // Init is run here rather than inside the loop, so it never enters
                // processedStates.
                CloudSessionSyncState nextState = Run(
                    CloudSessionSyncState.Init,
                    context,
                    reporter);

                // Ends on Done or when the base reports Stopped. A stop leaves the remaining
                // states unrun and relies on the cleanup below. After Cancel, the next pass runs
                // the default branch, which returns Done.
                while (nextState != CloudSessionSyncState.Done && !Stopped)
                {
                    // Execute next state based on previous state's outcome
                    var currentState = nextState;
                    nextState = Run(currentState, context, reporter);
                    // Recorded after running, whether the step succeeded or failed, so the cleanup
                    // does not repeat a step that was already attempted.
                    processedStates.Add(currentState);
                }
            }
            finally
            {
                result = context.ResultCode;
                // Cleanup as needed
                try
                {
                    logger.Info("Performing sync cleanup steps");
                    // Each cleanup state runs on its own and the next state it returns is ignored,
                    // so the chain after DeleteSyncLock is not followed here. An exception
                    // escaping one step skips the remaining ones and is only logged.
                    new[] {
                        CloudSessionSyncState.DeleteSyncLock,
                        CloudSessionSyncState.DetachDatabases,
                        CloudSessionSyncState.DeleteLocalChangesetDatabases,
                        CloudSessionSyncState.DeleteLocalCodebookMetadata
                    }.EachWithIndex((state, index) =>
                    {
                        if (!processedStates.Contains(state))
                        {
                            Run(state, context, reporter);
                        }
                    });
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to complete cleanup");
                }
            }
            return result;
        }

        /// <summary>
        /// Empty; all cleanup is done in the finally block of OnRun.
        /// </summary>
        public override void OnCleanup()
        {
        }

        public override SyncOperation SyncOperation => this.SyncConfiguration.SyncOperation;
        public override SyncServiceType SyncServiceType => this.syncServiceType;

        /// <summary>
        /// Performs one step for the given state and returns the next. Most cases hand ExecuteEvent
        /// an action returning Either and a delegate that picks the next state from the success
        /// value. The optional third delegate records a result code before the move to Cancel.
        /// Steps exchange data through the shared context instead of return values, so their order
        /// matters.
        /// </summary>
        public virtual CloudSessionSyncState Run(CloudSessionSyncState state, CloudSessionSyncContext syncContext, IProgressReporter reporter)
        {
            Log("Executing event for {0} state in {1}", state, GetType().Name);
            switch (state)
            {
                case CloudSessionSyncState.Init:
                    // Progress text names the operation; a plain Sync uses the generic resource
                    // word instead of the operation's localized name.
                    string syncOperationText = Resources.Synchronization.ToLower();
                    if (this.SyncConfiguration.SyncOperation != SyncOperation.Sync)
                    {
                        syncOperationText = this.SyncConfiguration.SyncOperation.ToLocalizedString().ToLower();
                    }
                    // The start event is recorded only for cloud sync, tagged with the
                    // non-localized service type and operation names.
                    if (syncContext.CloudSync)
                    {
                        var payloadExtras = new List<PayloadExtra>
                        {
                            new PayloadExtra
                            {
                                Key = "sync_type",
                                Value = this.syncServiceType.ToNonLocalizedString()
                            },
                            new PayloadExtra
                            {
                                Key = "operation",
                                Value = this.SyncConfiguration.SyncOperation.ToNonLocalizedString()
                            }
                        };
                        StatsService.RecordEvent(StatsEventPayloadAction.SyncStarted, payloadExtras);
                    }

                    reporter.RaiseProgressUpdate(5, string.Format(Resources.InitializingTemplate, syncOperationText));
                    // Init decides how the local and remote starting points are cleared, and every
                    // branch acts only when the context's RunCount is 1. Merge, Restore and
                    // Overwrite each empty changeset_remotes, which makes AttachCodebookMetadata
                    // later find no row for the remote uuid and set FirstSyncWithThisRemote. Any
                    // false result moves to Cancel.
                    return ExecuteEvent(() =>
                    {
                        // Local Restore or Merge operation
                        if (this.SyncConfiguration.SyncOperation == SyncOperation.Merge && syncContext.RunCount == 1)
                        {
                            // Delete changeset remotes, they are no longer valid after the
                            // decision to sync has been made
                            databaseContext.StopSessionTracking();
                            DeleteAllChangesetRemotes();

                            // A cloud merge first captures the whole local state into merge.db and
                            // only then empties the user tables. Clearing first would leave
                            // nothing to capture. ApplyChangesets later replays merge.db on top of
                            // the downloaded remote changes.
                            if (syncContext.CloudSync)
                            {
                                // Merge local database as changesets tables into remote 
                                Either<Error, bool> conversionResult = ConvertLocalDatabaseToChangeset();
                                // Either an error or a false value from the conversion counts as
                                // failure.
                                if (conversionResult.ErrorExists() || conversionResult.Value == false)
                                {
                                    DetailedErrorMessage = Resources.FailedToConvertLocalDatabaseToChangesetForMerge;
                                    return Result(false);
                                }

                                if (!DeleteAllUserDataAndChangesetQueueItems())
                                {
                                    DetailedErrorMessage = Resources.FailedToDeleteLocalUserData;
                                    return Result(false);
                                }
                            }
                            else
                            {
                                // A non-cloud merge detaches every attached database and wipes the
                                // local sync folder, leaving the user tables in place.
                                Log("Deleting and recreating application sync folders");

                                if (!DeleteAndRecreateLocalSyncFolders())
                                {
                                    syncContext.ResultCode = SessionSyncResultCode.DeleteDirectoryError;
                                    return Result(false);
                                }
                            }
                        }

                        // For a cloud target, Restore drops the local changesets file and clears
                        // user data, so the downloaded changesets rebuild it. For a non-cloud
                        // target, the remote Shards folder is deleted and recreated instead.
                        if (this.SyncConfiguration.SyncOperation == SyncOperation.Restore && syncContext.RunCount == 1)
                        {
                            // Keep local data untouched
                            databaseContext.StopSessionTracking();

                            // Delete changeset remotes, they are no longer valid after the
                            // decision to sync has been made
                            DeleteAllChangesetRemotes();

                            if (syncContext.CloudSync)
                            {
                                // remove changesets.db if it exists
                                databaseContext.DetachDatabase(DatabaseAlias.Local);
                                // Detaching comes first because the file is attached under the
                                // local alias. UpdateRemote recreates it and reattaches it for
                                // tracking.
                                if (ApplicationContext.FileSystem.FileExists(ApplicationContext.ChangesetsFilename))
                                {
                                    Log("Delete changesets.db");
                                    ApplicationContext.FileSystem.DeleteFile(ApplicationContext.ChangesetsFilename);
                                }

                                // Delete the changeset queue table entries
                                if (!DeleteAllUserDataAndChangesetQueueItems())
                                {
                                    DetailedErrorMessage = Resources.FailedToDeleteLocalUserData;
                                    return Result(false);
                                }

                            }
                            else
                            {
                                Log("Deleting remote Shards folder");
                                // A missing folder counts as success; only a provider error
                                // aborts.
                                if (DeleteRemoteShardsDirectoryIfExists().ErrorExists())
                                {
                                    syncContext.ResultCode = SessionSyncResultCode.DeleteDirectoryError;
                                    DetailedErrorMessage = Resources.FailedToDeleteShardsDirectoryOnRemote;
                                    return Result(false);
                                }

                                Log("Creating remote Shards folder");
                                // Recreate remote Shards folder now that it has been removed
                                var createDirectoryResult = Provider.CreateDirectory(RemoteShardsDirectory);
                                if (createDirectoryResult.ErrorExists())
                                {
                                    syncContext.ResultCode = SessionSyncResultCode.CreateDirectoryError;
                                    return Result(false);
                                }
                            }
                        }

                        // Local overwrite Remote
                        if (this.SyncConfiguration.SyncOperation == SyncOperation.Overwrite && syncContext.RunCount == 1)
                        {
                            // Overwrite always empties the remote. CheckDirectory then finds the
                            // folder, so no legacy migration runs, and CheckForCodebookMetadata
                            // finds no metadata, so fresh metadata is created. For cloud sync, the
                            // first-sync diff in ApplyChangesets then turns the local rows into
                            // the changeset that is uploaded.
                            Log("Deleting remote Shards folder");
                            if (DeleteRemoteShardsDirectoryIfExists().ErrorExists())
                            {
                                syncContext.ResultCode = SessionSyncResultCode.DeleteDirectoryError;
                                DetailedErrorMessage = Resources.FailedToDeleteShardsDirectoryOnRemote;
                                return Result(false);
                            }

                            Log("Creating remote Shards folder");
                            // Recreate remote Shards folder now that it has been removed
                            var createDirectoryResult = Provider.CreateDirectory(RemoteShardsDirectory);
                            if (createDirectoryResult.ErrorExists())
                            {
                                syncContext.ResultCode = SessionSyncResultCode.CreateDirectoryError;
                                return Result(false);
                            }
                            // Delete changeset remotes, they are no longer valid after the
                            // decision to sync has been made
                            DeleteAllChangesetRemotes();

                            if (syncContext.CloudSync)
                            {
                                // removed changesets.db if it exists
                                databaseContext.DetachDatabase(DatabaseAlias.Local);
                                if (ApplicationContext.FileSystem.FileExists(ApplicationContext.ChangesetsFilename))
                                {
                                    Log("Delete changesets.db");
                                    ApplicationContext.FileSystem.DeleteFile(ApplicationContext.ChangesetsFilename);
                                }
                            }
                            else
                            {
                                // For a non-cloud target, Overwrite clears the local sync folder
                                // and the user tables, and the delete result alone ends Init.
                                DeleteAndRecreateLocalSyncFolders();

                                // Delete the changeset queue table entries
                                var result = DeleteAllUserDataAndChangesetQueueItems();

                                return Result(result);
                            }

                        }

                        // Reached when no branch returned early, for example a plain Sync or any
                        // run whose RunCount is not 1.
                        return Result(true);
                    }, (x) => x ? CloudSessionSyncState.CheckDirectory : CloudSessionSyncState.Cancel);
                case CloudSessionSyncState.CheckDirectory:
                    return ExecuteEvent(() =>
                    {
                        var result = Provider.DirectoryExists(RemoteShardsDirectory);
                        Log("Directory exists:{0} result:{1}", RemoteShardsDirectory, result);
                        // A missing folder marks the remote as set up for the first time, which
                        // later lets PerformStripDatabaseMigration look for the legacy database.
                        syncContext.IsRemoteFirstTimeSetup = !result.Value;
                        return result;
                    }, (x) => x ? CloudSessionSyncState.CheckSyncLockExists : CloudSessionSyncState.CreateDirectory);
                case CloudSessionSyncState.CreateDirectory:
                    // Only failure matters here: any success goes on to the lock check, and a
                    // failure records CreateDirectoryError.
                    return ExecuteEvent(() =>
                    {
                        var result = Provider.CreateDirectory(RemoteShardsDirectory);
                        Log("Create directory:{0} result:{1}", RemoteShardsDirectory, result);
                        return result;
                    }, (x) => CloudSessionSyncState.CheckSyncLockExists, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.CreateDirectoryError;
                    });
                case CloudSessionSyncState.CheckSyncLockExists:
                    return ExecuteEvent(() =>
                    {
                        // An existing lock leads to the age check; a missing one leads this client
                        // to create its own.
                        var result = Provider.FileExists(RemoteSyncLockFile);
                        Log("File exists:{0} result:{1}", RemoteSyncLockFile, result);
                        return result;
                    }, (x) => x ? CloudSessionSyncState.GetSyncLockModificationTime : CloudSessionSyncState.CreateSyncLock,
                    () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.SyncLockError;
                    });
                case CloudSessionSyncState.GetSyncLockModificationTime:
                    // Classifies an existing lock by its age, measured with the injected clock. A
                    // lock modified 60 seconds ago gives 1 minute, below the threshold of 2, so
                    // another client counts as syncing and the run cancels. One modified 3 minutes
                    // ago is stale, and the run moves to DeleteSyncLock, which removes it and ends
                    // the run without syncing.
                    return ExecuteEvent<Unit>(() =>
                    {
                        var lastModifiedTimeResult = Provider.GetLastModifiedTime(RemoteSyncLockFile);
                        if (lastModifiedTimeResult.ErrorExists())
                        {
                            return Error<Unit>(lastModifiedTimeResult.Error);
                        }

                        // Every returned time is checked, so both flags can end up set.
                        // AnotherClientSyncing then takes precedence in the transition below.
                        foreach (var lastModifiedTime in lastModifiedTimeResult.Value)
                        {
                            var diff = Clock.GetCurrentDateTime().Subtract(lastModifiedTime);
                            if (diff.TotalMinutes >= SyncLockThresholdInMinutes)
                            {
                                syncContext.StaleSyncLockFilesPresent = true;
                            }
                            if (diff.TotalMinutes < SyncLockThresholdInMinutes)
                            {
                                syncContext.AnotherClientSyncing = true;
                            }
                        }

                        if (syncContext.AnotherClientSyncing)
                        {
                            if (SyncNotification != null)
                            {
                                SyncNotification(AnotherClientSyncingTryLater);
                            }

                            return Result(Unit.Default);
                        }
                        else if (syncContext.StaleSyncLockFilesPresent )
                        {
                            if (SyncNotification != null)
                            {
                                SyncNotification(SyncLockDeletedRestartIfNoClients);
                            }
                            return Result(Unit.Default);
                        }

                        return Result(Unit.Default);
                    },
                    x => !syncContext.AnotherClientSyncing
                            ? !syncContext.StaleSyncLockFilesPresent ? CloudSessionSyncState.Cancel : CloudSessionSyncState.DeleteSyncLock
                            : CloudSessionSyncState.Cancel);
                case CloudSessionSyncState.CreateSyncLock:
                    // Creates an empty local sync.lock under the sync root and uploads it into the
                    // Shards folder, where its modification time is what other clients check for
                    // age. The local file is removed only after a successful upload, in the
                    // transition.
                    return ExecuteEvent(() =>
                    {
                        Log("Create sync lock");
                        var syncLockFileLocalPath = Path.Combine(this.directoryLocator.GetSynchronizationRootDirectoryPath(), SyncLockFilename);
                        Log("Creating sync.lock at " + syncLockFileLocalPath);
                        ApplicationContext.FileSystem.CreateFile(syncLockFileLocalPath);
                        Log("Uploading sync.lock to remote");
                        return Provider.UploadFile(syncLockFileLocalPath, RemoteShardsDirectory);
                    }, (x) =>
                    {
                        var syncLockFileLocalPath = Path.Combine(this.directoryLocator.GetSynchronizationRootDirectoryPath(), SyncLockFilename);
                        Log("Deleting local sync.lock file at " + syncLockFileLocalPath);
                        ApplicationContext.FileSystem.DeleteFile(syncLockFileLocalPath);

                        return CloudSessionSyncState.PerformStripDatabaseMigration;
                    }, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.CreateLockError;
                    });
                case CloudSessionSyncState.PerformStripDatabaseMigration:
                    return ExecuteEvent(() =>
                    {
                        // No changeset meta exists, check to see if old strip.db exists and convert needed
                        if (syncContext.CloudSync && syncContext.IsRemoteFirstTimeSetup)
                        {
                            // The legacy conversion runs only for cloud sync on a remote whose
                            // Shards folder had to be created in CheckDirectory. When no legacy
                            // file exists, the step simply continues.
                            var stripDatabaseExists = Provider.FileExists(RemoteEvvefenStripDatabasePath);
                            if (stripDatabaseExists.ErrorExists())
                            {
                                syncContext.ResultCode = SessionSyncResultCode.ErrorGenerateShardFromLegacyFailed;
                                return Result(false);
                            }

                            if (stripDatabaseExists.Value)
                            {
                                // Download the legacy database for conversion
                                var downloadResult = Provider.DownloadFile(RemoteEvvefenStripDatabasePath, directoryLocator.GetSynchronizationRootDirectoryPath());
                                if (downloadResult.ErrorExists())
                                {
                                    syncContext.ResultCode = SessionSyncResultCode.FileDownloadError;
                                    return Result(false);
                                }
                                reporter.RaiseProgressUpdate(15, Resources.MigratingPreviousDatabase);
                                var fullDatabasePath = Path.Combine(this.directoryLocator.GetSynchronizationRootDirectoryPath(), StripDatabaseFile);
                                var migrationResult = this.MigrateStripDatabaseToChangeset(fullDatabasePath, syncContext);
                                // Any failure deletes the Shards folder again, so a later run
                                // finds it missing and retries the conversion. An
                                // AuthenticationError is kept as the result code; every other
                                // failure gets the generic legacy failure code.
                                if (migrationResult.ErrorExists() || !migrationResult.Value)
                                {
                                    if (migrationResult.ErrorExists() && migrationResult.Error == SessionSyncResultCode.AuthenticationError)
                                    {
                                        DetailedErrorMessage = Resources.AuthorizationFailureDuringDatabaseMigrationError;
                                    }
                                    Provider.DeleteDirectory(RemoteShardsDirectory);
                                    syncContext.ResultCode = migrationResult.ErrorExists() ? migrationResult.Error : SessionSyncResultCode.ErrorGenerateShardFromLegacyFailed;
                                    return Result(false);
                                }

                                // DeleteRemoteStripDatabase makes the last state of the chain
                                // delete the legacy file from the remote. FirstSyncWithThisRemote
                                // is recomputed later, in AttachCodebookMetadata.
                                syncContext.RemoteFirstTimeSetup = true;
                                syncContext.FirstSyncWithThisRemote = true;
                                syncContext.DeleteRemoteStripDatabase = true;
                                return Result(true);
                            }
                        }
                        // A false result from this step ends the run at Done rather than Cancel,
                        // with the result code already set inside the action.
                        return Result(true);
                    }, (x) => x ? CloudSessionSyncState.CheckForCodebookMetadata : CloudSessionSyncState.Done, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.ErrorGenerateShardFromLegacyFailed;
                    });
                case CloudSessionSyncState.CheckForCodebookMetadata:
                    Log("Checking for presence of codebook-metadata.db");
                    reporter.RaiseProgressUpdate(25, string.Format(Resources.CommunicatingWithTemplate, Provider.Name));
                    return ExecuteEvent(() =>
                    {
                        // The boolean from the provider decides between creating and downloading
                        // the metadata.
                        return Provider.FileExists(RemoteCodebookMetadataFilePath);
                    }, (x) =>
                    {
                        Log(string.Format("codebook-metadata.db exists:{0}", x));
                        // A cloud restore without remote metadata would overwrite previous syncs with blank changes
                        if (!x && this.SyncConfiguration.SyncOperation == SyncOperation.Restore && syncContext.CloudSync)
                        {
                            syncContext.ResultCode = SessionSyncResultCode.DownloadMetaError;
                            DetailedErrorMessage = Resources.CodebookMetadataUnavailableOnRestore;
                            return CloudSessionSyncState.Cancel;
                        }

                        // The remote has no metadata yet, so it needs to be created
                        if (!x)
                        {
                            return CloudSessionSyncState.CreateCodebookMetadata;
                        }

                        return CloudSessionSyncState.DownloadCodebookMetadata;
                    }, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.DownloadMetaError;
                    });
                case CloudSessionSyncState.CreateCodebookMetadata:
                    return ExecuteEvent(() =>
                    {
                        Log("Creating codebook-metadata.db");
                        // Any earlier local metadata file is deleted so a new one is created. The
                        // returned uuid becomes RemoteUuid. CreatedCodebookMetadata then makes
                        // GetMaxCSNFromCodebookMetadata return 0 and makes UpdateRemote include
                        // the change at LocalCSN itself.
                        var localCodebookMetadataFilePath = directoryLocator.GetCodebookMetadataCreationPath();
                        if (applicationContext.FileSystem.FileExists(localCodebookMetadataFilePath))
                        {
                            applicationContext.FileSystem.DeleteFile(localCodebookMetadataFilePath);
                        }
                        var uuid = CreateCodebookMetadata(localCodebookMetadataFilePath, syncContext);
                        return Result(uuid);
                    }, (x) =>
                    {
                        syncContext.RemoteUuid = x.ToString();
                        syncContext.CreatedCodebookMetadata = true;
                        return CloudSessionSyncState.AttachCodebookMetadata;
                    }, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.CreateMetaError;
                    });
                case CloudSessionSyncState.DownloadCodebookMetadata:
                    return ExecuteEvent(() =>
                    {
                        Log("Downloading codebook-metadata.db");
                        var codebookMetadataLocalPath = Path.Combine(this.directoryLocator.GetSynchronizationRootDirectoryPath(), CodebookMetadataFile);
                        if (applicationContext.FileSystem.FileExists(codebookMetadataLocalPath))
                        {
                            applicationContext.FileSystem.DeleteFile(codebookMetadataLocalPath);
                        }
                        // The stale local copy is removed first, and the remote file is downloaded
                        // into the sync root.
                        var result = Provider.DownloadFile("Evvefen/Shards/codebook-metadata.db", directoryLocator.GetSynchronizationRootDirectoryPath());
                        if (result.ErrorExists())
                        {
                            DetailedErrorMessage = Resources.DownloadMetaError;
                            syncContext.ResultCode = SessionSyncResultCode.DownloadMetaError;
                        }
                        return result;
                    }, (x) =>
                    {
                        return CloudSessionSyncState.AttachCodebookMetadata;
                    });
                case CloudSessionSyncState.AttachCodebookMetadata:
                    return ExecuteEvent(() =>
                    {
                        Log("Attaching {0}", CodebookMetadataFile);
                        // The metadata is attached from the locator's creation path, whether it
                        // was just created or downloaded. The attach result is wrapped as a
                        // success value, so its errors reach the transition delegate. There they
                        // set the result code and a detailed message and end the run at Done.
                        var metadataFilePath = directoryLocator.GetCodebookMetadataCreationPath();
                        return Result(this.AttachCodebookMetadata(metadataFilePath, ApplicationContext, databaseContext, syncContext));
                    }, (x) =>
                    {
                        if (x.ErrorExists())
                        {
                            syncContext.ResultCode = x.Error;
                            if (x.Error == SessionSyncResultCode.AuthenticationError)
                            {
                                DetailedErrorMessage = Resources.SyncKeyUnableToAccessChangesetDatabase;
                            }
                            else if (x.Error == SessionSyncResultCode.NoUuidError)
                            {
                                DetailedErrorMessage = Resources.UuidNotFoundInChangesetDatabase;
                            }
                            return CloudSessionSyncState.Done;
                        }

                        syncContext.RemoteUuid = x.Value;
                        // The remote counts as new to this device when its uuid has no
                        // changeset_remotes row. That flag decides whether UpdateRemote transfers
                        // queued changes and whether ApplyChangesets builds the temporary
                        // database.
                        syncContext.FirstSyncWithThisRemote = RemoteUuidExistInChangesetRemotes(x.Value) ? false : true;
                        return CloudSessionSyncState.GetMaxCSNFromCodebookMetadata;
                    }, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.NoUuidError;
                    });
                case CloudSessionSyncState.GetMaxCSNFromCodebookMetadata:
                    return ExecuteEvent(() =>
                    {
                        Log("Retrieving max CSN from {0}", CodebookMetadataFile);

                        // Newly created metadata lists no changeset files, so its highest CSN is
                        // 0.
                        if (syncContext.CreatedCodebookMetadata)
                        {
                            return Result(0L);
                        }

                        // Reads max_csn from the changeset_databases row whose id equals the
                        // table's autoincrement counter, the most recently inserted row. The
                        // wrapper returns 0 if the query throws.
                        var maxCSN = QueryScalar<long>(string.Format(@"SELECT max_csn FROM {0}.changeset_databases 
                                            WHERE id = (SELECT seq from {0}.sqlite_sequence WHERE name = 'changeset_databases');",
                                                DatabaseAlias.Metadata), 0L);

                        return Result(maxCSN);
                    }, (x) =>
                    {
                        Log("Max CSN from {0}:{1}", CodebookMetadataFile, x);
                        syncContext.MaxCSN = x;
                        return CloudSessionSyncState.GetRemoteCSN;
                    });
                case CloudSessionSyncState.GetRemoteCSN:
                    return ExecuteEvent(() =>
                    {
                        Log("Retrieving remote CSN from changeset_remotes");
                        // The remote CSN this device last recorded for this remote is the lower
                        // bound used when listing files to download. Both CSN queries fall back to
                        // 0 through the wrapper when they throw.
                        var remoteCSN = QueryScalar<long>("SELECT remote_csn FROM changeset_remotes " +
                            "WHERE uuid = ?;", 0L,
                            syncContext.RemoteUuid);
                        return Result(remoteCSN);

                    }, (x) =>
                    {
                        Log("Identified remote CSN as:{0}", x);
                        syncContext.RemoteCSN = x;
                        return CloudSessionSyncState.GetLocalCSN;
                    });
                case CloudSessionSyncState.GetLocalCSN:
                    return ExecuteEvent(() =>
                    {
                        Log("Retrieving local CSN from changeset_remotes");
                        // The local queue CSN this device last sent to this remote; UpdateRemote
                        // transfers only queued changes past it.
                        var localCSN = QueryScalar<long>("SELECT local_csn FROM changeset_remotes WHERE uuid = ?;", 0L,
                            syncContext.RemoteUuid);
                        return Result(localCSN);
                    }, (x) =>
                    {
                        Log("Identified local CSN as:{0}", x);
                        syncContext.LocalCSN = x;
                        return CloudSessionSyncState.DetermineFilesToDownload;
                    });
                case CloudSessionSyncState.DetermineFilesToDownload:
                    var template = this.SyncConfiguration.SyncOperation == SyncOperation.Overwrite ? Resources.PreparingChangesetToSendToRemoteTemplate : Resources.RetrievingChangesFromRemoteTemplate;
                    reporter.RaiseProgressUpdate(50, string.Format(template, Provider.Name));
                    return ExecuteEvent(() =>
                    {
                        var fileSet = new FileSet();
                        // With RemoteCSN 0, every listed file qualifies, including one whose
                        // max_csn is 0. Otherwise only newer files qualify: RemoteCSN 5 with files
                        // at max_csn 3, 5 and 8 selects only the file at 8. The ascending order is
                        // the order in which files are downloaded and applied.
                        string compareOp = syncContext.RemoteCSN == 0 ? ">=" : ">";
                        Log($"DetermineFilesToDownload listing files to download from remote where max_csn {compareOp} {syncContext.RemoteCSN}");
                        string sql = string.Format(@"SELECT filename, size FROM {0}.changeset_databases 
                              WHERE max_csn {1} ? ORDER BY max_csn ASC;", DatabaseAlias.Metadata, compareOp);
                        var reader = databaseContext.QueryReader(sql, syncContext.RemoteCSN);
                        // A null reader is treated as no files, leaving the set empty.
                        if (reader != null)
                        {
                            while (reader.Read())
                            {
                                var filename = reader.GetString(reader.GetOrdinal("filename"));
                                var size = reader.GetInt64(reader.GetOrdinal("size"));
                                Log("DetermineFilesToDownload identified " + filename + " to download from remote");
                                fileSet.Add(new FileItem(filename, size));
                            }
                        }
                        return Result(fileSet);
                    }, (x) =>
                    {
                        Log(string.Format("Changeset files:{0}", x != null && x.Count > 0 ? string.Join(",", x.GetFilenames()) : "No files identified from codebook-metadata.db"));
                        syncContext.ChangesetFiles = x;
                        return CloudSessionSyncState.DownloadFiles;
                    });
                case CloudSessionSyncState.DownloadFiles:
                    return ExecuteEvent(() =>
                    {
                        // The free-space check applies only when the file system reports a value.
                        // A shortage fails the step before any download starts.
                        if (syncContext.ChangesetFiles.Count > 0)
                        {
                            long totalFileDownloadSize = syncContext.ChangesetFiles.GetTotalFileSize();
                            var freeSpaceResult = applicationContext.FileSystem.GetAvailableFreeSpace();

                            if (freeSpaceResult.HasValue() && totalFileDownloadSize > freeSpaceResult.Value)
                            {
                                var message = string.Format(Resources.FreeSpaceTooLowToCompleteSyncTemplate, Displayable.GetFileSize(freeSpaceResult.Value),
                                    Displayable.GetFileSize(totalFileDownloadSize));
                                return Error<Unit>(new Error(message));
                            }

                            long downloadedSize = 0;
                            foreach (var file in syncContext.ChangesetFiles)
                            {
                                Log("Downloading " + file.Filename);

                                // Captures the bytes finished before this file, so the callback
                                // reports a running total. After a 4 MB file, 1 MB into the next
                                // reports 5 MB against the overall size.
                                long fileProgress = downloadedSize;
                                // Files are fetched one at a time into the sync root. The first
                                // failure stops the loop, records FileDownloadError and returns a
                                // message naming the file.
                                var result = Provider.DownloadFile("Evvefen/Shards/" + file.Filename, directoryLocator.GetSynchronizationRootDirectoryPath(), progress =>
                                {
                                    if (reporter != null)
                                    {
                                        reporter.RaiseProgressUpdate(55, string.Format(Resources.DownloadingFileProgressTemplate, Displayable.GetFileSize(fileProgress + progress),
                                            Displayable.GetFileSize(totalFileDownloadSize)));
                                    }
                                });

                                downloadedSize += file.FileSize;

                                if (result.ErrorExists())
                                {
                                    var errorMessage = string.Format(Resources.UnableToDownloadChangesetTemplate, file.Filename) + " " + result.Error.Message;

                                    syncContext.ResultCode = SessionSyncResultCode.FileDownloadError;
                                    logger.Info("Failed to download file, received error:" + result.Error.Message);
                                    return Error<Unit>(new Error(errorMessage));
                                }
                            }
                        }

                        return Result(Unit.Default);
                    }, (x) =>
                    {
                        return CloudSessionSyncState.UpdateRemote;
                    }, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.FileDownloadError;
                    });
                case CloudSessionSyncState.UpdateRemote:
                    // Prepares the outgoing changesets file and fills it with local changes this
                    // remote has not seen. The output file is attached under the remote alias with
                    // the sync key. Queue rows are copied only when the remote is already known,
                    // renumbered to follow the remote's highest CSN.
                    return ExecuteEvent(() =>
                    {
                        bool createdLocalChangesetsDatabase = false;

                        // Create the local changeset DB if it doesn't exist
                        var changesetsOutputPath = directoryLocator.GetChangesetsOutputFilenamePath();

                        // The output file is created at the locator's path on every run, before
                        // the local changesets file is examined.
                        ApplicationContext.CreateChangesetsOutput(changesetsOutputPath, syncContext.BlobLiteralSyncKey);
                        if (!ApplicationContext.FileSystem.FileExists(ApplicationContext.ChangesetsFilename))
                        {
                            ApplicationContext.CreateChangesetsOutput(ApplicationContext.ChangesetsFilename, syncContext.BlobLiteralSyncKey);
                            // A cloud Restore or Overwrite detached and deleted it in Init; the
                            // steps below and session tracking use it as "local" again.
                            databaseContext.AttachSessionTrackingDatabase();
                        }
                        else
                        {
                            // The flag is set when the local changesets file already existed; that
                            // is the case whose schema is checked below.
                            createdLocalChangesetsDatabase = true;
                        }

                        if (createdLocalChangesetsDatabase)
                        {
                            // Validate the schema has the changeset_queue table
                            var changesetQueueResult = QueryScalar<long>("select count(*) from " + DatabaseAlias.Local + ".sqlite_master where name = 'changeset_queue' and type = 'table';", 0L);
                            // Unless exactly one changeset_queue table exists, the local file is
                            // replaced by a new one and reattached for tracking.
                            if (changesetQueueResult != 1)
                            {
                                databaseContext.DetachDatabase(DatabaseAlias.Local);
                                applicationContext.FileSystem.DeleteFile(ApplicationContext.ChangesetsFilename);

                                applicationContext.CreateChangesetsOutput(ApplicationContext.ChangesetsFilename, syncContext.BlobLiteralSyncKey);
                                databaseContext.AttachSessionTrackingDatabase();
                            }
                        }

                        // Load remote session into context and transfer changesets from existing remote up to last recorded local sequence 
                        var attachStatement = "ATTACH DATABASE ? as ? KEY ?;";
                        databaseContext.ExecuteStatement(attachStatement, changesetsOutputPath, DatabaseAlias.Remote, syncContext.BlobLiteralSyncKey);

                        var sql = "INSERT INTO {0}.changeset_queue(occurred_at, changeset, is_inverted, csn, chunk_index) " +
                                    "SELECT occurred_at, changeset, is_inverted, ? + csn - ? + 1," +
                                    "chunk_index FROM {1}.changeset_queue " +
                                    "WHERE csn {2} ?";

                        // Both statements use >= only when the metadata was just created, so the
                        // change at LocalCSN itself is included. Otherwise only CSNs above
                        // LocalCSN are sent.
                        string selectStatement = string.Format("SELECT COUNT(DISTINCT csn) FROM {0}.changeset_queue WHERE csn {1} ?", DatabaseAlias.Local, syncContext.CreatedCodebookMetadata ? ">=" : ">");

                        var insertStatement = string.Format(sql, DatabaseAlias.Remote, DatabaseAlias.Local, syncContext.CreatedCodebookMetadata ? ">=" : ">");
                        long changesetsTransferred = 0;

                        if (!syncContext.FirstSyncWithThisRemote)
                        {
                            changesetsTransferred = QueryScalar<long>(selectStatement, 0L,
                                syncContext.LocalCSN);

                            Log($"Transferring {changesetsTransferred} changesets from {DatabaseAlias.Local} to {DatabaseAlias.Remote}");
                            // Parameters are MaxCSN, LocalCSN and LocalCSN, giving remote csn =
                            // MaxCSN + csn - LocalCSN + 1. With MaxCSN 10 and LocalCSN 4, local
                            // csn 5 becomes 12 and csn 6 becomes 13. The returned count is the
                            // number of distinct CSNs, not of rows.
                            databaseContext.ExecuteNonQuery(insertStatement, syncContext.MaxCSN, syncContext.LocalCSN, syncContext.LocalCSN);
                        }

                        // Tracking restarts here so changes made while remote changesets are
                        // applied are captured. ApplyChangesets stops and restarts it to separate
                        // those changes from later ones.
                        databaseContext.StartSessionTracking();

                        return Result(changesetsTransferred);
                    }, x =>
                    {
                        syncContext.LocalChangesetsTransferredToRemote = x;
                        return CloudSessionSyncState.ApplyChangesets;
                    });
                case CloudSessionSyncState.ApplyChangesets:
                    // Applies the downloaded changesets to the application database. On a first
                    // sync with this remote, it can also apply them to a scratch strip-temp.db,
                    // which then holds only the remote's state. After duplicates and tombstoned
                    // rows are cleaned up, that scratch database is diffed against the application
                    // tables so local-only rows become a changeset for upload. The finally block
                    // always closes and deletes the scratch database and ends applying mode.
                    return ExecuteEvent(() =>
                    {
                        ISQLCipherContext remoteContext = null;
                        var changesetTemporaryDatabasePath = string.Empty;
                        try
                        {
                            databaseContext.StartApplyingChangesets();
                            bool firstSyncWithThisRemote = syncContext.FirstSyncWithThisRemote;

                            changesetTemporaryDatabasePath = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), StripTempFilename);

                            // The scratch database exists only on a first sync, and only then can
                            // applyToTemporaryDatabase become true, so remoteContext is never null
                            // where it is used.
                            if (firstSyncWithThisRemote)
                            {
                                if (applicationContext.FileSystem.FileExists(changesetTemporaryDatabasePath))
                                {
                                    applicationContext.FileSystem.DeleteFile(changesetTemporaryDatabasePath);
                                }

                                // Build temp database with changes applied for application state
                                remoteContext = new SQLCipherContext(changesetTemporaryDatabasePath, syncContext.BlobLiteralSyncKey);
                                remoteContext.Open();
                                remoteContext.MigrateSchemaIfNeeded((x) => new ApplicationSchemaManager(applicationContext, x, false, false));
                                remoteContext.StartSessionTracking();
                            }

                            if (syncContext.ChangesetFiles.Count > 0)
                            {
                                syncContext.RemoteChangesetsApplied = 0;

                                // Iterate through identified changeset files and apply them sequentially to the database
                                for (int index = 0; index < syncContext.ChangesetFiles.Count; index++)
                                {
                                    int currentChangeSetIndex = index + 1;

                                    // One file gets the singular text; several get a range such as
                                    // 2 of 3.
                                    var fileProgressMessage = syncContext.ChangesetFiles.Count == 1 ? Resources.ApplyingRemoteChangeSingular :
                                        string.Format(Resources.ApplyingRemoteChangesRangeTemplate, currentChangeSetIndex, syncContext.ChangesetFiles.Count);
                                    reporter?.RaiseProgressUpdate(65, fileProgressMessage);

                                    var changesetPath = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), syncContext.ChangesetFiles[index].Filename);
                                    // Each file is first applied to the application database; an
                                    // error stops both the loop and the step.
                                    var applyResult = ApplyChangeset(changesetPath, syncContext);
                                    if (applyResult.ErrorExists())
                                    {
                                        return Error<Unit>(applyResult.Error);
                                    }

                                    // Cloud Restore and non-cloud Overwrite never fill the scratch
                                    // database.
                                    bool applyToTemporaryDatabase = false;

                                    if (firstSyncWithThisRemote)
                                    {
                                        // Cloud Sync - Sync or Overwrite will be final state
                                        if (syncContext.CloudSync)
                                        {
                                            applyToTemporaryDatabase = this.SyncConfiguration.SyncOperation == SyncOperation.Sync ||
                                                this.SyncConfiguration.SyncOperation == SyncOperation.Overwrite;
                                        }
                                        else // Local Sync - Sync, Restore, and Merge will be final state
                                        {
                                            applyToTemporaryDatabase = this.SyncConfiguration.SyncOperation == SyncOperation.Sync ||
                                                this.SyncConfiguration.SyncOperation == SyncOperation.Restore ||
                                                this.SyncConfiguration.SyncOperation == SyncOperation.Merge;
                                        }
                                    }

                                    if (applyToTemporaryDatabase)
                                    {
                                        // The scratch copy is applied without a conflict
                                        // authority.
                                        var tempResult = ApplyChangeset(changesetPath, syncContext, remoteContext, Maybe<ConflictAuthority>.Nothing());
                                        if (tempResult.ErrorExists())
                                        {
                                            return Error<Unit>(tempResult.Error);
                                        }

                                        logger.Info($"Applied {tempResult.Value} changesets to temp database");
                                    }

                                    // Counts only what the application database took, not the
                                    // scratch copy.
                                    syncContext.RemoteChangesetsApplied += applyResult.Value;
                                }
                            }

                            // Retrieve all session information captured to this point
                            var sqliteSessionInformation = databaseContext.StopSessionTracking();
                            // What was captured while remote changes were applied is only logged
                            // here. Tracking then restarts for the merge and cleanup changes that
                            // follow.
                            if (sqliteSessionInformation.HasValue())
                            {
                                Log(string.Format("Row id of remote changesets being applied to local:{0}", sqliteSessionInformation.Value));
                            }

                            // Start new session with the data sent from the remote changers
                            databaseContext.StartSessionTracking();

                            // A cloud merge first clears tombstone_deletes as a tracked change and
                            // copies that session into the output file, keeping it in the local
                            // queue. Then merge.db from Init is applied with the configured
                            // conflict authority. Its captured session is copied the same way and
                            // merge.db is deleted. The finally block restarts tracking whatever
                            // happens.
                            if (this.SyncConfiguration.SyncOperation == SyncOperation.Merge && syncContext.CloudSync)
                            {
                                // Delete tombstone entries
                                var changesetOutputFile = directoryLocator.GetChangesetsOutputFilenamePath();
                                databaseContext.ExecuteNonQuery("DELETE FROM tombstone_deletes;");
                                var csn = databaseContext.StopSessionTracking();

                                // Commit deletion into changesets output file, however
                                // we do not want to remove them from changeset session
                                if (csn.HasValue())
                                {
                                    MoveCapturedSessionIntoChangesetFile(databaseContext, syncContext, csn.Value, changesetOutputFile, false);
                                }

                                databaseContext.StartSessionTracking();

                                var mergeDatabasePath = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), mergeDatabaseFilename);

                                if (applicationContext.FileSystem.FileExists(mergeDatabasePath))
                                {
                                    try
                                    {
                                        // Apply current databases changes to the changesets file
                                        var mergeChangesetResult = ApplyChangeset(mergeDatabasePath, syncContext, databaseContext, this.SyncConfiguration.ConflictAuthority);
                                        if (mergeChangesetResult.ErrorExists())
                                        {
                                            return Error<Unit>(mergeChangesetResult.Error);
                                        }

                                        syncContext.RemoteChangesetsApplied += mergeChangesetResult.Value;

                                        var mergeCSN = databaseContext.StopSessionTracking();
                                        if (mergeCSN.HasValue())
                                        {
                                            MoveCapturedSessionIntoChangesetFile(databaseContext, syncContext, mergeCSN.Value, changesetOutputFile, false);
                                        }

                                        applicationContext.FileSystem.DeleteFile(mergeDatabasePath);
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Error(e, "Failed to delete local changeset file from merge");
                                        return Error<Unit>(new Error(e.Message));
                                    }
                                    finally
                                    {
                                        databaseContext.StartSessionTracking();
                                    }
                                }
                            }

                            // Detect and remove duplicate types and categories that might be created
                            // due to schema changes to support CloudStoreOffline migration
                            var connection = databaseContext.DatabaseConnection;
                            FieldTypeRepository fieldTypeRepository = new FieldTypeRepository(databaseContext.DatabaseConnection);
                            CategoryRepository categoryRepository = new CategoryRepository(databaseContext.DatabaseConnection);

                            // Rows are ordered by lower-cased name, then ids starting with zt-
                            // first, then id, so rows with matching names sit next to each other
                            // for RemoveDuplicates.
                            IList<Category> categories = categoryRepository.GetAllOrderBy("LOWER(categories.name), LOWER(categories.id) LIKE 'zt-%%' DESC, categories.id");

                            fieldTypeRepository.GetAllOrderBy("LOWER(types.name), LOWER(types.id) LIKE 'zt-%%' DESC, types.id")
                                .RemoveDuplicates(
                                new DuplicateHandler<FieldType>(
                                    (original, duplicate) =>
                                    {
                                        // If the duplicate's id starts with zt-, the original row
                                        // is deleted and its fields move to the duplicate.
                                        // Otherwise the duplicate is deleted and its fields move
                                        // to the original. With original 5 and duplicate 9, id 9
                                        // is deleted and fields pointing to 9 are set to 5. The
                                        // delete and the repoint run in one transaction.
                                        fieldTypeRepository.PerformInTransaction((t) =>
                                        {
                                            var duplicateId = duplicate.id.StartsWith("zt-") ? original.id : duplicate.id;
                                            var originalId = string.CompareOrdinal(duplicateId, duplicate.id) == 0 ? original.id : duplicate.id;

                                            var deleteCount = connection.ExecuteNonQuery(t, "DELETE FROM types WHERE id = ?;", duplicateId);
                                            logger.Info($"Duplicate type identified, original id:{originalId}, duplicate id:{duplicateId}, delete count:{deleteCount}");
                                            deleteCount = connection.ExecuteNonQuery(t, "UPDATE fields SET type_id = ? WHERE type_id = ?;",
                                                originalId, duplicateId);

                                            logger.Info($"Updated {deleteCount} fields to reference original type with id:{originalId}");
                                        });
                                    }));

                            categories
                                .RemoveDuplicates(
                                new DuplicateHandler<Category>(
                                    (original, duplicate) =>
                                    {
                                        // Same rule for categories, with entries repointed instead
                                        // of fields.
                                        categoryRepository.PerformInTransaction((t) =>
                                        {
                                            var duplicateId = duplicate.id.StartsWith("zt-") ? original.id : duplicate.id;
                                            var originalId = string.CompareOrdinal(duplicateId, duplicate.id) == 0 ? original.id : duplicate.id;

                                            var deleteCount = connection.ExecuteNonQuery(t, "DELETE FROM categories WHERE id = ?;",
                                                duplicateId);
                                            logger.Info($"Duplicate category identified, original id:{originalId}, duplicate id:{duplicateId}, delete count:{deleteCount}");
                                            deleteCount = connection.ExecuteNonQuery(t, "UPDATE entries SET category_id = ? WHERE category_id = ?;",
                                                originalId, duplicateId);

                                            logger.Info($"Updated {deleteCount} entries to reference original category with id:{originalId}");
                                        });
                                    }));

                            // Retrieve all session information captured to this point
                            var sessionInformation = databaseContext.StopSessionTracking();

                            // When the cloud schema is migrated, any sync down events and primary keys
                            // might be altered due to duplicate field name and value pair
                            if (sessionInformation.HasValue() && !firstSyncWithThisRemote)
                            {
                                // Everything tracked since the last restart, including the
                                // duplicate cleanup, is copied into the output file only when the
                                // remote is already known. HopOverLocalCSN then makes
                                // IncrementLocalCSN store the local queue CSN plus one.
                                var changesetOutputFile = directoryLocator.GetChangesetsOutputFilenamePath();
                                MoveCapturedSessionIntoChangesetFile(databaseContext, syncContext, sessionInformation.Value, changesetOutputFile, false);
                                syncContext.HopOverLocalCSN = true;
                            }

                            // Delete all entries that should be deleted now that the changeset(s) have been applied

                            // Delete types in the tombstone_deletes table, as long as no fields are referencing them
                            var deletedTypes = databaseContext.ExecuteNonQuery("DELETE FROM types WHERE id IN "
                                                + "(SELECT id FROM tombstone_deletes WHERE table_name = 'types') AND id NOT IN "
                                                + "(SELECT type_id FROM fields);");
                            // Tombstoned fields and entries are removed without conditions. This
                            // runs after the guarded type delete and before the guarded category
                            // delete, so the category check sees these entries already gone.
                            var deletedFields = databaseContext.ExecuteNonQuery("DELETE from fields WHERE id IN (SELECT id FROM tombstone_deletes WHERE table_name = 'fields');");
                            var deletedEntries = databaseContext.ExecuteNonQuery("DELETE from entries WHERE id IN (SELECT id FROM tombstone_deletes WHERE table_name = 'entries');");

                            // Delete categories in the tombstone_deletes table, as long as no entries reference them
                            var deletedCategories = databaseContext.ExecuteNonQuery("DELETE FROM categories WHERE id IN "
                                    + "(SELECT id FROM tombstone_deletes WHERE table_name = 'categories') AND id NOT IN "
                                    + "(SELECT category_id FROM entries);");

                            // Delete the binaries for any attachments that have been identified as deleted
                            var deletedBinaries = databaseContext.ExecuteNonQuery("DELETE FROM binaries WHERE id in "
                                    + "(SELECT id FROM tombstone_deletes WHERE table_name = 'binaries') AND id NOT IN "
                                    + "(SELECT attachment_id FROM attachments);");

                            // Delete the thumbnails for any attachments that have been identified as deleted
                            var deletedThumbnails = databaseContext.ExecuteNonQuery("DELETE FROM thumbnails WHERE id in "
                                    + "(SELECT id FROM tombstone_deletes WHERE table_name = 'thumbnails') AND id NOT IN "
                                    + "(SELECT attachment_id FROM attachments);");

                            // Delete the attachments identified as deleted in the tombstone_deletes table
                            var deletedAttachments = databaseContext.ExecuteNonQuery("DELETE FROM attachments WHERE id in "
                                    + "(SELECT id FROM tombstone_deletes WHERE table_name = 'attachments');");


                            logger.Info($"Deleted {deletedCategories} categories, {deletedEntries} entries, {deletedFields} fields, {deletedTypes} types, {deletedAttachments} attachments, {deletedThumbnails} thumbnails, and {deletedBinaries} binaries based on tombstone_deletes records");

                            // Make sure the changesets output file has the current schema
                            var changesetsFile = directoryLocator.GetChangesetsOutputFilenamePath();
                            // A separate connection is opened on the output file just for the
                            // schema step and then closed.
                            ISQLCipherContext changesetsSqlcipherTransaction = new SQLCipherContext(changesetsFile, syncContext.BlobLiteralSyncKey);
                            changesetsSqlcipherTransaction.Open();
                            changesetsSqlcipherTransaction.MigrateSchemaIfNeeded((x) => new ChangesetsOutput(x));
                            changesetsSqlcipherTransaction.Close();

                            bool proceedWithMergeOperation = false;

                            // Should we do any kind of merge or conflict resolution behavior
                            var syncOperation = this.SyncConfiguration.SyncOperation;

                            // Uses the same operation sets as the scratch-database rule above, so
                            // the diff runs only when the scratch database was created on a first
                            // sync.
                            if (firstSyncWithThisRemote)
                            {
                                // Cloud Based Sync Handling
                                if (syncContext.CloudSync)
                                {
                                    proceedWithMergeOperation = (syncOperation == SyncOperation.Sync || syncOperation == SyncOperation.Overwrite);
                                }
                                else // Local Sync - Sync, Restore, and Merge
                                {
                                    proceedWithMergeOperation = (syncOperation == SyncOperation.Sync ||
                                        syncOperation == SyncOperation.Restore || syncOperation == SyncOperation.Merge);
                                }
                            }

                            // The diff compares the scratch database, holding only what the
                            // downloaded files produced, with the application tables. With no
                            // downloaded files the scratch database is empty, so every tracked row
                            // becomes part of the captured session. That session is moved into the
                            // output file and removed from the local queue. The inserted row count
                            // is stored as LocalChangesetsTransferredToRemote.
                            if (proceedWithMergeOperation)
                            {
                                // Start new session of changes, these need to be applied to the remote changeset, since
                                // they originated from the local device, or are a newly merged state as it stands
                                databaseContext.StartSessionTracking();

                                // Attach merge database
                                databaseContext.ExecuteStatement("ATTACH DATABASE ? as ? KEY ?;",
                                    changesetTemporaryDatabasePath, DatabaseAlias.Temporary, syncContext.BlobLiteralSyncKey);

                                string[] databaseSessionTrackingTables = SQLCipherContext.SessionTrackingTables.Prepend(DatabaseAlias.Temporary);
                                string sessionTrackingTablesDelimitedByComma = string.Join(",", databaseSessionTrackingTables.Select(x => string.Format("'{0}'", x)));
                                string sql = $"SELECT session_diff({sessionTrackingTablesDelimitedByComma});";

                                databaseContext.ExecuteStatement(sql);
                                var newChangesDuringMergeSqlite = databaseContext.StopSessionTracking();

                                long lastWriteChangesetRowId = 0;
                                if (newChangesDuringMergeSqlite.HasValue())
                                {
                                    Tuple<bool, long> result = MoveCapturedSessionIntoChangesetFile(databaseContext, syncContext, newChangesDuringMergeSqlite.Value, changesetsFile, true);
                                    lastWriteChangesetRowId = result.Item2;
                                }

                                databaseContext.DetachDatabase(DatabaseAlias.Temporary);

                                syncContext.LocalChangesetsTransferredToRemote = lastWriteChangesetRowId;
                            }
                        }
                        finally
                        {
                            // Runs even when a step above returns early with an error.
                            if (remoteContext != null)
                            {
                                remoteContext.Close();
                            }

                            if (applicationContext.FileSystem.FileExists(changesetTemporaryDatabasePath))
                            {
                                applicationContext.FileSystem.DeleteFile(changesetTemporaryDatabasePath);
                            }

                            databaseContext.StopApplyingChangesets();
                        }
                        return Result(Unit.Default);
                    }, (x) =>
                    {
                        return CloudSessionSyncState.StartNewSession;
                    }, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.ApplyChangesetError;
                    });
                case CloudSessionSyncState.StartNewSession:
                    // ApplyChangesets ends with tracking stopped, so this restarts it to capture
                    // edits made from here on.
                    return ExecuteEvent(() =>
                    {
                        // Start new session of captured changes - these will be handled accordingly when stopping the session
                        databaseContext.StartSessionTracking();
                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.IncrementLocalCSN);
                case CloudSessionSyncState.IncrementLocalCSN:
                    return ExecuteEvent(() =>
                    {
                        long nextQueueCSN = 0;
                        // Update local changes csn table column - for local queue handling increment of the nextCSN
                        nextQueueCSN = QueryScalar<long>("SELECT local_queue_csn FROM evvefen_sync;", 0L);
                        // With local_queue_csn 7, LocalCSN becomes 8 when HopOverLocalCSN was set
                        // in ApplyChangesets, otherwise 7. A failing query gives 0 through the
                        // wrapper.
                        syncContext.LocalCSN = syncContext.HopOverLocalCSN ? nextQueueCSN + 1 : nextQueueCSN;

                        Log($"Updating local CSN to {nextQueueCSN}");
                        // Store local csn in changeset_remotes
                        StoreLocalCSNInChangesetRemotes(syncContext);

                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.DeleteDownloadedFiles);
                case CloudSessionSyncState.DeleteDownloadedFiles:
                    return ExecuteEvent(() =>
                    {
                        if (syncContext.ChangesetFiles.Count > 0)
                        {
                            // remove last file, which has been kept to compare against local filesystem to identify changed database state
                            // when there are no modified files
                            IFileItem lastFile = syncContext.ChangesetFiles.Last();
                            // Only the last file of the list, the newest by max_csn, stays on
                            // disk; all the others are deleted from the sync root.
                            syncContext.ChangesetFiles.Where(x => x != lastFile).ToArray()
                                .EachWithIndex((f, i) =>
                                {
                                    ApplicationContext.FileSystem.DeleteFile(Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), f.Filename));
                                }
                                );
                        }
                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.DeterminePredictedSize, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.DeleteDownloadedFileError;
                    });
                case CloudSessionSyncState.DeterminePredictedSize:
                    return ExecuteEvent(() =>
                    {
                        // Does no work and always moves on.
                        return new Either<Error, Unit>(Unit.Default);
                    }, (x) => CloudSessionSyncState.GetRemoteSequenceNumber);
                case CloudSessionSyncState.GetRemoteSequenceNumber:
                    return ExecuteEvent(() =>
                    {
                        long currentRemoteSequenceNumber = 0;
                        bool isAttached = false;

                        // Attaches the output file only if it is not attached yet, and detaches
                        // only what it attached itself. The new remote CSN is the highest staged
                        // CSN but never below MaxCSN. Staged 12 with MaxCSN 10 gives 12; an empty
                        // queue gives 0, which is raised to 10.
                        if (!databaseContext.IsDatabaseAliasAttached(DatabaseAlias.Remote))
                        {
                            var changesetsOutputPath = directoryLocator.GetChangesetsOutputFilenamePath();
                            var attachStatement = "ATTACH DATABASE ? as ? KEY ?;";

                            databaseContext.ExecuteStatement(attachStatement, changesetsOutputPath, DatabaseAlias.Remote, syncContext.BlobLiteralSyncKey);
                            isAttached = true;
                        }
                        // Determine new CSN for remote
                        currentRemoteSequenceNumber = QueryScalar<long>($"SELECT IFNULL(MAX(csn), 0) FROM {DatabaseAlias.Remote}.changeset_queue;", 0L);

                        if (currentRemoteSequenceNumber < syncContext.MaxCSN)
                        {
                            currentRemoteSequenceNumber = syncContext.MaxCSN;
                        }

                        if (isAttached)
                        {
                            databaseContext.DetachDatabase(DatabaseAlias.Remote);
                        }

                        return Result(currentRemoteSequenceNumber);
                    }, (x) =>
                    {
                        syncContext.RemoteCSN = x;
                        return CloudSessionSyncState.StoreRemoteCSN;
                    });
                case CloudSessionSyncState.StoreRemoteCSN:
                    return ExecuteEvent(() =>
                    {
                        Log($"Updating remote CSN to {syncContext.RemoteCSN}");
                        // Store remote csn in changeset_remotes
                        StoreRemoteCSNInChangesetRemotes(databaseContext, syncContext);
                        return Result(Unit.Default);
                    }, (x) =>
                    {
                        return CloudSessionSyncState.UpdateCodebookMetadata;
                    });
                case CloudSessionSyncState.UpdateCodebookMetadata:
                    string cloudActionPhrase = Resources.Synchronization.ToLower();
                    if (this.SyncConfiguration.SyncOperation != SyncOperation.Sync)
                    {
                        cloudActionPhrase = this.SyncConfiguration.SyncOperation.ToLocalizedString().ToLower();
                    }
                    reporter.RaiseProgressUpdate(75, string.Format(Resources.FinalizingOperationWithSyncProviderTemplate, cloudActionPhrase, Provider.Name));

                    return ExecuteEvent(() =>
                    {
                        // When staged changesets exist, the output file is copied under
                        // RemoteFilename into the sync root. A row with its size and the new
                        // RemoteCSN is added to the attached metadata, so other clients listing
                        // files above their stored CSN will download it. A count of Nothing or
                        // zero skips staging.
                        var countResult = GetCountOfStagedRemoteChangesets(syncContext);

                        // Stage the changesets output for upload and record it in the metadata
                        if (countResult.HasValue() && countResult.Value > 0)
                        {
                            var outputFileInfoStagedPath = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), syncContext.RemoteFilename);

                            var changesetPath = directoryLocator.GetChangesetsOutputFilenamePath();
                            ApplicationContext.FileSystem.CopyFile(changesetPath, outputFileInfoStagedPath);

                            var changesetFileLength = ApplicationContext.FileSystem.GetFileSize(outputFileInfoStagedPath);

                            var changesetInfo = new SessionSyncChangesetInfo(syncContext.RemoteFilename, changesetFileLength, syncContext.RemoteCSN,
                                DatabaseAlias.Metadata);
                            if (!InsertNewChangesetInfoIntoMetadata(databaseContext, changesetInfo))
                            {
                                return Error<Unit>(new Error("Failed to insert changeset into codebook-metadata"));
                            }
                        }

                        return Result(Unit.Default);
                    }, (x) =>
                    {
                        return CloudSessionSyncState.UploadChangesetOutput;
                    }, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.InsertIntoMetaError;
                    });
                case CloudSessionSyncState.UploadChangesetOutput:
                    return ExecuteEvent(() =>
                    {
                        // Recounts instead of relying on the previous step. Only when something is
                        // staged does it upload the copy under RemoteFilename, reporting progress
                        // against that file's size.
                        var countResult = GetCountOfStagedRemoteChangesets(syncContext);

                        if (countResult.HasValue() && countResult.Value > 0)
                        {
                            var changesetOutputFile = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), syncContext.RemoteFilename);
                            var changesetFileLength = applicationContext.FileSystem.GetFileSize(changesetOutputFile);

                            Log("Uploading " + changesetOutputFile + " to remote");
                            var result = Provider.UploadFile(changesetOutputFile, RemoteShardsDirectory, progress =>
                             {
                                 reporter.RaiseProgressUpdate(80, string.Format(Resources.UploadingFileSizeTemplate, Displayable.GetFileSize(progress), Displayable.GetFileSize(changesetFileLength)));
                             });

                            if (result.ErrorExists())
                            {
                                var errorMessage = string.Format(Resources.UploadChangesetErrorTemplate, syncContext.RemoteFilename);
                                syncContext.ResultCode = SessionSyncResultCode.UploadChangesetError;
                                return Error<Unit>(new Error(errorMessage));
                            }
                        }

                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.UploadCodebookMetadata, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.UploadChangesetError;
                    });
                case CloudSessionSyncState.UploadCodebookMetadata:
                    return ExecuteEvent(() =>
                    {
                        var codebookMetadataFile = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), CodebookMetadataFile);

                        // An upload failure records UploadMetaError and ends at Cancel, so the
                        // lock is then removed by the cleanup in OnRun.
                        databaseContext.DetachDatabase(DatabaseAlias.Metadata);

                        var result = Provider.UploadFile(codebookMetadataFile, RemoteShardsDirectory);
                        if (result.ErrorExists())
                        {
                            DetailedErrorMessage = Resources.UploadMetaError;
                            syncContext.ResultCode = SessionSyncResultCode.UploadMetaError;
                        }

                        return result;
                    }, (x) => CloudSessionSyncState.DeleteSyncLock, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.UploadMetaError;
                    });
                case CloudSessionSyncState.DeleteSyncLock:
                    return ExecuteEvent(() =>
                    {
                        // A failing existence check is treated like a missing lock, and the step
                        // still succeeds.
                        var syncLockResult = Provider.FileExists(RemoteSyncLockFile);
                        // The lock is removed only when this client created it or found it stale,
                        // and did not see another client syncing. A lock younger than the
                        // threshold belongs to someone else and must survive this client's cleanup.
                        if (!syncLockResult.ErrorExists() && syncLockResult.Value && !syncContext.AnotherClientSyncing
                            && (syncContext.StaleSyncLockFilesPresent || processedStates.Contains(CloudSessionSyncState.CreateSyncLock)))
                        {
                            Provider.DeleteFile(RemoteSyncLockFile);
                        }
                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.DeleteSeenChanges, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.DeleteLockError;
                    });
                case CloudSessionSyncState.DeleteSeenChanges:
                    // Delete changesets no longer needed on the local device
                    return ExecuteEvent(() =>
                    {
                        var localCSNCount = $"SELECT COUNT(DISTINCT csn) FROM {DatabaseAlias.Local}.changeset_queue;";
                        Log("{0} changeset(s) in changeset_queue before deleteing those seen by the remote", databaseContext.QueryScalar<long>(localCSNCount));

                        // A queued local change is deleted once every known remote has recorded a
                        // local_csn at or above it. Remotes with local_csn 7 and 3 remove csn 1 to
                        // 3. With no changeset_remotes rows MIN is NULL, and the whole queue is
                        // cleared.
                        var remoteMinSQL = @"WITH cr_csn AS (SELECT MIN(local_csn) as min_csn FROM changeset_remotes)
                                            DELETE FROM " + DatabaseAlias.Local + @".changeset_queue
                                                WHERE
                                                    (SELECT min_csn FROM cr_csn) IS NULL OR
                                                    csn <= (SELECT min_csn FROM cr_csn);";
                        var chunksDeleted = databaseContext.ExecuteNonQuery(remoteMinSQL);
                        databaseContext.VacuumIfNecessary(Maybe<SessionSyncTrackingInfo>.Just(databaseContext.GetLocalChangesetsTrackingInfo()));
                        Log($"{chunksDeleted} local changeset chunks deleted from changeset_queue");
                        Log($"{databaseContext.QueryScalar<long>(localCSNCount)} changeset(s) remain in local changeset_queue");
                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.DetachDatabases);
                case CloudSessionSyncState.DetachDatabases:
                    return ExecuteEvent(() =>
                    {
                        // Detaches each alias only when it is attached, so running this again from
                        // the cleanup in OnRun does nothing.
                        var aliases = new[]
                        {
                            DatabaseAlias.Remote,
                            DatabaseAlias.Metadata
                        };
                        foreach (var alias in aliases)
                        {
                            if (databaseContext.IsDatabaseAliasAttached(alias))
                            {
                                databaseContext.DetachDatabase(alias);
                            }
                        }
                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.DeleteLocalChangesetDatabases);
                case CloudSessionSyncState.DeleteLocalChangesetDatabases:
                    return ExecuteEvent(() =>
                    {
                        // Removes the staged upload copy, the output file, the legacy conversion
                        // leftovers, the scratch database and every file matching
                        // codebook-changesets-*.db in the sync root, each only if it exists. A
                        // failed pattern search just leaves those matches out.
                        var filesToDelete = new List<string>();
                        filesToDelete.Add(Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), syncContext.RemoteFilename));
                        filesToDelete.Add(directoryLocator.GetChangesetsOutputFilenamePath());
                        filesToDelete.Add(Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), StripRemoteFilename));
                        filesToDelete.Add(Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), StripTempFilename));
                        var matchingFilesResult = this.ApplicationContext.FileSystem.GetMatchingFiles(directoryLocator.GetSynchronizationRootDirectoryPath(), "codebook-changesets-*.db");
                        if (!matchingFilesResult.ErrorExists())
                        {
                            filesToDelete.AddRange(matchingFilesResult.Value);
                        }
                        foreach (var file in filesToDelete)
                        {
                            if (ApplicationContext.FileSystem.FileExists(file))
                            {
                                ApplicationContext.FileSystem.DeleteFile(file);
                            }
                        }

                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.DeleteLocalCodebookMetadata, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.DeleteDownloadedFileError;
                    });
                case CloudSessionSyncState.DeleteLocalCodebookMetadata:
                    return ExecuteEvent(() =>
                    {
                        // The local metadata copy is deleted only when the context asks for it;
                        // otherwise it remains in the sync root.
                        if (syncContext.CleanupCodebookMetadata)
                        {
                            var codebookMetadataPath = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), CodebookMetadataFile);

                            ApplicationContext.FileSystem.DeleteFile(codebookMetadataPath);
                        }

                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.DeleteRemoteStripDatabase, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.RemoveMetaError;
                    });
                case CloudSessionSyncState.DeleteRemoteStripDatabase:
                    return ExecuteEvent(() =>
                    {
                        // Set only after a successful legacy migration. This state is not in the
                        // cleanup list of OnRun, so it runs only at the end of the normal chain.
                        if (syncContext.DeleteRemoteStripDatabase)
                        {
                            Provider.DeleteFile(RemoteEvvefenStripDatabasePath);
                        }
                        return Result(Unit.Default);
                    }, (x) => CloudSessionSyncState.Done, () =>
                    {
                        syncContext.ResultCode = SessionSyncResultCode.RemoveMetaError;
                    });
                default:
                    // Reached by Cancel among others, so a canceled run ends on the next pass of
                    // the loop.
                    return CloudSessionSyncState.Done;
            }
        }

        /// <summary>
        /// Returns the context built by the latest OnRun; before any run it is null.
        /// </summary>
        public override SessionSyncContext GetSyncContext()
        {
            return this.context;
        }

        /// <summary>
        /// Two-argument form: a failed action moves to Cancel without extra bookkeeping, so the
        /// result code keeps whatever the action set.
        /// </summary>
        public override CloudSessionSyncState ExecuteEvent<T>(Func<Either<Error, T>> action, Func<T, CloudSessionSyncState> successAction)
        {
            return Execute(action, successAction, () => CloudSessionSyncState.Cancel);
        }

        /// <summary>
        /// On the failure path, failAction runs first and then Cancel is returned. Any code
        /// failAction sets replaces one the action may have set.
        /// </summary>
        public virtual CloudSessionSyncState ExecuteEvent<T>(Func<Either<Error, T>> action, Func<T, CloudSessionSyncState> successAction, Action failAction)
        {
            return Execute(action, successAction, () =>
            {
                failAction();
                return CloudSessionSyncState.Cancel;
            });
        }

        /// <summary>
        /// Instance form that passes this evaluator's context, locator and connection to the static
        /// conversion.
        /// </summary>
        public Either<Error, bool> ConvertLocalDatabaseToChangeset()
        {
            return ConvertLocalDatabaseToChangeset(this.applicationContext, this.directoryLocator, this.databaseContext);
        }

        /// <summary>
        /// Writes the current user data into merge.db in the sync root as a captured session. An
        /// empty temp-strip.db with the current schema is attached, and a diff against it is taken
        /// while tracking, with tombstone_deletes excluded, so the difference covers the rows in
        /// the tracked tables. Stopping with merge.db as target writes the session under the local
        /// alias with the stored sync key. Exceptions become an Error, and the temporary database
        /// is always deleted.
        /// </summary>
        public static Either<Error, bool> ConvertLocalDatabaseToChangeset(IApplicationContext applicationContext, ISessionSyncDirectoryLocator directoryLocator, ISQLCipherContext databaseContext)
        {
            string tempDatabasePath = string.Empty;
            try
            {
                // Steps to convert any local database to changeset
                // 1. Create an empty temp database with the current schema
                // 2. Start Session
                // 3. Attach temp database to mainline database
                // 4. Capture the difference between the temp database and the application state tables
                // 5. Get current sync key
                // 6. Capture session to merge.db and detach

                // Setup Temp Database
                tempDatabasePath = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), "temp-strip.db");
                if (applicationContext.FileSystem.FileExists(tempDatabasePath))
                {
                    applicationContext.FileSystem.DeleteFile(tempDatabasePath);
                }

                var tempDatabaseContext = new SQLCipherContext(tempDatabasePath, applicationContext.Password, applicationContext);
                tempDatabaseContext.Open();
                tempDatabaseContext.MigrateSchemaIfNeeded((c) => new ApplicationSchemaManager(applicationContext, c, false, false));
                tempDatabaseContext.Close();

                // Create changesets session
                // start session on this.databaseContext handle

                databaseContext.StartSessionTracking();

                // Attach Temp Database
                databaseContext.ExecuteNonQuery("ATTACH DATABASE ? as ? KEY ?;", tempDatabasePath, DatabaseAlias.Migrate, applicationContext.Password);

                string[] databaseSessionTrackingTables = SQLCipherContext.SessionTrackingTables.Except(new[] { "tombstone_deletes" }).ToArray().Prepend(DatabaseAlias.Migrate);
                string sessionTrackingTablesDelimitedByComma = string.Join(",", databaseSessionTrackingTables.Select(x => "'" + x + "'"));
                string sql = "SELECT session_diff(" + sessionTrackingTablesDelimitedByComma + ");";

                databaseContext.ExecuteStatement(sql);

                var syncKeyRepository = new SyncKeyRepository(databaseContext.DatabaseConnection);

                // Without a stored sync key the conversion returns an error at this point.
                if (!syncKeyRepository.GetSyncKeyExists())
                {
                    return new Either<Error, bool>(new Error("Sync Key unavailable"));
                }

                SyncKey syncKey = syncKeyRepository.GetSyncKey();

                var changesetFilePath = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), mergeDatabaseFilename);

                SessionSyncTrackingInfo sessionSyncTrackingInfo = new SessionSyncTrackingInfo(changesetFilePath, DatabaseAlias.Local, syncKey.RawValue);
                databaseContext.StopSessionTracking(sessionSyncTrackingInfo);

                databaseContext.DetachDatabase(DatabaseAlias.Migrate);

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
                    if (applicationContext.FileSystem.FileExists(tempDatabasePath))
                    {
                        applicationContext.FileSystem.DeleteFile(tempDatabasePath);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to delete file resource");
                }

            }
        }

        /// <summary>
        /// Converts a downloaded legacy strip.db into the first changeset of a new remote. The file
        /// is renamed to strip-remote.db, an empty strip-temp.db gets the current schema, and
        /// placeholders for tombstoned ids are copied into it. A diff on the legacy connection
        /// against that temp database becomes the changeset file named RemoteFilename, which is
        /// copied locally and uploaded. Fresh metadata listing it is then uploaded too. Only an
        /// open failure returns an error code; other failures return false.
        /// </summary>
        public virtual Either<SessionSyncResultCode, bool> MigrateStripDatabaseToChangeset(string stripDatabasePath, CloudSessionSyncContext syncContext)
        {
            bool migrationSucceeded = false;
            try
            {
                // Works in the directory holding the downloaded file and creates that directory if
                // it does not exist.
                var sourceDirectory = this.applicationContext.FileSystem.GetDirectory(stripDatabasePath);
                if (sourceDirectory.ErrorExists())
                {
                    return new Either<SessionSyncResultCode, bool>(migrationSucceeded);
                }

                var workingDirectory = sourceDirectory.Value;

                // Make sure Working Directory exists before going forward
                if (!workingDirectory.Exists)
                {
                    workingDirectory.Create();
                }

                // Delete previous working database if it exists
                var remoteDatabaseFilePath = Path.Combine(workingDirectory.FullName, StripRemoteFilename);
                var tempDatabaseFilePath = Path.Combine(workingDirectory.FullName, StripTempFilename);

                // Files left by an earlier attempt are removed so the rename and the create below
                // find no existing file.
                foreach (var file in new[] { remoteDatabaseFilePath, tempDatabaseFilePath })
                {
                    if (applicationContext.FileSystem.FileExists(file))
                    {
                        applicationContext.FileSystem.DeleteFile(file);
                    }
                }

                // Move strip.db legacy database to remote changeset path
                var renameResult = applicationContext.FileSystem.RenameFile(stripDatabasePath, remoteDatabaseFilePath);
                if (renameResult.ErrorExists())
                {
                    return new Either<SessionSyncResultCode, bool>(migrationSucceeded);
                }

                // Open strip-remote.db and apply current schema
                SQLCipherContext remoteStripSqlcipherContext = null;
                try
                {
                    // Any exception while opening is reported as AuthenticationError, the only
                    // error code this method returns.
                    remoteStripSqlcipherContext = new SQLCipherContext(remoteDatabaseFilePath, applicationContext.Password);
                    remoteStripSqlcipherContext.Open();
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to open connection to legacy Codebook database");
                    return new Either<SessionSyncResultCode, bool>(SessionSyncResultCode.AuthenticationError);
                }

                // Create strip-temp.db and apply current schema
                var tempStripSqlcipherContext = new SQLCipherContext(tempDatabaseFilePath, applicationContext.Password);
                tempStripSqlcipherContext.Open();

                // Both schema migrations must succeed; a false result from either ends the method
                // with false.
                bool remoteDatabaseStripMigrated = remoteStripSqlcipherContext.MigrateSchemaIfNeeded((x) => new ApplicationSchemaManager(applicationContext, x, false, false));

                if (!remoteDatabaseStripMigrated)
                {
                    return new Either<SessionSyncResultCode, bool>(migrationSucceeded);
                }

                bool tempDatabaseStripMigrated = tempStripSqlcipherContext.MigrateSchemaIfNeeded((x) => new ApplicationSchemaManager(applicationContext, x, false, false));

                if (!tempDatabaseStripMigrated)
                {
                    return new Either<SessionSyncResultCode, bool>(migrationSucceeded);
                }

                // Close temp database
                tempStripSqlcipherContext.Close();

                // Attach the temp database to the current database handle
                databaseContext.ExecuteNonQuery("ATTACH DATABASE ? as ? KEY ?;", tempDatabaseFilePath, DatabaseAlias.Migrate, applicationContext.Password);

                // Transfer tombstone_deleted delete references, to temp storage for session tracking to capture
                var recordsDeleted = databaseContext.ExecuteNonQuery("INSERT INTO " + DatabaseAlias.Migrate + ".types(id, created_at, updated_at) SELECT id, IFNULL(updated_at, DATETIME('now', 'localtime')), updated_at FROM tombstone_deletes WHERE table_name = 'types' AND id NOT IN (SELECT type_id FROM " + DatabaseAlias.Migrate + ".fields) AND id NOT IN (SELECT type_id FROM fields);");
                // These inserts run on the application connection, reading its tombstone_deletes
                // and writing rows with only ids and timestamps into the attached temp database.
                // Types and categories are copied only when no field or entry in either database
                // still references them, and their created_at falls back to the current local
                // time. The other tables copy every tombstoned id.
                var recordsDeleted2 = databaseContext.ExecuteNonQuery("INSERT INTO " + DatabaseAlias.Migrate + ".fields(id, created_at, updated_at) SELECT id, updated_at, updated_at FROM tombstone_deletes WHERE table_name = 'fields';");
                var recordsDeleted3 = databaseContext.ExecuteNonQuery("INSERT INTO " + DatabaseAlias.Migrate + ".entries(id, created_at, updated_at) SELECT id, updated_at, updated_at FROM tombstone_deletes WHERE table_name = 'entries';");
                var recordsDeleted4 = databaseContext.ExecuteNonQuery("INSERT INTO " + DatabaseAlias.Migrate + ".categories(id, created_at, updated_at) SELECT id, IFNULL(updated_at, DATETIME('now', 'localtime')), updated_at FROM tombstone_deletes WHERE table_name = 'categories' AND id NOT IN (SELECT category_id FROM " + DatabaseAlias.Migrate + ".entries) AND id NOT IN (SELECT category_id FROM entries);");
                var recordsDeleted5 = databaseContext.ExecuteNonQuery("INSERT INTO " + DatabaseAlias.Migrate + ".attachments(id, created_at, updated_at) SELECT id, updated_at, updated_at FROM tombstone_deletes WHERE table_name = 'attachments';");
                var recordsDeleted6 = databaseContext.ExecuteNonQuery("INSERT INTO " + DatabaseAlias.Migrate + ".binaries(id, created_at, updated_at) SELECT id, updated_at, updated_at FROM tombstone_deletes WHERE table_name = 'binaries';");
                var recordsDeleted7 = databaseContext.ExecuteNonQuery("INSERT INTO " + DatabaseAlias.Migrate + ".thumbnails(id, created_at, updated_at) SELECT id, updated_at, updated_at FROM tombstone_deletes WHERE table_name = 'thumbnails';");

                logger.Info($"Transfered {recordsDeleted} deleted types, {recordsDeleted2} deleted fields, {recordsDeleted3} deleted entries, {recordsDeleted4} deleted categories, {recordsDeleted5} deleted attachments, {recordsDeleted6} deleted binaries, and {recordsDeleted7} deleted thumbnails");

                databaseContext.DetachDatabase(DatabaseAlias.Migrate);

                // Open session, session_attach all, session_diff, session_stop
                // Transfer session to strip-remote
                remoteStripSqlcipherContext.StartSessionTracking();

                // Attach temp database using old database connection that will be applied to new empty application state database
                remoteStripSqlcipherContext.ExecuteNonQuery("ATTACH DATABASE ? as ? KEY ?;", tempDatabaseFilePath, DatabaseAlias.Migrate, applicationContext.Password);

                // Capture the changes between the two databases, and apply changes to remote changeset
                string[] databaseSessionTrackingTables = SQLCipherContext.SessionTrackingTables.Prepend(DatabaseAlias.Migrate);
                string sessionTrackingTablesDelimitedByComma = string.Join(",", databaseSessionTrackingTables.Select(x => "'" + x + "'"));
                string sql = "SELECT session_diff(" + sessionTrackingTablesDelimitedByComma + ");";

                remoteStripSqlcipherContext.ExecuteStatement(sql);

                // Add the changes from an attached temp database to the remote changeset file
                var changesetOutputPath = Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), syncContext.RemoteFilename);

                // The session is written to RemoteFilename in the sync root under the conversion
                // alias with the application's sync key value. That file is the changeset copied
                // and uploaded below.
                SessionSyncTrackingInfo sessionSyncTrackingInfo = new SessionSyncTrackingInfo(changesetOutputPath, "conversion", applicationContext.SyncKeyValue);
                remoteStripSqlcipherContext.StopSessionTracking(sessionSyncTrackingInfo);

                remoteStripSqlcipherContext.DetachDatabase(DatabaseAlias.Migrate);

                // Remote is now a changeset store ready for upload
                remoteStripSqlcipherContext.Close();

                // Keep a local copy of the converted changesets
                applicationContext.FileSystem.CopyFile(changesetOutputPath, ApplicationContext.ChangesetsFilename);

                // Upload to remote
                if (!Provider.UploadFile(changesetOutputPath, RemoteShardsDirectory).ErrorExists())
                {
                    // Changeset Remote is on the remote
                    // Get metadata and store it locally for the upload
                    var codebookMetadataPath = directoryLocator.GetCodebookMetadataCreationPath();
                    var changesetFileSize = applicationContext.FileSystem.GetFileSize(changesetOutputPath);
                    var uuid = CreateCodebookMetadata(codebookMetadataPath, syncContext);
                    syncContext.RemoteUuid = uuid.ToString();
                    // LocalCSN and RemoteCSN are 1 only while the metadata row is built, so the
                    // converted file is recorded with max_csn 1. Both are reset to 0 afterwards
                    // for the states that follow.
                    syncContext.LocalCSN = 1;
                    syncContext.RemoteCSN = 1;
                    SQLCipherContext codebookMetadataSqlcipherContext = new SQLCipherContext(codebookMetadataPath, syncContext.BlobLiteralSyncKey);
                    codebookMetadataSqlcipherContext.Open();
                    // The schema is created with the uuid returned above and the same schema
                    // number that InsertNewChangesetInfoIntoMetadata writes into identifier.
                    codebookMetadataSqlcipherContext.MigrateSchemaIfNeeded(x => new CodebookMetadata(x, uuid, 32));

                    // An empty alias is used because this connection is opened directly on the
                    // metadata file rather than attached.
                    var changesetInfo = new SessionSyncChangesetInfo(syncContext.RemoteFilename, changesetFileSize, syncContext.RemoteCSN, "");

                    InsertNewChangesetInfoIntoMetadata(codebookMetadataSqlcipherContext, changesetInfo);
                    syncContext.LocalCSN = 0;
                    syncContext.RemoteCSN = 0;
                    codebookMetadataSqlcipherContext.Close();

                    // Success needs both uploads. The local metadata copy is deleted only after
                    // the second upload succeeds.
                    if (!Provider.UploadFile(codebookMetadataPath, RemoteShardsDirectory).ErrorExists())
                    {
                        ApplicationContext.FileSystem.DeleteFile(codebookMetadataPath);
                        migrationSucceeded = true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error occurred during strip database migration to changeset");
            }

            return new Either<SessionSyncResultCode, bool>(migrationSucceeded);
        }

        /// <summary>
        /// Adds one changeset_databases row and sets max_schema in identifier, both through the
        /// alias carried by the info. Returns false on any exception, which UpdateCodebookMetadata
        /// turns into an error.
        /// </summary>
        protected bool InsertNewChangesetInfoIntoMetadata(ISQLCipherContext metadataSQLCipherContext, SessionSyncChangesetInfo changesetInfo)
        {
            bool inserted = false;
            try
            {
                logger.Info($"Inserting changeset into codebook-metadata file:{changesetInfo.ChangesetFileName} max csn:{changesetInfo.RemoteCSN} file size:{changesetInfo.ChangesetFileSize}");

                string insertSql = @"INSERT INTO " + changesetInfo.Alias + changesetInfo.AliasSeparator + "changeset_databases(filename, max_csn, size) VALUES(?, ?, ?);";

                metadataSQLCipherContext.ExecuteNonQuery(insertSql,
                    changesetInfo.ChangesetFileName,
                    changesetInfo.RemoteCSN,
                    changesetInfo.ChangesetFileSize);

                string sql = @"UPDATE " + changesetInfo.Alias + changesetInfo.AliasSeparator + "identifier SET max_schema = ?;";
                metadataSQLCipherContext.ExecuteNonQuery(sql,
                    32);
                inserted = true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Error occurred when inserting into changeset_databases");
            }

            return inserted;
        }

        /// <summary>
        /// Copies the queue rows of one local CSN into the remote alias's changeset_queue,
        /// renumbered as MaxCSN + csn - LocalCSN + 1, and deletes them locally when asked. With
        /// MaxCSN 0 and LocalCSN 0, csn 3 becomes 4. The alias is attached from changesetFilePath
        /// only if needed and then detached. Returns whether the move finished, plus the inserted
        /// row count.
        /// </summary>
        public virtual Tuple<bool, long> MoveCapturedSessionIntoChangesetFile(ISQLCipherContext sqlcipherContext, CloudSessionSyncContext syncContext, long csn, string changesetFilePath, bool removeChangesetFromSource)
        {
            long count = 0;
            bool moved = false;
            bool attachedDatabase = false;
            try
            {
                if (!sqlcipherContext.IsDatabaseAliasAttached(DatabaseAlias.Remote))
                {
                    var attachStatement = "ATTACH DATABASE ? as ? KEY ?;";
                    sqlcipherContext.QueryScalar(attachStatement, changesetFilePath, DatabaseAlias.Remote, syncContext.BlobLiteralSyncKey);
                    attachedDatabase = true;
                }

                var updateRemoteSql = "INSERT INTO " + DatabaseAlias.Remote + ".changeset_queue(occurred_at, changeset, is_inverted, csn, chunk_index) SELECT occurred_at, changeset, is_inverted, ? + csn - ? + 1, chunk_index FROM " + DatabaseAlias.Local + ".changeset_queue WHERE csn = ?";
                count = sqlcipherContext.ExecuteNonQuery(updateRemoteSql, syncContext.MaxCSN, syncContext.LocalCSN, csn);

                if (removeChangesetFromSource)
                {
                    sqlcipherContext.ExecuteNonQuery("DELETE FROM " + DatabaseAlias.Local + ".changeset_queue WHERE csn = ?;", csn);
                }

                if (attachedDatabase)
                {
                    sqlcipherContext.DetachDatabase(DatabaseAlias.Remote);
                }
                moved = true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to move captured session into changeset file");
            }
            return new Tuple<bool, long>(moved, count);
        }

        /// <summary>
        /// Counts distinct CSNs staged in the output file, attaching it under the remote alias when
        /// needed. An exception yields Nothing, which both callers treat like zero.
        /// </summary>
        public virtual Maybe<long> GetCountOfStagedRemoteChangesets(CloudSessionSyncContext syncContext)
        {
            bool wasAlreadyAttached = false;
            try
            {
                wasAlreadyAttached = databaseContext.IsDatabaseAliasAttached(DatabaseAlias.Remote);

                if (!wasAlreadyAttached)
                {
                    var changesetsOutputPath = directoryLocator.GetChangesetsOutputFilenamePath();
                    var attachStatement = "ATTACH DATABASE ? as ? KEY ?";

                    databaseContext.ExecuteNonQuery(attachStatement, changesetsOutputPath, DatabaseAlias.Remote, syncContext.BlobLiteralSyncKey);
                }

                return Maybe<long>.Just(databaseContext.QueryScalar<long>($"SELECT COUNT(DISTINCT csn) FROM {DatabaseAlias.Remote}.changeset_queue;"));
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to determine number of staged changesets for remote");
                return Maybe<long>.Nothing();
            }
            finally
            {
                if (wasAlreadyAttached)
                {
                    databaseContext?.DetachDatabase(DatabaseAlias.Remote);
                }
            }
        }

        /// <summary>
        /// Upserts by uuid: an existing row gets the provider name, identifier, RemoteCSN and a
        /// timestamp; otherwise a new row is inserted. The count goes through the wrapper, so a
        /// failing count reads as 0 and takes the insert path. Each argument array follows the
        /// placeholder order of its own statement.
        /// </summary>
        private void StoreRemoteCSNInChangesetRemotes(ISQLCipherContext sqlCipherContext, CloudSessionSyncContext syncContext)
        {
            // Determine if remote exists
            var sql = "SELECT COUNT(*) from changeset_remotes WHERE uuid = ?;";
            var remoteOccurences = QueryScalar<long>(sql, 0L, syncContext.RemoteUuid);
            var now = this.ApplicationContext.Clock.GetCurrentDateTimestamp();
            var upsertSql = remoteOccurences > 0 ? "UPDATE changeset_remotes SET name = ?, identifier = ?, remote_csn = ?, updated_at = ? WHERE uuid = ?" : "INSERT INTO changeset_remotes (name, identifier, uuid, remote_csn, updated_at) VALUES(?, ?, ?, ?, ?);";
            var args = remoteOccurences > 0 ? new object[]
                {
                    this.Provider.Name,
                    this.Provider.IdentifierName,
                    syncContext.RemoteCSN,
                    now,
                    syncContext.RemoteUuid
                } : new object[]
                {
                    this.Provider.Name,
                    this.Provider.IdentifierName,
                    syncContext.RemoteUuid,
                    syncContext.RemoteCSN,
                    now
                };
            sqlCipherContext.ExecuteStatement(upsertSql, args);
        }

        /// <summary>
        /// Same upsert for local_csn. Here the existence count calls the connection directly, so an
        /// exception from it propagates. A new row carries only name, uuid, local_csn and
        /// timestamp.
        /// </summary>
        private void StoreLocalCSNInChangesetRemotes(CloudSessionSyncContext cloudSessionSyncContext)
        {
            // Determine if remote exists
            var sql = "SELECT COUNT(*) from changeset_remotes WHERE uuid = ?;";
            long remoteOccurences = this.databaseContext.QueryScalar<long>(sql, cloudSessionSyncContext.RemoteUuid);
            var now = this.applicationContext.Clock.GetCurrentDateTimestamp();
            var upsertSql = remoteOccurences > 0 ? "UPDATE changeset_remotes SET local_csn = ?, updated_at = ? WHERE uuid = ?" : "INSERT INTO changeset_remotes (name, uuid, local_csn, updated_at) VALUES(?, ?, ?, ?);";
            var args = remoteOccurences > 0 ? new object[]
                {
                    cloudSessionSyncContext.LocalCSN,
                    now,
                    cloudSessionSyncContext.RemoteUuid
                } : new object[]
                {
                    this.Provider.Name,
                    cloudSessionSyncContext.RemoteUuid,
                    cloudSessionSyncContext.LocalCSN,
                    now
                };
            this.databaseContext.ExecuteStatement(upsertSql, args);
        }

        /// <summary>
        /// With every remote forgotten, the next AttachCodebookMetadata finds no row for its
        /// remote's uuid.
        /// </summary>
        private void DeleteAllChangesetRemotes()
        {
            Log("Deleting all changeset remotes");
            databaseContext.ExecuteNonQuery("DELETE FROM changeset_remotes;");
        }

        /// <summary>
        /// Clears the user tables, changeset_remotes and tombstone_deletes in one transaction, and
        /// returns the transaction helper's result.
        /// </summary>
        private bool DeleteAllUserDataAndChangesetQueueItems()
        {
            Log("Deleting all user data and changeset queue data");
            return databaseContext.RunInTransaction(t =>
            {
                Log("Deleting contents from categories");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM categories;");
                Log("Deleting contents from entries");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM entries;");
                Log("Deleting contents from fields");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM fields;");
                Log("Deleting contents from types");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM types;");
                Log("Deleting contents from tags");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM tags;");
                Log("Deleting contents from entries_tags");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM entries_tags;");
                Log("Deleting contents from attachments");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM attachments;");
                Log("Deleting contents from thumbnails");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM thumbnails;");
                Log("Deleting contents from binaries");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM binaries;");
                Log("Deleting contents from changeset_remotes");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM changeset_remotes;");
                Log("Deleting contents from tombstone_deletes");
                t.Connection.ExecuteNonQuery(t, "DELETE FROM tombstone_deletes;");
            });
        }

        /// <summary>
        /// A missing folder is success; a provider error from either call is returned unchanged.
        /// </summary>
        private Either<Error, Unit> DeleteRemoteShardsDirectoryIfExists()
        {
            Log("Checking to see if remote Shards folder exists");
            var remoteDirectoryExistsResult = Provider.DirectoryExists(RemoteShardsDirectory);
            if (remoteDirectoryExistsResult.ErrorExists())
            {
                return Error<Unit>(remoteDirectoryExistsResult.Error);
            }
            else if (remoteDirectoryExistsResult.Value)
            {
                Log("Deleting remote Shards folder");
                return Provider.DeleteDirectory(RemoteShardsDirectory);
            }
            return Result(Unit.Default);
        }

        /// <summary>
        /// Every attached alias except main is detached before the sync folder is deleted. The
        /// return value comes from recreating the folders.
        /// </summary>
        private bool DeleteAndRecreateLocalSyncFolders()
        {
            Log("Detaching any attached databases");
            foreach (var alias in databaseContext.GetDatabaseAliasList())
            {
                if (string.CompareOrdinal(alias, DatabaseAlias.Main) != 0)
                {
                    applicationContext.Connection.DetachDatabase(alias);
                }
            }

            Log("Deleting and recreating the sync folder structure");
            applicationContext.FileSystem.DeleteDirectory(applicationContext.ApplicationSyncFolder);
            return applicationContext.CreateApplicationSyncFoldersIfNecessary();
        }

        /// <summary>
        /// Decides FirstSyncWithThisRemote; it calls the connection directly, so query exceptions
        /// propagate.
        /// </summary>
        private bool RemoteUuidExistInChangesetRemotes(string remoteUuid)
        {
            return databaseContext.QueryScalar<long>("SELECT COUNT(*) FROM changeset_remotes WHERE uuid = ?", remoteUuid) > 0;
        }

        // Wrapper to safely handle scalar that might not exist within a database
        private T QueryScalar<T>(string sql, T defaultValue, params object[] args)
        {
            // Any exception is logged and swallowed, so callers cannot tell a failed query from a
            // real result equal to defaultValue.
            try
            {
                return databaseContext.QueryScalar<T>(sql, args);
            }
            catch (Exception e)
            {
                Log("Query generated error executing {0}, error:{1}", sql, e);
            }
            return defaultValue;
        }
    }
}
