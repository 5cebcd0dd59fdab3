/*
 * Holds the user's preferences and splits them between two stores. Some go through the injected
 * registry repository. The rest are name/value text rows in the user-settings SQLite database,
 * reached through a UserSettingsRepository built on the application's connection and clock. Each
 * database value is kept as a string, so each typed getter asks the repository for its row with a
 * default already written in the text format its setter uses, then parses the result. Database
 * writes hand the repository the transaction last recorded by Save, and the private setters log
 * failures at Info level instead of rethrowing them.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using Newtonsoft.Json;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.Cloud;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.StripLib.Settings
{
    /// <summary>
    /// Implements IOAuthCredentialStore on top of the same storage used for every other preference.
    /// </summary>
    public class UserPreferences : IOAuthCredentialStore
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext application;
        /// <summary>
        /// Shared with settingsRepository, so the transactions Save begins on it belong to the same
        /// database the repository writes to.
        /// </summary>
        private readonly ISQLiteConnection connection;

        /// <summary>
        /// Fallbacks used by GetHotKey1 to GetHotKey3 when the registry has no entry; the registry
        /// holds each key as the Key enum's integer value.
        /// </summary>
        public const Key DefaultHotKey1 = Key.LeftShift;
        public const Key DefaultHotKey2 = Key.LeftCtrl;
        public const Key DefaultHotKey3 = Key.Oem5;

        private readonly UserSettingsRepository settingsRepository;
        private readonly IRegistryRepository registryRepository;
        /// <summary>
        /// Save assigns this and nothing clears it afterwards. Every private setter passes it to
        /// the repository, so writes made outside Save still receive the last recorded transaction,
        /// or null if Save has never run.
        /// </summary>
        private ISQLiteTransaction currentTransaction = null;
        private const bool DefaultAutoUpdateCheck = true;
        private const bool DefaultPromptedToEnableStats = false;

        /// <summary>
        /// Setting name shared by the four sync-key backup reminder methods below.
        /// </summary>
        private string SyncKeyBackupReminderToken = "sync-key-backup-reminder";

        public UserPreferences(IApplicationContext application, IRegistryRepository registryRepository)
        {
            this.application = application;
            this.connection = this.application.UserSettingsConnection.DatabaseConnection;
            // The repository is built on the same connection and clock as this class, so its reads
            // and writes see the rows that Save's transactions touch.
            this.settingsRepository = new UserSettingsRepository(this.connection, this.application.Clock);
            this.registryRepository = registryRepository;
        }

        /// <summary>
        /// Runs action inside a DEFERRED transaction through connection.PerformInTransaction. The
        /// factory lambda stores the transaction it begins in currentTransaction before returning
        /// it, and that is how setters called inside action receive it.
        /// </summary>
        public void Save(Action<ISQLiteTransaction> action)
        {
            this.connection.PerformInTransaction(mode =>
            {
                var transaction = this.connection.BeginTransaction(mode);
                this.currentTransaction = transaction;
                return transaction;
            }, SQLiteTransactionMode.DEFERRED, action);
        }

        public bool SyncKeyBackupReminderExists()
        {
            // Checks only whether a row exists, so a row holding empty text still counts as
            // present even though GetSyncKeyBackupReminder would throw on it.
            return this.settingsRepository.SettingExists(this.SyncKeyBackupReminderToken);
        }

        public void SetSyncKeyBackupReminder(DateTime date)
        {
            // Wrapped in Save so the write uses a freshly recorded transaction. The DateTime
            // overload stores round-trip "O" text, which GetSyncKeyBackupReminder parses exactly.
            this.Save(transaction =>
            {
                this.SetValue(this.SyncKeyBackupReminderToken, date);
            });
        }

        public void DeleteSyncKeyBackupReminder()
        {
            // Goes straight to the repository with no transaction and no catch, so a failure
            // propagates to the caller.
            this.settingsRepository.DeleteSetting(this.SyncKeyBackupReminderToken);
        }

        public DateTime GetSyncKeyBackupReminder()
        {
            var setting = this.settingsRepository.FindByNameInitializeWithDefault(this.SyncKeyBackupReminderToken, string.Empty);

            // A missing row comes back holding the empty default and is treated like a deleted
            // reminder. Callers should check SyncKeyBackupReminderExists first to avoid this
            // exception.
            if (string.IsNullOrEmpty(setting.value))
            {
                throw new ApplicationException("Sync key backup reminder is not present");
            }

            // ParseExact with "O" accepts only round-trip text such as the DateTime overload of
            // SetValue writes; any other text throws FormatException.
            return DateTime.ParseExact(setting.value, "O", CultureInfo.InvariantCulture);
        }

        public bool CrashLogCleanupRun
        {
            get
            {
                // No try/catch here, so a stored value that ParseBooleanString rejects throws out
                // of the getter.
                var setting = this.GetWithDefault("crash-log-cleanup", false);
                return this.ParseBooleanString(setting.value);
            }

            set
            {
                this.SetValue("crash-log-cleanup", value);
            }
        }

        public string CrashLogCleanupReport
        {
            // Returns the stored text, or empty text when no row exists; the setter logs a failed
            // write and does not throw.
            get => this.GetValue("crash-log-cleanup-report");
            set => this.StoreValue("crash-log-cleanup-report", value);
        }

        public bool CrashLogCleanupReportExists()
        {
            return this.settingsRepository.SettingExists("crash-log-cleanup-report");
        }

        public void DeleteCrashLogCleanupReport()
        {
            this.settingsRepository.DeleteSetting("crash-log-cleanup-report");
        }
        public bool AutoUpdateCheck
        {
            // Registry-backed and true when unset.
            get => this.registryRepository.GetValue("auto-update-check", DefaultAutoUpdateCheck);
            set => this.registryRepository.SetValue("auto-update-check", value);
        }

        public bool EnableStats
        {
            // Defaults to false when unset. The setter changes StatsService.Enabled first, so the
            // running process follows the new choice at once, and then persists it.
            get => this.registryRepository.GetValue("enable-stats", DefaultPromptedToEnableStats);
            set
            {
                StatsService.Enabled = value;
                this.registryRepository.SetValue("enable-stats", value);
            }
        }

        public bool PromptedToEnableStats
        {
            get => this.registryRepository.GetValue("prompted-to-enable-stats", DefaultPromptedToEnableStats);
            set => this.registryRepository.SetValue("prompted-to-enable-stats", value);
        }

        public bool PromptToRemoveBackups
        {
            // Registry-backed flag that reads false until it is set.
            get => this.registryRepository.GetValue("prompt-to-remove-backups", false);
            set => this.registryRepository.SetValue("prompt-to-remove-backups", value);
        }

        public DateTime PromptToRemoveBackupsDate
        {
            get
            {
                // The date is kept as UTC text: ToUniversalTime, the sortable "s" pattern (whole
                // seconds, no offset) and a literal Z. RoundtripKind reads the Z back as a UTC
                // DateTime, which ToLocalTime converts. For example, a local 14:05:30.9 at UTC+2
                // is stored as ...T12:05:30Z and read back as 14:05:30, so fractions of a second
                // are lost.
                var value = this.registryRepository.GetValue("prompt-to-remove-backups-date", DateTime.MaxValue.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture) + "Z");
                var date = DateTime.Parse(value, null, DateTimeStyles.RoundtripKind);

                return date.ToLocalTime();
            }
            set
            {
                // Writes the same UTC "s" plus "Z" text that the getter parses.
                this.registryRepository.SetValue("prompt-to-remove-backups-date", value.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture) + "Z");
            }
        }

        public string InstallIdentifier
        {
            // The default is null, so a missing identifier reads as null rather than empty text.
            get => this.registryRepository.GetValue("install-identifier", default(string));
            set => this.registryRepository.SetValue("install-identifier", value);
        }

        /// <summary>
        /// Read-only. The registry may supply a pattern; without one, ".*" accepts any text.
        /// </summary>
        public string MasterPasswordValidationRegex => this.registryRepository.GetValue("master-password-validation-regex", ".*");

        /// <summary>
        /// Read-only message paired with the validation pattern, with a built-in fallback when the
        /// registry has none.
        /// </summary>
        public string MasterPasswordValidationMessage => this.registryRepository.GetValue("master-password-validation-message", "Empty passwords are not allowed.");

        public void SetSortCustomLabel(LabelSortType value)
        {
            // Stored as the enum's integer text so the getter's Enum.Parse can read it back.
            this.SetValue("sort-custom-labels", (int)value);
        }

        public LabelSortType GetSortCustomLabel()
        {
            // The LabelSortType overload writes the default as integer text, and Enum.Parse
            // accepts numeric strings. A stored "2" therefore becomes the value 2 whether or not a
            // member has it. There is no catch, so text that is neither a number nor a member name
            // throws.
            var setting = this.GetWithDefault("sort-custom-labels", LabelSortType.FrequencyOfUse);

            return (LabelSortType)Enum.Parse(typeof(LabelSortType), setting.value);
        }

        public bool GetShouldNotifyWhenLocking()
        {
            // Registry-backed and true when unset.
            return this.registryRepository.GetValue("preference-notify-when-locking", true);
        }

        public void SetShouldNotifyWhenLocking(bool value)
        {
            this.registryRepository.SetValue("preference-notify-when-locking", value);
        }

        public Key GetHotKey1()
        {
            // The registry int is cast back to Key without a range check.
            return (Key)this.registryRepository.GetValue("omni-window-hotkey-1", (int)DefaultHotKey1);
        }

        public void SetHotKey1(Key value)
        {
            this.registryRepository.SetValue("omni-window-hotkey-1", (int)value);
        }

        public Key GetHotKey2()
        {
            return (Key)this.registryRepository.GetValue("omni-window-hotkey-2", (int)DefaultHotKey2);
        }

        public void SetHotKey2(Key value)
        {
            this.registryRepository.SetValue("omni-window-hotkey-2", (int)value);
        }

        public Key GetHotKey3()
        {
            return (Key)this.registryRepository.GetValue("omni-window-hotkey-3", (int)DefaultHotKey3);
        }

        public void SetHotKey3(Key value)
        {
            this.registryRepository.SetValue("omni-window-hotkey-3", (int)value);
        }

        public bool GetRunOmniWindowOnWindowsLogin()
        {
            // Defaults to true. As in CrashLogCleanupRun, text that ParseBooleanString rejects
            // throws to the caller.
            var setting = this.GetWithDefault("omni-window-run-windows-login", true);

            return this.ParseBooleanString(setting.value);
        }

        public void SetRunOmniWindowOnWindowsLogin(bool value)
        {
            this.SetValue("omni-window-run-windows-login", value);
        }

        public virtual SyncServiceType GetSyncServiceType()
        {
            // The registry value wins whenever it is present.
            if (application.RegistryPreferences.IsSyncServiceTypePresent())
            {
                return application.RegistryPreferences.GetSyncServiceType();
            }

            SyncServiceType defaultSyncServiceType;
            // The default is the first type the installation supports, in the order CodebookCloud,
            // Dropbox, GoogleDrive, WiFi, LocalFolder, and None when it supports none of them.
            if (application.Installation.SupportSyncServiceType(SyncServiceType.CodebookCloud))
            {
                defaultSyncServiceType = SyncServiceType.CodebookCloud;
            }
            else if (application.Installation.SupportSyncServiceType(SyncServiceType.Dropbox))
            {
                defaultSyncServiceType = SyncServiceType.Dropbox;
            }
            else if (application.Installation.SupportSyncServiceType(SyncServiceType.GoogleDrive))
            {
                defaultSyncServiceType = SyncServiceType.GoogleDrive;
            }
            else if (application.Installation.SupportSyncServiceType(SyncServiceType.WiFi))
            {
                defaultSyncServiceType = SyncServiceType.WiFi;
            }
            else if (application.Installation.SupportSyncServiceType(SyncServiceType.LocalFolder))
            {
                defaultSyncServiceType = SyncServiceType.LocalFolder;
            }
            else
            {
                defaultSyncServiceType = SyncServiceType.None;
            }

            // The database row is consulted next, with the computed default as its fallback text.
            // int.Parse throws on text that is not numeric.
            var setting = this.GetWithDefault("sync-service-type", (int)defaultSyncServiceType);
            var syncServiceType = (SyncServiceType)int.Parse(setting.value);

            // A stored type the installation does not support is replaced by the default. For
            // example, a stored Dropbox on an installation supporting only CodebookCloud and
            // LocalFolder yields CodebookCloud.
            var verifiedSyncServiceType = application.Installation.SupportSyncServiceType(syncServiceType) ? syncServiceType : defaultSyncServiceType;

            // Writing the result to the registry means later calls return from the first branch
            // without reading the database row again.
            application.RegistryPreferences.SetSyncServiceType(verifiedSyncServiceType);

            return verifiedSyncServiceType;
        }

        public virtual void SetSyncServiceType(SyncServiceType value)
        {
            // Only the registry is updated. Because GetSyncServiceType checks the registry first,
            // the database row is not consulted after this.
            application.RegistryPreferences.SetSyncServiceType(value);
        }

        public void SetDropboxToken(string dropboxToken)
        {
            // Written through StoreValue, so a failure is logged and the caller sees no error.
            this.StoreValue("dropbox-token", dropboxToken);
        }

        public void SetDropboxSecret(string dropboxSecret)
        {
            this.StoreValue("dropbox-secret", dropboxSecret);
        }

        public void SetDropboxAccount(string dropboxAccount)
        {
            this.StoreValue(UserPreferenceKey.DROPBOX_ACCOUNT, dropboxAccount);
        }

        /// <summary>
        /// The string getters built this way return the stored text or the empty default. Any
        /// repository exception is logged and becomes empty text rather than being thrown.
        /// </summary>
        public string GetDropboxToken()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("dropbox-token", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve Dropbox token");
            }

            return result;
        }

        public string GetDropboxRefreshToken()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("dropbox-refresh-token", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve Dropbox refresh token");
            }

            return result;
        }

        /// <summary>
        /// Private: only SaveDropboxCloudAuthentication writes the refresh token, and it writes the
        /// access token at the same time.
        /// </summary>
        private void SetDropboxRefreshToken(string refreshToken)
        {
            this.StoreValue("dropbox-refresh-token", refreshToken);
        }

        public string GetDropboxSecret()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("dropbox-secret", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve Dropbox secret");
            }

            return result;
        }

        public string GetDropboxAccount()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault(UserPreferenceKey.DROPBOX_ACCOUNT, result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve Dropbox account");
            }

            return result;
        }

        public string GetGoogleDriveRefreshToken()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("google-drive-refresh-token", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve Google Drive refresh token");
            }

            return result;
        }

        public void SetGoogleDriveRefreshToken(string value)
        {
            this.StoreValue("google-drive-refresh-token", value);
        }

        public string GetGoogleDriveAccessToken()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("google-drive-access-token", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve Google Drive access token");
            }

            return result;
        }

        public void SetGoogleDriveAccessToken(string value)
        {
            this.StoreValue("google-drive-access-token", value);
        }

        public string GetGoogleDriveAccount()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("google-drive-account", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve Google Drive account");
            }

            return result;
        }

        public void SetGoogleDriveAccount(string value)
        {
            this.StoreValue("google-drive-account", value);
        }

        public string GetLocalFolderSyncDirectory()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("local-folder-sync-directory", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve local folder sync directory");
            }

            return result;
        }

        public void SetLocalFolderSyncDirectory(string value)
        {
            this.StoreValue("local-folder-sync-directory", value);
        }

        public string GetWindowsPlacement()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("window-placement", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve window placement");
            }

            return result;
        }

        public void SetWindowsPlacement(string value)
        {
            this.StoreValue("window-placement", value);
        }

        public bool GetAutoTimeoutEnabled()
        {
            bool result = true;

            try
            {
                var setting = this.GetWithDefault("auto-timeout-enabled", result);
                // Defaults to true. Text that ParseBooleanString rejects throws inside the try, is
                // logged, and yields true.
                return this.ParseBooleanString(setting.value);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve auto timeout enabled");
            }

            return result;
        }

        public void SetAutoTimeoutEnabled(bool value)
        {
            this.SetValue("auto-timeout-enabled", value);
        }

        public int GetAutoTimeoutPeriod()
        {
            // 1000 × 60 × 5 = 300000 milliseconds, stored as plain integer text. Text that
            // int.Parse rejects is logged and falls back to this value.
            int result = 1000 * 60 * 5; // DEFAULT TO 5 MINUTES

            try
            {
                var setting = this.GetWithDefault("auto-timeout-period", result);
                return int.Parse(setting.value);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve auto timeout period");
            }

            return result;
        }

        public void SetAutoTimeoutPeriod(int value)
        {
            this.SetValue("auto-timeout-period", value);
        }

        public PasswordFormatType GetPasswordFormatType()
        {
            PasswordFormatType result = PasswordFormatType.Random;

            try
            {
                // Stored as the enum's integer. Any parseable int is cast, even one with no named
                // member; only text that does not parse falls back to Random.
                var setting = this.GetWithDefault("password-format-type", (int)result);
                return (PasswordFormatType)int.Parse(setting.value);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve password format type");
            }

            return result;
        }

        public void SetPasswordFormatType(PasswordFormatType value)
        {
            this.SetValue("password-format-type", (int)value);
        }

        public int GetPasswordLength()
        {
            // The default length is 12. Non-numeric text is logged and gives 12.
            int result = 12;
            try
            {
                var setting = this.GetWithDefault("password-length", result);
                return int.Parse(setting.value);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve password length");
            }

            return result;
        }

        public void SetPasswordLength(int value)
        {
            this.SetValue("password-length", value);
        }

        public bool GetOmitIndistinguishableCharacters()
        {
            bool result = true;

            try
            {
                var setting = this.GetWithDefault("omit-indistinguishable-characters", result);
                return this.ParseBooleanString(setting.value);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve omit indistinguishable characters");
            }

            return result;
        }

        public void SetOmitIndistinguishableCharacters(bool value)
        {
            this.SetValue("omit-indistinguishable-characters", value);
        }

        public string GetEnteredCharactersToExclude()
        {
            string result = string.Empty;

            try
            {
                var setting = this.GetWithDefault("entered-characters-to-exclude", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve characters to exclude");
            }

            return result;
        }

        public void SetEnteredCharactersToExclude(string value)
        {
            // Goes through the public SetValue(string, string), which forwards to StoreValue.
            this.SetValue("entered-characters-to-exclude", value);
        }

        public string GetDicewareWordlistFile()
        {
            // Word list file name returned when no row is stored or the read fails.
            const string result = "Diceware.txt";

            try
            {
                var setting = this.GetWithDefault("diceware-wordlist-file", result);
                return setting.value;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve preferred diceware word list file");
            }

            return result;
        }

        public void SetDicewareWordlistFile(string value)
        {
            this.StoreValue("diceware-wordlist-file", value);
        }

        public DateTime GetLastSyncDateTime()
        {
            // Uses the same UTC "s" plus "Z" text as PromptToRemoveBackupsDate, with
            // DateTime.MinValue as the default. There is no try/catch, so malformed text throws
            // FormatException.
            var value = this.GetWithDefault("last-sync-date", DateTime.MinValue.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture) + "Z").value;
            var date = DateTime.Parse(value, null, DateTimeStyles.RoundtripKind);

            return date.ToLocalTime();
        }

        public void SetLastSyncDateTime(DateTime value)
        {
            this.StoreValue("last-sync-date", value.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture) + "Z");
        }

        public CloudTokenAuthentication GetDropboxCloudAuthentication()
        {
            // Both getters return empty text instead of throwing, so missing tokens appear as
            // empty strings in the result.
            return new CloudTokenAuthentication
            {
                AccessToken = this.GetDropboxToken(),
                RefreshToken = this.GetDropboxRefreshToken()
            };
        }

        public void SaveDropboxCloudAuthentication(CloudTokenAuthentication tokenAuthentication)
        {
            this.SetDropboxToken(tokenAuthentication.AccessToken);
            // Writes both tokens separately; each write logs and swallows its own failure.
            this.SetDropboxRefreshToken(tokenAuthentication.RefreshToken);
        }

        public void SaveSearchScope(SearchScope searchScope)
        {
            this.SetValue("search-scope", (int)searchScope);
        }

        public SearchScope GetSearchScope()
        {
            SearchScope result = SearchScope.Default;

            try
            {
                var setting = this.GetWithDefault("search-scope", (int)result);
                // Enum.Parse reads the stored integer text. Any failure is logged and yields
                // SearchScope.Default.
                return (SearchScope)Enum.Parse(typeof(SearchScope), setting.value);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve valid search scope");
            }

            return result;
        }

        public double GetCategoryListColumnWidth()
        {
            double result = 275.0;

            try
            {
                // The double overload writes the default in round-trip "r" format, so 275.0
                // becomes "275" and Double.Parse reads back the same value.
                var setting = this.GetWithDefault("category-list-column-width", result);
                return Double.Parse(setting.value);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve valid category list column width");
            }

            return result;
        }

        public double GetEntryListColumnWidth()
        {
            double result = 275.0;
            try
            {
                // Same handling as the category column: stored "r" text, with 275.0 after a logged
                // parse failure.
                var setting = this.GetWithDefault("entry-list-column-width", result);
                return Double.Parse(setting.value);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve valid entry list column width");
            }

            return result;
        }

        public void SaveCategoryListColumnWidth(double value)
        {
            this.SetValue("category-list-column-width", value);
        }

        public void SaveEntryListColumnWidth(double value)
        {
            this.SetValue("entry-list-column-width", value);
        }

        public OAuthCredentials GetCodebookCloudCredentials()
        {
            // Each of the four parts is read on its own with an empty default, so missing parts
            // come back as empty strings.
            var accessToken = this.GetWithDefault("codebook-cloud-access-token", string.Empty);
            var refreshToken = this.GetWithDefault("codebook-cloud-refresh-token", string.Empty);
            var expireDate = this.GetWithDefault("codebook-cloud-expire-date", string.Empty);
            var authorizationId = this.GetWithDefault("codebook-cloud-authorization-id", string.Empty);

            DateTime date;
            // An empty expiry becomes DateTime.MinValue, which is earlier than any real time.
            // Otherwise the text must be exact "O" text, as the DateTime setter overload writes
            // it.
            if (string.IsNullOrEmpty(expireDate.value))
            {
                date = DateTime.MinValue;
            }
            else
            {
                date = DateTime.ParseExact(expireDate.value, "O", CultureInfo.InvariantCulture);
            }

            return new OAuthCredentials
            {
                AccessToken = accessToken.value,
                RefreshToken = refreshToken.value,
                ExpiresOn = date,
                AuthorizationId = authorizationId.value
            };
        }

        public void SetCodebookCloudCredentials(OAuthCredentials credentials)
        {
            // The four writes are independent. Each logs rather than throws on failure, and all
            // use the transaction last recorded by Save.
            this.SetValue("codebook-cloud-access-token", credentials.AccessToken);
            this.SetValue("codebook-cloud-refresh-token", credentials.RefreshToken);
            this.SetValue("codebook-cloud-expire-date", credentials.ExpiresOn);
            this.SetValue("codebook-cloud-authorization-id", credentials.AuthorizationId);
        }

        public User GetCodebookCloudUser()
        {
            var value = this.GetWithDefault("codebook-cloud-user", string.Empty);
            // An empty row means no user; otherwise the row holds the JSON written by
            // SetCodebookCloudUser.
            if (value != null && !string.IsNullOrEmpty(value.value))
            {
                return JsonConvert.DeserializeObject<User>(value.value);
            }

            return null;
        }

        public void SetCodebookCloudUser(User user)
        {
            // null is stored as empty text, so GetCodebookCloudUser returns null again.
            var value = user != null ? JsonConvert.SerializeObject(user) : string.Empty;
            this.SetValue("codebook-cloud-user", value);
        }

        public void SetSyncAllowedTimestamp(DateTime? syncAllowedTimestamp)
        {
            // ToBinary packs the ticks and the DateTimeKind into one long, so the kind survives
            // the round trip, and 0 stands for null. DateTime.MinValue with Unspecified kind also
            // encodes as 0, so it reads back as null.
            long binaryValue = syncAllowedTimestamp == null ? 0 : ((DateTime)syncAllowedTimestamp).ToBinary();
            this.SetValue("codebook-cloud-sync-allowed-timestamp", binaryValue);
        }

        public DateTime? GetSyncAllowedTimestamp()
        {
            long binaryValue;
            // Text that is not a long is treated the same as having no timestamp.
            if (long.TryParse(this.GetWithDefault("codebook-cloud-sync-allowed-timestamp", 0L).value, out binaryValue))
            {
                if (binaryValue == 0)
                {
                    return null;
                }

                return DateTime.FromBinary(binaryValue);
            }

            return null;
        }

        public void SetLastRestoredAtTimestamp(DateTime? lastRestoredAtTimestamp)
        {
            long binaryValue = lastRestoredAtTimestamp == null ? 0 : ((DateTime)lastRestoredAtTimestamp).ToBinary();
            this.SetValue("codebook-cloud-sync-last-restored-at-timestamp", binaryValue);
        }

        public DateTime? GetLastRestoredAtUtcTimestamp()
        {
            long binaryValue;
            // Same encoding as GetSyncAllowedTimestamp: 0 or text that is not a long gives null;
            // otherwise FromBinary restores the ticks and kind.
            if (long.TryParse(this.GetWithDefault("codebook-cloud-sync-last-restored-at-timestamp", 0L).value, out binaryValue))
            {
                if (binaryValue == 0)
                {
                    return null;
                }

                return DateTime.FromBinary(binaryValue);
            }

            return null;
        }

        public bool IsWindowsHelloUnlockEnabled
        {
            get
            {
                var setting = this.GetWithDefault("codebook-windows-hello-unlock-enabled", false);
                return this.ParseBooleanString(setting.value);
            }

            set
            {
                // Returning on an unchanged value stops a stats event being recorded for a no-op
                // set. The event is recorded before the write.
                if (this.IsWindowsHelloUnlockEnabled == value)
                {
                    return;
                }
                StatsService.RecordEvent(value ? StatsEventPayloadAction.WindowsHelloEnabled : StatsEventPayloadAction.WindowsHelloDisabled);
                this.SetValue("codebook-windows-hello-unlock-enabled", value);
            }
        }

        public DateTime LastPasswordAuthDate
        { 
            // Same UTC "s" plus "Z" encoding as PromptToRemoveBackupsDate, but kept in the
            // registry, with DateTime.MinValue as the default.
            get => DateTime.Parse(
                this.registryRepository.GetValue(
                    "last-password-authentication-date", 
                    DateTime.MinValue.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture) + "Z"), 
                null, 
                DateTimeStyles.RoundtripKind
            ).ToLocalTime(); 

            set => this.registryRepository.SetValue("last-password-authentication-date", value.ToUniversalTime().ToString("s", CultureInfo.InvariantCulture) + "Z"); 
        }

        public int HelloPasswordReminderPeriod
        {
            // Registry-backed, and int.MaxValue when unset.
            get => this.registryRepository.GetValue("hello-password-reminder-period", int.MaxValue);
            set => this.registryRepository.SetValue("hello-password-reminder-period", value);
        }

        #region Generic get and set methods

        public string GetValue(string key)
        {
            // Public string access to any database key: missing rows read as empty text.
            return this.GetWithDefault(key, string.Empty).value;
        }

        public void SetValue(string key, string value)
        {
            // Forwards to StoreValue, so the write uses currentTransaction and swallows failures
            // after logging.
            this.StoreValue(key, value);
        }

        public void Delete(string key)
        {
            this.settingsRepository.DeleteSetting(key);
        }

        public int DeleteAllByPrefix(string keyPrefix)
        {
            // Returns whatever the repository's wildcard delete reports. Like Delete, it bypasses
            // currentTransaction and has no catch.
            return this.settingsRepository.DeleteByNameWildcard(keyPrefix);
        }

        #endregion

        #region get and set utilities

        private UserSetting GetWithDefault(string key, LabelSortType defaultValue)
        {
            // Enum values are stored through the int overload as integer text.
            return GetWithDefault(key, (int)defaultValue);
        }

        private UserSetting GetWithDefault(string key, string value)
        {
            // Each typed overload feeds FindByNameInitializeWithDefault with the default already
            // formatted the way the matching setter writes. Callers can then parse setting.value
            // the same way whether it came from the table or from the default.
            var setting = this.settingsRepository.FindByNameInitializeWithDefault(key, value);

            return setting;
        }

        private UserSetting GetWithDefault(string key, bool value)
        {
            // bool.ToString gives "True" or "False", which ParseBooleanString reads back.
            var setting = this.settingsRepository.FindByNameInitializeWithDefault(key, value.ToString());

            return setting;
        }

        private UserSetting GetWithDefault(string key, int value)
        {
            // "D" yields plain digits, with a leading minus for negatives, for example "300000" or
            // "-1".
            var setting = this.settingsRepository.FindByNameInitializeWithDefault(key, value.ToString("D"));

            return setting;
        }

        private UserSetting GetWithDefault(string key, double value)
        {
            var setting = this.settingsRepository.FindByNameInitializeWithDefault(key, value.ToString("r"));

            return setting;
        }

        private UserSetting GetWithDefault(string key, long value)
        {
            // "G" for a long gives the same text as the parameterless ToString used by
            // SetValue(string, long).
            var setting = this.settingsRepository.FindByNameInitializeWithDefault(key, value.ToString("G"));

            return setting;
        }

        private UserSetting GetWithDefault(string key, Key value)
        {
            return GetWithDefault(key, (int)value);
        }

        private void SetValue(string key, DateTime value)
        {
            try
            {
                // Round-trip "O" text keeps ticks and kind, which the ParseExact(..., "O") readers
                // require.
                this.settingsRepository.SetValue(this.currentTransaction, key, value.ToString("O"));
            }
            catch (Exception e)
            {
                logger.Info("Failed to set user preference for key:{0} with error:{1}", key, e);
            }
        }

        private void StoreValue(string key, string value)
        {
            try
            {
                // Each private writer passes currentTransaction and, on failure, logs at Info and
                // returns normally, so callers cannot tell a failed write from a successful one.
                this.settingsRepository.SetValue(this.currentTransaction, key, value);
            }
            catch (Exception e)
            {
                logger.Info("Failed to set user preference for key:{0} with error:{1}", key, e);
            }
        }

        private void SetValue(string key, bool value)
        {
            try
            {
                this.settingsRepository.SetValue(this.currentTransaction, key, value.ToString());
            }
            catch (Exception e)
            {
                logger.Info("Failed to set user preference for key:{0} with error:{1}", key, e);
            }
        }

        private void SetValue(string key, int value)
        {
            try
            {
                this.settingsRepository.SetValue(this.currentTransaction, key, value.ToString("D"));
            }
            catch (Exception e)
            {
                logger.Info("Failed to set user preference for key:{0} with error:{1}", key, e);
            }
        }

        private void SetValue(string key, double value)
        {
            try
            {
                // "r" keeps enough digits for Double.Parse in the column-width getters to
                // reproduce the same value.
                this.settingsRepository.SetValue(this.currentTransaction, key, value.ToString("r"));
            }
            catch (Exception e)
            {
                logger.Info($"Failed to set user preference for key:{key} with error:{e}");
            }
        }

        private void SetValue(string key, long value)
        {
            try
            {
                this.settingsRepository.SetValue(this.currentTransaction, key, value.ToString());
            }
            catch (Exception e)
            {
                logger.Info($"Failed to set user preference for key:{key} with error:{e}");
            }
        }

        private bool ParseBooleanString(string value)
        {
            // bool.TryParse accepts "True" or "False" in any letter case.
            if (bool.TryParse(value, out var result))
            {
                return result;
            }

            // Integer text is accepted next and only 1 means true: "1" gives true, while "0" or
            // "7" give false. "yes" or empty text reaches the throw below, which the getters
            // wrapped in try/catch turn into their default.
            if (int.TryParse(value, out int intResult))
            {
                return intResult == 1;
            }

            throw new ArgumentException("Value:" + value + " cannot be parsed as boolean");
        }

        #endregion
    }
}
