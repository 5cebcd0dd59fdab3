/*
 * Starts and stops the Codebook Cloud sync components to match the chosen sync service, the
 * auto-sync setting and the lock state. Those components are the sync trigger monitor, the remote
 * server monitor and every registered sync trigger. Start subscribes to four application events
 * and Stop removes them. Every handler but the locking one ends in the same decision: start the
 * components when Codebook Cloud is selected and auto-sync is enabled, and stop them otherwise.
 * Locking always stops them, and unlocking re-reads the sync service from user preferences.
 */
using System;
using System.Collections.Generic;
using Castle.Core;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.StripLib.Sync.CodebookCloud.Monitors
{
    public class SyncServiceChangeMonitor: IStartable
    {
        private readonly IApplicationContext applicationContext;

        public SyncServiceChangeMonitor(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
        }

        public void Start()
        {
            applicationContext.SyncServiceChanged += ApplicationContextOnSyncServiceChanged;
            applicationContext.CodebookCloudAutoSyncToggled += CodebookCloudAutoSyncToggled;
            applicationContext.ApplicationLocking += ApplicationLocked;
            applicationContext.ApplicationUnlocking += ApplicationUnlocked;
        }

        public void Stop()
        {
            applicationContext.SyncServiceChanged -= ApplicationContextOnSyncServiceChanged;
            applicationContext.CodebookCloudAutoSyncToggled -= CodebookCloudAutoSyncToggled;
            applicationContext.ApplicationLocking -= ApplicationLocked;
            applicationContext.ApplicationUnlocking -= ApplicationUnlocked;
        }

        /// <summary>
        /// The toggled value is not used; the decision reads CodebookCloudAutoSyncEnabled from the
        /// context instead. While locked nothing happens, so components stay stopped until
        /// unlocking re-evaluates.
        /// </summary>
        private void CodebookCloudAutoSyncToggled(object sender, bool value)
        {
            if (applicationContext.LockState == LockState.Unlocked)
            {
                var userPreferences = applicationContext.GetApplicationService<UserPreferences>();
                ApplicationContextOnSyncServiceChanged(this, userPreferences.GetSyncServiceType());
            }
        }

        private void ApplicationLocked(object sender, EventArgs e)
        {
            Stop(GetSyncServiceComponents());
        }

        private void ApplicationUnlocked(object sender, EventArgs e)
        {
            var userPreferences = applicationContext.GetApplicationService<UserPreferences>();
            ApplicationContextOnSyncServiceChanged(this, userPreferences.GetSyncServiceType());
        }

        /// <summary>
        /// Components may already be in the requested state, so each must tolerate repeated Start
        /// or Stop calls, as RemoteServerMonitor does with its running flag.
        /// </summary>
        private void ApplicationContextOnSyncServiceChanged(object sender, SyncServiceType syncServiceType)
        {
            var syncServiceComponents = GetSyncServiceComponents();

            if (syncServiceType != SyncServiceType.CodebookCloud)
            {
                Stop(syncServiceComponents);
                return;
            }

            if (applicationContext.CodebookCloudAutoSyncEnabled)
            {
                Start(syncServiceComponents);
            }
            else
            {
                Stop(syncServiceComponents);
            }
        }

        private void Start(List<IStartable> components)
        {
            foreach (var component in components)
            {
                // Null entries, such as a service lookup that returned null, are skipped.
                component?.Start();
            }
        }

        private void Stop(List<IStartable> components)
        {
            foreach (var component in components)
            {
                component?.Stop();
            }
        }

        /// <summary>
        /// The list is looked up again on every call rather than cached.
        /// </summary>
        private List<IStartable> GetSyncServiceComponents()
        {
            var components = new List<IStartable>
            {
                (IStartable)applicationContext.GetApplicationService<ISyncTriggerMonitor>(),
                (IStartable)applicationContext.GetApplicationService<IRemoteServerMonitor>()
            };

            components.AddRange((IEnumerable<IStartable>)applicationContext.GetAllApplicationServices<ISyncTrigger>());
            return components;
        }
    }
}
