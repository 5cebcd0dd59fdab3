using System;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync.Cloud
{
    /// <summary>
    /// Syncs with remote file storage through an ISessionSyncProvider by running the
    /// CloudSessionSyncEvaluator. A run signs in with the provider, makes sure a sync key exists,
    /// takes the application sync lock, backs up the local databases and rolls them back when the
    /// run fails or is cancelled.
    /// </summary>
    public class CloudSessionSyncService : SyncService, IProgressReporter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ISessionSyncProvider provider;
        private readonly Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder;
        private readonly SyncConfiguration syncConfiguration;
        private readonly SyncServiceType syncServiceType;

        /// <summary>
        /// Progress the evaluator reports when it starts updating the remote.
        /// </summary>
        private const int FinalizingPercent = 75;

        private int runCount;
        private int lastPercent;
        private SyncResult evaluatorResult;
        private ISessionSyncInformation evaluatorInformation;

        public CloudSessionSyncService(IApplicationContext applicationContext, ISessionSyncProvider provider, Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder, SyncConfiguration syncConfiguration, SyncServiceType syncServiceType)
            : base(applicationContext, applicationContext.Connection)
        {
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
            this.syncKeyCaptureWindowBuilder = syncKeyCaptureWindowBuilder;
            this.syncConfiguration = syncConfiguration ?? new SyncConfiguration();
            this.syncServiceType = syncServiceType;
        }

        public override void Listen()
        {
            SyncResult result;
            ISessionSyncInformation information = null;

            try
            {
                result = Run(out information);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Sync with {provider.Name} failed");
                result = new SyncResult(SyncResultType.Error, Maybe<string>.Just(e.Message));
            }

            RaiseComplete(result, information);
        }

        private SyncResult Run(out ISessionSyncInformation information)
        {
            information = null;

            // The UI resolves pending edits first; false means the user cancelled.
            if (PreSyncStatusCheck != null && !PreSyncStatusCheck())
            {
                return new SyncResult(SyncResultType.Cancel);
            }

            RaiseAuthenticating();
            var authentication = provider.InitializeAuthentication();
            if (authentication.ErrorExists())
            {
                return ErrorResult(authentication.Error.Message);
            }

            if (!SyncKeyAvailable(syncKeyCaptureWindowBuilder))
            {
                logger.Info("No sync key available, cancelling sync");
                return new SyncResult(SyncResultType.Cancel);
            }

            if (!applicationContext.RequestSyncLock())
            {
                return ErrorResult($"Unable to acquire the sync lock for {provider.Name}");
            }

            try
            {
                RaiseConnect();
                RaisePreparingBackup();
                // The backup closes and reopens the database, which detaches the session tracking
                // database; it is attached again afterwards.
                var trackingAttached = databaseContext.IsSessionTrackingDatabaseAttached();
                var rollbackService = new DefaultSessionSyncRollbackService(applicationContext, databaseContext);
                var backup = rollbackService.CreateBackup();
                ReattachSessionTracking(trackingAttached);
                if (backup.ErrorExists())
                {
                    RaiseBackupErrorOccurred(backup.Error);
                    return ErrorResult(backup.Error.Message);
                }

                RaiseBeginSync();
                runCount++;
                var evaluator = new CloudSessionSyncEvaluator(provider, applicationContext, this,
                    () => new CloudSessionSyncContext { RunCount = runCount }, syncConfiguration, syncServiceType);
                evaluator.SyncNotification += RaiseStatusUpdate;
                // Some failing steps end the run early without setting a result code, so the
                // first error reported before the remote is being finalized decides the outcome of
                // an otherwise clean run. Errors of the housekeeping after that do not undo it.
                string firstError = null;
                lastPercent = 0;
                evaluator.ErrorOccurred += message => firstError = firstError ?? (lastPercent < FinalizingPercent ? message : null);

                evaluatorResult = null;
                SessionSyncResultCode resultCode;
                try
                {
                    resultCode = evaluator.Run(this);
                }
                catch (Exception e)
                {
                    // The evaluator reports completion before an exception leaves it, so its
                    // report is replaced by the error here.
                    logger.Error(e, $"Sync with {provider.Name} failed");
                    evaluatorResult = new SyncResult(SyncResultType.Error, Maybe<string>.Just(e.Message));
                    resultCode = SessionSyncResultCode.Default;
                }

                information = evaluatorInformation ?? evaluator;
                var result = evaluatorResult ?? new SyncResult(SyncResultType.Error, Maybe<string>.Just(resultCode.ToLocalizedString()));
                if (result.SyncResultType == SyncResultType.Success && firstError != null)
                {
                    result = ErrorResult(firstError);
                }

                if (resultCode == SessionSyncResultCode.Success && result.SyncResultType == SyncResultType.Success)
                {
                    rollbackService.DiscardBackup();
                    return result;
                }

                // The database files are replaced by the backup, so the application lets go of
                // them first.
                logger.Info($"Sync with {provider.Name} did not complete ({resultCode}), rolling back");
                RaiseCloseDatabase();
                var rollback = rollbackService.Rollback();
                if (rollback.ErrorExists())
                {
                    RaiseRestoreBackupErrorOccurred(rollback.Error);
                }
                else
                {
                    ReattachSessionTracking(trackingAttached);
                }

                return result;
            }
            finally
            {
                applicationContext.ReleaseSyncLock();
            }
        }

        private void ReattachSessionTracking(bool wasAttached)
        {
            if (wasAttached && !databaseContext.IsSessionTrackingDatabaseAttached())
            {
                databaseContext.AttachSessionTrackingDatabase();
            }
        }

        private static SyncResult ErrorResult(string message)
        {
            return new SyncResult(SyncResultType.Error, Maybe<string>.Just(message));
        }

        /// <summary>
        /// Held back until a failed run has been rolled back, so the application reopens its
        /// database only after the files are restored.
        /// </summary>
        void IProgressReporter.RaiseComplete(SyncResult result, ISessionSyncInformation syncInformation)
        {
            evaluatorResult = result;
            evaluatorInformation = syncInformation;
        }

        void IProgressReporter.RaiseProgressUpdate(int percent, string message)
        {
            lastPercent = percent;
            RaiseProgressUpdate(percent, message);
        }

        void IProgressReporter.RaiseConnect() => RaiseConnect();

        void IProgressReporter.RaiseBeginSync() => RaiseBeginSync();
    }
}
