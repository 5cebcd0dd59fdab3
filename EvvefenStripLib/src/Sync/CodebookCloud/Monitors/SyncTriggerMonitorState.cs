namespace Evvefen.StripLib.Sync.CodebookCloud.Monitors;

/// <summary>
/// Available comes first, so an unset state reads as Available.
/// </summary>
public enum SyncTriggerMonitorState
{
    /// <summary>
    /// XxxTriggerMonitors respond to a given SyncTrigger once 'Available'
    /// </summary>
    Available,
    /// <summary>
    /// XxxTriggerMonitors will not respond to a sync trigger when 'Busy' (paused or introvening...)
    /// </summary>
    Busy,
    /// <summary>
    /// XxxTriggerMonitors will never respond to a given SyncTrigger when 'Off'
    /// </summary>
    Off,
    /// <summary>
    /// Has no summary, unlike the other states.
    /// </summary>
    Error
}
