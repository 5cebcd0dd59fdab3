using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.StripLib.Settings
{
    /// <summary>
    /// Everything the setup flow collected, handed to the application to create the new
    /// databases and store the first preferences. Periods are in milliseconds (auto lock) and
    /// days (Hello password reminder).
    /// </summary>
    public class NewInstallConfiguration
    {
        public string MasterPassword { get; set; }
        public OAuthCredentials CodebookCloudCredentials { get; set; }
        public User CodebookCloudUser { get; set; }
        public string CodebookCloudEmailAddress { get; set; }
        public string CodebookCloudPassword { get; set; }
        public bool CreatedCodebookCloudAccount { get; set; }
        public bool CredentialsRestoredFromAuthorizationId { get; set; }
        public byte[] SyncKey { get; set; }
        public bool GeneratedSyncKey { get; set; }
        public bool IncludeSampleDataOnSetup { get; set; }
        public bool AutoTimeoutEnabled { get; set; }
        public int SelectedTimeoutPeriod { get; set; }
        public LabelSortType SelectedLabelSortType { get; set; }
        public bool DisplayNotificationWhenApplicationLocks { get; set; }
        public bool EnableAnonymousStatistics { get; set; }
        public bool EnableWindowsHelloUnlock { get; set; }
        public bool EnableStoreMasterPasswordWithHello { get; set; }
        public int HelloPasswordReminderPeriod { get; set; }
    }
}
