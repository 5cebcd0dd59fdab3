/*
 * Runs a Codebook Cloud sync: preparing the environment, deduplication, a first-time diff against
 * the server high water mark, the sync itself and finalization. An application sync lock guards
 * the run, and events report progress and outcome.
 */
using System;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Sync.Cloud;

namespace Evvefen.StripLib.Sync.CodebookCloud;

public interface ICodebookCloudSyncService
{
    /// <summary>
    /// Has the (object, SyncConfiguration) shape of EventHandler&lt;SyncConfiguration&gt;, so it
    /// can subscribe directly to ISyncTrigger.SyncRequested.
    /// </summary>
    void PerformSync(object sender, SyncConfiguration configuration);

    void PerformSync(SyncKey syncKey, SyncConfiguration configuration, ChangesetRemote changesetRemote, HighWaterMarkStatus highWaterMarkStatus, ISQLCipherContext dbContext);

    bool PrepareEnvironmentForSync(SyncEnvironment environment, ISQLCipherContext dbContext);

    bool PerformDeduplication(SyncEnvironment environment, ISQLCipherContext dbContext);

    void PerformFirstTimeSyncDiff(SyncEnvironment environment, SyncKey syncKey, long serverHwm, ISQLCipherContext dbContext);

    /// <summary>
    /// Opens an ISQLCipherContext from a database file and its password, the kind of context the
    /// other sync steps take.
    /// </summary>
    ISQLCipherContext CreateDatabaseContextFromFileAndKey(string file, string password);

    void FinalizeSync(SyncConfiguration configuration, SyncEnvironment environment);

    event EventHandler<MessageDetails> SyncPreFlightCheckFailure;
    event EventHandler<MessageDetails> SyncStarted;
    event EventHandler<MessageDetails> SyncProgressChanged;
    event EventHandler<MessageDetails> SyncErrorOccurred;

    event EventHandler<SyncCompleteSuccessArgs> SyncCompleteSuccess;

    event EventHandler<MessageDetails> SyncRemoteServerUnavailable;

    bool AcquireApplicationSyncLock();

    void ReleaseApplicationSyncLock();

    SyncKey GetSyncKey();

    long GetLocalChangeCountSinceLastSync(SyncKey syncKey, ChangesetRemote changesetRemote);
}
