using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using System;
using System.Threading.Tasks;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    using NLog;

    /// <summary>
    /// Process "auth" messages received via URL (custom protocol launch)
    /// </summary>
    public class AuthenticationTokenProcessor
    {
        /// <summary>
        /// Logger for the class
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Application context
        /// </summary>
        private IApplicationContext applicationContext;

        /// <summary>
        /// Message processing task thread
        /// </summary>
        private TaskRunner taskRunner;

        /// <summary>
        /// Event runner instance
        /// </summary>
        private EventRaiser eventRaiser;

        /// <summary>
        /// Authentication token value
        /// </summary>
        private string token;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationTokenProcessor"/> class
        /// </summary>
        /// <param name="applicationContext">Application context</param>
        /// <param name="taskRunner">Task run</param>
        /// <param name="eventRaiser">Event raiser instance</param>
        public AuthenticationTokenProcessor(IApplicationContext applicationContext, TaskRunner taskRunner, EventRaiser eventRaiser)
        {
            this.applicationContext = applicationContext;
            this.taskRunner = taskRunner;
            this.eventRaiser = eventRaiser;
        }

        /// <summary>
        /// Event handler registration for processing beginning notifications
        /// </summary>
        public event EventHandler<MessageDetails> TokenProcessBeginning;

        /// <summary>
        /// Event handler registration for processing ended notifications
        /// </summary>
        public event EventHandler<MessageDetails> TokenProcessEnded;

        /// <summary>
        /// Event handler registration for token authentication failed notifications
        /// </summary>
        public event EventHandler<MessageDetails> TokenAuthenticationFailed;

        /// <summary>
        /// Process the authentication token
        /// </summary>
        /// <param name="token">Authentication token</param>
        public void Process(string token)
        {
            // The token is kept in a field, not passed along, because the deferred handler and the
            // queued task read it later. A second call before processing replaces the earlier
            // token.
            logger.Debug("Entered Process token");
            this.token = token;
            if (!String.IsNullOrEmpty(this.token))
            {
                // When the application is locked, nothing is attempted now. Each such call adds
                // the handler to MainWindowDisplayed again.
                if (applicationContext.LockState == LockState.Unlocked)
                {
                    // Process the login token request
                    AuthenticateLoginToken();
                }
                else
                {
                    // Register an event handler to process the login token when the main window is displayed.
                    applicationContext.MainWindowDisplayed += this.DeferredLoginTokenHandler;
                }
            }
            else
            {
                logger.Debug("Token is empty, exiting");
            }
        }

        /// <summary>
        /// Handle the deferred login request
        /// </summary>
        /// <param name="sender">The object that is raising the event</param>
        /// <param name="args">An empty argument list</param>
        private void DeferredLoginTokenHandler(object sender, EventArgs args)
        {
            // The lock is checked again because the main window can be shown while the application
            // is still locked.
            logger.Info("Entered DeferredLoginTokenHandler");
            // The handler is removed only after an unlocked run. While the application stays
            // locked it remains registered, so the next display of the main window tries again.
            if (this.applicationContext.LockState == LockState.Unlocked)
            {
                // Process the login token request
                AuthenticateLoginToken();

                // Unregister the event handler after the login token has been processed
                applicationContext.MainWindowDisplayed -= this.DeferredLoginTokenHandler;
            }
            else
            {
                logger.Info("Applicatioin is locked, exiting");
            }
        }

        /// <summary>
        /// Authenticate the with the login token
        /// </summary>
        private void AuthenticateLoginToken()
        {
            logger.Info("Entered AuthenticateLoginToken");
            try
            {
                // The catch below covers only exceptions thrown by the Run call itself. Code
                // inside the lambda reads this.token when it executes, not when it is queued.
                this.taskRunner.Run(() =>
                {
                    // The token can already be empty here if an earlier run cleared it. In that
                    // case only TokenProcessEnded is raised.
                    if (!String.IsNullOrEmpty(token))
                    {
                        logger.Info("Attempting Codebook Cloud authentication with login token");

                        // Signal processing communication is starting
                        MessageDetails md = new MessageDetails() { Message = Resources.ProcessingCodebookCloudLoginLink };
                        this.eventRaiser.RaiseEvent(this.TokenProcessBeginning, this, md);

                        // Make Codebook Cloud the current synchronization service
                        UserPreferences userPreferences = this.applicationContext.GetApplicationService<UserPreferences>();
                        // Codebook Cloud becomes the sync service before authentication. The
                        // switch stays in place even if authentication then fails.
                        if ((userPreferences is not null) && (userPreferences.GetSyncServiceType() != SyncServiceType.CodebookCloud))
                        {
                            userPreferences.SetSyncServiceType(SyncServiceType.CodebookCloud);
                        }

                        ICodebookCloudClient client = this.applicationContext.GetApplicationService<ICodebookCloudClient>();
                        // A missing client gives a null result, which takes the failure branch
                        // below.
                        OAuthAuthenticationResult result = client?.AuthenticateWithMagicLinkToken(this.token);

                        // Only a Success status leads to the subscription refresh and the sync
                        // request. Any other status, or a null result, raises
                        // TokenAuthenticationFailed.
                        if ((result is not null) && (result.Status == AuthenticationStatus.Authenticated))
                        {
                            // Refresh the subscription status
                            client.GetSubscriptionStatus();

                            // Trigger one-time synchronization
                            ISyncTrigger syncTrigger = this.applicationContext.GetApplicationService<ISyncTrigger>("DirectRequestTrigger");
                            // Nothing() leaves the conflict authority unset for this one-time sync
                            // request.
                            SyncConfiguration syncConfiguration = new SyncConfiguration(SyncOperation.Sync, Maybe<ConflictAuthority>.Nothing());
                            syncTrigger?.RaiseSyncRequest(this, syncConfiguration);
                        }
                        else
                        {
                            logger.Info("Failed to authenticate with token to Codebook Cloud");

                            // Signal authentication failure
                            md = new MessageDetails() { Message = Resources.FailedToAuthenticateWithTokenForCodebookCloud, Details = Resources.FailedToAuthenticateWithTokenForCodebookCloudDescription };
                            this.eventRaiser.RaiseEvent(this.TokenAuthenticationFailed, this, md);
                        }

                        // Clear the token
                        this.token = String.Empty;
                    }
                    else
                    {
                        logger.Info("Codebook Cloud login token is empty, exiting");
                    }

                    // Signal processing communication has ended
                    this.eventRaiser.RaiseEvent(this.TokenProcessEnded, this, new MessageDetails());
                });
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Failure during Codebook Cloud token authentication");
            }
        }
    }
}
