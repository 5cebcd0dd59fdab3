using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Body of a successful oauth2/token or rest/new_device_access_token response. ExpiresIn is in
    /// seconds.
    /// </summary>
    public class OAuthTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("expires_in")]
        public double ExpiresIn { get; set; }

        [JsonProperty("authorization_id")]
        public string AuthorizationId { get; set; }
    }

    /// <summary>
    /// OAuth error body; only the description is shown.
    /// </summary>
    public class OAuthError
    {
        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
    }

    /// <summary>
    /// The identity of the signed-in account.
    /// </summary>
    public class IdToken
    {
        public string EmailAddress { get; set; }
    }

    /// <summary>
    /// Claims about the signed-in account, each a name and a value such as ("email_address", ...).
    /// </summary>
    public class IdentityTokenClaims
    {
        public IList<Tuple<string, string>> Claims { get; set; } = new List<Tuple<string, string>>();
    }
}
