// Stands in for Dropbox.Api.DropboxOAuth2Helper and its types (Dropbox.Api package). Sign-in is not
// rebuilt: the authorize URI approves at once by pointing straight at the redirect URI with a
// one-time code, and the code flow issues tokens locally without a browser or a server.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Dropbox.Api
{
    public enum OAuthResponseType
    {
        Token,
        Code
    }

    public enum TokenAccessType
    {
        Legacy,
        Online,
        Offline
    }

    public class OAuth2Response
    {
        internal OAuth2Response(string accessToken, string refreshToken, string uid, DateTime? expiresAt)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            Uid = uid;
            ExpiresAt = expiresAt;
        }

        public string AccessToken { get; }
        public string RefreshToken { get; }
        public string Uid { get; }
        public DateTime? ExpiresAt { get; }
    }

    public class OAuth2Exception : Exception
    {
        public OAuth2Exception(string message) : base(message)
        {
        }
    }

    public static class DropboxOAuth2Helper
    {
        private static readonly ConcurrentDictionary<string, string> issuedCodes = new ConcurrentDictionary<string, string>();

        public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, string redirectUri, string state = null, TokenAccessType tokenAccessType = TokenAccessType.Legacy)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException(nameof(clientId));
            }

            var code = NewToken();
            issuedCodes[code] = clientId;
            var separator = redirectUri.Contains('?') ? "&" : "?";
            return new Uri($"{redirectUri}{separator}code={code}&state={Uri.EscapeDataString(state ?? string.Empty)}");
        }

        /// <summary>
        /// A code is good once and only for the app it was issued to.
        /// </summary>
        public static Task<OAuth2Response> ProcessCodeFlowAsync(string code, string appKey, string appSecret = null, string redirectUri = null)
        {
            if (string.IsNullOrEmpty(code) || !issuedCodes.TryRemove(code, out var clientId) || clientId != appKey)
            {
                throw new OAuth2Exception("invalid_grant");
            }

            return Task.FromResult(new OAuth2Response(NewToken(), NewToken(), StandIn.AccountEmail, DateTime.UtcNow.AddHours(4)));
        }

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }
}
