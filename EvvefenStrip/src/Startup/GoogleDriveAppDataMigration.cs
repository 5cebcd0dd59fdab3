using System;
using Google.Apis.Auth.OAuth2.Responses;
using NLog;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync.GoogleDrive;

namespace Evvefen.Strip.Startup
{
    /// <summary>
    /// Moves Google Drive tokens kept in the older separate preference fields into the
    /// authentication data store's "user" record, which the Drive client reads, so an existing
    /// Drive link survives the change of storage. Runs once per user; the registry remembers it.
    /// </summary>
    public class GoogleDriveAppDataMigration : IStartupOperation
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string MigratedKey = "google-drive-app-data-migrated";
        private const string UserKey = "user";

        private readonly IRegistryRepository registry;
        private readonly GoogleDriveAuthenticationDataStore dataStore;
        private readonly UserPreferences preferences;

        public GoogleDriveAppDataMigration(IRegistryRepository registry, GoogleDriveAuthenticationDataStore dataStore, UserPreferences preferences)
        {
            this.registry = registry;
            this.dataStore = dataStore;
            this.preferences = preferences;
        }

        public void Run()
        {
            if (registry.GetValue(MigratedKey, false))
            {
                return;
            }

            var accessToken = preferences.GetGoogleDriveAccessToken();
            var refreshToken = preferences.GetGoogleDriveRefreshToken();
            // Before the first run the store has no record yet, so nothing newer is overwritten.
            // Its own lookup is not used here: with no record it blanks the old fields.
            if (!string.IsNullOrEmpty(accessToken) || !string.IsNullOrEmpty(refreshToken))
            {
                dataStore.StoreAsync(UserKey, new TokenResponse
                {
                    AccessToken = accessToken,
                    RefreshToken = refreshToken,
                    IssuedUtc = DateTime.UtcNow
                }).GetAwaiter().GetResult();
                logger.Info("Google Drive tokens moved to the authentication data store");
            }

            registry.SetValue(MigratedKey, true);
        }
    }
}
