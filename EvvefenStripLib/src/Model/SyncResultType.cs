/*
 * Outcome of a sync: success, error or cancellation, with Success as default 0.
 */
namespace Evvefen.StripLib.Model
{

    public enum SyncResultType
    {
        Success,
        Error,
        Cancel
    }
}
