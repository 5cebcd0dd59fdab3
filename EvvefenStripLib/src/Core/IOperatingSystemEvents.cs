using System;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Operating system notifications the application reacts to: session lock and unlock, sleep
    /// and resume, display changes, the screen saver starting and any user input (which keeps the
    /// auto-lock timer from firing). The desktop app's OperatingSystemEventsMonitor raises them.
    /// </summary>
    public interface IOperatingSystemEvents
    {
        event EventHandler WindowsLock;
        event EventHandler WindowsUnlock;
        event EventHandler PowerModeSuspend;
        event EventHandler PowerModeResume;
        event EventHandler DisplaySettingsChanged;
        event EventHandler ScreenSaverStarted;
        event EventHandler UserEventTriggered;
    }
}
