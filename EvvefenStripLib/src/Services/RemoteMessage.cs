namespace Evvefen.StripLib.Services
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Contains metadata for a message sent from a remote host
    /// </summary>
    public class RemoteMessage
    {
        /// <summary>
        /// Gets or sets message title (key is language code, value is message title in language)
        /// </summary>
        [JsonProperty("title")]
        public Dictionary<string, string> Title { get; set; }

        /// <summary>
        /// Gets or sets message body text (key is language code, value is message body text in language)
        /// </summary>
        [JsonProperty("message")]
        public Dictionary<string, string> Message { get; set; }

        /// <summary>
        /// Gets or sets URL to open when clicked / tapped
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets publish date in ticks
        /// </summary>
        [JsonProperty("date")]
        public long PublishDate { get; set; }

        /// <summary>
        /// Gets or sets platforms to which message applies
        /// </summary>
        [JsonProperty("platforms")]
        public List<string> Platforms { get; set; }
    }
}
