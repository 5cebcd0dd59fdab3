namespace Evvefen.StripLib.Data
{
    /// <summary>
    /// How ISQLCipherContext.PerformWithSessionTracking guards its action. Not the same thing as
    /// Sync.SessionSyncTrackingInfo, which names the database a captured changeset is written to.
    /// </summary>
    public class SessionTrackingOptions
    {
        /// <summary>
        /// Turns the sync trigger monitor off while the action runs, so the write cannot start a
        /// sync half way; it is re-enabled (if allowed) afterwards.
        /// </summary>
        public bool DisableSyncTriggerMonitor { get; set; }

        /// <summary>
        /// Waits for the application sync lock before the action and releases it afterwards. Leave
        /// false when the caller already holds the lock, as a running sync does.
        /// </summary>
        public bool RequestSyncLock { get; set; }
    }
}
