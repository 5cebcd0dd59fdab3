/*
 * Polls the Codebook Cloud server for its high-water mark on a background task and turns each
 * outcome into application-wide sync status changes. Start launches the loop in Check. The loop
 * sleeps whenever the application is locked, nobody listens for the high-water mark, another sync
 * service is selected or the client is not authenticated; otherwise it requests the mark and waits
 * the delay the server sends back. Results leave the loop only as events raised through Invoker.
 * The handlers wired in the constructor turn them into RaiseSyncServiceStatusChanged calls, a
 * sign-out on revocation, and the sync-delay and subscription state kept on the application
 * context.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Castle.Core;
using NLog;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud.Monitors
{
    public  class RemoteServerMonitor : IRemoteServerMonitor, IStartable
    {
        /// <summary>
        /// These mirror the client's authentication and the selected sync service. They are set in
        /// the constructor, kept current by the handlers it registers, and read by Check on every
        /// pass.
        /// </summary>
        public bool CodebookCloudAuthenticated;
        public bool CodebookCloudSyncServiceSelected;

        private readonly IApplicationContext applicationContext;
        private readonly ICodebookCloudClient codebookCloudClient;

        /// <summary>
        /// Sleep between polls, replaced by each successful response's HighWaterMarkDelay and reset
        /// to the default after any failed request.
        /// </summary>
        private TimeSpan timePeriod = HighWaterMarkStatus.Defaults.HWMDelayDefault;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private CancellationTokenSource checkStatusTokenSource;
        /// <summary>
        /// Set only on the thread running the loop started by StartTaskMonitoring, so Cancelled on
        /// that thread checks the token it was started with. After a Stop and a new Start replace
        /// checkStatusTokenSource, an older loop still sees its own cancelled token and ends.
        /// </summary>
        [ThreadStatic]
        private static CancellationTokenSource loopTokenSource;
        private Task checkStatusTask;
        /// <summary>
        /// Guards Start and Stop so repeated calls neither start a second loop nor cancel twice.
        /// </summary>
        private bool running;
        public IDelegateInvoker Invoker;
        /// <summary>
        /// True from Start until the first successful response, which is logged at Info; later
        /// responses are logged at Debug.
        /// </summary>
        private bool firstTimeHWMCheck;
        private bool serverUnavailable;

        public event EventHandler<Response<HighWaterMarkStatus>> RemoteHighWaterMarkAvailable;
        public event EventHandler<HttpError> RemoteServerRevokedClient;
        public event EventHandler<EventArgs> RemoteServerUnavailable;
        public event EventHandler<EventArgs> RemoteServerMonitorStarting;

        /// <summary>
        /// The context and client subscriptions made here last for the object's lifetime, so the
        /// two public flags stay current even while polling is stopped.
        /// </summary>
        public RemoteServerMonitor(IApplicationContext applicationContext,
                                   ICodebookCloudClient codebookCloudClient)
        {
            CodebookCloudAuthenticated = false;
            Invoker = new DelegateInvoker(InvocationStyle.Asynchronous);

            this.applicationContext = applicationContext;
            this.codebookCloudClient = codebookCloudClient;

            CodebookCloudAuthenticated = codebookCloudClient.Authenticated();
            CodebookCloudSyncServiceSelected = (applicationContext.RegistryPreferences.GetSyncServiceType() == SyncServiceType.CodebookCloud);

            applicationContext.SyncServiceChanged += (object sender, SyncServiceType syncServiceType) =>
                                                     {
                                                         CodebookCloudSyncServiceSelected = (syncServiceType == SyncServiceType.CodebookCloud);
                                                     };

            codebookCloudClient.AuthenticationChanged += (object s, AuthenticationStatus status, AuthenticationChangeSource source) =>
                                                         {
                                                             CodebookCloudAuthenticated = (status == AuthenticationStatus.Authenticated);
                                                             if (!CodebookCloudAuthenticated)
                                                             {
                                                                 // Any loss of authentication, not only a server
                                                                 // revocation, is reported as Unauthenticated, and
                                                                 // Check then skips polling until authentication
                                                                 // returns.
                                                                 applicationContext.RaiseSyncServiceStatusChanged(this, SyncServiceStatus.Unauthenticated);
                                                             }
                                                         };

            // Unavailability is noted whoever reports it (this monitor or a sync), and the next
            // successful poll reports the server available again.
            applicationContext.SyncServiceStatusChanged += (s, status, m) => serverUnavailable |= status == SyncServiceStatus.RemoteServerUnavailable;

            RemoteHighWaterMarkAvailable += (s, a) =>
                                            {
                                                // Check raises this event only for successful
                                                // responses; a non-success response reaching this
                                                // handler maps to CheckingConnection.
                                                var status = (a.Status == ResponseStatus.Success) ? SyncServiceStatus.Connected : SyncServiceStatus.CheckingConnection;
                                                applicationContext.RaiseSyncServiceStatusChanged(s, status);
                                                if (a.Status == ResponseStatus.Success && serverUnavailable)
                                                {
                                                    serverUnavailable = false;
                                                    applicationContext.RaiseSyncServiceStatusChanged(s, SyncServiceStatus.RemoteServerAvailable);
                                                }
                                            };

            RemoteServerRevokedClient += (s, e) =>
                                         {
                                             applicationContext.RaiseSyncServiceStatusChanged(s, SyncServiceStatus.RemoteServerRevokedClient);
                                             // Revocation both publishes the status and signs the
                                             // client out, tagging the sign-out as coming from the
                                             // server.
                                             codebookCloudClient.SignOut(AuthenticationChangeSource.Server);
                                         };

            RemoteServerUnavailable += (s, e) => { applicationContext.RaiseSyncServiceStatusChanged(s, SyncServiceStatus.RemoteServerUnavailable); };
        }

#region IStartable Implementation

        public void Start()
        {
            logger.Trace("Entered Start");

            // A second Start while running is ignored; firstTimeHWMCheck is re-armed only when a
            // stopped monitor starts again.
            if (running)
            {
                return;
            }

            running = true;
            firstTimeHWMCheck = true;
            StartTaskMonitoring();
        }

        public void Stop()
        {
            logger.Trace("Entered Stop");

            // Stop only requests cancellation and does not wait, so a poll or sleep already under
            // way finishes before the loop sees Cancelled and exits.
            if (!running)
            {
                return;
            }

            running = false;
            CancelTaskMonitoring();
        }

#endregion

        public void Check()
        {
            // Each pass ends in one Sleep unless an exception is caught first, in which case the
            // loop goes straight to the next pass.
            while (!Cancelled())
            {
                try
                {
                    // Each of the guards below waits the current timePeriod and then rechecks, so
                    // unlocking or signing in takes effect within one period.
                    if (applicationContext.LockState == LockState.Locked)
                    {
                        Sleep(timePeriod);
                        continue;
                    }

                    if (RemoteHighWaterMarkAvailable == null)
                    {
                        Sleep(timePeriod);
                        continue;
                    }

                    if (!CodebookCloudSyncServiceSelected)
                    {
                        Sleep(timePeriod);
                        continue;
                    }

                    if (!CodebookCloudAuthenticated)
                    {
                        Sleep(timePeriod);
                        continue;
                    }

                    var response = codebookCloudClient.GetRemoteHighWaterMark();

                    if (response.Status == ResponseStatus.Success)
                    {
                        var level= firstTimeHWMCheck ? LogLevel.Info : LogLevel.Debug;
                        firstTimeHWMCheck = false;
                        logger.Log(level, $"Received HWM response {response.Value}");
                        // The server sets the pace: the next sleep uses its HighWaterMarkDelay,
                        // and a zero delay falls back to the default further down.
                        timePeriod = response.Value.HighWaterMarkDelay;

                        var maybeSyncDelay = response.Value.SyncDelay;

                        // Suppose the server sends a SyncDelay of 30 seconds and no timestamp is
                        // stored; SyncAllowedUtcTimestamp then becomes the current clock time plus
                        // 30 seconds. Later nonzero delays leave that timestamp alone and a zero
                        // delay clears it, so only the first delay after a clear counts.
                        var allowed = applicationContext.SyncAllowedUtcTimestamp;
                        if (allowed == null && maybeSyncDelay != TimeSpan.Zero)
                        {
                            var allowedTimestamp = applicationContext.Clock.GetCurrentUtcDateTime().Add(maybeSyncDelay);
                            applicationContext.SyncAllowedUtcTimestamp = allowedTimestamp;
                            logger.Debug($"Sync delay allowed timestamp set to {allowedTimestamp}");
                        }
                        else if (maybeSyncDelay == TimeSpan.Zero)
                        {
                            applicationContext.SyncAllowedUtcTimestamp = null;
                            logger.Debug("Sync delay allowed time cleared from server");
                        }
                        else
                        {
                            logger.Debug("Sync delay allowed time already set, ignoring server value");
                        }

                        // A failed fetch stores NotInitialized again, so the next successful poll
                        // retries it. CodebookCloudSubscriptionPresent is recomputed from
                        // whichever status was stored.
                        if (applicationContext.CurrentSubscriptionStatus.IsNotInitialized())
                        {
                            logger.Info("Fetching Codebook Cloud subscription");
                            var subStatus = codebookCloudClient.GetSubscriptionStatus();
                            applicationContext.CurrentSubscriptionStatus = (subStatus.Status == ResponseStatus.Success)
                                ? subStatus.Value
                                : SubscriptionStatus.NotInitialized;
                            applicationContext.CurrentSyncStatusAvailability.CodebookCloudSubscriptionPresent = applicationContext.CurrentSubscriptionStatus.IsCodebookCloudSyncAvailable();
                        }

                        // Raised only after the sync-delay and subscription state are updated, so
                        // handlers see them current.
                        Invoker.Invoke(this, RemoteHighWaterMarkAvailable, response);
                    }
                    else
                    {
                        // Any failure drops back to the default delay, since the server supplied
                        // none.
                        timePeriod = HighWaterMarkStatus.Defaults.HWMDelayDefault;
                        var httpError = response.Error as HttpError;

                        if (httpError != null)
                        {
                            // A 400 response is treated as the server revoking this client. Every
                            // other HTTP status, and any error that is not an HttpError, counts as
                            // the server being unavailable.
                            if (httpError.Response.StatusCode == HttpStatusCode.BadRequest)
                            {
                                logger.Info($"Received {(int)httpError.Response.StatusCode} when requesting HWM, invoking RemoteServerRevokedClient");
                                Invoker.Invoke(this, RemoteServerRevokedClient, httpError);
                            }
                            else
                            {
                                logger.Info($"Received {(int)httpError.Response.StatusCode} error when requesting HWM, invoking RemoteServerUnavailable");
                                Invoker.Invoke(this, RemoteServerUnavailable, EventArgs.Empty);
                            }
                        }
                        else
                        {
                            logger.Info("Received unknown error when requesting HWM, invoking RemoteServerUnavailable");
                            Invoker.Invoke(this, RemoteServerUnavailable, EventArgs.Empty);
                        }
                    }

                    logger.Trace($"HWM delay adjusted to {timePeriod.ToString()} seconds");

                    // A zero delay would make Sleep return at once and the loop poll without
                    // pause, so it is replaced by GetDefaultTimePeriod, which subclasses can
                    // override.
                    if (timePeriod == TimeSpan.Zero)
                    {
                        timePeriod = GetDefaultTimePeriod();
                    }

                    Sleep(timePeriod);
                }
                catch (Exception exc)
                {
                    logger.Error(exc, "Failed to request server HWM");
                }
            }
        }

        protected virtual TimeSpan GetDefaultTimePeriod()
        {
            return HighWaterMarkStatus.Defaults.HWMDelayDefault;
        }

        /// <summary>
        /// Sleep and Cancelled are virtual, letting a subclass replace the real thread sleep and
        /// the cancellation test that drive Check.
        /// </summary>
        public virtual void Sleep(TimeSpan timeSpan)
        {
            Thread.Sleep(timeSpan);
        }

        public virtual bool Cancelled()
        {
            // Off the loop thread loopTokenSource is null, so the token of the most recent Start
            // is used.
            return (loopTokenSource ?? checkStatusTokenSource).IsCancellationRequested;
        }

        protected virtual void StartTaskMonitoring()
        {
            // The token source is held in a local so the task closure keeps the one made for this
            // start even after a later Start replaces the field.
            var tokenSource = new CancellationTokenSource();
            checkStatusTokenSource = tokenSource;
            checkStatusTask = new Task(() =>
                                       {
                                           loopTokenSource = tokenSource;
                                           try
                                           {
                                               Check();
                                           }
                                           finally
                                           {
                                               // Cleared so later work on the same thread does not
                                               // see this loop's token.
                                               loopTokenSource = null;
                                           }
                                       }, tokenSource.Token);
            checkStatusTask.Start();
            // RemoteServerMonitorStarting is raised once the task is started, not after the first
            // poll.
            Invoker.Invoke(this, RemoteServerMonitorStarting, EventArgs.Empty);
        }

        protected virtual void CancelTaskMonitoring()
        {
            checkStatusTokenSource.Cancel();
        }
    }
}
