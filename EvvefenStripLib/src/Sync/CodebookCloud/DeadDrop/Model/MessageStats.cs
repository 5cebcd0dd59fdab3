/*
 * Message part count and total size, read from the partCount and totalSize JSON fields.
 */
using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class MessageStats
    {
        [JsonProperty("partCount")] public long Count { get; set; }
        [JsonProperty("totalSize")] public long TotalSize { get; set; }
    }
}
