/*
 * Carries two counts for an entry: its fields and its attachments.
 */
namespace Evvefen.StripLib.Model
{
    public class EntryStats
    {
        public int FieldCount { get; set; }
        public int AttachmentCount { get; set; }
    }
}
