namespace Evvefen.StripLib.Model
{
    /// <summary>
    /// Position of one changeset_queue row: its rowid, the changeset number it belongs to and its
    /// chunk index within that changeset.
    /// </summary>
    public class ChangesetQueueItem
    {
        public long RowId { get; set; }
        public int Csn { get; set; }
        public int ChunkIndex { get; set; }
    }
}
