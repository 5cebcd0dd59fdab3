// Stands in for the browser sign-in that GoogleWebAuthorizationBroker (Google.Apis.Auth) runs against
// Google's servers. Sign-in is not rebuilt: a token kept in the data store is reused, otherwise
// one is issued at once, without a browser, and stored. Not part of the real SDK.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace Google.Apis.Drive.v3
{
    public static class DriveAuthorizationBroker
    {
        public static async Task<UserCredential> AuthorizeAsync(ClientSecrets clientSecrets, IEnumerable<string> scopes, string user, CancellationToken taskCancellationToken, IDataStore dataStore)
        {
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = clientSecrets,
                Scopes = scopes,
                DataStore = dataStore
            });

            var token = await dataStore.GetAsync<TokenResponse>(user);
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
            {
                taskCancellationToken.ThrowIfCancellationRequested();
                token = new TokenResponse
                {
                    AccessToken = NewToken(),
                    RefreshToken = NewToken(),
                    TokenType = "Bearer",
                    ExpiresInSeconds = 3600,
                    Scope = string.Join(" ", scopes),
                    IssuedUtc = DateTime.UtcNow
                };
                await dataStore.StoreAsync(user, token);
            }

            return new UserCredential(flow, user, token);
        }

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }
}
