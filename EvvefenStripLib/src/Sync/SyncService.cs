/*
 * Base for sync services. Subclasses implement Listen to perform one run and report its stages
 * through the protected Raise helpers, which fire the matching events. Cancel and StopAsync set a
 * volatile flag that IsCancelled exposes. StartAsync clears that flag and runs Listen on a
 * thread-pool task, clearing Started when the task ends, including when Listen throws.
 * SyncKeyAvailable lets a run go ahead only when a sync key is present, prompting the user when
 * none is stored.
 */
using System;
using System.Threading.Tasks;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync
{
    /// <summary>
    /// Base of the sync services: holds the application and database contexts, the lifecycle events
    /// and a cancellation flag. Listen performs one run on the calling thread; StartAsync runs it on
    /// a pool thread.
    /// </summary>
    public abstract class SyncService : ISyncService, ICancellationService
    {
        public delegate void SyncComplete(SyncResult result, ISessionSyncInformation syncInformation);

        protected readonly IApplicationContext applicationContext;
        protected readonly ISQLCipherContext databaseContext;

        /// <summary>
        /// Volatile, so a Cancel made on another thread, such as the UI thread, is seen by the run
        /// on the pool thread without locking.
        /// </summary>
        private volatile bool cancelled;

        protected SyncService(IApplicationContext applicationContext, ISQLCipherContext databaseContext)
        {
            this.applicationContext = applicationContext ?? throw new ArgumentNullException(nameof(applicationContext));
            // Unlike applicationContext, this one may be null.
            this.databaseContext = databaseContext;
        }

        public event Action Authenticating;
        public event Action Connect;
        public event Action CloseDatabase;
        public event Action BeginSync;
        public event Action<int, string> ProgressUpdate;
        public event SyncComplete Complete;
        public event Action Success;
        public event Action<string> Error;
        public event Action<string> StatusUpdate;
        public event EventHandler PreparingBackup;
        public event EventHandler<Error> BackupErrorOccurred;
        public event EventHandler<Error> RestoreBackupErrorOccurred;

        public bool Started { get; set; }

        public Func<bool> PreSyncStatusCheck { get; set; }

        public abstract void Listen();

        /// <summary>
        /// Started stays true until the run on the pool thread has ended.
        /// </summary>
        public virtual void StartAsync()
        {
            // Set before the task is queued, so a caller that checks Started right after
            // StartAsync sees true.
            Started = true;
            // Cleared so that a Cancel from an earlier run does not stop the new run at once.
            cancelled = false;
            Task.Run(() =>
            {
                try
                {
                    Listen();
                }
                finally
                {
                    // In finally, so Started returns to false even when Listen throws.
                    Started = false;
                }
            });
        }

        /// <summary>
        /// Only requests cancellation and does not wait; Started stays true until Listen returns.
        /// </summary>
        public virtual void StopAsync()
        {
            Cancel();
        }

        public virtual void Cancel()
        {
            cancelled = true;
        }

        public bool IsCancelled()
        {
            return cancelled;
        }

        /// <summary>
        /// Only StartAsync clears the flag otherwise, so a subclass calling Listen directly can
        /// reset it here.
        /// </summary>
        protected void ResetCancellation()
        {
            cancelled = false;
        }

        /// <summary>
        /// Without a sync key the user is asked to capture or import one; the dialog is built on
        /// the UI thread.
        /// </summary>
        protected bool SyncKeyAvailable(Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder)
        {
            // A key counts only when it is non-null and has a length above zero.
            if (applicationContext.SyncKeyValue != null && applicationContext.SyncKeyValue.Length > 0)
            {
                return true;
            }

            if (syncKeyCaptureWindowBuilder == null)
            {
                return false;
            }

            IWindowDialogPrompt prompt = null;
            // prompt is read right after RunOnUiThread returns; if it is still null then, the
            // method returns false.
            applicationContext.RunOnUiThread(() => prompt = syncKeyCaptureWindowBuilder());
            // Prompt() runs on the calling thread. The key is checked again after it, so a dialog
            // that is confirmed without storing a key still gives false.
            return prompt != null && prompt.Prompt() && applicationContext.SyncKeyValue != null && applicationContext.SyncKeyValue.Length > 0;
        }

        public void RaiseProgressUpdate(int percent, string message)
        {
            ProgressUpdate?.Invoke(percent, message);
        }

        protected void RaiseAuthenticating() => Authenticating?.Invoke();

        protected void RaiseConnect() => Connect?.Invoke();

        protected void RaiseCloseDatabase() => CloseDatabase?.Invoke();

        protected void RaiseBeginSync() => BeginSync?.Invoke();

        protected void RaiseStatusUpdate(string status) => StatusUpdate?.Invoke(status);

        protected void RaisePreparingBackup() => PreparingBackup?.Invoke(this, EventArgs.Empty);

        protected void RaiseBackupErrorOccurred(Error error) => BackupErrorOccurred?.Invoke(this, error);

        protected void RaiseRestoreBackupErrorOccurred(Error error) => RestoreBackupErrorOccurred?.Invoke(this, error);

        /// <summary>
        /// Reports the end of a run: Success or Error (with its message) first, then Complete.
        /// </summary>
        protected void RaiseComplete(SyncResult result, ISessionSyncInformation syncInformation)
        {
            // A result that is neither Success nor Error raises only Complete.
            if (result.SyncResultType == SyncResultType.Success)
            {
                Success?.Invoke();
            }
            else if (result.SyncResultType == SyncResultType.Error)
            {
                // A missing message is passed as an empty string.
                Error?.Invoke(result.ErrorMessage.HasValue() ? result.ErrorMessage.Value : string.Empty);
            }

            // Always raised last, after Success or Error.
            Complete?.Invoke(result, syncInformation);
        }
    }
}
