/*
 * A startable server watcher that reports a fetched high water mark response, a revoked client or
 * an unreachable server.
 */
using System;
using Castle.Core;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud.Monitors;

public interface IRemoteServerMonitor : IStartable
{
    event EventHandler<Response<HighWaterMarkStatus>> RemoteHighWaterMarkAvailable;

    event EventHandler<HttpError> RemoteServerRevokedClient;

    event EventHandler<EventArgs> RemoteServerUnavailable;
}
