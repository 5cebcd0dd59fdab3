using System;
using NLog;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// The sync trigger for requests made directly by the user or the application (sync now,
    /// the advanced operations, the first sync after setup). Requests pass to the monitor only
    /// while the trigger is started, that is while Codebook Cloud auto sync is on; the monitor
    /// queues them while it is busy or paused.
    /// </summary>
    public class DirectRequestTrigger : ISyncTrigger
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private ISyncTriggerMonitor monitor;
        private bool running;

        public event EventHandler<SyncConfiguration> SyncRequested;

        public void Start() => running = true;

        public void Stop() => running = false;

        public bool Available() => running;

        public void Listen(ISyncTriggerMonitor monitor)
        {
            this.monitor = monitor;
        }

        public void RaiseSyncRequest(object sender, SyncConfiguration configuration)
        {
            if (!running)
            {
                logger.Info($"Sync request from {sender?.GetType().Name} ignored, Codebook Cloud sync is stopped");
                return;
            }

            logger.Debug($"Sync request from {sender?.GetType().Name}, monitor state {monitor?.CurrentState}");
            SyncRequested?.Invoke(sender, configuration);
        }
    }
}
