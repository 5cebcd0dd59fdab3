/*
 * Old and new sides of a key change; which side is null decides RefreshKeysResponseItem's type.
 */
using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class UpdatedKeys
    {
        [JsonProperty("old")]
        public PublicKeyMetaData OldKey { get; set; }

        [JsonProperty("new")]
        public PublicKeyResponse NewKey { get; set; }
    }
}
