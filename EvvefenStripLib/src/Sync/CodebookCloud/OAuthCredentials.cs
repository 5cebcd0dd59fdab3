using System;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Tokens of a Codebook Cloud sign-in. ExpiresOn is local time.
    /// </summary>
    public class OAuthCredentials : IEquatable<OAuthCredentials>
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string AuthorizationId { get; set; }
        public DateTime ExpiresOn { get; set; }

        /// <summary>
        /// A new empty instance on every read, because callers fill the returned object in place.
        /// </summary>
        public static OAuthCredentials UnAuthenticated => new OAuthCredentials { ExpiresOn = DateTime.MinValue };

        /// <summary>
        /// An access token is enough to call the server; an expired one is refreshed with the
        /// refresh token.
        /// </summary>
        public bool Authenticated()
        {
            return !string.IsNullOrEmpty(AccessToken);
        }

        public bool IsExpired()
        {
            return DateTime.Now >= ExpiresOn;
        }

        public bool Equals(OAuthCredentials other)
        {
            return other != null &&
                   (AccessToken ?? string.Empty) == (other.AccessToken ?? string.Empty) &&
                   (RefreshToken ?? string.Empty) == (other.RefreshToken ?? string.Empty) &&
                   (AuthorizationId ?? string.Empty) == (other.AuthorizationId ?? string.Empty) &&
                   ExpiresOn == other.ExpiresOn;
        }

        public override bool Equals(object obj) => Equals(obj as OAuthCredentials);

        public override int GetHashCode() => HashCode.Combine(AccessToken ?? string.Empty, RefreshToken ?? string.Empty, AuthorizationId ?? string.Empty, ExpiresOn);
    }
}
