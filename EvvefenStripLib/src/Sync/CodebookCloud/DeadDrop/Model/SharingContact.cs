/*
 * Sharing contact between a sender key and a receiver key; the JSON "state" binds to Approval, and
 * "updatedAt" is read as a long.
 */
using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class SharingContact
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("senderUserKeyId")]
        public string SenderUserKeyId { get; set; }

        [JsonProperty("receiverUserKeyId")]
        public string ReceiverUserKeyId { get; set; }

        [JsonProperty("state")]
        public ContactApproval Approval { get; set; }

        [JsonProperty("createdAt")]
        public string CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public long UpdatedAtMs { get; set; }
    }
}
