/*
 * Sync settings: operation, an optional conflict authority held in Maybe, whether the remote
 * database was restored, and an optional UTC restore time.
 */
using System;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync;

namespace Evvefen.StripLib.Sync
{
    public interface ISyncConfiguration
    {
        SyncOperation SyncOperation { get; set; }
        Maybe<ConflictAuthority> ConflictAuthority { get; set; }
        bool RemoteDatabaseRestored { get; set; }
        DateTime? ServerRestoredAtUtcTimestamp { get; set; }
    }
}
