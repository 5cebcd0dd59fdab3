/*
 * Defines the names under which preferences are stored in the registry, kept in one class so
 * readers and writers such as RegistryPreferences refer to the same value name. Each string is the
 * persisted name itself, so changing one leaves values saved under the old text unreachable.
 * Members use two naming styles, upper snake case and Pascal case.
 */
namespace Evvefen.StripLib.Settings
{
    /// <summary>
    /// Holds only names; it does no reading or writing itself.
    /// </summary>
    public class UserPreferenceKey
    {
        /// <summary>
        /// Unlike the other members this is a static field rather than a const, so its value is
        /// read at run time instead of being copied into callers when they are compiled.
        /// </summary>
        public static string DROPBOX_ACCOUNT = "dropbox-account";
        public const string DROPBOX_TOKEN = "dropbox-token";
        public const string DROPBOX_SECRET = "dropbox-secret";
        public const string DROPBOX_REFRESH_TOKEN = "dropbox-refresh-token";
        public const string SHOULD_DISPLAY_TOUR_WINDOW = "display-tour-window";
        public const string LOCAL_FOLDER_SYNC_DIRECTORY = "local-folder-sync-directory";
        public const string GOOGLE_DRIVE_ACCESS_TOKEN_KEY = "google-drive-access-token";
        public const string GOOGLE_DRIVE_REFRESH_TOKEN_KEY = "google-drive-refresh-token";
        public const string GOOGLE_DRIVE_ACCOUNT_KEY = "google-drive-account";
        public const string WINDOW_PLACEMENT = "window-placement";
        public const string AUTO_TIMEOUT_PERIOD = "auto-timeout-period";
        public const string AUTO_TIMEOUT_ENABLED = "auto-timeout-enabled";
        /// <summary>
        /// Holds the sync service as an int; GetSyncServiceType falls back to the preferred
        /// supported type when it is missing or unsupported.
        /// </summary>
        public const string SYNC_SERVICE_TYPE = "sync-service-type";
        public const string PASSWORD_FORMAT_TYPE = "password-format-type";
        public const string PASSWORD_LENGTH = "password-length";
        public const string DICEWARE_WORDLIST_FILE = "diceware-wordlist-file";
        public const string OMIT_INDISTINGUISHABLE_CHARACTERS = "omit-indistinguishable-characters";
        public const string ENTERED_CHARACTERS_TO_EXCLUDE = "entered-characters-to-exclude";
        public const string RUN_OMNI_WINDOW_ON_WINDOWS_LOGIN = "omni-window-run-windows-login";
        public const string RUN_OMNI_WINDOW_HOTKEY_1 = "omni-window-hotkey-1";
        public const string RUN_OMNI_WINDOW_HOTKEY_2 = "omni-window-hotkey-2";
        public const string RUN_OMNI_WINDOW_HOTKEY_3 = "omni-window-hotkey-3";
        public const string SHOULD_NOTIFY_WHEN_LOCKING = "preference-notify-when-locking";
        public const string FIELD_TYPE_SORT_DIRECTION = "field-type-sort-direction";
        public const string SORT_CUSTOM_LABELS = "sort-custom-labels";
        public const string AUTO_UPDATE_CHECK = "auto-update-check";
        public const string ENABLE_STATS = "enable-stats";
        public const string PROMPTED_TO_ENABLE_STATS = "prompted-to-enable-stats";
        public const string MASTER_PASSWORD_VALIDATION_REGEX = "master-password-validation-regex";
        public const string MASTER_PASSWORD_VALIDATION_MESSAGE = "master-password-validation-message";
        public const string INSTALL_IDENTIFIER = "install-identifier";
        public const string LAST_SYNC_DATE = "last-sync-date";
        public const string PROMPT_TO_REMOVE_BACKUPS = "prompt-to-remove-backups";
        public const string PROMPT_TO_REMOVE_BACKUPS_DATE = "prompt-to-remove-backups-date";
        public const string SEARCH_SCOPE = "search-scope";
        public const string CATEGORY_LIST_COLUMN_WIDTH = "category-list-column-width";
        public const string ENTRY_LIST_COLUMN_WIDTH = "entry-list-column-width";
        public const string CRASH_LOG_CLEANUP = "crash-log-cleanup";
        public const string CRASH_LOG_CLEANUP_REPORT = "crash-log-cleanup-report";
        public const string CodebookCloudAccessToken = "codebook-cloud-access-token";
        public const string CodebookCloudRefreshToken = "codebook-cloud-refresh-token";
        public const string CodebookCloudExpireDate = "codebook-cloud-expire-date";
        public const string CodebookCloudAuthorizationId = "codebook-cloud-authorization-id";
        public const string CodebookCloudUser = "codebook-cloud-user";
        /// <summary>
        /// Stored as a bool that reads as true when absent or unreadable.
        /// </summary>
        public const string CodebookCloudAutoSyncEnabled = "codebook-cloud-auto-sync-enabled";
        /// <summary>
        /// Holds MessageDetails serialized to JSON; a non-empty value marks an error as present,
        /// and clearing it deletes the value.
        /// </summary>
        public const string CodebookCloudSyncError = "codebook-cloud-sync-error";
        /// <summary>
        /// Holds a DateTime encoded with ToBinary as a long; its presence is checked separately
        /// because the getter substitutes the current UTC time.
        /// </summary>
        public const string CodebookCloudRemindMeLater = "codebook-cloud-remind-me-later";
        /// <summary>
        /// A bool that reads false when never stored.
        /// </summary>
        public const string CodebookCloudUpgradePitchDisplayed = "codebook-cloud-upgrade-pitch-displayed";
        public const string CodebookCloudSyncAllowedTimestamp = "codebook-cloud-sync-allowed-timestamp";
        public const string CodebookCloudLastRestoredAtTimestamp = "codebook-cloud-sync-last-restored-at-timestamp";
        /// <summary>
        /// A long that reads 0 when absent or on any read failure.
        /// </summary>
        public const string CodebookRemoteMessagePublishDate = "codebook-remote-message-publish-date";
        public const string WindowsHelloUnlockEnabled = "codebook-windows-hello-unlock-enabled";
        public const string LastPasswordAuthenticationDate = "last-password-authentication-date";
        public const string HelloPasswordReminderPeriod = "hello-password-reminder-period";
        /// <summary>
        /// This and the category id below are written with null replaced by an empty string.
        /// </summary>
        public const string CurrentStateEntryId = "current-state-entry-id";
        public const string CurrentStateCategoryId = "current-state-category-id";
        /// <summary>
        /// Written as a bool by SetSyncModelUpdateNeeded.
        /// </summary>
        public const string SyncModelUpdateNeeded = "sync-model-update-needed";
    }
}
