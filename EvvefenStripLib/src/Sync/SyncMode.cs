/*
 * Sync (0, the default), or overwrite the remote or the local copy.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Sync
{
    public enum SyncMode
    {
        Sync,
        OverwriteRemote,
        OverwriteLocal
    }
}
