/*
 * Handles a login-related token that may arrive while the application is locked. Process stores it
 * through the virtual Token property and drops empty values. It then either runs the subclass's
 * ProcessToken at once or waits for the main window to be displayed. The deferred handler runs
 * ProcessToken only once the application is unlocked, then unsubscribes itself.
 */
using System;
using NLog;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud.Processors
{
    public abstract class DeferredLoginTokenProcessor
    {
        protected readonly IApplicationContext ApplicationContext;
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        protected abstract void ProcessToken();

        protected DeferredLoginTokenProcessor(IApplicationContext applicationContext)
        {
            ApplicationContext = applicationContext;
        }

        /// <summary>
        /// Virtual so a subclass can keep the token elsewhere; the empty check in Process reads it
        /// back through the override.
        /// </summary>
        protected virtual string Token { get; set; }

        public void Process(string tokenValue)
        {
            logger.Debug($"Entered {nameof(Process)}");

            Token = tokenValue;

            if (string.IsNullOrEmpty(Token))
            {
                logger.Debug("Token is empty, exiting");
                return;
            }

            if (ApplicationContext.LockState != LockState.Unlocked)
            {
                logger.Debug("Application locked, invoking RegisterCallbackWhenMainWindowDisplayed");
                RegisterCallbackWhenMainWindowDisplayed();
            }
            else
            {
                logger.Debug("Application unlocked, processing token");
                ProcessToken();
            }
        }

        protected virtual void RegisterCallbackWhenMainWindowDisplayed()
        {
            logger.Debug("Application locked, deferring until unlocked");
            ApplicationContext.MainWindowDisplayed += DeferredLoginTokenHandler;
        }

        /// <summary>
        /// If the window is shown while the application is still locked, the handler stays
        /// subscribed and tries again on the next display; it unsubscribes only after processing.
        /// </summary>
        protected void DeferredLoginTokenHandler(object sender, EventArgs args)
        {
            logger.Info($"Entered {nameof(DeferredLoginTokenHandler)}");

            if (ApplicationContext.LockState != LockState.Unlocked)
            {
                logger.Info("Applicatioin is locked, exiting");
                return;
            }

            ProcessToken();
            ApplicationContext.MainWindowDisplayed -= DeferredLoginTokenHandler;
        }
    }
}
