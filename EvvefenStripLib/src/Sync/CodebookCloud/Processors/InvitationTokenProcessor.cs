/*
 * Defers an invitation code like any login token, but keeps it in the application context's
 * InvitationCode and passes it on by raising InvitationRequestReceived. Once the context reports
 * InvitationRequestProcessed, later codes are ignored.
 */
using NLog;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud.Processors
{
    public class InvitationTokenProcessor: DeferredLoginTokenProcessor
    {
        private bool alreadyProcessed = false;

        public InvitationTokenProcessor(IApplicationContext applicationContext) : base(applicationContext)
        {
            applicationContext.InvitationRequestProcessed += (s, e) => { alreadyProcessed = true; };
        }

        protected override string Token
        {
            get => ApplicationContext.InvitationCode; 
            set => ApplicationContext.InvitationCode = value;
        }

        protected override void RegisterCallbackWhenMainWindowDisplayed()
        {
            // With no database, a code received while locked stays stored in InvitationCode but no
            // deferred handler is registered.
            if (ApplicationContext.DatabaseExists)
            {
                base.RegisterCallbackWhenMainWindowDisplayed();
            }
        }

        protected override void ProcessToken()
        {
            if (alreadyProcessed)
            {
                logger.Debug($"Already processed invitation code {Token}, exiting");
                return;
            }

            logger.Debug($"Processing invitation code {Token}");
            ApplicationContext.RaiseInvitationRequestReceived(Token);
        }
    }
}
