/*
 * Keeps the Google APIs client library's OAuth data in the user preferences, storing each value as
 * JSON under a key built from a fixed prefix so that every entry can be removed in one call.
 * Stores, deletes and reads run synchronously and hand back tasks that are already finished. If a
 * read finds nothing stored, any separately kept Drive access token, refresh token and account
 * setting are set to empty strings. IsPresent reads the "user" entry as a TokenResponse and
 * reports whether its access token is non-empty.
 */
using NLog;
using System;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Json;
using Google.Apis.Util.Store;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync.Cloud;

namespace Evvefen.StripLib.Sync.GoogleDrive
{
    public class GoogleDriveAuthenticationDataStore : IDataStore, ICloudStorageCredentials
    {
        /// <summary>
        /// One finished task shared by the non-generic async methods, since their work is done
        /// before they return.
        /// </summary>
        private static readonly Task CompletedTask = Task.FromResult(0);
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly UserPreferences preferences;
        private const string keyPrefix = "google-drive-sync-prefix";

        public GoogleDriveAuthenticationDataStore(UserPreferences preferences)
            => this.preferences = preferences;

        public Task StoreAsync<T>(string key, T value)
        {
            // The write happens inside the callback passed to Save, and the callback's own
            // argument is ignored.
            preferences.Save(_ =>
            {
                var storedKey = GenerateStoredKey(key);
                preferences.SetValue(storedKey, Serialize(value));
            });

            return CompletedTask;
        }

        public Task DeleteAsync<T>(string key)
        {
            preferences.Delete(GenerateStoredKey(key));
            return CompletedTask;
        }

        public void Clear() => ClearAsync().GetAwaiter().GetResult();

        public Task<T> GetAsync<T>(string key)
        {
            var s = new TaskCompletionSource<T>();
            var value = preferences.GetValue(GenerateStoredKey(key));
            // Nothing is stored under this key, so any Drive tokens and account kept in their own
            // settings are blanked rather than left behind.
            if (string.IsNullOrEmpty(value))
            {
                var accessToken = preferences.GetGoogleDriveAccessToken();
                var refreshToken = preferences.GetGoogleDriveRefreshToken();
                if (!string.IsNullOrEmpty(accessToken) || !string.IsNullOrEmpty(refreshToken))
                {
                    preferences.SetGoogleDriveAccessToken(string.Empty);
                    preferences.SetGoogleDriveRefreshToken(string.Empty);
                    preferences.SetGoogleDriveAccount(string.Empty);
                }
            }

            s.SetResult(Deserialize<T>(value));
            return s.Task;
        }

        public Task ClearAsync()
        {
            var numberOfRecordsDeleted = preferences.DeleteAllByPrefix(keyPrefix);
            logger.Debug($"Deleted {numberOfRecordsDeleted} record(s)");
            return CompletedTask;
        }

        private string Serialize<T>(T value) => NewtonsoftJsonSerializer.Instance.Serialize(value);

        private T Deserialize<T>(string value) => NewtonsoftJsonSerializer.Instance.Deserialize<T>(value);

        /// <summary>
        /// For example, the key "user" becomes "google-drive-sync-prefix-user", which ClearAsync
        /// matches by its prefix.
        /// </summary>
        private string GenerateStoredKey(string key) => string.Format(keyPrefix + "-" + key);

        public bool IsPresent()
        {
            try
            {
                var task = GetAsync<TokenResponse>("user");
                // Result does not wait here, because GetAsync returns a task that is already
                // complete.
                var value = task?.Result;
                var present = !string.IsNullOrEmpty(value?.AccessToken);
                return present;
            }
            catch (Exception ex)
            {
                // Any failure while reading or deserializing is logged and reported as no
                // credentials.
                logger.Error(ex, "Failed to retrieve credentials from store");
            }

            return false;
        }
    }
}
