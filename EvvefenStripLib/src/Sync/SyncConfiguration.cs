/*
 * Mutable sync settings: the operation, an optional conflict authority, and whether and when the
 * remote database was restored. The parameterless constructor gives a plain Sync with no conflict
 * authority.
 */
using System;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync
{
  public class SyncConfiguration : ISyncConfiguration
  {
    public SyncOperation SyncOperation { get; set; }
    public Maybe<ConflictAuthority> ConflictAuthority { get; set; }
    public bool RemoteDatabaseRestored { get; set; }
    public DateTime? ServerRestoredAtUtcTimestamp { get; set; }

    public SyncConfiguration() : this(SyncOperation.Sync, Maybe<ConflictAuthority>.Nothing())
    {
    }

    public SyncConfiguration(SyncOperation operation, Maybe<ConflictAuthority> conflictAuthority)
    {
      SyncOperation = operation;
      ConflictAuthority = conflictAuthority;
    }
  }
}
