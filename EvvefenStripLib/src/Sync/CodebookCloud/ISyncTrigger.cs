/*
 * A startable source of sync requests that raises SyncRequested and links to a monitor through
 * Listen.
 */
using System;
using Castle.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud;

public interface ISyncTrigger : IStartable
{
    void RaiseSyncRequest(object sender, SyncConfiguration configuration);

    event EventHandler<SyncConfiguration> SyncRequested;

    void Listen(ISyncTriggerMonitor monitor);

    bool Available();
}
