/*
 * Which side wins a sync conflict; numbering starts at 1, so 0 is unnamed.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync
{
    public enum ConflictAuthority
    {
        Local = 1,
        Remote = 2
    }
}
