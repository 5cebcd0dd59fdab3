using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Answer of rest/account_exists_v2.
    /// </summary>
    public class AccountExistsResponse
    {
        [JsonProperty("exists")]
        public bool Exists { get; set; }

        /// <summary>
        /// A pending invitation for this e-mail address, or null.
        /// </summary>
        [JsonProperty("invitation")]
        public InvitationCard Invitation { get; set; }
    }

    /// <summary>
    /// An invitation to join an account, from rest/invitation/{code}.
    /// </summary>
    public class InvitationCard
    {
        [JsonProperty("senderName")]
        public string SenderName { get; set; }

        [JsonProperty("senderEmail")]
        public string SenderEmail { get; set; }

        [JsonProperty("recipientEmail")]
        public string RecipientEmail { get; set; }

        /// <summary>
        /// The invitation code that accepting the invitation sends with the new account.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }
    }
}
