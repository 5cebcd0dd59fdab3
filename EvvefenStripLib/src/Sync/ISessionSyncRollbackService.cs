/*
 * Creates a backup, restores it through Rollback, or discards it.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync;

namespace Evvefen.StripLib.Sync
{
    public interface ISessionSyncRollbackService
    {
        Either<Error, Unit> CreateBackup();
        Either<Error, Unit> Rollback();
        void DiscardBackup();
    }
}
