/*
 * States a sync service can report, from initialization and server availability through progress,
 * completion, errors, auto-sync toggling and Codebook Cloud requests.
 */
namespace Evvefen.StripLib.Sync
{
    public enum SyncServiceStatus
    {
        /// <summary>
        /// Values are implicit, 0 to 23, so inserting a member shifts every later number.
        /// </summary>
        Initializing,
        RemoteServerAvailable,
        RemoteServerUnavailable,
        RemoteServerRevokedClient,
        SyncStarted,
        InProgress,
        SyncCompleted,
        Error,
        Unauthenticated,
        SyncKeyNotPresent,
        AutoSyncDisabled,
        AutoSyncEnabled,
        BeginProcessCodebookCloudLoginLink,
        EndProcessCodebookCloudLoginLink,
        Connected,
        CheckingConnection,
        Idle,
        Offline,
        Working,
        UploadCompleted,
        DownloadCompleted,
        CodebookCloudSyncRequestCompleted,
        CodebookCloudSyncRequestTimedOut,
        CodebookCloudSyncToServerFailed
    }
}
