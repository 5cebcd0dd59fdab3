using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Castle.MicroKernel;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Licensing;
using Evvefen.StripLib.Logging;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Services;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Startup;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Windows;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// The running application as the library and the windows see it: folders, databases,
    /// services, lock and sync state, and the events raised around them. The desktop App class
    /// implements it. The service lookups are those of IApplicationServices without Initialize,
    /// because the container is set up by the application itself, not through this context.
    /// </summary>
    public interface IApplicationContext : ICodebookCloud, ISync
    {
        T GetApplicationService<T>();
        T GetApplicationService<T>(string argument);
        T GetApplicationService<T>(Arguments arguments);
        T[] GetAllApplicationServices<T>();

        string ApplicationDataFolder { get; }
        string ApplicationSyncFolder { get; }
        string ApplicationCloudFolder { get; }
        string ApplicationSyncBackupFolder { get; }
        string ApplicationCodebookCloudFolder { get; }
        string ApplicationMessagesFolder { get; }
        string CrashFolder { get; }
        string DatabaseFilename { get; }
        string ChangesetsFilename { get; }
        bool DatabaseExists { get; }
        string Password { get; }
        byte[] SyncKeyValue { get; set; }
        LockState LockState { get; set; }
        bool DebugMode { get; set; }
        bool SyncLockHeld { get; }
        bool PostNewInstallBackupSyncKeyPrompt { get; }
        bool PostNewInstallManualSyncPrompt { get; }

        ApplicationConfiguration ApplicationConfiguration { get; }
        ISQLCipherContext Connection { get; }
        ISQLCipherContext UserSettingsConnection { get; }
        IUnitOfWorkQueue UnitOfWorkQueue { get; }
        IRegistryRepository Registry { get; }
        IRegistryPreferences RegistryPreferences { get; }
        IInstallationService Installation { get; }
        IOperatingSystemService OperatingSystem { get; }
        IFileSystem FileSystem { get; }
        IClock Clock { get; }
        IDispatcher Dispatcher { get; }
        IUpdateClient UpdateClient { get; }
        IThemeService ThemeService { get; }
        IWindowsHelloService WindowsHelloService { get; }
        ILicenseService LicenseService { get; }
        RollingLog RollingLog { get; }
        TaskScheduler MainThreadScheduler { get; }
        IWindowBuilder<DisplayConfiguration> MainWindowBuilder { get; }
        IOperatingSystemEvents OperatingSystemEvents { get; }
        ReleaseChannel CurrentReleaseChannel { get; set; }
        /// <summary>
        /// The email address of the signed-in Codebook Cloud account, set once sign-in tells it.
        /// </summary>
        string UserEmailIdentity { get; set; }

        /// <summary>
        /// Members of System.Windows.Application, which the desktop App derives from.
        /// </summary>
        ResourceDictionary Resources { get; }
        Window MainWindow { get; }
        WindowCollection Windows { get; }

        /// <summary>
        /// A delegate property, not an event: assigning it replaces every handler.
        /// </summary>
        EventHandler<bool> ModelUpdated { get; set; }

        event EventHandler<EventArgs> ApplicationUnlocking;
        event EventHandler<EventArgs> ApplicationLocking;
        event EventHandler ApplicationExiting;
        event EventHandler ApplicationThemeUpdated;
        event EventHandler<EventArgs> ApplicationEditBeginning;
        event EventHandler<EventArgs> ApplicationEditEnding;
        event EventHandler MainWindowDisplayed;
        event EventHandler<AttachmentDisplayStyle> AttachmentDisplayStyleChanged;
        event EventHandler<bool> DebugModeChanged;
        event EventHandler<byte[]> SyncKeyChanged;
        event EventHandler<bool> SyncLockHeldChanged;
        event EventHandler<string> SharedEntryDisplayRequested;
        event EventHandler<SyncServiceType> SyncServiceChanged;
        event EventArgHandler<SyncServiceStatus, MessageDetails> SyncServiceStatusChanged;
        event EventHandler<UnitOfWork> CommitProcessStarting;
        event EventHandler<UnitOfWork> CommitProcessEnding;
        /// <summary>
        /// A unit of work is handed to the save queue, and later its commit has run (whether or
        /// not it succeeded); the same unit of work is passed to both.
        /// </summary>
        event EventHandler<UnitOfWork> AsyncSaveEntryRequested;
        event EventHandler<UnitOfWork> AsyncSaveEntryCompleted;
        /// <summary>
        /// Whether sharing with contacts is possible, that is whether Codebook Cloud sync is.
        /// </summary>
        event EventHandler<bool> ShareWithStatusAvailabilityChanged;
        /// <summary>
        /// Forwarded from the Codebook Cloud client of the unlocked application: a change of the
        /// sign-in state, and the result of every sign-in or session check.
        /// </summary>
        event EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> SyncAuthenticationChanged;
        event EventHandler<OAuthAuthenticationResult> SyncAuthenticationStatusDetected;
        /// <summary>
        /// A requested Codebook Cloud sync has run, or a request for the sync lock gave up.
        /// </summary>
        event EventHandler<MessageDetails> SyncRequestCompleted;
        event EventHandler<MessageDetails> SyncRequestTimedOut;
        /// <summary>
        /// Changes could not be sent to the server, were sent, or were received and applied.
        /// </summary>
        event EventHandler<MessageDetails> SyncToServerFailed;
        event EventHandler<MessageDetails> SyncUploadCompleted;
        event EventHandler<MessageDetails> SyncDownloadCompleted;
        /// <summary>
        /// Raised with SyncCompleteSuccess, SyncProgressChanged and SyncServiceStatusChanged
        /// respectively.
        /// </summary>
        event EventHandler<SyncCompleteSuccessArgs> SyncCompleted;
        event EventHandler<MessageDetails> SynchronizationProcessing;
        event EventArgHandler<SyncServiceStatus, MessageDetails> SynchronizationProcessingComplete;
        /// <summary>
        /// The Codebook Cloud auto-sync setting as it is set.
        /// </summary>
        event EventHandler<bool> AutoSyncStatusDetected;
        /// <summary>
        /// Migrated data was written to the vault; true asks the views for a full reload.
        /// </summary>
        event EventHandler<bool> MigrationResetRequested;
        /// <summary>
        /// The master password, which keys the databases, was changed.
        /// </summary>
        event EventHandler StrongPasswordChanged;

        void RaiseApplicationLocking();
        void RaiseApplicationEditBeginning();
        void RaiseApplicationEditEnding();
        void RaiseMainWindowDisplayed(object sender, EventArgs e);
        void RaiseModelUpdated(object sender, bool requestModelReset = false);
        void RaiseCommitProcessStarting(object sender, UnitOfWork work);
        void RaiseCommitProcessEnding(object sender, UnitOfWork work);
        void RaiseSyncServiceStatusChanged(object sender, SyncServiceStatus status, MessageDetails message = null);
        void ApplicationSaveCompleted(object sender, CommitStats stats);
        void RaiseSyncRequestCompleted(object sender, MessageDetails message);
        void RaiseSyncToServerFailed(object sender, MessageDetails message);
        void RaiseSyncUploadCompleted(object sender, MessageDetails message);
        void RaiseSyncDownloadCompleted(object sender, MessageDetails message);
        void RaiseMigrationResetRequested(object sender, bool requestModelReset);
        void RaiseStrongPasswordChanged(object sender);
        /// <summary>
        /// True when Codebook Cloud sync can run: signed in, sync key present, auto-sync on and a
        /// subscription that allows it.
        /// </summary>
        bool IsSyncReady();
        void LogException(string title, string message, Exception exception);
        /// <summary>
        /// Closes the crash log report window if one is open.
        /// </summary>
        void CloseCrashLogReport(object sender);
        void RecordEvent(StatsEventPayloadAction action);

        void InitializeApplicationWith(NewInstallConfiguration configuration);
        bool CreateApplicationSyncFoldersIfNecessary();
        bool CreateChangesetsOutput(string filename, string key);
        bool CreateCodebookMetadata(string filename, string key, Guid uuid);
        void ValidateSyncKeyAccess();
        void CloseDatabases();
        Task ApplicationTerminating();
        string Version();

        void RunOnUiThread(Action action);
        void RunOnUiThread(Action action, DispatcherPriority priority);
        void DisplayCurrentWindow();
        void CenterWindowOnActiveScreen(Window window);
        void SetNotificationIconToolTip(string tooltip);
        ImageSource GetApplicationIcon();
    }
}
