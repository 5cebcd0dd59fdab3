/*
 * Implements IProgressReporter with four methods that do nothing, discarding progress, connect,
 * begin-sync and completion notifications.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync
{
  public class NopProgressReporter : IProgressReporter
  {
    public void RaiseProgressUpdate(int percent, string message)
    {
      // no-op
    }

    public void RaiseComplete(SyncResult result, ISessionSyncInformation syncInformation)
    {
      // no-op
    }

    public void RaiseConnect()
    {
      // no-op
    }

    public void RaiseBeginSync()
    {
      // no-op
    }
  }
}
