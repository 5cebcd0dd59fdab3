/*
 * Kinds of sync status change; Unknown is 0 and the default, while None is 6.
 */
namespace Evvefen.StripLib.Sync
{
    public enum SyncStatusChangeType
    {
        Unknown,
        CodebookCloudAuthentication,
        SyncKeyPresence,
        AutoSyncToggle,
        CodebookCloudSubscriptionPresence,
        CodebookCloudServerAvailability,
        None,
        SyncKeyBackupIntervalChange,
        SavedToDatabase
    }
}
