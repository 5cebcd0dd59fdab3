/*
 * Gives code outside the monitor the same Off-or-Error test that the monitor uses to treat a state
 * as disabled.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.Monitors
{
    public static class SyncTriggerMonitorStateExtensions
    {
        public static bool IsSyncBlocked(this SyncTriggerMonitorState state) =>
            state == SyncTriggerMonitorState.Off || state == SyncTriggerMonitorState.Error;
    }
}
