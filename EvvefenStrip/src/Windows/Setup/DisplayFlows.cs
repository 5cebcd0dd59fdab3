/*
 * Enumerations naming setup display flows and setup pages, with every member pinned to an explicit
 * integer value.
 */
namespace Evvefen.Strip.Windows.Setup
{
    public enum DisplayFlow
    {
        /// <summary>
        /// Zero, so a default-initialized DisplayFlow is NewInstall.
        /// </summary>
        NewInstall = 0,
        CreateAccount = 1,
        SelectSubscription = 2,
        SelectSubscriptionDirect = 3,
        NewInstallWithInvitationCode = 4,
        Setup = 5
    }

    public enum Page
    {
        /// <summary>
        /// Zero, so a default-initialized Page is Welcome.
        /// </summary>
        Welcome = 0,
        SetupMasterPassword = 1,
        SignUpForCodebookCloud = 2,
        SelectSubscription = 3,
        CodebookCloudActivated = 4,
        ScanSyncKey = 5,
        Preferences = 6,
        CodebookCloudLogin = 7,
        Confirm = 8,
        RemoteSync = 9,
        ApplicationReady = 10,
        Success = 11,
        Backup = 12
    }

}
