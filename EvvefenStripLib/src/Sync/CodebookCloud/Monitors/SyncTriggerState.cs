/*
 * Tells listeners whether sync triggering is paused or resumed.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.Monitors;

public enum SyncTriggerState
{
    Pause,
    Resume
}
