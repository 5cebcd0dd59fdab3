namespace Evvefen.StripLib.Stats
{
    /// <summary>
    /// Action names for usage-statistics events; comments group them by feature area.
    /// </summary>
    public enum StatsEventPayloadAction
    {
        // Lifecycle Events
        AppLaunched,

        // Touch ID Events
        TouchIDEnabled,
        TouchIDDisabled,
        TouchIDLoginSucceeded,
        TouchIDLoginFailed,

        // Password events
        PasswordAccepted,
        PasswordRejected,

        // Explicit navigation to a section
        RecentsAccessed,
        SearchAccessed,
        SettingsAccessed,
        PasswordResetAccessed,
        PasswordReset,
        SyncAccessed,

        // Sync Events
        SyncStarted,
        SyncSucceeded,
        SyncFailed,
        SyncCancelled,

        /// <summary>
        /// Events for network-service discovery and manual address entry during network sync.
        /// </summary>
        SyncBonjourBrowserAccessed,
        SyncBonjourLookupSucceeded,
        SyncBonjourLookupFailed,
        SyncManualAddressEntry,

        // Login settings page
        LoginSettingsAccessed,
        LoginSettingsAutoLockEnabled,
        LoginSettingsTimerIntervalChanged,

        // Explicit navigation to an entry
        RecentEntrySelected,
        SearchSelectedEntry,

        // Data events
        EditCategory,
        SelectedCategory,
        CreateCategory,
        DeleteCategory,
        
        CreateEntry,
        CreateNote,
        PastedEntry,
        SelectedEntry,
        EditEntry,
        EditEntryDetails,
        EditEntryIcon,
        EditEntrySaveChanges,
        EditEntryCancelChanges,
        DeleteEntry,

        CreateField,
        EditField,
        ViewNoteField,
        DeleteField,
        TappedField,

        // Password Generator Events
        PasswordGeneratorAccessed,
        PasswordGeneratorGenerate,
        PasswordGeneratorShake,

        // Lock Now event
        LockNow,

        // Database Information
        DatabaseInformationAccessed,

        // Customize labels
        CustomizeLabelsAccessed,
        CreateLabel,
        EditLabel,
        DeleteLabel,

        // Preferences
        PreferencesAccessed,

        // Explicit data actions that are unrelated to CRUD events
        CopiedEntry,
        MovedEntry,

        // Additional view events
        FavoritesAccessed,
        CategoriesAccessed,

        // Check database integrity events
        IntegrityCheckStarted,
        IntegrityCheckSucceeded,
        IntegrityCheckCancelled,
        IntegrityCheckFailed,

        PastedCategory,
        FavoritesEntrySelected,
        EntryFavoriteToggled,

        // Secret Agent Events
        SecretAgentAccessed,

        // History
        HistoryAccessed,

        // Export Events
        Export,
        ExportFavorites,

        // Import Events
        Import,

        // Backup Sync Key
        BackupSyncKeyPrinted,
        BackupSyncKeyWordList,
        BackupSyncKeyRemindLater,
        BackupSyncKeyNever,

        UpdateRemotesInitiated,

        HelpButtonClicked,

        // Sync key events
        ActionSyncKeyGenerated,
        SyncKeyScanned,
        SyncKeyWordListEntered,
        SyncKeyDecryptionFailed,
        SyncKeyDecryptionSucceeded,
        SyncKeyDeletePrompt,
        SyncKeyDeleted,
        SyncKeyDeleteLearnMoreURL,
        SyncKeyDeleteFailure,
        /// <summary>
        /// Sync duration event, reported together with the ms payload key.
        /// </summary>
        SyncCompletedTimespan,
        /// <summary>
        /// Its step payload uses the values from AbortSyncSetupStep.
        /// </summary>
        AbortSyncSetup,

        // Windows Hello Events
        WindowsHelloEnabled,
        WindowsHelloDisabled,
        WindowsHelloCredentialStored,
        WindowsHelloCredentialDeleted,
        WindowsHelloLoginSucceeded,
        WindowsHelloLoginFailed,

        // Web Link Sharing
        SharedEntry,
        AddSharingContact,

        // Migration of old cloud-sync accounts
        CloudAccountsMigrationAttempt,

        // Main window list updates and search
        EntriesUpdated,
        SearchStarted,
        SearchCategoryCompleted,
        SearchEntriesCompleted
    }
}
