/*
 * Names each step a cloud sync session can be in, from Init through Done, with Cancel as a
 * separate exit; no member has an explicit value, so each number is its position and inserting a
 * member renumbers every later one.
 */
namespace Evvefen.StripLib.Sync.Cloud;

public enum CloudSessionSyncState
{
    Init,
    CheckDirectory,
    CreateDirectory,
    PerformStripDatabaseMigration,
    CheckSyncLockExists,
    GetSyncLockModificationTime,
    CreateSyncLock,
    CheckForCodebookMetadata,
    CreateCodebookMetadata,
    DownloadCodebookMetadata,
    AttachCodebookMetadata,
    GetMaxCSNFromCodebookMetadata,
    GetRemoteCSN,
    GetLocalCSN,
    DetermineFilesToDownload,
    DownloadFiles,
    UpdateRemote,
    ApplyChangesets,
    StartNewSession,
    IncrementLocalCSN,
    DeleteDownloadedFiles,
    DeterminePredictedSize,
    GetRemoteSequenceNumber,
    StoreRemoteCSN,
    UpdateCodebookMetadata,
    UploadChangesetOutput,
    UploadCodebookMetadata,
    DeleteSyncLock,
    DeleteSeenChanges,
    DetachDatabases,
    DeleteLocalChangesetDatabases,
    DeleteLocalCodebookMetadata,
    DeleteRemoteStripDatabase,
    Done,
    Cancel
}
