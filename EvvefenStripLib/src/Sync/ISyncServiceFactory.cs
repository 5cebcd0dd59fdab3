/*
 * Builds a sync service for a service type and configuration, given a builder for the sync-key
 * capture prompt.
 */
using System;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync;

namespace Evvefen.StripLib.Sync
{
    public interface ISyncServiceFactory
    {
        ISyncService CreateSyncService(SyncServiceType syncServiceType,
            SyncConfiguration syncConfiguration,
            Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder);
    }
}
