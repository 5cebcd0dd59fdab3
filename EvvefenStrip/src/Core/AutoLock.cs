/*
 * Locks the application after a period without user activity or as soon as the screen saver
 * starts. Start reads the user's preferences and, only when auto timeout is enabled, subscribes to
 * operating system events and arms a one-shot timer that each user event pushes back. Lock stops
 * that timer, hides the application's windows on the UI thread and records their handles. A
 * background task then shuts down the current unit-of-work queue, waits until no sync holds the
 * lock, and closes the databases. DisplayWindows re-shows the recorded windows, and EditBegin and
 * EditEnd keep a nesting count of edits.
 */
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Settings;
using Evvefen.Strip.Win32;
using Evvefen.Strip.Windows;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace Evvefen.Strip.Core {

    public class AutoLock : IAutoLock {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static IAutoLock instance;
        private readonly IApplicationContext application;
        private readonly IOperatingSystemEvents operatingSystemEvents;
        /// <summary>
        /// Rebuilt on each Start, so changed auto-timeout settings are read again after a Stop.
        /// </summary>
        private UserPreferences userPreferences;
        /// <summary>
        /// Due time in milliseconds passed to Timer.Change; set in Start and reused by
        /// UserEventOccurred.
        /// </summary>
        private int timeout;
        private bool started;
        /// <summary>
        /// Created on the first effective Start and re-armed with Change afterwards, always with an
        /// Infinite period so each expiry calls Lock once.
        /// </summary>
        private System.Threading.Timer timer;
        /// <summary>
        /// Nesting depth of EditBegin and EditEnd calls.
        /// </summary>
        private int editCount;

        public event EventHandler Locking;
        public event EventHandler Unlocking;
        public event EventHandler EditBeginning;
        public event EventHandler EditEnded;

        /// <summary>
        /// Lets outside code raise Unlocking; nothing else in this class raises it.
        /// </summary>
        public void RaiseUnlocking(object sender, EventArgs e) {
            this.Unlocking?.Invoke(sender, e);
        }

        /// <summary>
        /// Casts the current WPF Application, which throws InvalidCastException if it does not
        /// implement IApplicationContext.
        /// </summary>
        public AutoLock() : this((IApplicationContext)Application.Current) {}

        /// <summary>
        /// Handles hidden by the last Lock; each Lock clears the list first and DisplayWindows
        /// shows from it.
        /// </summary>
        private readonly List<IntPtr> windowHandles = new List<IntPtr>();

        public AutoLock(IApplicationContext application) {
            this.application = application;
            this.userPreferences = new UserPreferences(this.application, new RegistryRepository());
            this.operatingSystemEvents = application.OperatingSystemEvents;
            // Starts locked; within this class only DisplayWindows sets it back to false.
            Locked = true;
        }

        /// <summary>
        /// Creates an AutoLock bound to Application.Current on first read; the setter lets another
        /// IAutoLock be installed instead.
        /// </summary>
        public static IAutoLock Instance {
            get {
                if(instance == null) {
                    Initialize();
                }
                return instance;
            }
            set {
                instance = value;
            }
        }

        private static void Initialize() {
            instance = new AutoLock();
        }

        public bool Locked { get; set; }

        public int EditCount {
            get {
                return editCount;
            }
        }

        public void Lock() {
            logger.Info("Entered Lock");
            // Disarms the timer and drops the OS event handlers first, so user activity during
            // locking does not re-arm it.
            this.Stop();
            this.application.RaiseApplicationLocking();
            // Taken before the lock state changes: setting it to Locked puts a fresh queue in
            // place for after the unlock, and it is this one, with the work queued so far, that
            // is drained and shut down below.
            var unitOfWorkQueue = this.application.UnitOfWorkQueue;
            // Dispatcher.Invoke blocks until the windows are hidden and LockState is set, so the
            // background shutdown below starts only after that.
            this.RunOnUiThread(() => {
                logger.Info("Locking event invoking");
                this.Locking?.Invoke(this, EventArgs.Empty);
                logger.Info("Locking event invoked");

                this.windowHandles.Clear();
                foreach(Window window in this.application.Windows) {
                    if (window.GetType() != typeof (LogWindow)) {  // Exclude LogWindow because it's created after this.windows is evaluated.
                        IntPtr handle = new WindowInteropHelper(window).Handle;
                        // Windows whose native handle is not created yet are neither recorded nor
                        // hidden.
                        if(handle != IntPtr.Zero) {
                            this.windowHandles.Add(handle);
                            Native.ShowWindow(handle, Native.WindowShowStyle.Hide);
                        }
                    }
                }
                this.application.LockState = LockState.Locked;
                this.Locked = true;
            });

            // Runs on a thread-pool task so the caller, such as the timer callback or an OS event
            // handler, is not blocked while a sync finishes.
            System.Threading.Tasks.Task.Run(() => {
                unitOfWorkQueue.Shutdown(() => {
                    logger.Info("UnitOfWorkQueue shutdown invoked from AutoLock");
                    var syncComplete = new System.Threading.AutoResetEvent(false);
                    bool inspect = false;
                    // Only signals once inspect is set, i.e. just before SyncLockHeld is read; the
                    // loop re-reads it after each wake. An AutoResetEvent set before WaitOne still
                    // releases that wait.
                    void OnSyncLockHeldChanged(object sender, bool held) {
                        if(!inspect) return;
                        if(!held) {
                            syncComplete.Set(); 
                        }
                    }

                    // Subscribing before SyncLockHeld is read means a release between the read and
                    // the wait still signals; subscribing afterwards could leave WaitOne blocked
                    // forever.
                    this.application.SyncLockHeldChanged += OnSyncLockHeldChanged;
                    inspect = true;
                    while(this.application.SyncLockHeld) {
                        logger.Info("Waiting for current sync to complete");
                        syncComplete.WaitOne();
                        logger.Info("Sync has completed");
                    }

                    // Removed before closing so the local handler does not outlive this lock.
                    this.application.SyncLockHeldChanged -= OnSyncLockHeldChanged;
                
                    logger.Info("Application database connection closing");
                    this.application.CloseDatabases();
                    logger.Info("Application database connection closed");
                });
            });
        }

        public void Restart() {
            logger.Trace("AutoLock timer entered Restart");
            // Shutdown reaches Stop through Reset, so Restart is Stop then Start, which re-reads
            // the preferences.
            this.Shutdown();
            this.Start();
            logger.Trace("AutoLock timer restarted");
        }

        public void Start() {
            // A second Start while running does nothing.
            if(started) {
                return;
            }
            this.userPreferences = new UserPreferences(this.application, new RegistryRepository());
            // When disabled, started stays false, so no timer is armed and a later Stop returns at
            // once.
            if(this.userPreferences.GetAutoTimeoutEnabled() == false) {
                return;
            }
            this.started = true;
            this.operatingSystemEvents.UserEventTriggered += this.UserEventOccurred;
            this.operatingSystemEvents.ScreenSaverStarted += this.ScreenSaverStarted;
            this.timeout = this.userPreferences.GetAutoTimeoutPeriod();

            if(this.timer == null) {
                // Example: a timeout of 300000 runs Lock once, 300000 ms after arming, unless a
                // user event re-arms it first.
                this.timer = new System.Threading.Timer((state) => { this.Lock(); }, null, this.timeout, System.Threading.Timeout.Infinite);
            } else {
                this.timer.Change(this.timeout, System.Threading.Timeout.Infinite);
            }
            logger.Info("AutoLock timer started");
        }

        public void Shutdown() {
            this.Reset();
        }

        public void Reset() {
            this.Stop();
        }

        public void Stop() {
            // Nothing to undo when Start never armed the timer or Stop already ran.
            if(this.started == false) {
                return;
            }

            this.timer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            this.operatingSystemEvents.UserEventTriggered -= this.UserEventOccurred;
            this.operatingSystemEvents.ScreenSaverStarted -= this.ScreenSaverStarted;
            this.started = false;
            logger.Trace("AutoLock timer stopped");
        }

        public void DisplayWindows() {
            this.RunOnUiThread(() => {
                foreach(IntPtr handle in windowHandles) {
                    // FromHwnd yields null for a handle that no longer belongs to a WPF window,
                    // and such entries are skipped.
                    Window window = HwndSource.FromHwnd(handle)?.RootVisual as Window;

                    if(window != null) {
                        // These window types stay hidden; MainWindow also gets its taskbar button
                        // back.
                        if(window.GetType() != typeof(OmniWindow) &&
                           window.GetType() != typeof(LoginWindow) &&
                           window.GetType() != typeof(DragDropVisualizerWindow) ) {

                            if(window is MainWindow) {
                                window.ShowInTaskbar = true;
                            }

                            Native.ShowWindow(handle, Native.WindowShowStyle.Show);
                            window.Visibility = Visibility.Visible;
                        }
                    }
                }
            });
            // Set after Invoke returns; windowHandles is kept until the next Lock clears it.
            Locked = false;
        }

        public void EditBegin() {
            ++this.editCount;
            this.EditBeginning?.Invoke(this, EventArgs.Empty);
        }

        public void EditEnd() {
            // Example: Begin, Begin, End, End gives 1, 2, 1, 0, and only the last End raises
            // EditEnded; one more End gives -1, which is only logged.
            --this.editCount;
            if(editCount == 0) {
                this.EditEnded?.Invoke(this, EventArgs.Empty);
            }
            if(editCount < 0) {
                logger.Info($"Edit count is {editCount} and should not be less than 0");
            }
        }

        public void UserEventOccurred(object sender, EventArgs e) {
            try {
                // Each user event moves the one-shot expiry a full timeout ahead; a null timer
                // does nothing and a disposed one is ignored.
                this.timer?.Change(this.timeout, System.Threading.Timeout.Infinite);
            } catch(ObjectDisposedException) {
                return;
            }
        }

        public void ScreenSaverStarted(object sender, EventArgs e) {
            logger.Info("Screensaver starting, locking now");
            // Locks at once, without waiting for the timer.
            this.Lock();
        }

        public void RunOnUiThread(Action action) {
            // Invoke is synchronous, so callers wait for the action; from the UI thread it runs
            // directly.
            this.application.Dispatcher.Invoke(action);
        }
    }
}
