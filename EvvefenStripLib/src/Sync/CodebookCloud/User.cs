using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// The signed-in Codebook Cloud account, as returned by /profile and kept in the user settings.
    /// </summary>
    public class User
    {
        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
