/*
 * Outcome of a sync held in readonly fields: a result type plus an optional error message, which
 * the one-argument constructor leaves empty through Maybe.Nothing.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Model
{
    public class SyncResult
    {
        public SyncResult(SyncResultType type) : this(type, Maybe<string>.Nothing())
        { }

        public SyncResult(SyncResultType type, Maybe<string> errorMessage)
        {
            SyncResultType = type;
            ErrorMessage = errorMessage;
        }

        public readonly SyncResultType SyncResultType;
        public readonly Maybe<string> ErrorMessage;
    }
}
