/*
 * Gates sync requests from registered triggers through a state machine with the states Available,
 * Busy, Off and Error. Each trigger's SyncRequested event goes through Check, which starts a sync
 * only when the state is Available and otherwise keeps the request as a single pending recheck.
 * Application events move the state through ChangeStateTo: locking, edit mode, server status, sync
 * success, preflight failure and sync errors. ChangeStateTo records the state being left in
 * StoredMonitorState and tells subscribers to pause or resume. Each entry into Available replays
 * the pending request, so a request deferred during a sync or a lock runs later.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.Monitors
{
    using System;
    using System.Collections.Generic;
    using Castle.Core;
    using NLog;
    using Evvefen.StripLib.Core;

    public class SyncTriggerMonitor : ISyncTriggerMonitor, IStartable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationContext applicationContext;
        private readonly ISyncServiceFactory syncServiceFactory;
        /// <summary>
        /// Guards RegisterTrigger against subscribing to the same trigger twice.
        /// </summary>
        private readonly List<ISyncTrigger> registeredTriggers = new ();
        /// <summary>
        /// Set by Start and cleared by Stop; Start checks it so that a second call does not repeat
        /// the halting-error check.
        /// </summary>
        private bool running;
        /// <summary>
        /// Together with recheckSender and recheckOperation this forms a one-slot queue: each
        /// deferred request overwrites the previous one, so only the latest is replayed.
        /// </summary>
        private bool recheck;
        private object recheckSender;
        private SyncConfiguration recheckOperation;

        public event EventHandler<SyncTriggerState> SyncTriggerStateChanged;

        public SyncTriggerMonitor(IApplicationContext applicationContext, ISyncServiceFactory syncServiceFactory, params ISyncTrigger[] triggers)
        {
            this.applicationContext = applicationContext;
            this.syncServiceFactory = syncServiceFactory;
            // Starting the stored state at Available means IsStoredMonitorStateDisabled stays
            // false until the first ChangeStateTo.
            this.StoredMonitorState = SyncTriggerMonitorState.Available;
            foreach (var trigger in triggers)
            {
                this.RegisterTrigger(trigger);
            }

            applicationContext.SyncErrorOccurred += this.SyncErrorOccurred;
            // A failed preflight or a successful sync ends the Busy period that InitiateSync
            // began. Both handlers go to Available, which replays any queued request, except when
            // the monitor is Off or Error; these handlers never clear those states.
            this.applicationContext.SyncPreFlightCheckFailure += (s, e) =>
            {
                if (this.IsCurrentStateDisabled() == false)
                {
                    logger.Info("Sync preflight check failure: " + e.Message + ", resuming triggers");
                    this.ChangeStateTo(SyncTriggerMonitorState.Available);
                }
            };
            this.applicationContext.SyncCompleteSuccess += (s, args) =>
            {
                if (this.IsCurrentStateDisabled() == false)
                {
                    logger.Info("Sync completed successfully with Codebook Cloud, resuming triggers");
                    this.ChangeStateTo(SyncTriggerMonitorState.Available);
                }
            };
            applicationContext.SyncServiceStatusChanged += this.SyncServiceStatusChanged;
            applicationContext.ApplicationLocking += this.ApplicationLocking;
            applicationContext.ApplicationUnlocking += this.ApplicationUnlocking;
            applicationContext.ApplicationEditBeginning += this.ApplicationEditingBeginning;
            applicationContext.ApplicationEditEnding += this.ApplicationEditEnding;
        }

        /// <summary>
        /// Only the two remote-server statuses change state; every other status is just traced.
        /// </summary>
        private void SyncServiceStatusChanged(object sender, SyncServiceStatus status, MessageDetails message)
        {
            var senderName = (sender == null) ? "unknown sender" : sender.GetType().Name;
            logger.Trace($"SyncServiceStatusChanged sender:{senderName} status:{status} message:{message}");
            switch(status)
            {
                case SyncServiceStatus.RemoteServerAvailable:
                    this.RemoteServerAvailable(sender, message);
                    break;
                case SyncServiceStatus.RemoteServerUnavailable:
                    this.RemoteServerUnavailable(sender, message);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// This is the state Check gates on. Set it through ChangeStateTo, because setting it
        /// directly skips the update of StoredMonitorState, the Pause or Resume notice and any
        /// replay.
        /// </summary>
        public SyncTriggerMonitorState CurrentState { get; set; }

        /// <summary>
        /// Holds what CurrentState was before the latest ChangeStateTo; for example, after
        /// Available and then Busy it is Available. The unlock and edit-end handlers read it to
        /// decide whether to return to a disabled state.
        /// </summary>
        public SyncTriggerMonitorState StoredMonitorState { get; set; }

        public void RegisterTrigger(ISyncTrigger trigger)
        {
            // A trigger already in the list is skipped, so it never gets a second handler and each
            // request reaches Check once; Listen receives the monitor before the subscription is
            // made.
            if (this.registeredTriggers.Contains(trigger) == false)
            {
                trigger.Listen(this);
                trigger.SyncRequested += (sender, configuration) =>
                {
                    logger.Info($"Received {configuration.SyncOperation} request from {sender.GetType().Name}");
                    Check(sender, configuration);
                };
                this.registeredTriggers.Add(trigger);
            }
        }

        public void Start()
        {
            if (this.running)
            {
                return;
            }
            this.running = true;
            // A halting error recorded in registry preferences puts the monitor into Error at
            // start, so triggers pause.
            if (this.HaltingErrorExists())
            {
                this.ChangeStateTo(SyncTriggerMonitorState.Error);
            }
        }

        public void Stop()
        {
            if (this.running == false)
            {
                return;
            }
            this.running = false;
        }

        /// <summary>
        /// Goes to Available unconditionally, even from Off or Error, and therefore also replays
        /// any queued request.
        /// </summary>
        public void ResetToAvailable() => this.ChangeStateTo(SyncTriggerMonitorState.Available);

        /// <summary>
        /// Moves the monitor to Busy so that new requests are queued, but leaves Off and Error as
        /// they are.
        /// </summary>
        public void Disable()
        {
            if (this.IsCurrentStateDisabled() == false)
            {
                this.ChangeStateTo(SyncTriggerMonitorState.Busy);
            }
        }

        /// <summary>
        /// Both checks must pass. Example: Off, then ApplicationLocking, leaves Stored at Off and
        /// Current at Busy, so this call does nothing; Available, then Disable, gives Stored
        /// Available and Current Busy, so it returns to Available.
        /// </summary>
        public void EnableIfAllowed()
        {
            if (this.IsStoredMonitorStateDisabled() == false && this.IsCurrentStateDisabled() == false)
            {
                this.ChangeStateTo(SyncTriggerMonitorState.Available);
            }
        }

        /// <summary>
        /// Busy is entered before PerformSync, so requests that arrive during the sync are queued
        /// instead of starting another one.
        /// </summary>
        public virtual void InitiateSync(object sender, SyncConfiguration configuration)
        {
            this.ChangeStateTo(SyncTriggerMonitorState.Busy);
            this.PerformSync(sender, configuration);
        }

        protected virtual void PerformSync(object sender, SyncConfiguration configuration)
        {
            var senderName = sender == null ? "unknown sender" : sender.GetType().Name;
            // ConflictAuthority.Value is read only for Merge, so other operations may carry an
            // empty authority, as the replay fallback does.
            var info = configuration.SyncOperation == SyncOperation.Merge
                ? $"Initiating {configuration.SyncOperation} using conflict authority:{configuration.ConflictAuthority.Value} with Codebook Cloud from {senderName}"
                : $"Initiating {configuration.SyncOperation} with Codebook Cloud from {senderName}";
            logger.Info(info);

            // The factory result is cast to CodebookCloudSyncService, so for CodebookCloud the
            // factory must return that type or the cast throws.
            var syncService = (CodebookCloudSyncService)this.syncServiceFactory.CreateSyncService(SyncServiceType.CodebookCloud, null, null);
            syncService.PerformSync(sender, configuration);
            // Completion is reported after PerformSync returns. The state leaves Busy only through
            // the success, preflight-failure or error events wired in the constructor, or through
            // the other transitions.
            applicationContext.RaiseSyncRequestCompleted(this, new MessageDetails(info, string.Empty));
        }

        /// <summary>
        /// Error, Off and Busy all defer the request into the one-slot recheck instead of dropping
        /// it; a state outside the four tested does nothing.
        /// </summary>
        private void Check(object sender, SyncConfiguration configuration)
        {
            logger.Trace($"Entered check from {sender}");
            if (this.CurrentState == SyncTriggerMonitorState.Error)
            {
                logger.Debug("Monitor in error state, exiting and queueing request from " + sender.GetType().Name);
                this.recheck = true;
                this.recheckSender = sender;
                this.recheckOperation = configuration;
                return;
            }

            if (this.CurrentState == SyncTriggerMonitorState.Off)
            {
                logger.Debug("Monitor off, exiting and queueing request from " + sender.GetType().Name);
                this.recheck = true;
                this.recheckSender = sender;
                this.recheckOperation = configuration;
                return;
            }

            if (this.CurrentState == SyncTriggerMonitorState.Busy)
            {
                logger.Debug("Monitor currently busy, queueing request from " + sender.GetType().Name);
                this.recheck = true;
                this.recheckSender = sender;
                this.recheckOperation = configuration;
                return;
            }

            if (this.CurrentState == SyncTriggerMonitorState.Available)
            {
                logger.Debug("Monitor available, initiating sync request from " + sender.GetType().Name);
                // The sync starts synchronously from here, inside the trigger event or the replay
                // that called Check.
                this.InitiateSync(sender, configuration);
            }
        }

        private void ApplicationLocking(object sender, EventArgs e)
        {
            logger.Info("Application locking, disabling sync trigger monitor");
            // Sets Busy whatever the current state is, so an Off or Error state moves into
            // StoredMonitorState, where ApplicationUnlocking can find it.
            this.ChangeStateTo(SyncTriggerMonitorState.Busy);
        }

        private void ApplicationUnlocking(object sender, EventArgs e)
        {
            // The order matters: a halting error in preferences wins, then a disabled stored state
            // is restored, and otherwise the monitor becomes Available.
            if (this.HaltingErrorExists())
            {
                logger.Info("Application unlocking, halting error exists, sync trigger monitor remains off");
                this.ChangeStateTo(SyncTriggerMonitorState.Error);
            }
            else if (this.IsStoredMonitorStateDisabled())
            {
                logger.Info("Application unlocking, sync trigger monitor remains off");
                // The argument is read before ChangeStateTo overwrites StoredMonitorState with the
                // current Busy. Example: Off, then lock, then unlock gives back Off.
                this.ChangeStateTo(this.StoredMonitorState);
            }
            else
            {
                logger.Info("Application unlocking, sync trigger monitor now available");
                this.ChangeStateTo(SyncTriggerMonitorState.Available);
            }
        }

        private void ApplicationEditingBeginning(object sender, EventArgs e)
        {
            // Edit mode pauses only an enabled monitor; Off and Error are kept.
            if (this.IsCurrentStateDisabled() == false)
            {
                logger.Info("Application entered edit mode, disabling sync trigger monitor");
                this.ChangeStateTo(SyncTriggerMonitorState.Busy);
            }
        }

        private void ApplicationEditEnding(object sender, EventArgs e)
        {
            // If the state before the latest change was Off or Error, nothing changes. Otherwise
            // the monitor returns to Available, replaying any queued request, unless it is
            // currently Off or Error.
            if (this.IsStoredMonitorStateDisabled())
            {
                logger.Info("Application exiting edit mode, sync trigger monitor remains off");
            }
            else if (this.IsCurrentStateDisabled() == false)
            {
                logger.Info("Application exiting edit mode, sync trigger monitor now available");
                this.ChangeStateTo(SyncTriggerMonitorState.Available);
            }
        }

        private void SyncErrorOccurred(object sender, MessageDetails message)
        {
            logger.Info($"Sync error occurred with Codebook Cloud, setting monitor state to off");
            // Any reported sync error moves the monitor to Error whatever its state. Error is left
            // only through ResetToAvailable or the lock and unlock handlers.
            this.ChangeStateTo(SyncTriggerMonitorState.Error);
        }

        public void RemoteServerAvailable(object sender, MessageDetails message)
        {
            // Ignored while Error or Busy, so a server-up signal neither clears an error nor cuts
            // short a running sync; from Off or Available the monitor goes to Available.
            if (this.CurrentState != SyncTriggerMonitorState.Error && this.CurrentState != SyncTriggerMonitorState.Busy)
            {
                var logMessage = "Codebook Cloud server available, resuming triggers";
                // Logs at Info only when the previous state was not Available, which keeps
                // repeated availability signals at Debug.
                if (this.StoredMonitorState != SyncTriggerMonitorState.Available)
                {
                    logger.Info(logMessage);
                }
                else
                {
                    logger.Debug(logMessage);
                }
                this.ChangeStateTo(SyncTriggerMonitorState.Available);
            }
        }

        public void RemoteServerUnavailable(object sender, MessageDetails message)
        {
            // Only an enabled monitor goes Off; Error is kept instead of being replaced by Off.
            if (this.IsCurrentStateDisabled() == false)
            {
                logger.Info("Unable to communicate with Codebook Cloud server, disabling sync trigger monitor");
                this.ChangeStateTo(SyncTriggerMonitorState.Off);
            }
        }

        public void RaiseSyncTriggerStateChanged(SyncTriggerState state)
        {
            // With no subscribers the method returns before logging; otherwise each subscriber is
            // called in turn with the monitor as sender.
            if (this.SyncTriggerStateChanged == null)
            {
                return;
            }

            logger.Debug($"RaiseSyncTriggerStateChanged new state:{state}");
            foreach (EventHandler<SyncTriggerState> handler in this.SyncTriggerStateChanged.GetInvocationList())
            {
                handler(this, state);
            }
        }

        private void PerformRecheckIfRequested()
        {
            if (this.recheck)
            {
                // The flag is cleared before Check runs, so if Check defers the request again it
                // queues it once more instead of looping. The sender and configuration are copied
                // to locals before the slots are reset.
                this.recheck = false;
                var queuedSender = this.recheckSender;
                var queuedOperation = this.recheckOperation;
                this.recheckSender = null;
                // Before replay, the queued operation falls back to a plain Sync with no conflict
                // authority.
                this.recheckOperation = new SyncConfiguration { SyncOperation = SyncOperation.Sync, ConflictAuthority = Maybe<ConflictAuthority>.Nothing() };
                Check(queuedSender, queuedOperation);
            }
        }

        /// <summary>
        /// Off and Error count as disabled. Busy does not, so it is a temporary pause that later
        /// transitions may lift.
        /// </summary>
        private bool IsCurrentStateDisabled() => this.CurrentState switch
        {
            SyncTriggerMonitorState.Off or SyncTriggerMonitorState.Error => true,
            _ => false,
        };

        private bool IsStoredMonitorStateDisabled() => this.StoredMonitorState switch
        {
            SyncTriggerMonitorState.Off or SyncTriggerMonitorState.Error => true,
            _ => false,
        };

        private void ChangeStateTo(SyncTriggerMonitorState state)
        {
            // StoredMonitorState is overwritten on every call, even when the target equals the
            // current state. Example: Available, then Busy, then Busy again leaves Stored at Busy,
            // and the earlier Available is lost.
            this.StoredMonitorState = this.CurrentState;
            switch (state)
            {
                case SyncTriggerMonitorState.Off:
                    this.CurrentState = SyncTriggerMonitorState.Off;
                    RaiseSyncTriggerStateChanged(SyncTriggerState.Pause);
                    break;
                case SyncTriggerMonitorState.Available:
                    this.CurrentState = SyncTriggerMonitorState.Available;
                    RaiseSyncTriggerStateChanged(SyncTriggerState.Resume);
                    // Subscribers get Resume first; a replayed request may then move the monitor
                    // straight back to Busy and raise Pause.
                    this.PerformRecheckIfRequested();
                    break;
                case SyncTriggerMonitorState.Error:
                    this.CurrentState = SyncTriggerMonitorState.Error;
                    RaiseSyncTriggerStateChanged(SyncTriggerState.Pause);
                    break;
                case SyncTriggerMonitorState.Busy:
                    this.CurrentState = SyncTriggerMonitorState.Busy;
                    RaiseSyncTriggerStateChanged(SyncTriggerState.Pause);
                    break;
                default:
                    break;
            }
        }

        private bool HaltingErrorExists()
        {
            // Reads a flag persisted in registry preferences, so an error recorded earlier can
            // hold the monitor in Error both on Start and on unlock.
            return this.applicationContext.RegistryPreferences.GetCodebookCloudSyncErrorPresent();
        }
    }
}
