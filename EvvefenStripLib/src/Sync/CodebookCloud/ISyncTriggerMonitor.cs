/*
 * A startable gate that triggers register with. InitiateSync fits EventHandler<SyncConfiguration>,
 * while CurrentState and SyncTriggerStateChanged report whether it will respond.
 */
using System;
using Castle.Core;
using Evvefen.StripLib.Sync.CodebookCloud.Monitors;

namespace Evvefen.StripLib.Sync.CodebookCloud;

public interface ISyncTriggerMonitor : IStartable
{
    void InitiateSync(object sender, SyncConfiguration configuration);

    void RegisterTrigger(ISyncTrigger trigger);

    void ResetToAvailable();

    void Disable();

    void EnableIfAllowed();

    event EventHandler<SyncTriggerState> SyncTriggerStateChanged;

    SyncTriggerMonitorState CurrentState { get; }
}
