/*
 * Reports which sync operation ran and through which service type.
 */
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync
{
    public interface ISessionSyncInformation
    {
        SyncOperation SyncOperation { get; }
        SyncServiceType SyncServiceType { get; }
    }
}
