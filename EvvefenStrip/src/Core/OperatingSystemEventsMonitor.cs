using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// Raises the operating system events the application reacts to. Session, power and display
    /// changes come from SystemEvents. Windows has no event for user input or the screen saver
    /// starting, so both are polled once a second: any keyboard or mouse input since the last
    /// poll raises UserEventTriggered, and the screen saver raises ScreenSaverStarted once each
    /// time it starts. The polled events are raised on a pool thread, the others on the thread
    /// SystemEvents delivers them on.
    /// </summary>
    public class OperatingSystemEventsMonitor : IOperatingSystemEvents
    {
        private const int PollIntervalMilliseconds = 1000;
        private const uint SPI_GETSCREENSAVERRUNNING = 0x0072;

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint size;
            public uint time;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint winIni);

        private readonly Timer pollTimer;
        private uint lastInputTime;
        private bool screenSaverRunning;

        public event EventHandler WindowsLock;
        public event EventHandler WindowsUnlock;
        public event EventHandler PowerModeSuspend;
        public event EventHandler PowerModeResume;
        public event EventHandler DisplaySettingsChanged;
        public event EventHandler ScreenSaverStarted;
        public event EventHandler UserEventTriggered;

        public OperatingSystemEventsMonitor()
        {
            SystemEvents.SessionSwitch += (s, e) =>
            {
                if (e.Reason == SessionSwitchReason.SessionLock)
                {
                    WindowsLock?.Invoke(this, EventArgs.Empty);
                }
                else if (e.Reason == SessionSwitchReason.SessionUnlock)
                {
                    WindowsUnlock?.Invoke(this, EventArgs.Empty);
                }
            };
            SystemEvents.PowerModeChanged += (s, e) =>
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    PowerModeSuspend?.Invoke(this, EventArgs.Empty);
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    PowerModeResume?.Invoke(this, EventArgs.Empty);
                }
            };
            SystemEvents.DisplaySettingsChanged += (s, e) => DisplaySettingsChanged?.Invoke(this, EventArgs.Empty);

            lastInputTime = ReadLastInputTime();
            pollTimer = new Timer(Poll, null, PollIntervalMilliseconds, PollIntervalMilliseconds);
        }

        private void Poll(object state)
        {
            var inputTime = ReadLastInputTime();
            if (inputTime != lastInputTime)
            {
                lastInputTime = inputTime;
                UserEventTriggered?.Invoke(this, EventArgs.Empty);
            }

            var running = false;
            SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0);
            var started = running && !screenSaverRunning;
            // Stored before raising, so a poll that overlaps a slow handler does not raise again.
            screenSaverRunning = running;
            if (started)
            {
                ScreenSaverStarted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Tick count of the session's last keyboard or mouse input.
        /// </summary>
        private static uint ReadLastInputTime()
        {
            var info = new LASTINPUTINFO { size = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            return GetLastInputInfo(ref info) ? info.time : 0;
        }
    }
}
