/*
 * Total count of received shared entries together with one shared entry id.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class SharedEntryDetails
    {
        public long TotalEntriesReceived { get; set; }
        public string SharedEntryId { get; set; }
    }
}
