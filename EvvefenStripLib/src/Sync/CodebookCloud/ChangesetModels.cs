using System;
using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// A changeset downloaded from Codebook Cloud into a local file.
    /// </summary>
    public class ChangesetFile
    {
        public string FilenamePath { get; set; }
        public long MaxCSN { get; set; }
        public string Client { get; set; }
        public bool IsOverwrite { get; set; }
        /// <summary>
        /// The changeset was sent as the consolidation after a server-side database refresh.
        /// </summary>
        public bool IsConsolidation { get; set; }
        /// <summary>
        /// When the server received the changeset, in UTC.
        /// </summary>
        public DateTime ReceivedAt { get; set; }
    }

    /// <summary>
    /// One part of a changeset from storage/codebook/nextChangeset; Change is base64.
    /// </summary>
    public class ChangesetPayload
    {
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonProperty("receivedAt")]
        public string ReceivedAt { get; set; }

        [JsonProperty("maxCsn")]
        public long MaxCSN { get; set; }

        [JsonProperty("part")]
        public long? Part { get; set; }

        [JsonProperty("change")]
        public string Change { get; set; }

        [JsonProperty("clientId")]
        public string Client { get; set; }

        [JsonProperty("isOverwrite")]
        public bool IsOverwrite { get; set; }

        [JsonProperty("isConsolidated")]
        public bool IsConsolidation { get; set; }
    }

    /// <summary>
    /// Size of the pending download from storage/codebook/partCount.
    /// </summary>
    public class ChangesetStats
    {
        [JsonProperty("partCount")]
        public long PartCount { get; set; }

        [JsonProperty("totalSize")]
        public long TotalSize { get; set; }
    }
}
