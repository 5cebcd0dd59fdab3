/*
 * Loads every user preference into bindable properties for the preferences window, lets the window
 * edit them, and then writes them back and applies them to the running application. The
 * constructor runs InitializePreferences, which reads values from UserPreferences, the release
 * channel repository, the cloud client and the Windows Hello service, and attaches handlers for
 * cloud authentication and subscription events. Save copies the properties back into the stores
 * and then calls InitiateUserPreferences, which applies hot keys, the startup shortcut and
 * auto-lock. The commands do not save anything themselves; they raise events for the window to
 * handle. UnsubscribeEvents detaches the handlers that InitializePreferences attached.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Logging;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.GoogleDrive;

namespace Evvefen.Strip.Windows
{
    using Evvefen.Strip.Core;
    using System.Threading.Tasks;
    using System.Windows.Controls.Primitives;
    using Evvefen.StripLib.Properties;
    using Evvefen.StripLib.Sync.CodebookCloud;
    using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
    using NLog;

    /// <summary>
    /// View model binder to allow the preferences window
    /// to communicate state changes about the view to
    /// the main view.
    /// </summary>
    public class PreferencesWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Store that every preference is read from at load and written to by Save; a new instance
        /// is created each time InitializePreferences runs.
        /// </summary>
        private UserPreferences userPreferences;
        /// <summary>
        /// Taken from the App instance; Save compares its current channel with
        /// CurrentReleaseChannel to decide whether to write.
        /// </summary>
        private ReleaseChannelRepository releaseChannelRepository;
        private GoogleDriveAuthenticationDataStore driveAuthenticationDataStore;
        /// <summary>
        /// Sync service type as it was when the preferences were loaded;
        /// SyncServiceSelectionChanged compares against it.
        /// </summary>
        private SyncServiceType initialSyncServiceType;
        private ICodebookCloudClient codebookCloudClient;
        private OAuthCredentials codebookCloudCredentials;
        private string status;
        private Visibility updatesViewItemVisibility;
        private Visibility checkForUpdatesVisibility;
        private System.Collections.Generic.IList<ReleaseChannel> channels;
        private ReleaseChannel currentReleaseChannel;

        /// <summary>
        /// Raised by the SelectedSyncServiceType setter on every assignment, including assignments
        /// of the same value.
        /// </summary>
        public event EventHandler SelectedSyncServiceChanged;
        public event EventHandler SavePreferences;
        public event EventHandler CancelChanges;
        /// <summary>
        /// Private; it is filled only by the constructor's callback and raised by
        /// SavePreferencesCommand after the public SavePreferences event.
        /// </summary>
        private event EventHandler SavedPreferences;
        /// <summary>
        /// The visibility defaults are set before InitializePreferences runs, so the values it
        /// loads are not overwritten by these defaults.
        /// </summary>
        public PreferencesWindowViewModel(EventHandler savedPreferences, IApplicationContext application) : base(application)
        {
            // A null callback leaves the event empty; SavePreferencesCommand checks for null
            // before raising it.
            SavedPreferences += savedPreferences;

            AutoUpdateCheckVisibility = Visibility.Visible;

            EnableStatsVisibility = Visibility.Visible;

            CheckForUpdatesVisibility = Visibility.Visible;

            InitializePreferences(application);
        }

        /// <summary>
        /// Order matters here: userPreferences must exist before any getter is called, and
        /// CodebookCloudClient must be assigned before it is asked for authentication state and
        /// URLs.
        /// </summary>
        private void InitializePreferences(IApplicationContext application)
        {
            userPreferences = new UserPreferences(application, application.Registry);

            driveAuthenticationDataStore = new GoogleDriveAuthenticationDataStore(userPreferences);

            // The cast requires the context to be the App instance; any other IApplicationContext
            // throws InvalidCastException.
            releaseChannelRepository = ((App)application).ReleaseChannelRepository;
            
            GoogleDriveAccount = userPreferences.GetGoogleDriveAccount();

            // Read from the data store instead of from a saved flag, so it reflects whatever the
            // store holds at load time.
            GoogleDriveCredentialsPresent = driveAuthenticationDataStore.IsPresent();

            DropboxToken = userPreferences.GetDropboxToken();

            DropboxSecret = userPreferences.GetDropboxSecret();

            DropboxAccount = userPreferences.GetDropboxAccount();

            LocalFolderSyncDirectory = userPreferences.GetLocalFolderSyncDirectory();

            SelectedTimeoutPeriod = userPreferences.GetAutoTimeoutPeriod();

            // The initial value is kept separately so that SyncServiceSelectionChanged can later
            // detect a change made in the window.
            initialSyncServiceType = userPreferences.GetSyncServiceType();

            // This assignment raises SelectedSyncServiceChanged, but the cloud-refresh handler is
            // not attached until later in this method, so it does not run for the loaded value.
            SelectedSyncServiceType = initialSyncServiceType;

            AutoTimeoutEnabled = userPreferences.GetAutoTimeoutEnabled();

            RunOmniWindowOnWindowsLogin = userPreferences.GetRunOmniWindowOnWindowsLogin();

            HotKey1 = userPreferences.GetHotKey1();

            HotKey2 = userPreferences.GetHotKey2();

            HotKey3 = userPreferences.GetHotKey3();

            CodebookCloudCredentials = userPreferences.GetCodebookCloudCredentials();
            // Resolved from the application's services; the authentication state is read once here
            // and is updated later by CodebookCloudAuthenticationCompleted.
            CodebookCloudClient = application.GetApplicationService<ICodebookCloudClient>();
            CodebookCloudAuthenticated = CodebookCloudClient.Authenticated();

            // Each URL is assigned only when its request reports Success; otherwise the property
            // keeps its previous value, which is null on the first load.
            var dataManagementUrl = CodebookCloudClient.GetManageDataUrl();
            if (dataManagementUrl.Status == ResponseStatus.Success)
            {
                CodebookCloudDataManagementUrl = dataManagementUrl.Value;
            }
            
            var accountManagementUrl = CodebookCloudClient.GetManageAccountUrl();
            if (accountManagementUrl.Status == ResponseStatus.Success)
            {
                CodebookCloudAccountManagementUrl = accountManagementUrl.Value;
            }

            // The username is filled only when the client is authenticated and a stored user
            // exists; otherwise CodebookCloudUsername keeps its existing value.
            if (CodebookCloudAuthenticated)
            {
                var cbUser = userPreferences.GetCodebookCloudUser();
                if (cbUser != null)
                {
                    CodebookCloudUsername = cbUser.Name;
                }
            }

            // Both this handler and the SubscriptionStatusChanged handler attached next are
            // removed again by UnsubscribeEvents.
            CodebookCloudClient.AuthenticationCompleted += CodebookCloudAuthenticationCompleted;

            ((ICodebookCloud)ApplicationContext).SubscriptionStatusChanged += CodebookCloudSubscriptionChanged;

            // When the cloud service is already selected at load, the username is requested and
            // copied into SyncDisplayMessage straight away, because the change handler below is
            // not attached yet.
            if (SelectedSyncServiceType == SyncServiceType.CodebookCloud)
            {
                RequestCodebookCloudUsername(CodebookCloudClient);
                SyncDisplayMessage = CodebookCloudUsername;
            }

            AutoUpdateCheck = userPreferences.AutoUpdateCheck;

            EnableStats = userPreferences.EnableStats;

            DisplayNotificationWhenStripLocks = userPreferences.GetShouldNotifyWhenLocking();

            SelectedLabelSortType = userPreferences.GetSortCustomLabel();

            AutoTimeoutOptions = AutoTimeoutOption.DefaultAutoTimeoutOptions;

            // The cloud option is built with true where every other option passes the
            // installation's SupportSyncServiceType result, and None is built without a third
            // argument. The list order is the order shown to the user.
            SyncServiceOptions = new System.Collections.ObjectModel.ObservableCollection<SyncServiceOption>
            {
                new SyncServiceOption(
                    SyncServiceType.CodebookCloud.ToNonLocalizedString(), 
                    SyncServiceType.CodebookCloud, 
                    true),

                new SyncServiceOption(
                    SyncServiceType.Dropbox.ToNonLocalizedString(), 
                    SyncServiceType.Dropbox, 
                    application.Installation.SupportSyncServiceType(SyncServiceType.Dropbox)),

                new SyncServiceOption(
                    Resources.GoogleDrive, 
                    SyncServiceType.GoogleDrive, 
                    application.Installation.SupportSyncServiceType(SyncServiceType.GoogleDrive)),

                new SyncServiceOption(
                    Resources.DesktopWiFi, 
                    SyncServiceType.WiFi, 
                    application.Installation.SupportSyncServiceType(SyncServiceType.WiFi)),

                new SyncServiceOption(
                    Resources.LocalFolderSync, 
                    SyncServiceType.LocalFolder, 
                    application.Installation.SupportSyncServiceType(SyncServiceType.LocalFolder)),
                
                new SyncServiceOption(
                    Resources.None, 
                    SyncServiceType.None)
            };
            
            LabelSortOptions = LabelSortOption.DefaultLabelSortOptions;

            // Assigning CurrentReleaseChannel also raises a change notification for
            // BetaReleaseChannelSelected.
            ReleaseChannels = releaseChannelRepository.GetAllChannels();
            CurrentReleaseChannel = releaseChannelRepository.GetCurrentReleaseChannel();

            // Attached after the initial load. From now on, each time the user picks the cloud
            // service, the subscription status is refreshed and the username is requested and
            // displayed; other selections do nothing in this handler.
            SelectedSyncServiceChanged += (s, a) =>
            {
                if (SelectedSyncServiceType == SyncServiceType.CodebookCloud)
                {
                    RefreshCodebookCloudSubscriptionStatus();
                    RequestCodebookCloudUsername(CodebookCloudClient);
                    SyncDisplayMessage = CodebookCloudUsername;
                }
            };

            UpdatesViewItemVisibility = Visibility.Visible;
            
            HelloLoginOptions = HelloLoginOption.DefaultHelloLoginOptions;

            HelloPasswordReminderPeriods = HelloPasswordReminderPeriod.DefaultHelloPasswordReminderPeriods;
            
            // The Hello service comes from the running App, not from the context passed to this
            // method.
            var windowsHelloService = ((App) System.Windows.Application.Current).WindowsHelloService;

            // If this is false, the setter forces SelectedWindowsHelloOption to UnlockOnly, but
            // the next line then overrides that choice.
            EnableWindowsHelloUnlock = userPreferences.IsWindowsHelloUnlockEnabled;
            // The option is derived from whether a credential is currently stored, not from a
            // saved setting: a stored credential gives FirstLoginAndUnlock and none gives
            // UnlockOnly. Because this goes through the setter, FirstLoginAndUnlock calls
            // StoreCredential whenever the field held a different value.
            SelectedWindowsHelloOption = windowsHelloService.IsCredentialStored ? HelloLoginType.FirstLoginAndUnlock : HelloLoginType.UnlockOnly;
            SelectedHelloPasswordReminderPeriod = userPreferences.HelloPasswordReminderPeriod;

            // Availability is learned through a callback, so the visibility binding is told to
            // re-read EnableWindowsHelloAuthVisibility once the check completes.
            windowsHelloService.CheckAvailability(() =>
            {
                OnPropertyChanged(this, nameof(EnableWindowsHelloAuthVisibility));
            });
        }

        /// <summary>
        /// Fetches the subscription status on a thread-pool task and returns without waiting for
        /// it. The bound subscription properties refresh only when SubscriptionStatusChanged fires.
        /// </summary>
        public void RefreshCodebookCloudSubscriptionStatus()
        {
            Task.Run(() =>
            {
                var result = CodebookCloudClient.GetSubscriptionStatus();

                return result;
            });
        }

        /// <summary>
        /// Requests the username first so that SyncDisplayMessage is assigned the name afterwards.
        /// AccountPathText is re-announced because its cloud case depends on
        /// CodebookCloudAuthenticated.
        /// </summary>
        private void CodebookCloudAuthenticationCompleted(object sender, OAuthAuthenticationResult a)
        {
            RequestCodebookCloudUsername(CodebookCloudClient);
            CodebookCloudAuthenticated = a.Status == AuthenticationStatus.Authenticated;
            SyncDisplayMessage = CodebookCloudUsername;
            SyncButtonEnabled = true;
            SyncButtonText = Resources.SignOut;
            OnPropertyChanged(this, nameof(AccountPathText));
        }
        
        /// <summary>
        /// No state is stored here; the four properties read the context's
        /// CurrentSubscriptionStatus live, so raising their notifications is enough to refresh the
        /// view.
        /// </summary>
        private void CodebookCloudSubscriptionChanged(object sender, SubscriptionStatus subscription)
        {
            OnPropertyChanged(this, nameof(AccountPathText));
            OnPropertyChanged(this, nameof(SubscriptionDisplayStatus));
            OnPropertyChanged(this, nameof(SubscriptionDescriptionStatus));
            OnPropertyChanged(this, nameof(IsSubscriptionStatusNotAvailable));
        }
        
        /// <summary>
        /// Set during load only when the client returns the URL successfully.
        /// </summary>
        public string CodebookCloudAccountManagementUrl
        {
            get => codebookCloudAccountManagementUrl;
            set
            {
                codebookCloudAccountManagementUrl = value; 
                OnPropertyChanged(this, nameof(CodebookCloudAccountManagementUrl));
            }
        }
        
        public string CodebookCloudDataManagementUrl
        {
            get => codebookCloudDataManagementUrl;
            set
            {
                codebookCloudDataManagementUrl = value; 
                OnPropertyChanged(this, nameof(CodebookCloudDataManagementUrl));
            }
        }
        
        /// <summary>
        /// Example: with Dropbox loaded, choosing None gives true, and choosing Dropbox again gives
        /// false. The baseline resets whenever InitializePreferences runs again.
        /// </summary>
        public bool SyncServiceSelectionChanged => initialSyncServiceType != SelectedSyncServiceType;
        
        /// <summary>
        /// Assigned once per InitializePreferences from the application's services; the event
        /// handlers are attached to this instance.
        /// </summary>
        public ICodebookCloudClient CodebookCloudClient
        {
            get => codebookCloudClient;
            set
            {
                codebookCloudClient = value; 
                OnPropertyChanged(this, nameof(CodebookCloudClient));
            }
        }
        
        public OAuthCredentials CodebookCloudCredentials
        {
            get => codebookCloudCredentials;
            set
            {
                codebookCloudCredentials = value; 
                OnPropertyChanged(this, nameof(CodebookCloudCredentials));
            }
        }
        
        public string Status
        {
            get => status;
            set
            {
                status = value; 
                OnPropertyChanged(this, nameof(Status));
            }
        }

        public Visibility UpdatesViewItemVisibility
        {
            get => updatesViewItemVisibility;
            set
            {
                updatesViewItemVisibility = value; 
                OnPropertyChanged(this, nameof(UpdatesViewItemVisibility));
            }
        }

        public Visibility CheckForUpdatesVisibility
        {
            get => checkForUpdatesVisibility;
            set
            {
                checkForUpdatesVisibility = value; 
                OnPropertyChanged(this, nameof(CheckForUpdatesVisibility));
            }
        }
        
        public System.Collections.Generic.IList<ReleaseChannel> ReleaseChannels
        {
            get => channels;
            set
            {
                channels = value; 
                OnPropertyChanged(this, nameof(ReleaseChannels));
            }
        }

        /// <summary>
        /// BetaReleaseChannelSelected is computed from this field, so the setter raises
        /// notifications for both properties.
        /// </summary>
        public ReleaseChannel CurrentReleaseChannel
        {
            get => currentReleaseChannel;
            set
            {
                currentReleaseChannel = value; 
                OnPropertyChanged(this, nameof(CurrentReleaseChannel));
                OnPropertyChanged(this, nameof(BetaReleaseChannelSelected));
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive: an identifier of "beta" gives false, and
        /// so does a null channel.
        /// </summary>
        public bool BetaReleaseChannelSelected => currentReleaseChannel != null && string.CompareOrdinal(currentReleaseChannel.Identifier, "Beta") == 0;


        /// <summary>
        /// Only Google Drive and Dropbox are handled; for any other selected service this method
        /// neither clears nor saves anything. Both branches end in Save, which writes every
        /// preference shown in the window, not just the cleared credentials.
        /// </summary>
        public void RemoveSelectedCredentials()
        {
            if (SelectedSyncServiceType == SyncServiceType.GoogleDrive)
            {
                // The account, both tokens and the authentication data store are cleared together
                // so no Google Drive login data remains in the preferences.
                GoogleDriveAccount = "";

                userPreferences.SetGoogleDriveAccessToken(string.Empty);
                userPreferences.SetGoogleDriveRefreshToken(string.Empty);

                driveAuthenticationDataStore.ClearAsync();

                // Presence is re-read from the store rather than set to false directly.
                GoogleDriveCredentialsPresent = driveAuthenticationDataStore.IsPresent();

                Save();
            }
            else if (SelectedSyncServiceType == SyncServiceType.Dropbox)
            {
                // The blank values reach storage through the Dropbox setters inside Save's batch.
                DropboxToken = "";
                DropboxSecret = "";
                DropboxAccount = "";
                
                Save();
            }
        }

        private string syncButtonText;
        /// <summary>
        /// In this class it is set to the sign-out text when cloud authentication completes.
        /// </summary>
        public string SyncButtonText
        {
            get => syncButtonText;
            set
            {
                syncButtonText = value;
                OnPropertyChanged(this, nameof(SyncButtonText));
            }
        }

        private bool syncButtonEnabled;
        public bool SyncButtonEnabled
        {
            get => syncButtonEnabled;
            set
            {
                syncButtonEnabled = value;
                OnPropertyChanged(this, nameof(SyncButtonEnabled));
            }
        }

        private string syncDisplayMessage;
        /// <summary>
        /// Receives a copy of CodebookCloudUsername at load, when the cloud service is chosen, and
        /// when authentication completes.
        /// </summary>
        public string SyncDisplayMessage
        {
            get => syncDisplayMessage;
            set
            {
                syncDisplayMessage = value;
                OnPropertyChanged(this, nameof(SyncDisplayMessage));
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<LabelSortOption> labelSortOptions;
        public System.Collections.ObjectModel.ObservableCollection<LabelSortOption> LabelSortOptions
        {
            get => labelSortOptions;
            set
            {
                labelSortOptions = value;
                OnPropertyChanged(this, nameof(LabelSortOptions));
            }
        }

        private LabelSortType selectedLabelSortType;
        /// <summary>
        /// Loaded from GetSortCustomLabel and written back with SetSortCustomLabel inside Save's
        /// batch.
        /// </summary>
        public LabelSortType SelectedLabelSortType
        {
            get => selectedLabelSortType;
            set
            {
                selectedLabelSortType = value;
                OnPropertyChanged(this, nameof(SelectedLabelSortType));
            }
        }

        private bool displayNotificationWhenStripLocks;
        /// <summary>
        /// Written by Save outside the batched callback.
        /// </summary>
        public bool DisplayNotificationWhenStripLocks
        {
            get => displayNotificationWhenStripLocks;
            set
            {
                displayNotificationWhenStripLocks = value;
                OnPropertyChanged(this, nameof(DisplayNotificationWhenStripLocks));
            }
        }

        private Key hotKey3;
        /// <summary>
        /// The three hot keys are saved individually and then passed, in order 1, 2, 3, to
        /// App.SetCurrentHotKeyBinding by InitiateUserPreferences.
        /// </summary>
        public Key HotKey3
        {
            get => hotKey3;
            set
            {
                hotKey3 = value;
                OnPropertyChanged(this, nameof(HotKey3));
            }
        }

        private Key hotKey2;
        public Key HotKey2
        {
            get => hotKey2;
            set
            {
                hotKey2 = value;
                OnPropertyChanged(this, nameof(HotKey2));
            }
        }

        private Key hotKey1;
        public Key HotKey1
        {
            get => hotKey1;
            set
            {
                hotKey1 = value;
                OnPropertyChanged(this, nameof(HotKey1));
            }
        }

        private bool runOmniWindowOnWindowsLogin;
        /// <summary>
        /// Decides whether InitiateUserPreferences creates or deletes the startup shortcut.
        /// </summary>
        public bool RunOmniWindowOnWindowsLogin
        {
            get => runOmniWindowOnWindowsLogin;
            set
            {
                runOmniWindowOnWindowsLogin = value;
                OnPropertyChanged(this, nameof(RunOmniWindowOnWindowsLogin));
            }
        }

        private bool googleDriveCredentialsPresent;
        /// <summary>
        /// Not written by Save; it only mirrors the authentication data store.
        /// </summary>
        public bool GoogleDriveCredentialsPresent
        {
            get => googleDriveCredentialsPresent;
            set
            {
                googleDriveCredentialsPresent = value;
                OnPropertyChanged(this, nameof(GoogleDriveCredentialsPresent));
            }
        }

        private string _googleDriveAccount;
        public string GoogleDriveAccount
        {
            get => _googleDriveAccount;
            set
            {
                _googleDriveAccount = value;
                OnPropertyChanged(this, nameof(GoogleDriveAccount));
            }
        }

        private string dropboxToken;
        /// <summary>
        /// Loaded and saved as a plain string; RemoveSelectedCredentials blanks it together with
        /// the secret and the account.
        /// </summary>
        public string DropboxToken
        {
            get => dropboxToken;
            set
            {
                dropboxToken = value;
                OnPropertyChanged(this, nameof(DropboxToken));
            }
        }

        private string dropboxSecret;
        public string DropboxSecret
        {
            get => dropboxSecret;
            set
            {
                dropboxSecret = value;
                OnPropertyChanged(this, nameof(DropboxSecret));
            }
        }

        private string dropboxAccount;
        public string DropboxAccount
        {
            get => dropboxAccount;
            set
            {
                dropboxAccount = value;
                OnPropertyChanged(this, nameof(DropboxAccount));
            }
        }

        private string _localFolderSyncDirectory;
        /// <summary>
        /// Written by Save inside the batched callback.
        /// </summary>
        public string LocalFolderSyncDirectory
        {
            get => _localFolderSyncDirectory;
            set
            {
                _localFolderSyncDirectory = value;
                OnPropertyChanged(this, nameof(LocalFolderSyncDirectory));
            }
        }

        private string _localFolderSyncDirectoryMessage;
        public string LocalFolderSyncDirectoryMessage
        {
            get => _localFolderSyncDirectoryMessage;
            set
            {
                _localFolderSyncDirectoryMessage = value;
                OnPropertyChanged(this, nameof(LocalFolderSyncDirectoryMessage));
            }
        }

        private string _unlinkMessage;
        public string UnlinkMessage
        {
            get => _unlinkMessage;
            set
            {
                _unlinkMessage = value;
                OnPropertyChanged(this, nameof(UnlinkMessage));
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<AutoTimeoutOption> _autoTimeoutOptions;
        public System.Collections.ObjectModel.ObservableCollection<AutoTimeoutOption> AutoTimeoutOptions
        {
            get => _autoTimeoutOptions;
            set
            {
                _autoTimeoutOptions = value;
                OnPropertyChanged(this, nameof(AutoTimeoutOptions));
            }
        }

        private int _selectedTimeoutPeriod;
        /// <summary>
        /// Loaded from GetAutoTimeoutPeriod and saved with SetAutoTimeoutPeriod; the choices bound
        /// to it come from AutoTimeoutOption.DefaultAutoTimeoutOptions.
        /// </summary>
        public int SelectedTimeoutPeriod
        {
            get => _selectedTimeoutPeriod;
            set
            {
                _selectedTimeoutPeriod = value;
                OnPropertyChanged(this, nameof(SelectedTimeoutPeriod));
            }
        }


        private bool _autoTimeoutEnabled;
        /// <summary>
        /// After saving, true restarts the AutoLock singleton and false stops it.
        /// </summary>
        public bool AutoTimeoutEnabled
        {
            get => _autoTimeoutEnabled;
            set
            {
                _autoTimeoutEnabled = value;
                OnPropertyChanged(this, nameof(AutoTimeoutEnabled));
            }
        }

        private bool _autoUpdateCheck;
        /// <summary>
        /// Assigned straight to the UserPreferences property by Save, outside the batched callback.
        /// </summary>
        public bool AutoUpdateCheck
        {
            get => _autoUpdateCheck;
            set
            {
                _autoUpdateCheck = value;
                OnPropertyChanged(this, nameof(AutoUpdateCheck));
            }
        }

        private Visibility _autoUpdateCheckVisibility;
        public Visibility AutoUpdateCheckVisibility
        {
            get => _autoUpdateCheckVisibility;
            set
            {
                _autoUpdateCheckVisibility = value;
                OnPropertyChanged(this, nameof(AutoUpdateCheckVisibility));
            }
        }

        private bool _enableStats = false;
        /// <summary>
        /// Assigned straight to the UserPreferences property by Save, outside the batched callback.
        /// </summary>
        public bool EnableStats
        {
            get => _enableStats;
            set
            {
                _enableStats = value;
                OnPropertyChanged(this, nameof(EnableStats));
            }
        }

        private Visibility _enableStatsVisibility;
        public Visibility EnableStatsVisibility
        {
            get => _enableStatsVisibility;
            set
            {
                _enableStatsVisibility = value;
                OnPropertyChanged(this, nameof(EnableStatsVisibility));
            }
        }

        private bool _enableWindowsHelloUnlock = false;
        /// <summary>
        /// Turning unlock off forces UnlockOnly, so a stored-password option never stays selected
        /// while Hello is disabled. Turning it on leaves the current option unchanged. The stored
        /// credential itself is only deleted later, by Save.
        /// </summary>
        public bool EnableWindowsHelloUnlock
        {
            get => _enableWindowsHelloUnlock;
            set
            {
                _enableWindowsHelloUnlock = value;
                if (!value)
                {
                    SelectedWindowsHelloOption = HelloLoginType.UnlockOnly;
                }

                OnPropertyChanged(this, nameof(EnableWindowsHelloUnlock));
                // EnableRetrievePassword depends on this flag and on the selected option, so it is
                // re-announced whenever either one changes.
                OnPropertyChanged(this, nameof(EnableRetrievePassword));
            }
        }
        
        /// <summary>
        /// Evaluated live on every read; it is Collapsed until the Hello service reports that Hello
        /// is available.
        /// </summary>
        public Visibility EnableWindowsHelloAuthVisibility
        {
            get => !((App) Application.Current).WindowsHelloService.IsHelloAvailable ? Visibility.Collapsed : Visibility.Visible;
        }

        private HelloLoginType _selectedWindowsHelloOption;
        public HelloLoginType SelectedWindowsHelloOption
        {
            get => _selectedWindowsHelloOption;
            // Switching to FirstLoginAndUnlock from any other value stores the current master
            // password immediately, at selection time rather than at Save. Assigning
            // FirstLoginAndUnlock when it is already selected does not store again.
            set
            {
                if (value == HelloLoginType.FirstLoginAndUnlock && value != _selectedWindowsHelloOption)
                {
                    var app = (App) Application.Current;
                    app.WindowsHelloService.StoreCredential(app.Password);
                }

                _selectedWindowsHelloOption = value;
                    
                OnPropertyChanged(this, nameof(SelectedWindowsHelloOption));
                OnPropertyChanged(this, nameof(EnableRetrievePassword));
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<HelloLoginOption> _helloLoginOptions;
        public System.Collections.ObjectModel.ObservableCollection<HelloLoginOption> HelloLoginOptions
        {
            get => _helloLoginOptions;
            set
            {
                _helloLoginOptions = value;
                OnPropertyChanged(this, nameof(HelloLoginOptions));
            }
        }
        
        private System.Collections.ObjectModel.ObservableCollection<HelloPasswordReminderPeriod> _helloPasswordReminderPeriods;
        public System.Collections.ObjectModel.ObservableCollection<HelloPasswordReminderPeriod> HelloPasswordReminderPeriods
        {
            get => _helloPasswordReminderPeriods;
            set
            {
                _helloPasswordReminderPeriods = value;
                OnPropertyChanged(this, nameof(HelloPasswordReminderPeriods));
            }
        }

        private int _selectedHelloHelloPasswordReminderPeriod;
        /// <summary>
        /// Written to the HelloPasswordReminderPeriod preference by Save.
        /// </summary>
        public int SelectedHelloPasswordReminderPeriod
        {
            get => _selectedHelloHelloPasswordReminderPeriod;
            set
            {
                _selectedHelloHelloPasswordReminderPeriod = value;
                OnPropertyChanged(this, nameof(SelectedHelloPasswordReminderPeriod));
            }
        }

        /// <summary>
        /// Visible only when Hello unlock is on and the master password is stored under a Hello
        /// key (FirstLoginAndUnlock), the same condition under which RetrievePasswordCommand runs.
        /// </summary>
        public Visibility EnableRetrievePassword
        {
            // Example: unlock on with UnlockOnly gives Collapsed, unlock off gives Collapsed, and
            // unlock on with FirstLoginAndUnlock gives Visible.
            get => !EnableWindowsHelloUnlock || SelectedWindowsHelloOption != HelloLoginType.FirstLoginAndUnlock
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private System.Collections.ObjectModel.ObservableCollection<SyncServiceOption> _syncServiceOptions;
        public System.Collections.ObjectModel.ObservableCollection<SyncServiceOption> SyncServiceOptions
        {
            get => _syncServiceOptions;
            set
            {
                _syncServiceOptions = value;
                OnPropertyChanged(this, nameof(SyncServiceOptions));
            }
        }

        private SyncServiceType _selectedSyncSyncServiceType;
        public SyncServiceType SelectedSyncServiceType
        {
            get => _selectedSyncSyncServiceType;
            set
            {
                // Every assignment notifies bindings, re-announces AccountPathText, which depends
                // on this value, and raises SelectedSyncServiceChanged.
                _selectedSyncSyncServiceType = value;
                OnPropertyChanged(this, nameof(SelectedSyncServiceType));
                OnPropertyChanged(this, nameof(AccountPathText));
                SelectedSyncServiceChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Example: the cloud service without authentication gives an empty string, and LocalFolder
        /// gives the path label. A SyncServiceType value with no case here throws
        /// ArgumentOutOfRangeException, so each new service type needs a case.
        /// </summary>
        public string AccountPathText
        {
            get
            {
                switch (SelectedSyncServiceType)
                {
                    case SyncServiceType.CodebookCloud:
                        return CodebookCloudAuthenticated ? Resources.AccountColon : string.Empty;
                    case SyncServiceType.Dropbox:
                    case SyncServiceType.GoogleDrive:
                        return Resources.AccountColon;
                    case SyncServiceType.WiFi:
                    case SyncServiceType.None:
                        return string.Empty;
                    case SyncServiceType.LocalFolder:
                        return Resources.PathColon;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        
        /// <summary>
        /// These three properties cast the application context to ICodebookCloud on each read; a
        /// context that does not implement it throws InvalidCastException.
        /// </summary>
        public string SubscriptionDisplayStatus => ((ICodebookCloud)ApplicationContext).CurrentSubscriptionStatus.DisplayStatus;
        public string SubscriptionDescriptionStatus => ((ICodebookCloud)ApplicationContext).CurrentSubscriptionStatus.DisplayStatusDescription;
        public bool IsSubscriptionStatusNotAvailable => !((ICodebookCloud)ApplicationContext).CurrentSubscriptionStatus.IsAvailable;
        
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Created once and cached. It can execute under the same condition that makes
        /// EnableRetrievePassword visible.
        /// </summary>
        public ICommand RetrievePasswordCommand
        {
            get
            {
                return _retrievePasswordCommand ?? (_retrievePasswordCommand = new RelayCommand(
                    o =>
                    {
                        var app = (App) Application.Current;

                        // The active preferences window is looked up here, before the work moves
                        // to a background task, and is captured to become the dialog's owner. If
                        // no such window is active, nothing happens.
                        var window = app.Windows.OfType<PreferencesWindow>().FirstOrDefault(w => w.IsActive);

                        if (window == null)
                        {
                            return;
                        }

                        async Task CheckPwd()
                        {
                            // The flag is reused: first it records whether a credential is stored,
                            // then whether the user passed the Hello consent prompt. A false
                            // result at either step means no password is shown.
                            var helloEnabled = app.WindowsHelloService.IsCredentialStored;

                            if (helloEnabled)
                            {
                                helloEnabled = await app.WindowsHelloService.ConsentPrompt();
                            }

                            if (helloEnabled)
                            {
                                // The check runs on a thread-pool task, so the dialog is created
                                // and shown through RunOnUiThread, because WPF windows must be
                                // created on the UI thread.
                                ApplicationContext.RunOnUiThread(() =>
                                {
                                    new RevealPasswordWindow((IApplicationContext) System.Windows.Application.Current, app.Password)
                                    {
                                        Owner = window,
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                    }.ShowDialog();
                                });
                            }
                        }

                        // Exceptions from the background check go to this callback, which logs the
                        // message together with the exception.
                        Task.Run(() => CheckPwd()).FireAndForgetSafeAsync(x =>
                        {
                            logger.Error("Error occurred authenticating for credentials " + x.Message, x);
                        });
                    }, o => EnableWindowsHelloUnlock && SelectedWindowsHelloOption == HelloLoginType.FirstLoginAndUnlock));
            }
        }

        private ICommand _retrievePasswordCommand;

        public event EventHandler SyncButtonClicked;

        private ICommand syncButtonCommand;

        /// <summary>
        /// Only raises SyncButtonClicked; the sign-in or sign-out work is done by whoever handles
        /// that event.
        /// </summary>
        public ICommand SyncButtonCommand => syncButtonCommand ?? (syncButtonCommand = new RelayCommand(x =>
        {
            SyncButtonClicked?.Invoke(this, EventArgs.Empty);
        }));

        /// <summary>
        /// Does not call Save itself. It raises SavePreferences first and then the
        /// constructor-supplied SavedPreferences callback, so the callback runs after the public
        /// handlers.
        /// </summary>
        public ICommand SavePreferencesCommand
        {
            get
            {
                if (_savePreferencesCommand == null)
                {
                    _savePreferencesCommand = new RelayCommand(x =>
                    {
                        if (SavePreferences != null)
                        {
                            SavePreferences(this, EventArgs.Empty);
                        }

                        if (SavedPreferences != null)
                        {
                            SavedPreferences(this, EventArgs.Empty);
                        }

                    });
                }

                return _savePreferencesCommand;
            }
        }

        /// <summary>
        /// Only raises CancelChanges; nothing in this view model is reset here.
        /// </summary>
        public ICommand CancelChangesCommand
        {
            get
            {
                if (_cancelChangesCommand == null)
                {
                    _cancelChangesCommand = new RelayCommand(x =>
                    {
                        if (CancelChanges != null)
                        {
                            CancelChanges(this, EventArgs.Empty);
                        }
                    });
                }

                return _cancelChangesCommand;
            }
        }

        private ICommand _savePreferencesCommand;
        private ICommand _cancelChangesCommand;
        private string codebookCloudAccountManagementUrl;
        private string codebookCloudDataManagementUrl;

        public event EventHandler CheckForUpdates;
        private ICommand checkForUpdatesCommand;
        /// <summary>
        /// Only raises CheckForUpdates, for a subscriber to perform the actual check.
        /// </summary>
        public ICommand CheckForUpdatesCommand => checkForUpdatesCommand ?? (checkForUpdatesCommand = new RelayCommand(x =>
        {
            CheckForUpdates?.Invoke(this, EventArgs.Empty);
        }));

        /// <summary>
        /// Writes the first group of settings inside the callback passed to userPreferences.Save
        /// and the rest after that call returns. It then raises RaiseSyncServiceChanged on every
        /// save, even when the service did not change, updates the Hello state, and applies
        /// everything through InitiateUserPreferences.
        /// </summary>
        public void Save()
        {
            userPreferences.Save(t =>
            {
                userPreferences.SetAutoTimeoutEnabled(AutoTimeoutEnabled);
                userPreferences.SetAutoTimeoutPeriod(SelectedTimeoutPeriod);
                userPreferences.SetSyncServiceType(SelectedSyncServiceType);
                userPreferences.SetGoogleDriveAccount(GoogleDriveAccount);
                userPreferences.SetLocalFolderSyncDirectory(LocalFolderSyncDirectory);
                userPreferences.SetRunOmniWindowOnWindowsLogin(RunOmniWindowOnWindowsLogin);
                userPreferences.SetSortCustomLabel(SelectedLabelSortType);
                userPreferences.SetDropboxToken(DropboxToken);
                userPreferences.SetDropboxSecret(DropboxSecret);
                userPreferences.SetDropboxAccount(DropboxAccount);
            });

            userPreferences.SetHotKey1(HotKey1);
            userPreferences.SetHotKey2(HotKey2);
            userPreferences.SetHotKey3(HotKey3);
            userPreferences.SetShouldNotifyWhenLocking(DisplayNotificationWhenStripLocks);

            userPreferences.AutoUpdateCheck = AutoUpdateCheck;

            userPreferences.EnableStats = EnableStats;

            // Example: if the repository holds a stable channel and Beta is selected, both the
            // repository and ApplicationContext.CurrentReleaseChannel are updated; an unchanged
            // selection writes nothing.
            if (!releaseChannelRepository.GetCurrentReleaseChannel().Equals(CurrentReleaseChannel))
            {
                releaseChannelRepository.SetCurrentReleaseChannel(CurrentReleaseChannel);
                ApplicationContext.CurrentReleaseChannel = CurrentReleaseChannel;
            }
            
            ((ICodebookCloud)ApplicationContext).RaiseSyncServiceChanged(this, SelectedSyncServiceType);

            var app = (App) Application.Current;
            
            // Unlock on with UnlockOnly deletes any stored password, unlock on with
            // FirstLoginAndUnlock stores the current password again, and unlock off deletes the
            // stored password and clears the flag.
            if (EnableWindowsHelloUnlock)
            {
                switch (SelectedWindowsHelloOption)
                {
                    case HelloLoginType.UnlockOnly:
                    {
                        userPreferences.IsWindowsHelloUnlockEnabled = true;
                        app.WindowsHelloService.DeleteStoredCredential();
                        break;
                    }
                    case HelloLoginType.FirstLoginAndUnlock:
                    {
                        userPreferences.IsWindowsHelloUnlockEnabled = true;
                        app.WindowsHelloService.StoreCredential(app.Password);
                        break;
                    }
                }
            }
            else
            {
                userPreferences.IsWindowsHelloUnlockEnabled = false;
                app.WindowsHelloService.DeleteStoredCredential();
            }

            userPreferences.HelloPasswordReminderPeriod = SelectedHelloPasswordReminderPeriod;

            // False applies the values already held by this view model instead of reloading them
            // from storage.
            InitiateUserPreferences(false);
        }
        
        /// <summary>
        /// True reloads all properties through InitializePreferences, using the current App as
        /// context, before anything is applied.
        /// </summary>
        public void InitiateUserPreferences(bool initializePreferenceData)
        {
            if (initializePreferenceData)
            {
                InitializePreferences((App) Application.Current);
            }

            ((App)Application.Current).SetCurrentHotKeyBinding(HotKey1, HotKey2, HotKey3);

            // With launch at login enabled, old shortcuts are removed first and a shortcut is
            // created, with the "--no-login" argument, only if none exists yet. With it disabled,
            // an existing shortcut is deleted; if none exists, nothing happens.
            var shortcut = new Shortcut();
            if (RunOmniWindowOnWindowsLogin)
            {
                shortcut.DeleteOldShortcuts();
                
                if (!shortcut.Exists())
                {
                    logger.Trace("Creating startup link");
                    // The shortcut points at the location of the running assembly.
                    shortcut.Create(Assembly.GetExecutingAssembly().Location, "--no-login");
                }
                else
                {
                    logger.Info("Startup link already exists");
                }
            }
            else if (shortcut.Exists())
            {
                shortcut.Delete();
            }

            // AutoLock is a shared singleton, so this affects the whole application and not just
            // this window.
            if (AutoTimeoutEnabled)
            {
                AutoLock.Instance.Restart();
            }
            else
            {
                AutoLock.Instance.Stop();
            }
        }

        /// <summary>
        /// Removes the two handlers attached in InitializePreferences. Without this, the long-lived
        /// client and application context keep a reference to this view model and keep calling its
        /// handlers after the window is gone.
        /// </summary>
        public void UnsubscribeEvents()
        {
            ((ICodebookCloud)ApplicationContext).SubscriptionStatusChanged -= CodebookCloudSubscriptionChanged;
            CodebookCloudClient.AuthenticationCompleted -= CodebookCloudAuthenticationCompleted;
        }
    }
}
