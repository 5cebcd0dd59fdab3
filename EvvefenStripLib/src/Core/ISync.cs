/*
 * Contract for sync lifecycle events. SyncBeginning and SyncEnded have Raise methods, while
 * SyncTerminated has none here.
 */
using System;
using Evvefen.StripLib.Sync;

namespace Evvefen.StripLib.Core
{
    public interface ISync
    {

        event EventHandler<EventArgs> SyncBeginning;
        event EventHandler<EventArgs> SyncEnded;
        event EventHandler<EventArgs> SyncTerminated;

        void RaiseSyncBeginning();
        void RaiseSyncEnded();
    }
}
