/*
 * Server-side metadata for a key without the key text; it is the type of the old side of
 * UpdatedKeys.
 */
using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class PublicKeyMetaData
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("firstName")] public string FirstName { get; set; }
        [JsonProperty("lastName")] public string LastName { get; set; }
        [JsonProperty("status")] public Status Status { get; set; }
        [JsonProperty("refreshedAtMs")] public long RefreshedAtMs { get; set; }
    }
}
