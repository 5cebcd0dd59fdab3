/*
 * Starts, stops, cancels and listens for syncs, and reports their course through events for
 * authentication, connection, database closing, start, progress, status, success, errors,
 * completion and backup failures.
 */
using System;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync;

namespace Evvefen.StripLib.Sync
{
    public interface ISyncService
    {
        event Action Authenticating;
        event Action Connect;
        event Action CloseDatabase;
        event Action BeginSync;
        event Action<Int32, String> ProgressUpdate;
        /// <summary>
        /// Complete uses the SyncComplete delegate type nested in SyncService rather than Action.
        /// </summary>
        event SyncService.SyncComplete Complete;
        
        event Action Success;

        event Action<string> Error;
        event Action<String> StatusUpdate;
        event EventHandler PreparingBackup;
        event EventHandler<Error> BackupErrorOccurred;
        event EventHandler<Error> RestoreBackupErrorOccurred;

        bool Started { get; set; }
        Func<bool> PreSyncStatusCheck { get; set; }
        void StartAsync();
        void StopAsync();
        void Cancel();
        void Listen();
        void RaiseProgressUpdate(int percent, string message);
    }
}
