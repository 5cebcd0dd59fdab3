/*
 * Result codes for a session sync, each paired through LocalizedDescription with the Resources
 * entry of the same name, which supplies its localized text. Numbers are explicit: Default is -1,
 * Success 0, and failures run from 1 to 57 without gaps, so reordering members leaves every value
 * unchanged and a new code takes 58. Because nameof is evaluated at compile time, renaming a
 * resource entry without updating its attribute breaks the build instead of silently losing the
 * text.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Sync
{
    public enum SessionSyncResultCode
    {
        /// <summary>
        /// default(SessionSyncResultCode) is Success, since that is 0, not Default at -1; an unset
        /// field of this type therefore reads as success.
        /// </summary>
        [LocalizedDescription(nameof(Resources.Default), typeof(Resources))]
        Default = -1,
        [LocalizedDescription(nameof(Resources.Success), typeof(Resources))]
        Success = 0,
        /// <summary>
        /// Codes 1 to 6 concern the link, the lock file and the local and remote replicas.
        /// </summary>
        [LocalizedDescription(nameof(Resources.LinkUnavailableError), typeof(Resources))]
        LinkUnavailableError = 1,
        [LocalizedDescription(nameof(Resources.LockFileFound), typeof(Resources))]
        LockFileFound = 2,
        [LocalizedDescription(nameof(Resources.CantUploadLockfile), typeof(Resources))]
        CantUploadLockfile = 3,
        [LocalizedDescription(nameof(Resources.CreateLocalReplicaFailed), typeof(Resources))]
        CreateLocalReplicaFailed = 4,
        [LocalizedDescription(nameof(Resources.RemoveLockFileFailed), typeof(Resources))]
        RemoveLockFileFailed = 5,
        [LocalizedDescription(nameof(Resources.RemoteReplicaNotFound), typeof(Resources))]
        RemoteReplicaNotFound = 6,
		/// <summary>
		/// Codes 7 to 9 cover creating a rollback, restoring, and rolling back.
		/// </summary>
		[LocalizedDescription(nameof(Resources.CannotCreateRollback), typeof(Resources))]
		CannotCreateRollback = 7,
		[LocalizedDescription(nameof(Resources.RestoreOperationFailed), typeof(Resources))]
		RestoreOperationFailed = 8,
		[LocalizedDescription(nameof(Resources.RollbackFailed), typeof(Resources))]
		RollbackFailed = 9,
		/// <summary>
		/// Codes 10 to 13 report replication failures: applying a changeset, key or schema
		/// mismatch, and database operations.
		/// </summary>
		[LocalizedDescription(nameof(Resources.ReplicationFailedApplyChangeset), typeof(Resources))]
		ReplicationFailedApplyChangeset = 10,
		[LocalizedDescription(nameof(Resources.ReplicationFailedKeyMismatch), typeof(Resources))]
		ReplicationFailedKeyMismatch = 11,
		[LocalizedDescription(nameof(Resources.ReplicationFailedSchemaMismatch), typeof(Resources))]
		ReplicationFailedSchemaMismatch = 12,
		[LocalizedDescription(nameof(Resources.ReplicationDatabaseOperationFailed), typeof(Resources))]
		ReplicationDatabaseOperationFailed = 13,
		/// <summary>
		/// Code 14 covers building lock file data, separate from uploading it (3) or removing it
		/// (5).
		/// </summary>
		[LocalizedDescription(nameof(Resources.UnableToCreateLockfileData), typeof(Resources))]
		UnableToCreateLockfileData = 14,
		/// <summary>
		/// Codes 15 to 29 all carry the Error prefix and cover folders, transfers, authorization,
		/// the sync lock, metadata, UUID and CSN reads, and remote or metadata updates.
		/// </summary>
		[LocalizedDescription(nameof(Resources.ErrorCreateFolderFailed), typeof(Resources))]
		ErrorCreateFolderFailed = 15,
		[LocalizedDescription(nameof(Resources.ErrorDownloadFailed), typeof(Resources))]
		ErrorDownloadFailed = 16,
		[LocalizedDescription(nameof(Resources.ErrorUploadFailed), typeof(Resources))]
		ErrorUploadFailed = 17,
		[LocalizedDescription(nameof(Resources.ErrorCheckFolderFailed), typeof(Resources))]
		ErrorCheckFolderFailed = 18,
		[LocalizedDescription(nameof(Resources.ErrorCheckRemoteFailed), typeof(Resources))]
		ErrorCheckRemoteFailed = 19,
		[LocalizedDescription(nameof(Resources.ErrorGenerateShardFromLegacyFailed), typeof(Resources))]
		ErrorGenerateShardFromLegacyFailed = 20,
		[LocalizedDescription(nameof(Resources.ErrorUnauthorized), typeof(Resources))]
		ErrorUnauthorized = 21,
		[LocalizedDescription(nameof(Resources.ErrorSyncLockInUse), typeof(Resources))]
		ErrorSyncLockInUse = 22,
		[LocalizedDescription(nameof(Resources.ErrorCheckMetaFailed), typeof(Resources))]
		ErrorCheckMetaFailed = 23,
		[LocalizedDescription(nameof(Resources.ErrorGetUuidFromMetaFailed), typeof(Resources))]
		ErrorGetUuidFromMetaFailed = 24,
		[LocalizedDescription(nameof(Resources.ErrorSchemaTooOld), typeof(Resources))]
		ErrorSchemaTooOld = 25,
		[LocalizedDescription(nameof(Resources.ErrorGetRemoteCSNFailed), typeof(Resources))]
		ErrorGetRemoteCSNFailed = 26,
		[LocalizedDescription(nameof(Resources.ErrorGetLocalCSNFailed), typeof(Resources))]
		ErrorGetLocalCSNFailed = 27,
		[LocalizedDescription(nameof(Resources.ErrorFailedToUpdateRemote), typeof(Resources))]
		ErrorFailedToUpdateRemote = 28,
		[LocalizedDescription(nameof(Resources.ErrorFailedToUpdateMeta), typeof(Resources))]
		ErrorFailedToUpdateMeta = 29,
		/// <summary>
		/// Codes 30 to 35 cover stream, initialization, protocol, mobile name, schema and
		/// authentication errors.
		/// </summary>
		[LocalizedDescription(nameof(Resources.StreamError), typeof(Resources))]
		StreamError = 30,
		[LocalizedDescription(nameof(Resources.InitializationFailureError), typeof(Resources))]
		InitializationFailureError = 31,
		[LocalizedDescription(nameof(Resources.ProtocolMismatchError), typeof(Resources))]
		ProtocolMismatchError = 32,
		[LocalizedDescription(nameof(Resources.MobileNameError), typeof(Resources))]
		MobileNameError = 33,
		/// <summary>
		/// SchemaMismatchError (34) is distinct from ReplicationFailedSchemaMismatch (12) and
		/// ErrorSchemaTooOld (25); each keeps its own number and text.
		/// </summary>
		[LocalizedDescription(nameof(Resources.SchemaMismatchError), typeof(Resources))]
		SchemaMismatchError = 34,
		[LocalizedDescription(nameof(Resources.AuthenticationError), typeof(Resources))]
		AuthenticationError = 35,
		/// <summary>
		/// Codes 36 to 54 name individual steps: directory, lock and metadata creation, downloads,
		/// replay, changeset application and upload, metadata removal and upload, and lock
		/// deletion.
		/// </summary>
		[LocalizedDescription(nameof(Resources.CreateDirectoryError), typeof(Resources))]
		CreateDirectoryError = 36,
		[LocalizedDescription(nameof(Resources.SyncLockError), typeof(Resources))]
		SyncLockError = 37,
		[LocalizedDescription(nameof(Resources.CreateLockError), typeof(Resources))]
		CreateLockError = 38,
		[LocalizedDescription(nameof(Resources.CreateMetaError), typeof(Resources))]
		CreateMetaError = 39,
		[LocalizedDescription(nameof(Resources.DownloadMetaError), typeof(Resources))]
		DownloadMetaError = 40,
		[LocalizedDescription(nameof(Resources.AttachMetaError), typeof(Resources))]
		AttachMetaError = 41,
		[LocalizedDescription(nameof(Resources.NoRemoteCSNError), typeof(Resources))]
		NoRemoteCSNError = 42,
		[LocalizedDescription(nameof(Resources.NoUuidError), typeof(Resources))]
		NoUuidError = 43,
		[LocalizedDescription(nameof(Resources.FileDownloadListError), typeof(Resources))]
		FileDownloadListError = 44,
		[LocalizedDescription(nameof(Resources.FileDownloadError), typeof(Resources))]
		FileDownloadError = 45,
		[LocalizedDescription(nameof(Resources.ReplayDbError), typeof(Resources))]
		ReplayDbError = 46,
		[LocalizedDescription(nameof(Resources.ApplyChangesetError), typeof(Resources))]
		ApplyChangesetError = 47,
		[LocalizedDescription(nameof(Resources.DeleteDownloadedFileError), typeof(Resources))]
		DeleteDownloadedFileError = 48,
		[LocalizedDescription(nameof(Resources.InsertIntoMetaError), typeof(Resources))]
		InsertIntoMetaError = 49,
		[LocalizedDescription(nameof(Resources.ChangesetOutputFileAttributeError), typeof(Resources))]
		ChangesetOutputFileAttributeError = 50,
		[LocalizedDescription(nameof(Resources.UploadChangesetError), typeof(Resources))]
		UploadChangesetError = 51,
		[LocalizedDescription(nameof(Resources.RemoveMetaError), typeof(Resources))]
		RemoveMetaError = 52,
		[LocalizedDescription(nameof(Resources.UploadMetaError), typeof(Resources))]
		UploadMetaError = 53,
		[LocalizedDescription(nameof(Resources.DeleteLockError), typeof(Resources))]
		DeleteLockError = 54,
		/// <summary>
		/// Codes 55 and 56 flag an invalid SyncOperation or ConflictAuthority value.
		/// </summary>
		[LocalizedDescription(nameof(Resources.InvalidSyncOperationError), typeof(Resources))]
		InvalidSyncOperationError = 55,
		[LocalizedDescription(nameof(Resources.InvalidConflictAuthorityError), typeof(Resources))]
		InvalidConflictAuthorityError = 56,
		/// <summary>
		/// DeleteDirectoryError (57) is the highest code; the trailing comma lets the next member
		/// be appended without editing this line.
		/// </summary>
		[LocalizedDescription(nameof(Resources.DeleteDirectoryError), typeof(Resources))]
		DeleteDirectoryError = 57,
    }
}
