/*
 * Signs the user in to Codebook Cloud with a magic-link token on a background task, reporting
 * progress through events raised by eventRaiser. The task switches the selected sync service to
 * Codebook Cloud if needed, then authenticates. On success it fetches the subscription status and
 * asks the trigger registered as DirectRequestTrigger for a sync.
 */
using System;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Settings;

namespace Evvefen.StripLib.Sync.CodebookCloud.Processors
{
    public class MagicLinkAuthenticationTokenProcessor: DeferredLoginTokenProcessor
    {
        private readonly TaskRunner taskRunner;
        private readonly EventRaiser eventRaiser;

        public MagicLinkAuthenticationTokenProcessor(IApplicationContext applicationContext, TaskRunner taskRunner, EventRaiser eventRaiser) 
            : base(applicationContext)
        {
            this.taskRunner = taskRunner;
            this.eventRaiser = eventRaiser;
        }

        /// <summary>
        /// TokenProcessEnded is raised after every run of the task, even when the token is empty or
        /// authentication throws, so listeners can always close out. TokenProcessBeginning is
        /// raised only for a non-empty token.
        /// </summary>
        public event EventHandler<MessageDetails> TokenProcessBeginning;
        public event EventHandler<MessageDetails> TokenProcessEnded;
        public event EventHandler<MessageDetails> TokenAuthenticationFailed;

        protected override void ProcessToken()
        {
            logger.Info($"Entered {nameof(ProcessToken)}");

            try
            {
                // The try only covers scheduling the task; exceptions thrown inside the task body
                // are caught within the task.
                taskRunner.Run(() => 
                {
                    try
                    {
                    // Checked again because the task reads Token when it runs, not when it was
                    // scheduled.
                    if (!string.IsNullOrEmpty(Token))
                    {
                        logger.Info("Attempting Codebook Cloud authentication with login token");

                        var messageDetails = new MessageDetails
                        {
                            Message = Properties.Resources.ProcessingCodebookCloudLoginLink
                        };
                        eventRaiser.RaiseEvent(TokenProcessBeginning, this, messageDetails);

                        var userPreferences = ApplicationContext.GetApplicationService<UserPreferences>();

                        // The service is switched before authenticating, so the preference points
                        // at Codebook Cloud even if authentication fails.
                        if ((userPreferences != null) && (userPreferences.GetSyncServiceType() != SyncServiceType.CodebookCloud))
                        {
                            userPreferences.SetSyncServiceType(SyncServiceType.CodebookCloud);
                        }

                        // Authorize with the magic link token
                        var codebookCloudClient = ApplicationContext.GetApplicationService<ICodebookCloudClient>();
                        var result = codebookCloudClient?.AuthenticateWithMagicLinkToken(Token);
                        // A null client or null result is handled like a failed authentication and
                        // raises TokenAuthenticationFailed.
                        if ((result != null) && (result.Status == AuthenticationStatus.Authenticated))
                        {
                            codebookCloudClient.GetSubscriptionStatus();
                            // A Sync operation with no conflict authority is requested; if the
                            // DirectRequestTrigger lookup returns null, no sync is requested.
                            var syncTrigger = ApplicationContext.GetApplicationService<ISyncTrigger>("DirectRequestTrigger");
                            var config = new SyncConfiguration(SyncOperation.Sync, Maybe<ConflictAuthority>.Nothing());
                            syncTrigger?.RaiseSyncRequest(this, config);
                        }
                        else
                        {
                            logger.Info("Failed to authenticate with token to Codebook Cloud");
                            messageDetails = new MessageDetails
                            {
                                Message = Evvefen.StripLib.Properties.Resources.FailedToAuthenticateWithTokenForCodebookCloud,
                                Details = Evvefen.StripLib.Properties.Resources.FailedToAuthenticateWithTokenForCodebookCloudDescription,
                            };
                            eventRaiser.RaiseEvent(TokenAuthenticationFailed, this, messageDetails);
                        }

                        // Cleared after either outcome so a later run cannot reuse the token.
                        Token = string.Empty;
                    }
                    else
                    {
                        logger.Info("Codebook Cloud login token is empty, exiting");
                    }

                    }
                    catch (Exception exception)
                    {
                        // Exceptions inside the task are logged here and are still followed by
                        // TokenProcessEnded.
                        logger.Error(exception, "Failure during Codebook Cloud token authentication");
                    }
                    finally
                    {
                    eventRaiser.RaiseEvent(TokenProcessEnded, this, new MessageDetails());
                    }
                });
                
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Failure during Codebook Cloud token authentication");
            }
        }
    }
}
