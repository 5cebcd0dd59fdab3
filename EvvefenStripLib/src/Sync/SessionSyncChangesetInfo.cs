/*
 * Immutable description of a changeset file: its name, its size, its remote CSN and an optional
 * alias.
 */
namespace Evvefen.StripLib.Sync
{
  public class SessionSyncChangesetInfo
  {
    public string ChangesetFileName { get; private set; }
    public long ChangesetFileSize { get; private set; }
    public long RemoteCSN { get; private set; }
    public string Alias { get; private set; }
    /// <summary>
    /// Yields "." only when Alias is non-empty, so alias plus separator collapses to nothing when
    /// there is no alias.
    /// </summary>
    public string AliasSeparator => string.IsNullOrEmpty(Alias) ? string.Empty : ".";

    public SessionSyncChangesetInfo(string changesetFileName, long changesetFileSize, long remoteCSN, string alias)
    {
      ChangesetFileName = changesetFileName;
      ChangesetFileSize = changesetFileSize;
      RemoteCSN = remoteCSN;
      Alias = alias;
    }
  }
}
