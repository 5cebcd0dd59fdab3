/*
 * Shape of one downloaded message part as read by Newtonsoft.Json, each property bound to the
 * camelCase name in its attribute; the session key and signature arrive here as strings, unlike
 * the byte arrays held by DownloadMessageFile.
 */
using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class DownloadMessagePayload
    {
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonProperty("receivedAt")]
        public string ReceivedAt { get; set; }

        [JsonProperty("maxCsn")]
        public long MaxCSN { get; set; }

        [JsonProperty("part")]
        public long Part { get; set; }

        [JsonProperty("change")]
        public string Change { get; set; }

        [JsonProperty("sessionKey")]
        public string EncryptedSessionKey { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }

        [JsonProperty("fromId")]
        public string FromId { get; set; }
    }
}
