/*
 * Maps each SyncOperation to a fixed, non-localized name and to a one-letter code for stats.
 * Values outside the four handled cases map to an empty string in both methods.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync
{
  public static class SyncOperationExtensions
  {
    public static string ToNonLocalizedString(this SyncOperation operation)
    {
      switch (operation)
      {
      case SyncOperation.Sync:
        return "Sync";
      case SyncOperation.Overwrite:
        return "Overwrite";
      case SyncOperation.Restore:
        return "Restore";
      case SyncOperation.Merge:
        return "Merge";
      default:
        return string.Empty;
      }
    }

    /// <summary>
    /// Each code is the lower-case initial of the name returned by ToNonLocalizedString.
    /// </summary>
    public static string GetOperationNameForStat(this SyncOperation operation)
    {
      switch (operation)
      {
      case SyncOperation.Sync:
        return "s";
      case SyncOperation.Overwrite:
        return "o";
      case SyncOperation.Restore:
        return "r";
      case SyncOperation.Merge:
        return "m";
      default:
        return string.Empty;
      }
    }
  }
}
