/*
 * Raises sync progress as a percentage with a message, plus connect, begin-sync and completion
 * notifications carrying result and session information.
 */
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync
{
    public interface IProgressReporter
    {
        void RaiseProgressUpdate(int percent, string message);
        void RaiseComplete(SyncResult result, ISessionSyncInformation syncInformation);
        void RaiseConnect();
        void RaiseBeginSync();
    }
}
