/*
 * Runs the WPF application object. Application_Startup builds the process-wide state in a fixed
 * order: configuration, logging, theme, culture, data folders, two SQLCipher contexts, registry
 * preferences, the single-instance mutex with its command server or client, hotkey listening, the
 * update client and toast handling. The rest of the class exposes that state and many events to
 * the rest of the program. Unlocking runs through Password, the database open methods and
 * RaiseApplicationUnlocking, whose first event initializes the application services that
 * GetApplicationService later resolves. Sync work is serialised by SyncAccessEvent, an auto-reset
 * event used as a single-holder lock, and ApplicationTerminating waits for its release before
 * closing both databases. Window activation ends in ShowAndSetForegroundWindow, which reorders
 * native windows and activates them on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Castle.MicroKernel;
using Microsoft.Toolkit.Uwp.Notifications;
using ModernWpf;
using NLog;
using NLog.Config;
using Evvefen.StripLib.Services;
using Evvefen.Strip.Core;
using Evvefen.Strip.Services;
using Evvefen.Strip.Win32;
using Evvefen.Strip.Windows;
using Evvefen.Strip.Windows.CodebookCloud.DeadDrop;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Logging;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Startup;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.CodebookCloud.Processors;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using Evvefen.StripLib.Windows;
using Screen = System.Windows.Forms.Screen;
using Rectangle = System.Drawing.Rectangle;
using Graphics = System.Drawing.Graphics;

namespace Evvefen.Strip
{
    [Guid("ce8df548-8a9e-4fa0-b8a1-48dca4fc4e50")]
    public partial class App : IApplicationContext, ICodebookCloud, ISync, INotifyPropertyChanged
    {
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Hands out the identifiers returned by GetDebugObjectId; one tracker is shared by every
		/// caller of this App.
		/// </summary>
		private readonly DebugObjectTracker debugObjectTracker = new DebugObjectTracker();
	    /// <summary>
	    /// Rooted in the same application-data subfolder that Application_Startup later assigns to
	    /// ApplicationDataFolder. It is created along with the App object, so it can be used before
	    /// startup runs.
	    /// </summary>
	    public IWindowsHelloService WindowsHelloService { get; private set;  } = new WindowsHelloService(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvefen LLC", "Strip"));

	    /// <summary>
	    /// Backing field for the LicenseService getter, which fills it on first read and returns
	    /// the cached instance afterwards.
	    /// </summary>
	    private StripLib.Licensing.ILicenseService licenseService;

	    /// <summary>
	    /// The licence state: a valid key stored for the App type under the licence provider's
	    /// registry key, otherwise the trial kept in the registry. Built on first use, after Startup
	    /// has created the registry and the clock.
	    /// </summary>
	    public StripLib.Licensing.ILicenseService LicenseService => licenseService ?? (licenseService = new LicenseService(
		    () => new Licensing.PKIRegistryLicenseProvider().GetLicense(null, typeof(App), this, false), registry, Clock));

		public virtual event PropertyChangedEventHandler PropertyChanged;
	    /// <summary>
	    /// A null target falls back to this App, so OnPropertyChanged(null, name) reports the
	    /// change on the application object itself. Nothing is raised when there are no
	    /// subscribers.
	    /// </summary>
	    public virtual void OnPropertyChanged(object target, string propertyName)
	    {
		    if (PropertyChanged != null)
		    {
			    PropertyChanged(target ?? this, new PropertyChangedEventArgs(propertyName));
		    }
	    }

		/// <summary>
		/// Cache for UpdaterCertificate; it stays null until the getter first loads the embedded
		/// certificate.
		/// </summary>
		private X509Certificate2 _updaterCertificate = null;

		public const int InternetExplorer11EdgeMode = 11001;
		public const int InternetExplorer11 = 11000;
		public const int InternetExplorer10 = 10001;

		/// <summary>
		/// Main encrypted database context. Application_Startup creates it with no key, and the
		/// Password setter unlocks it by writing the same password here and to
		/// userSettingsConnection.
		/// </summary>
		private ISQLCipherContext connection;
		private ISQLCipherContext userSettingsConnection;
		private KeyboardListener keyboardListener;
		private IRegistryRepository registry;
		private IApplicationServices applicationServices;
		private UpdateClient updater;
		/// <summary>
		/// Created owned in Application_Startup and kept here for the life of the process. Whether
		/// this process got it first decides between serving commands and forwarding them to the
		/// running instance.
		/// </summary>
		private Mutex applicationMutex;
		private Mutex mainWindowMutex;
		private WindowMediator windowMediator;
		/// <summary>
		/// The last key-down not yet released, used by OmniWindowKeyboardListener to detect a
		/// chord; OmniWindowKeyboardKeyUp clears it when that key goes up.
		/// </summary>
		private RawKeyEventArgs previousArgs;
		/// <summary>
		/// The key-down before previousArgs; only the three-key chord path reads it.
		/// </summary>
		private RawKeyEventArgs secondPreviousArgs;
		/// <summary>
		/// Set by SetCurrentHotKeyBinding. Duplicates collapse, so it can hold fewer than three
		/// keys.
		/// </summary>
		private HashSet<Key> hotkeys;
		private CommandServer commandServer;
		private CommandClient commandClient;
		private UserPreferences userPreferences;
		private RollingLog rollingLog;
		/// <summary>
		/// Remembers the client whose authentication events are already forwarded, so repeated
		/// unlocks with the same client do not add a second pair of handlers.
		/// </summary>
		private ICodebookCloudClient forwardedCodebookCloudClient;
		/// <summary>
		/// Cache behind MainDatabaseSalt; null means the salt has not yet been read from the file.
		/// </summary>
		private byte[] mainDatabaseSalt;
		private IRegistryPreferences registryPreferences;
		/// <summary>
		/// Shown at the start of Application_Startup and closed near its end.
		/// </summary>
		public SplashScreen _splash;

		/// <summary>
		/// Three hex strings passed unchanged, together with UpdaterCertificate, to the
		/// UpdateClient built in InitializeUpdateClient; this class does not read them itself.
		/// </summary>
		private readonly string[] _updaterPublicKeys =
		{
			"3082010a0282010100c38f5a246c38ed1db4fdcbbb8b4adf363506074a9f879026442732c80035dee574b" +
			"b2aa6ee1d4eb285fe0542062ce4dd31d0489fbd5202fa40a9535bdd6bf8861a6495e30de0be4bcee0e499" +
			"b9cec7f0cbe29abec2a86efda78d838c1ffb752d4275a39731c4c06844c361d7588157d9b64e22d5a02c1" +
			"ac638a384d6b269daef10e0421a4d86fdcdbe8e7e7d920a5c14e9e4f8bf78665c9aeb1ad678789299e9b6" +
			"60f04b702d2f435c5afa9edd52ba71d7d834a58b3d39648851b51dcbcaf90bd5926f8f38f6193489ba28c7" +
			"f3901b39cb278406677fac245298eb7929c63bcbb18298a1d9d61e984b106e6a686be5de26397019ca476b" +
			"c890faa970507202830203010001",
			"3082010A0282010100BDB62203792934996E066CCFB88AC43B11D94563233748A29AC82789F3DE45D72C9" +
			"B090F6703C6EC188290F876AE3931B07C04E942488498B04B0E87285FD48D9EDA37FC190500A742D248299" +
			"E47F83310F06A2BEA1F08F11C46D4EA8F2014F6A4E951BEEC12945DB7DAC610F72E7A37D116B78AB8B3425" +
			"D0613B0EDE5C95DDDB375CCE500F2AB0F74504A7C9A42C8C46B6550727B4C8EEA37FB3F26931927F0CF2B069" +
			"F53936429EC476377DFC7FD0E77801A609F5897310D16FDF6BCEEB586E252C284DE2799322D2FA016E8A99D4" +
			"DA52AC4B9A0D511BB70261472E0CE22A5D3EDD905B7F99F5C81C55646A08EA641364A5BFA38D01ED4BD4F8F6" +
			"F5CB604D70203010001",
			"044f7c026fa8e5732902edacfc53b803398ebe5a8c2bb0568e3c6099659ed746adefa3dc80a94fb25e09a824" +
			"23b7072ebf01fbca568d923152630c139d3b73a9429a965ca4ee0a4d4e07f602f8859012937de44fa4afd556" +
			"7329c3a68cea72c554"
		};
	    
        /// <summary>
        /// Loaded once from the manifest resource updater.cer, looked up with the App type so its
        /// namespace prefixes the resource name. The result is cached in _updaterCertificate for
        /// all later reads, including each InitializeUpdateClient call.
        /// </summary>
        public X509Certificate2 UpdaterCertificate
        {
            get
            {
                if (_updaterCertificate != null) return _updaterCertificate;

				// Load certificate from Assembly resource
	            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(App), "updater.cer"))
	            {
					// The stream is copied into memory because this X509Certificate2 constructor
					// takes the whole certificate as a byte array.
					using (MemoryStream ms = new MemoryStream())
					{
						stream.CopyTo(ms);
						byte[] certificateBytes = ms.ToArray();
						_updaterCertificate = new X509Certificate2(certificateBytes);
					}
	            }

                return _updaterCertificate;
            }
        }

	    /// <summary>
	    /// Built in Application_Startup from the registry and the configured local channel; it
	    /// supplies the channel read into CurrentReleaseChannel.
	    /// </summary>
	    public ReleaseChannelRepository ReleaseChannelRepository { get; set; }

        /// <summary>
        /// All of these folders are assigned in Application_Startup. Sync sits under the data
        /// folder, and cloud, local-network, codebook-cloud and messages sit under sync. Backup and
        /// backups are two different children of the data folder.
        /// </summary>
        public string ApplicationDataFolder { get; set; }
        public string ApplicationBackupFolder { get; set; }
        public string ApplicationSyncFolder { get; set; }
        public string ApplicationCloudFolder { get; set; }
        public string ApplicationLocalNetworkFolder { get; set; }
		public string ApplicationSyncBackupFolder { get; set; }
		public string ApplicationCodebookCloudFolder { get; set; }
		public string ApplicationMessagesFolder { get; set; }
		
	    /// <summary>
	    /// The ApplicationExiting handler from startup writes both timestamps to UserPreferences,
	    /// but only when they hold a value and only if that service resolves.
	    /// </summary>
	    public DateTime? SyncAllowedUtcTimestamp { get; set; }
	    public DateTime? LastRestoredAtUtcTimestamp { get; set; }

        public event EventHandler MainWindowDisplayed;

        /// <summary>
        /// Passes the caller's sender through unchanged; nothing is raised when no one has
        /// subscribed.
        /// </summary>
        public void RaiseMainWindowDisplayed(object sender, EventArgs e)
		{
			MainWindowDisplayed?.Invoke(sender, e);
		}

        /// <summary>
        /// Created at startup, if absent, under the application data folder.
        /// </summary>
        public string CrashFolder { get; set; }

		private AttachmentDisplayStyle attachmentDisplayStyle = AttachmentDisplayStyle.ThumbnailPreview;
        /// <summary>
        /// Every set raises AttachmentDisplayStyleChanged with the new value, even when it equals
        /// the old one. Application_Startup sets ThumbnailPreview once, which is also the field's
        /// initial value.
        /// </summary>
        public AttachmentDisplayStyle AttachmentDisplayStyle
        {
            get { return attachmentDisplayStyle; }
            set 
            {
                attachmentDisplayStyle = value;
	            AttachmentDisplayStyleChanged?.Invoke(this, attachmentDisplayStyle);
            }
        }

        public event EventHandler<AttachmentDisplayStyle> AttachmentDisplayStyleChanged;

        /// <summary>
        /// Read lazily from the main database file once, then served from the cache. Assigning
        /// through the setter, null included, replaces or clears that cache.
        /// </summary>
        public byte[] MainDatabaseSalt
        {
            // We only retrieve the salt initially and when needed, which should only occur before a migration
            // where we will need to reencrypt the database due to using the 3 way hmac option.
            get
            {
                if (mainDatabaseSalt == null)
                {
                    // FileShare.ReadWrite lets this read succeed while the SQLCipher connection
                    // already has the same file open.
                    using (FileStream s = new FileStream(DatabaseFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // SQLCipher keeps the per-database salt unencrypted in the first 16 bytes
                        // of the file, which is why exactly 16 bytes are read from offset zero.
                        byte[] salt = new byte[16];
                        s.Read(salt, 0, salt.Length);
                        s.Close();
                        // Stored through the setter so the next get returns the cached bytes. A
                        // missing file throws FileNotFoundException from the stream constructor
                        // and leaves the cache null.
                        MainDatabaseSalt = salt;
                    }
                }

                return mainDatabaseSalt;
            }
            set { mainDatabaseSalt = value; }
        }

	    /// <summary>
	    /// Raised by every LockState set. Application_Startup subscribes to replace UnitOfWorkQueue
	    /// whenever the state becomes Locked.
	    /// </summary>
	    public event EventHandler<LockState> ApplicationLockStateChanged;

        /// <summary>
        /// Set in Application_Startup: strip.db and settings.db go in the data folder,
        /// changesets.db in the sync folder.
        /// </summary>
        public string DatabaseFilename { get; set; }
        public string ChangesetsFilename { get; private set;  }
        public string UserSettingsDatabaseFilename { get; set; }

        /// <summary>
        /// The window that had focus when the secret agent hotkey fired, recorded by
        /// DisplaySecretAgentWindow before its window is shown.
        /// </summary>
        public IntPtr ForegroundWindow { get; set; }

        /// <summary>
        /// Backed by the field named unlocked, which holds any LockState and starts as Locked.
        /// Every set raises ApplicationLockStateChanged, with no check that the value changed.
        /// </summary>
        public LockState LockState
        {
            get { return unlocked; }
            set
            {
                unlocked = value;
                ApplicationLockStateChanged?.Invoke(this, value);
            }
        }

		/// <summary>
		/// OmniWindowKeyboardListener returns at once while this is false. Application_Startup
		/// turns it on after binding the hotkeys and attaching the listeners.
		/// </summary>
		public bool MonitorHotkeys { get; set; }
        public KeyboardListener KeyboardListener { get { return keyboardListener; } }
        public IRegistryRepository Registry { get { return registry; } }
        public IInstallationService Installation { get; set; }
	    public IUpdateClient UpdateClient => updater;
	    public IOperatingSystemService OperatingSystem { get; set; }
        public IFileSystem FileSystem { get; set; }
	    public IClock Clock { get; set; }

	    public event EventHandler<byte[]> SyncKeyChanged;

	    private byte[] syncKeyValue;

        /// <summary>
        /// Every set, null included, raises SyncKeyChanged with the new bytes.
        /// OpenApplicationDatabase and InitializeApplicationWith both set it from the stored sync
        /// key.
        /// </summary>
        public byte[] SyncKeyValue
        {
		    get => syncKeyValue;
		    set
		    {
			    syncKeyValue = value;
			    SyncKeyChanged?.Invoke(this, value);
		    }
	    }

	    private bool debugMode;

	    /// <summary>
	    /// Raises DebugModeChanged on every set. Application_Startup may set it twice: once for the
	    /// configuration flag and once for a debugger parent process.
	    /// </summary>
	    public bool DebugMode
	    {
		    get => debugMode;
		    set
		    {
				debugMode = value;
			    DebugModeChanged?.Invoke(this, value);
		    }
	    }

	    /// <summary>
	    /// A snapshot that CloseDatabases takes from the UserPreferences service before the
	    /// databases close, so the value stays readable while the application is locked.
	    /// </summary>
	    public bool IsWindowsHelloUnlockEnabled { get; private set; }

        /// <summary>
        /// ApplicationBeginUnlocking is raised first and directly, because its handler from
        /// Application_Startup initializes the application services. ApplicationUnlocking
        /// subscribers can then resolve services through GetApplicationService.
        /// </summary>
        public void RaiseApplicationUnlocking()
        {
            ApplicationBeginUnlocking?.Invoke(this, EventArgs.Empty);
            RaiseEventHandler(InvocationStyle.Synchronous, ApplicationUnlocking, this, EventArgs.Empty);
        }

        public void RaiseApplicationLocking()
        {
            RaiseEventHandler(InvocationStyle.Synchronous, ApplicationLocking, this, EventArgs.Empty);
        }

        public event EventHandler ApplicationBeginUnlocking;
        public event EventHandler<EventArgs> ApplicationUnlocking;
        public event EventHandler ApplicationExiting;
        public event EventHandler<EventArgs> ApplicationLocking;
        public event EventHandler<MessageDetails> SyncPreFlightCheckFailure;
        public event EventHandler<MessageDetails> SyncStarted;
        public event EventHandler<MessageDetails> SyncProgressChanged;
        public event EventHandler<SharedEntryDetails> SyncSharedEntriesReceived;
        public event EventHandler<MessageDetails> SyncErrorOccurred;
		public event EventHandler<SyncCompleteSuccessArgs> SyncCompleteSuccess;
        public event EventHandler<EventArgs> SyncDone;
        public event EventArgHandler<SyncServiceStatus, MessageDetails> SyncServiceStatusChanged;

        public event EventHandler<ContactsRefreshedArgs> ContactsUpdated;
        public event EventHandler<string> SharedEntryDisplayRequested;
		public event EventHandler<string> InvitationRequestReceived;
        public event EventHandler<EventArgs> InvitationRequestProcessed;

        public void RaiseInvitationRequestProcessed()
        {
            RaiseEventHandler(InvocationStyle.Synchronous, InvitationRequestProcessed, this, EventArgs.Empty);
        }

        /// <summary>
        /// These three events have no storage of their own: handlers go straight onto
        /// magicLinkAuthenticationTokenProcessor. That processor is created in Application_Startup,
        /// so subscribe only after startup has run.
        /// </summary>
        public event EventHandler<MessageDetails> TokenAuthenticationProcessBeginning
        {
            add
            {
                magicLinkAuthenticationTokenProcessor.TokenProcessBeginning += value;
            }
            remove
            {
                magicLinkAuthenticationTokenProcessor.TokenProcessBeginning -= value;
            }
        }

        public event EventHandler<MessageDetails> TokenAuthenticationFailed
        {
            add
            {
                magicLinkAuthenticationTokenProcessor.TokenAuthenticationFailed += value;
            }
            remove
            {
                magicLinkAuthenticationTokenProcessor.TokenAuthenticationFailed -= value;
            }
        }

        public event EventHandler<MessageDetails> TokenAuthenticationProcessEnded
        {
            add
            {
                magicLinkAuthenticationTokenProcessor.TokenProcessEnded += value;
            }
            remove
            {
                magicLinkAuthenticationTokenProcessor.TokenProcessEnded -= value;
            }
        }

        /// <summary>
        /// Raised from the CodebookCloudAutoSyncEnabled setter, with each handler on its own
        /// thread-pool task.
        /// </summary>
        public event EventHandler<bool> CodebookCloudAutoSyncToggled;
        /// <summary>
        /// Created signalled in Application_Startup and used as a single-holder lock: a successful
        /// WaitOne takes it, and ReleaseSyncLock gives it back.
        /// </summary>
        public AutoResetEvent SyncAccessEvent { get; set; }

        /// <summary>
        /// Asynchronous, so each ContactsUpdated handler runs on the thread pool and this call
        /// returns before any of them finish.
        /// </summary>
        public void RaiseContactsUpdated(object sender, ContactsRefreshedArgs e)
        {
            RaiseEventHandler(InvocationStyle.Asynchronous, ContactsUpdated, sender, e);
        }

		/// <summary>
		/// Like the other synchronous Raise methods here, handlers run on the caller's thread in
		/// subscription order, and an exception in one skips the handlers after it.
		/// </summary>
		public void RaiseSyncPreFlightCheckFailure(object sender, MessageDetails message)
		{
			RaiseSyncEventHandler(InvocationStyle.Synchronous, SyncPreFlightCheckFailure, sender, message);
		}

		public void RaiseSyncStarted(object sender, MessageDetails message)
		{
			RaiseSyncEventHandler(InvocationStyle.Synchronous, SyncStarted, sender, message);
		}

		/// <summary>
		/// Two events per call: SyncProgressChanged subscribers run first, then
		/// SynchronizationProcessing subscribers with the same sender and message.
		/// </summary>
		public void RaiseSyncProgressChanged(object sender, MessageDetails message)
		{
			RaiseSyncEventHandler(InvocationStyle.Synchronous, SyncProgressChanged, sender, message);
			RaiseSyncEventHandler(InvocationStyle.Synchronous, SynchronizationProcessing, sender, message);
		}

		public void RaiseSyncSharedEntriesReceived(object sender, SharedEntryDetails details)
        {
            RaiseSyncEventHandler(InvocationStyle.Synchronous, this.SyncSharedEntriesReceived, sender, details);
        }

        public void RaiseSyncErrorOccurred(object sender, MessageDetails message)
		{
			RaiseSyncEventHandler(InvocationStyle.Synchronous, SyncErrorOccurred, sender, message);
		}

		/// <summary>
		/// SyncCompleteSuccess runs before SyncCompleted. The SyncCompleteSuccess handler added in
		/// Application_Startup raises ModelUpdated with a reset request.
		/// </summary>
		public void RaiseSyncCompleteSuccess(object sender, SyncCompleteSuccessArgs args)
		{
			RaiseSyncEventHandler(InvocationStyle.Synchronous, SyncCompleteSuccess, sender, args);
			RaiseSyncEventHandler(InvocationStyle.Synchronous, SyncCompleted, sender, args);
		}

		public void RaiseSyncDone(object sender, EventArgs args)
		{
			RaiseEventHandler(InvocationStyle.Synchronous, SyncDone, sender, args);
		}

		/// <summary>
		/// Handlers are walked one by one from the invocation list. With Sync, an exception in one
		/// handler stops the ones after it. With Async, each handler goes to the thread pool
		/// through Task.Run and the caller does not wait.
		/// </summary>
		private void RaiseSyncEventHandler<TArgs>(InvocationStyle style, EventHandler<TArgs> eventToRaise, object sender, TArgs args)
		{
			if (eventToRaise != null)
			{
				// Works on a snapshot of the invocation list, so handlers added or removed during
				// raising do not change this pass.
				Delegate[] invocationList = eventToRaise.GetInvocationList();

				// Every entry in an EventHandler<TArgs> event's list is itself an
				// EventHandler<TArgs>, so the foreach cast does not fail.
				foreach (EventHandler<TArgs> handler in invocationList)
				{
					// In the asynchronous branch the loop variable is captured per iteration, so
					// each task calls its own handler. An exception thrown inside such a task is
					// not awaited here and can reach TaskSchedulerOnUnobservedTaskException.
					if (style == InvocationStyle.Synchronous)
					{
						handler?.Invoke(sender, args);
					}
					else
						Task.Run(() => handler?.Invoke(sender, args));
				}
			}
		}

		/// <summary>
		/// Same walk as RaiseSyncEventHandler: take a snapshot of the invocation list, then either
		/// call each handler in order on this thread or start each one on the thread pool.
		/// </summary>
		private void RaiseEventHandler<T>(InvocationStyle style, EventHandler<T> eventToRaise, object sender, T args)
		{
			if (eventToRaise != null)
			{
				Delegate[] invocationList = eventToRaise.GetInvocationList();

				foreach (EventHandler<T> handler in invocationList)
				{
					if (style == InvocationStyle.Synchronous)
					{
						handler?.Invoke(sender, args);
					}
					else
						Task.Run(() => handler?.Invoke(sender, args));
				}
			}
		}

		public virtual void ResetMonitorsToAvailable()
		{
			// When no monitor resolves from the application services, the result is null and
			// nothing is reset.
			ISyncTriggerMonitor syncTriggerMonitor = GetApplicationService<ISyncTriggerMonitor>();
			syncTriggerMonitor?.ResetToAvailable();
		}

        private bool codebookCloudAutoSyncEnabled;

		/// <summary>
		/// Each set, changed or not, raises PropertyChanged first. It then starts every
		/// CodebookCloudAutoSyncToggled handler on the thread pool, and last calls
		/// AutoSyncStatusDetected handlers synchronously.
		/// </summary>
		public bool CodebookCloudAutoSyncEnabled
        {
            get { return codebookCloudAutoSyncEnabled; }
            set
            {
                codebookCloudAutoSyncEnabled = value;
				OnPropertyChanged(this, "CodebookCloudAutoSyncEnabled");
				
				EventHandler<bool> handler = CodebookCloudAutoSyncToggled;
                if (handler != null)
                {
                    Delegate[] invocationList = handler.GetInvocationList();
                    foreach (EventHandler<bool> singleHandler in invocationList)
                    {
                        // Each handler runs through Task.Run on the thread pool, so the
                        // registry write in the handler added at startup does not block the
                        // setter's caller.
                        Task.Run(() => singleHandler(this, value));
                    }
                }

                // Runs on the setter's thread and may finish before the thread-pool toggled
                // handlers have started.
                AutoSyncStatusDetected?.Invoke(this, value);
            }
        }

        public IRegistryPreferences RegistryPreferences
        {
            get { return registryPreferences; }
            set { registryPreferences = value; }
        }

		/// <summary>
		/// The returned task raises ApplicationExiting, then hands UnitOfWorkQueue.Shutdown a
		/// callback. That callback waits for any sync holding SyncAccessEvent to release it and
		/// then closes both databases.
		/// </summary>
		public Task ApplicationTerminating()
		{
			return Task.Run(() =>
			{
				// Raised on a thread-pool thread. The handler from Application_Startup saves the
				// sync-allowed and last-restored timestamps through UserPreferences.
				ApplicationExiting?.Invoke(this, EventArgs.Empty);

				UnitOfWorkQueue.Shutdown(() =>
				{
					// Signalled by OnSyncLockHeldChanged when the lock is released. It starts
					// unsignalled, so the WaitOne below blocks until that happens.
					AutoResetEvent syncComplete = new AutoResetEvent(false);

					bool inspect = false;
					
					void OnSyncLockHeldChanged(object sender, bool held)
					{
						// Releases that happen before the handler is armed are ignored. It is
						// armed right after it is subscribed, before the held check.
						if (!inspect)
						{
							return;
						}

						if (!held)
						{
							syncComplete.Set();
						}
					}

					// Subscribing before reading SyncLockHeld means a release that lands between
					// the check and WaitOne still signals syncComplete, so the wait cannot miss
					// it.
					SyncLockHeldChanged += OnSyncLockHeldChanged;
					inspect = true;

					if (SyncLockHeld)
					{
						inspect = true;
						logger.Info("Waiting for current sync to complete");
						// Blocks with no timeout until ReleaseSyncLock sets SyncLockHeld to false.
						syncComplete.WaitOne();
						logger.Info("Sync has completed");
					}

					// Unsubscribed so that later lock changes do not touch this local event after
					// the callback returns.
					SyncLockHeldChanged -= OnSyncLockHeldChanged;
					
					logger.Info("Closing application database");
					// Closed only after any running sync has released the lock, so that sync does
					// not lose its connections partway through.
					CloseDatabases();
				});
			});
		}

        public event EventHandler<bool> DebugModeChanged;

        /// <summary>
        /// Private; only the Application_Startup handler listens, and it runs an update check when
        /// AutoUpdateCheck is on.
        /// </summary>
        private event EventHandler<ReleaseChannel> ReleaseChannelUpdated;

        private ReleaseChannel currentReleaseChannel;
        public ReleaseChannel CurrentReleaseChannel
        {
            get { return currentReleaseChannel; }
            set
            {
                // The lifted ! over a null comparison gives null, which ?? turns into true.
                // Example: the first set, with the field null, gives true; current A set to an
                // equal A gives false; A to B gives true. The field is replaced either way.
                bool doUpdate = ! currentReleaseChannel?.Equals(value) ?? true;
					currentReleaseChannel = value;
				if (doUpdate)
                {
                    ReleaseChannelUpdated?.Invoke(this, value);
                }
            }
        }

        public event EventHandler<SyncServiceType> SyncServiceChanged;

	    private bool _syncLockHeld;

	    public event EventHandler<bool> SyncLockHeldChanged;

        /// <summary>
        /// The private setter ignores assignments of the current value, so PropertyChanged and
        /// SyncLockHeldChanged fire only on real transitions.
        /// </summary>
        public bool SyncLockHeld
        {
            get => _syncLockHeld;
		    private set
		    {
			    if (_syncLockHeld == value)
			    {
				    return;
			    }

			    _syncLockHeld = value;
			    OnPropertyChanged(this, nameof(SyncLockHeld));
			    SyncLockHeldChanged?.Invoke(this, _syncLockHeld);
		    }
	    }

		public bool RequestSyncLock()
		{
			// WaitOne with no timeout blocks until the event is signalled, then returns true. The
			// auto-reset event closes again as it lets this caller through, so other callers block
			// until ReleaseSyncLock.
			SyncLockHeld = SyncAccessEvent.WaitOne();
			logger.Debug($"RequestSyncLock returning {SyncLockHeld}");
			return SyncLockHeld;
		}

		/// <summary>
		/// On timeout it returns false without touching SyncLockHeld and raises
		/// SyncRequestTimedOut. Example: millisecondTimeout 5000 while another holder keeps the
		/// lock longer returns false after about five seconds, with details reading Gave up after
		/// 5000 ms.
		/// </summary>
		public bool RequestSyncLock(int millisecondTimeout)
		{
			if (!SyncAccessEvent.WaitOne(millisecondTimeout))
			{
				logger.Debug("RequestSyncLock failed to acquire sync lock");
				SyncRequestTimedOut?.Invoke(this, new MessageDetails("Unable to acquire the sync lock", $"Gave up after {millisecondTimeout} ms"));
				return false;
			}

			SyncLockHeld = true;
			logger.Debug("RequestSyncLock acquired sync lock");
			return SyncLockHeld;
		}

		/// <summary>
		/// Clears the held flag first, so SyncLockHeldChanged(false) handlers such as the shutdown
		/// waiter run before Set lets the next waiter take the event.
		/// </summary>
		public void ReleaseSyncLock()
		{
			SyncLockHeld = false;
			bool setResult = SyncAccessEvent.Set();
			logger.Debug($"ReleaseSyncLock sync access event returned {setResult} when attempting to release lock");
		}

		/// <summary>
		/// A second single-holder lock, created signalled in Application_Startup. It follows the
		/// sync lock's pattern, but only with a timeout, without events, and with a private held
		/// flag.
		/// </summary>
		private AutoResetEvent MessageCoordinatorAccessEvent { get; set; }
		private bool MessageCoordinatorLockHeld { get; set; }
		public bool RequestMessageCoordinatorLock(int millisecondTimeout)
		{
			if (!MessageCoordinatorAccessEvent.WaitOne(millisecondTimeout))
			{
				logger.Debug("RequestMessageCoordinatorLock failed to acquire message coordinator lock");
				return false;
			}

			MessageCoordinatorLockHeld = true;
			logger.Debug("RequestMessageCoordinatorLock acquired  message coordinator lock");
			return MessageCoordinatorLockHeld;
		}

		public void ReleaseMessageCoordinatorLock()
		{
			MessageCoordinatorLockHeld = false;
			bool setResult = MessageCoordinatorAccessEvent.Set();
			logger.Debug($"ReleaseMessageCoordinatorLock access event returned {setResult} when attempting to release lock");
		}

		/// <summary>
		/// RaiseSyncServiceStatusChanged stores both status and message before its handlers start,
		/// so handlers reading them see the new values.
		/// </summary>
		public SyncServiceStatus CurrentSyncServiceStatus { get; set; }
		public SyncStatusAvailability CurrentSyncStatusAvailability { get; set; }

		public MessageDetails CurrentSyncServiceMessageDetails { get; set; }

        public event EventHandler<SubscriptionStatus> SubscriptionStatusChanged;
        private SubscriptionStatus subscriptionStatus = SubscriptionStatus.NotInitialized;
        /// <summary>
        /// The getter never returns null: a null field is replaced with NotInitialized on read.
        /// Every set raises PropertyChanged.
        /// </summary>
        public SubscriptionStatus CurrentSubscriptionStatus
        {
            get => subscriptionStatus ?? (subscriptionStatus = SubscriptionStatus.NotInitialized);
	        set
			{
				subscriptionStatus = value;
				OnPropertyChanged(this, nameof(CurrentSubscriptionStatus));
			}
        }

        /// <summary>
        /// The status is stored first and the event receives the stored value, so a null status
        /// reaches handlers as NotInitialized.
        /// </summary>
        public void RaiseSubscriptionStatusChanged(object sender, SubscriptionStatus status)
        {
            CurrentSubscriptionStatus = status;
            SubscriptionStatusChanged?.Invoke(sender, CurrentSubscriptionStatus);
        }

        public event EventHandler<EventArgs> SyncBeginning;
        public event EventHandler<EventArgs> SyncEnded;
        public event EventHandler<EventArgs> SyncTerminated;
        public event EventHandler ApplicationThemeUpdated;
        public event EventHandler<EventArgs> ApplicationEditBeginning;
        public event EventHandler<EventArgs> ApplicationEditEnding;

        public string GetDebugObjectId(object sender)
        {
			return debugObjectTracker.GetObjectId(sender);
        }

	    /// <summary>
	    /// Nesting depth of edit sessions. Example: Begin, Begin, End, End raises
	    /// ApplicationEditBeginning only on the first call and ApplicationEditEnding only on the
	    /// last.
	    /// </summary>
	    private int applicationEditCount;

        public event EventHandler<CommitStats> ApplicationSaveComplete;

        /// <summary>
        /// Completes a new installation from the setup answers. It sets the password, opens both
        /// databases, stores the sync key, saves preferences, may add an account entry, unlocks and
        /// raises unlocking. It then requests a sync when the service type is CodebookCloud and
        /// configures Windows Hello. The outer catch logs any exception, which stops the remaining
        /// steps and leaves the earlier ones in place.
        /// </summary>
        public void InitializeApplicationWith(NewInstallConfiguration configuration)
        {
            try
            {
                // Must come before the open calls, since the Password setter is how both SQLCipher
                // contexts receive their key.
                Password = configuration.MasterPassword;

                try
                {
                    bool dbOpenedSuccess = OpenApplicationDatabase(configuration.IncludeSampleDataOnSetup);
                    bool settingsDbOpenedSuccess = OpenUserSettingsDatabase();

                    // Both opens must succeed; each returns false rather than throwing when it
                    // fails.
                    if ( dbOpenedSuccess && settingsDbOpenedSuccess )
                    {
						LockState = LockState.Unlocked;
                    }
					else
					{
						// If one of the open operations failed, close both. This will
						// trigger the restore wizard flow which we need if we're restoring an existing database.
						CloseDatabases();
					}
                }
                catch (Exception)
                {
                    logger.Info("Failed to setup database");
                }

                // The inner catch only logs, so this line runs even after an open failure;
                // anything it throws then goes to the outer catch.
                SyncKeyRepository repository = new SyncKeyRepository(Connection.DatabaseConnection);
                repository.Save(configuration.SyncKey);
                SyncKeyValue = configuration.SyncKey;

                Connection.AttachSessionTrackingDatabase();

                UserPreferences preferences = new UserPreferences(this, registry);

                RegistryPreferences.SetCodebookCloudUpgradePitchDisplayed(true);

                // All preference setters are applied inside the callback passed to Save.
                preferences.Save(t =>
				{
					if (configuration.CodebookCloudUser != null)
					{
						preferences.SetCodebookCloudUser(configuration.CodebookCloudUser);
					}

					if (configuration.CodebookCloudCredentials != null)
					{
						preferences.SetCodebookCloudCredentials(configuration.CodebookCloudCredentials);
					}

					// Either a user or credentials is enough to make CodebookCloud the sync
					// service type.
					if (configuration.CodebookCloudUser != null || configuration.CodebookCloudCredentials != null)
					{
						preferences.SetSyncServiceType(SyncServiceType.CodebookCloud);
					}

					preferences.SetAutoTimeoutEnabled(configuration.AutoTimeoutEnabled);
					preferences.SetAutoTimeoutPeriod(configuration.SelectedTimeoutPeriod);
					preferences.SetSortCustomLabel(configuration.SelectedLabelSortType);
					preferences.SetShouldNotifyWhenLocking(configuration.DisplayNotificationWhenApplicationLocks);
					preferences.EnableStats = configuration.EnableAnonymousStatistics;
				});


				// Example: with no cloud user or credentials, a sync key present and
				// GeneratedSyncKey false, as when an existing key was supplied, the manual sync
				// prompt turns on. A generated key turns on the backup prompt below instead.
				if ((configuration.CodebookCloudUser == null && configuration.CodebookCloudCredentials == null) &&
                    SyncKeyValue != null && configuration.GeneratedSyncKey == false)
                {
                    PostNewInstallManualSyncPrompt = true;
                }

				if (configuration.CreatedCodebookCloudAccount)
				{
					StoreCodebookCloudAccountInDatabase(configuration.CodebookCloudEmailAddress, configuration.CodebookCloudPassword);
				}
                
                PostNewInstallBackupSyncKeyPrompt = configuration.GeneratedSyncKey;

                LockState = LockState.Unlocked;

                CurrentSyncStatusAvailability.AutoSyncEnabled = true;
                // Raised before any sync is requested, because the unlocking handler initializes
                // the services and RequestCodebookCloudSync resolves its trigger from them.
                RaiseApplicationUnlocking();

				// Reads the local preferences object saved above, so it sees the service type set
				// inside the Save callback.
				if (preferences.GetSyncServiceType() == SyncServiceType.CodebookCloud)
                {
                    RequestCodebookCloudSync();
                }

				App app = (App)Application.Current;

				// Hello unlock is enabled whenever EnableWindowsHelloUnlock is true. The master
				// password is stored only when EnableStoreMasterPasswordWithHello is also true; in
				// every other case any stored credential is deleted.
				if (configuration.EnableWindowsHelloUnlock)
				{
					if (configuration.EnableStoreMasterPasswordWithHello)
					{
						preferences.IsWindowsHelloUnlockEnabled = true;
						app.WindowsHelloService.StoreCredential(configuration.MasterPassword);
					}
					else
					{
						preferences.IsWindowsHelloUnlockEnabled = true;
						app.WindowsHelloService.DeleteStoredCredential();
					}
				}
				else
				{
					preferences.IsWindowsHelloUnlockEnabled = false;
					app.WindowsHelloService.DeleteStoredCredential();
				}

				preferences.HelloPasswordReminderPeriod = configuration.HelloPasswordReminderPeriod;
			}
            catch (Exception e)
            {
                logger.Error(e, "Failure during application setup with configuration.");
            }
        }

        public IWindowBuilder<DisplayConfiguration> MainWindowBuilder { get; set; }

		/// <summary>
		/// Adds one entry to the open main database through a single unit of work. The work holds a
		/// category found by name or newly created, the entry, optional email and password fields
		/// and a website field; it is then committed and a model reset is requested.
		/// </summary>
		public void StoreCodebookCloudAccountInDatabase(string codebookCloudEmailAddress, string codebookCloudPassword)
		{
			// Captured from MainThreadScheduler, which Application_Startup sets on the UI thread,
			// so the continuation below runs there.
			TaskScheduler uiThread = MainThreadScheduler;

			var categoryRepository = new CategoryRepository(connection.DatabaseConnection);
			var fieldTypeRepository = new FieldTypeRepository(connection.DatabaseConnection);

			DefaultUnitOfWork newAccountWork = new DefaultUnitOfWork(this, connection, new SystemClock());

			const string codebookCloudCategoryName = "Codebook Cloud";
			Category codebookCloudCategory = categoryRepository.FindByName(codebookCloudCategoryName);

			// A category with this name is reused when present, so repeated calls add no second
			// category; the entry itself is added on every call.
			if (codebookCloudCategory == null)
			{
				codebookCloudCategory = new Category()
				{
					name = codebookCloudCategoryName,
					image = "icon_locks_safe.png"
				};

				newAccountWork.Register(codebookCloudCategory);
			}
			
			Entry codebookCloudEntry = new Entry
			{
				name = "Codebook Cloud",
				image = "icon_computer_gpg.png",
				Category = codebookCloudCategory
			};

			newAccountWork.Register(codebookCloudEntry);

			if (!String.IsNullOrEmpty(codebookCloudEmailAddress))
			{
				FieldType emailType = fieldTypeRepository.FindByName(FieldType.DefaultDisplayName.Email);

				// Field positions are fixed at email 0, password 1 and website 2, whether or not
				// the earlier fields exist. Example: an empty email address gives fields at
				// positions 1 and 2 only.
				Field emailField = new Field()
				{
					FieldType =  emailType,
					EntryTrackingId = codebookCloudEntry.TrackingId,
					value = codebookCloudEmailAddress,
					idx = 0
				};
				
				newAccountWork.Register(emailField);
			}

			if (!String.IsNullOrEmpty(codebookCloudPassword))
			{
				FieldType passwordType = fieldTypeRepository.FindByName(FieldType.DefaultDisplayName.Password);

				Field passwordField = new Field()
				{
					FieldType = passwordType,
					EntryTrackingId = codebookCloudEntry.TrackingId,
					value = codebookCloudPassword,
					idx = 1
				};
				
				newAccountWork.Register(passwordField);
			}

			FieldType websiteType = fieldTypeRepository.FindByName(FieldType.DefaultDisplayName.Website);

			Field websiteField = new Field()
			{
				Entry = codebookCloudEntry,
				EntryTrackingId = codebookCloudEntry.TrackingId,
				FieldType = websiteType,
				value = "https://www.codebook.example/",
				idx = 2
			};

			newAccountWork.Register(websiteField);

			// ContinueWith with no options runs after the commit task ends in any way, including
			// when it throws. It then raises ModelUpdated with a reset request on the UI thread.
			newAccountWork.Commit().ContinueWith(t => { RaiseModelUpdated(this, true); }, uiThread);
		}

        /// <summary>
        /// Sends the commit result out three ways. ApplicationSaveComplete handlers run on the
        /// thread pool, AsyncSaveEntryCompleted runs synchronously when the sender is a UnitOfWork,
        /// and a SavedToDatabase state change is posted to the UI thread.
        /// </summary>
        public void ApplicationSaveCompleted(object sender, CommitStats stats)
        {
            if (ApplicationSaveComplete != null)
            {
                Delegate[] invocationList = ApplicationSaveComplete.GetInvocationList();

                foreach (EventHandler<CommitStats> handler in invocationList)
                {
                    // One task per handler, so a slow or throwing handler does not delay the
                    // others or this caller.
                    Task.Run(() => handler?.Invoke(sender, stats));
                }
            }

            // The sender is the unit of work the queue committed, the one AsyncSaveEntryRequested
            // named.
            if (sender is UnitOfWork work)
            {
                AsyncSaveEntryCompleted?.Invoke(this, work);
            }

            // Posted to the UI thread without waiting, since the save queue's thread calls this.
            Task.Run(() => RunOnUiThread(() => CurrentSyncStatusAvailability.RaiseLocalSystemStateChanged(SyncStatusChangeType.SavedToDatabase)));
        }

        public void RaiseApplicationEditBeginning()
        {
            // Only the step from zero to one raises ApplicationEditBeginning; nested begins just
            // raise the count.
            if (applicationEditCount == 0)
            {
                RaiseEventHandler(InvocationStyle.Synchronous, ApplicationEditBeginning, this, EventArgs.Empty);
            }

            ++applicationEditCount;
        }

        public void RaiseApplicationEditEnding()
        {
            --applicationEditCount;

            // Only the return to zero raises ApplicationEditEnding.
            if (applicationEditCount == 0)
            {
                RaiseEventHandler(InvocationStyle.Synchronous, ApplicationEditEnding, this, EventArgs.Empty);
            }
        }

        public void RaiseSyncBeginning()
        {
            RaiseEventHandler(InvocationStyle.Synchronous, SyncBeginning, this, EventArgs.Empty);
        }

        public void RaiseSyncEnded()
        {
            RaiseEventHandler(InvocationStyle.Synchronous, SyncEnded, this, EventArgs.Empty);
        }

        public void RaiseSyncTerminated()
        {
            RaiseEventHandler(InvocationStyle.Synchronous, SyncTerminated, this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores status and message before raising. It then starts each SyncServiceStatusChanged
        /// handler on the thread pool and calls SynchronizationProcessingComplete handlers
        /// synchronously with the same arguments.
        /// </summary>
        public void RaiseSyncServiceStatusChanged(object sender, SyncServiceStatus status, MessageDetails message)
        {
            CurrentSyncServiceStatus = status;
            CurrentSyncServiceMessageDetails = message;

            if (SyncServiceStatusChanged != null)
            {
                Delegate[] invocationList = SyncServiceStatusChanged.GetInvocationList();

                foreach (EventArgHandler<SyncServiceStatus, MessageDetails> handler in invocationList)
                {
                    Task.Run(() => handler(sender, status, message));
                }
            }

            SynchronizationProcessingComplete?.Invoke(sender, status, message);
        }

		public void RaiseSyncServiceChanged(object sender, SyncServiceType serviceType)
		{
		    SyncServiceChanged?.Invoke(this, serviceType);
		}

        private IOperatingSystemEvents operatingSystemEvents;

        public IOperatingSystemEvents OperatingSystemEvents
        {
            get { return operatingSystemEvents; }
            set { operatingSystemEvents = value; }
        }

		public ApplicationConfiguration ApplicationConfiguration { get; set; }
		private readonly string applicationMutexName = String.Format("{0}-{1}", Assembly.GetExecutingAssembly().GetName().Name,
			Assembly.GetExecutingAssembly().GetName().Version);

		/// <summary>
		/// Parent-process names that turn on DebugMode. Process.ProcessName carries no .exe
		/// extension, and the ordinal comparison is case-sensitive.
		/// </summary>
		private readonly string[] DebugMonitorProcessNames =
		{
			"msvsmon",
			"JetBrains.Debugger.Worker64c",
			"JetBrains.Debugger.Worker"
		};

		/// <summary>
		/// Filled in Application_Startup in the order token, contactId, invitationCode; startup
		/// matching and GetLaunchIdentifier both take the first match.
		/// </summary>
		private readonly IList<LaunchIdentifier> launchIdentifiers = new List<LaunchIdentifier>();
        private LockState unlocked = LockState.Locked;
		private ThemeService themeService;
        private MagicLinkAuthenticationTokenProcessor magicLinkAuthenticationTokenProcessor;
        private ShareWithWindow shareWithWindow;
        
        
        /// <summary>
        /// Runs before Application_Startup, so only state that needs none of startup's folders,
        /// registry or dispatcher is created here.
        /// </summary>
        public App()
        {
            OperatingSystem = new OperatingSystemService();
            CurrentSyncStatusAvailability = new SyncStatusAvailability();
            // Sharing with contacts goes through Codebook Cloud, so it is available exactly when
            // Codebook Cloud sync is.
            CurrentSyncStatusAvailability.CanSyncWithCodebookCloudChanged += (s, available) => ShareWithStatusAvailabilityChanged?.Invoke(this, available);
        }

		private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Must run on the UI thread, as Startup handlers do; continuations scheduled on
            // MainThreadScheduler later run on this thread.
            MainThreadScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            UnitOfWorkQueue = new UnitOfWorkQueue();

			// Both locks start signalled, so the first request for each succeeds at once.
			SyncAccessEvent = new AutoResetEvent(true);
			MessageCoordinatorAccessEvent = new AutoResetEvent(true);

			operatingSystemEvents = new OperatingSystemEventsMonitor();
			// Each lock swaps in a fresh UnitOfWorkQueue, so work queued in one unlocked session
			// is not carried into the next through this property.
			ApplicationLockStateChanged += delegate(object s, LockState lockState)
			{
				if (lockState == LockState.Locked)
				{
					logger.Trace("Initializing the UnitOfWorkQueue");
					UnitOfWorkQueue = new UnitOfWorkQueue();
				}
			};
            // These two route background-thread and unobserved task exceptions to
            // ReportUnhandledApplicationException.
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            Dispatcher = new DispatchAdapter(this);
            Clock = new SystemClock();
            FileSystem = new FileSystem();
            registry = new RegistryRepository();
			applicationServices = new ApplicationServices(this);

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		    string configFile = Path.Combine(appData, "Evvefen LLC", "Strip", "codebook.config");

            // Build receives the command-line arguments and a callback for configuration errors.
            // That callback shows a modal error dialog on the UI thread and calls Shutdown once
            // the dialog closes.
            ApplicationConfiguration = ApplicationConfiguration.Build(this, configFile, e.Args, 
				error => RunOnUiThread(() =>
			{
				MessageBoxDialog dialog = new MessageBoxDialog("Startup Configuration Error", error, "Application Startup Configuration Error", MessageBoxIcon.Error)
				{
					WindowStartupLocation = WindowStartupLocation.CenterScreen,
					Details = { Visibility = Visibility.Collapsed },
					No = { Visibility = Visibility.Collapsed },
					Yes = { Content = StripLib.Properties.Resources.OK  }
				};

                dialog.Yes.Click += (s, arg) =>
                {
                    dialog.Close();
                };

                dialog.ShowDialog();
                Shutdown();
            }));
            
            // Setup our logger
            LogManager.Configuration.Install(new InstallationContext());

            // Setup our in memory logging
            rollingLog = new RollingLog(ApplicationConfiguration);
			// Every theme change sets DropShadowKey back to false, the same value that is set once
			// further down.
			ApplicationThemeUpdated += (s, a) => { Application.Current.Resources[SystemParameters.DropShadowKey] = false; };
			themeService = new ThemeService(this);
			themeService.OperatingSystemThemeUpdated += (s, a) => ApplicationThemeUpdated?.Invoke(this, EventArgs.Empty);

			// Set before any later window is created, so new threads and resource lookups use the
			// configured culture.
			InitializeLocalization(ApplicationConfiguration);

			TaskRunner userPresenceUnavailableRunner = new TaskRunner(InvocationStyle.Asynchronous);
			EventRaiser userPresenceUnavailableWriter = new EventRaiser(InvocationStyle.Asynchronous);
			magicLinkAuthenticationTokenProcessor = new MagicLinkAuthenticationTokenProcessor(this, userPresenceUnavailableRunner, userPresenceUnavailableWriter);

			ViewContactProcessor viewContactProcessor = new ViewContactProcessor(this);
			InvitationTokenProcessor invitationTokenProcessor = new InvitationTokenProcessor(this);
			// Each key is what the identifier matches in the launch arguments; the matching
			// entry's processor is later called with the identifier's value.
			launchIdentifiers.Add(new LaunchIdentifier
			{
				Key = "token",
				LaunchProcessor = magicLinkAuthenticationTokenProcessor.Process
			});

			launchIdentifiers.Add(new LaunchIdentifier
			{
				Key = "contactId",
				LaunchProcessor = viewContactProcessor.Process
			});
			
			launchIdentifiers.Add(new LaunchIdentifier
			{
				Key = "invitationCode",
				LaunchProcessor = invitationTokenProcessor.Process
			});

			Application.Current.Resources[SystemParameters.DropShadowKey] = false;

            // Shown without auto-close, and closed near the end of startup with a five-second
            // fade.
            _splash = new SplashScreen("/Images/transparent.png");
            _splash.Show(false);

            // SPI_SETFOREGROUNDLOCKTIMEOUT
            Native.SystemParametersInfo(0x2001, 0, IntPtr.Zero, 0x02);

            // Passes this process's own id to AllowSetForegroundWindow, which
            // ShowAndSetForegroundWindow later builds on when it calls SetForegroundWindow.
            Native.AllowSetForegroundWindow(Process.GetCurrentProcess().Id);

            AttachmentDisplayStyle = AttachmentDisplayStyle.ThumbnailPreview;

            // Every folder and database path below derives from this one, so it is assigned before
            // them.
            ApplicationDataFolder = appData + "\\Evvefen LLC\\Strip";
            ApplicationSyncFolder = Path.Combine(ApplicationDataFolder, "sync");
            ApplicationCloudFolder = Path.Combine(ApplicationSyncFolder, "cloud");
            ApplicationLocalNetworkFolder = Path.Combine(ApplicationSyncFolder, "local-network");
			ApplicationCodebookCloudFolder = Path.Combine(ApplicationSyncFolder, "codebook-cloud");
			ApplicationMessagesFolder = Path.Combine(ApplicationSyncFolder, "messages");
            ApplicationSyncBackupFolder = Path.Combine(ApplicationDataFolder, "backup");
            ApplicationBackupFolder = ApplicationDataFolder + "\\backups";
            CrashFolder = Path.Combine(ApplicationDataFolder, "crashes");

            // The data and crash folders are created directly through Directory; the sync folders
            // go through the FileSystem abstraction set above.
            if (!Directory.Exists(ApplicationDataFolder))
            {
                logger.Info("Application Data Folder does not exist, creating {0}", ApplicationDataFolder);
                Directory.CreateDirectory(ApplicationDataFolder);
            }

			if (!Directory.Exists(CrashFolder))
			{
				logger.Info($"Application crash folder does not exist, creating {CrashFolder}");
				Directory.CreateDirectory(CrashFolder);
			}

            CreateApplicationSyncBackupFolderIfNecessary();
            CreateApplicationSyncFoldersIfNecessary();

            DatabaseFilename = ApplicationDataFolder + "\\strip.db";
            UserSettingsDatabaseFilename = Path.Combine(ApplicationDataFolder, "settings.db");
		    ChangesetsFilename = Path.Combine(ApplicationSyncFolder, "changesets.db");

            // Set only when absent, so an existing browser emulation entry is left as it is.
            if (!InternetExplorerBrowserEmulation.IsBrowserEmulationSet())
            {
                logger.Debug("Browser emulation not set, setting now");
                InternetExplorerBrowserEmulation.SetBrowserEmulationVersion();
            }
            else
            {
                logger.Debug("Browser emulation already set");
            }

	        MainWindowBuilder = new MainWindowBuilder();

            // Only an explicit Light or Dark overrides the theme; any other configured value
            // leaves ThemeService's own choice in place.
            if (ApplicationConfiguration.Theme == ApplicationThemeType.Light || ApplicationConfiguration.Theme == ApplicationThemeType.Dark)
            {
	            ApplicationTheme theme = ApplicationConfiguration.Theme == ApplicationThemeType.Light ? ApplicationTheme.Light : ApplicationTheme.Dark;
				themeService.Theme = theme;
				logger.Info($"Application theme overriden by user, set to {theme}");
            }

            logger.Debug("Using database file {0}", DatabaseFilename);
            logger.Debug("Using settings database file {0}", UserSettingsDatabaseFilename);

			// Both contexts start without a key; the Password property supplies it before the open
			// calls.
			connection = new SQLCipherContext(DatabaseFilename, null, this);
            userSettingsConnection = new SQLCipherContext(UserSettingsDatabaseFilename, null, this);

            keyboardListener = new KeyboardListener();

            // Built straight from the registry because the application services, which also supply
            // a UserPreferences, are not initialized until the first unlock.
            userPreferences = new UserPreferences(this, Registry);
            registryPreferences = new RegistryPreferences(this, Registry);

            // Loaded before the toggled handler below is attached, so this first set does not
            // write the same value back to the registry.
            CodebookCloudAutoSyncEnabled = registryPreferences.GetCodebookCloudAutoSyncEnabled();

            CodebookCloudAutoSyncToggled += (s, a) => { registryPreferences.SetCodebookCloudAutoSyncEnabled(a); };

			// Only logs when the subscription does not allow sync; the application keeps running.
			SubscriptionStatusChanged += (s, status) =>
            {
                if (!status.IsCodebookCloudSyncAvailable())
                {
                    logger.Info("Codebook Cloud sync is not available based on subscription status, exiting");
                }
            };
			
            commandServer = new CommandServer();
            commandClient = new CommandClient();

			ReleaseChannelRepository = new ReleaseChannelRepository(Registry, ApplicationConfiguration.LocalReleaseChannel);
			// Assigned before ReleaseChannelUpdated has a handler, so this first assignment
			// triggers no update check.
			CurrentReleaseChannel = ReleaseChannelRepository.GetCurrentReleaseChannel();

			if (ApplicationConfiguration.Debug)
            {
				// It's important that we set DebugMode to true before
				// showing the LogWindow so it has a chance to bind to our
				// DebugMode property for any changes.
	            DebugMode = true;
                Window logWindow = new LogWindow();
				logWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                logWindow.Show();
            }

			// Are we running within Visual Studio?
            try
            {
				Process parentProcess = Native.GetParentProcess(Process.GetCurrentProcess().Handle);
				// Exact ordinal match of the parent's process name against
				// DebugMonitorProcessNames; a failure to read the parent is only traced.
				if (parentProcess != null && DebugMonitorProcessNames.Any(ppn => String.CompareOrdinal(parentProcess.ProcessName, ppn) == 0))
				{
					DebugMode = true;
				}
			}
			catch (Exception exception)
            {
				logger.Trace(exception, "Failed to check parent process");
            }

			// Null when no identifier matches the arguments. ProcessLaunchIdentifier then only
			// logs, and HandleApplicationRelaunch sends a null launch key and value.
			LaunchIdentifier indentifier = launchIdentifiers.FirstOrDefault(i => i.Matches(e.Args));

			// initialInstance is false when another process already owns a mutex with this name,
			// meaning the same assembly name and version.
			applicationMutex = new Mutex(true, applicationMutexName, out bool initialInstance);

			if (!initialInstance)
			{
				// A second instance forwards its launch identifier to the running one and then
				// ends its own process.
				HandleApplicationRelaunch(indentifier);
			}
			else
			{
				// The first instance starts listening for commands from later instances before it
				// handles its own launch arguments.
				commandServer.Listen();
				ProcessLaunchIdentifier(indentifier);
			}

            // The three hotkeys come from the registry preferences, and the listener handlers are
            // attached only after the binding exists.
            SetCurrentHotKeyBinding(userPreferences.GetHotKey1(), userPreferences.GetHotKey2(), userPreferences.GetHotKey3());
            keyboardListener.KeyDown += OmniWindowKeyboardListener;
            keyboardListener.KeyUp += OmniWindowKeyboardKeyUp;

            MonitorHotkeys = true;

		    if (string.IsNullOrEmpty(userPreferences.InstallIdentifier))
		    {
				// Created once and kept in preferences. Example: the SHA-1 of a new Guid is 20
				// bytes, which Base64 encodes as 28 characters.
				userPreferences.InstallIdentifier = Convert.ToBase64String(SHA1.Create().ComputeHash(Guid.NewGuid().ToByteArray()));
		    }

			StatsService.Enabled = userPreferences.EnableStats;
			logger.Debug($"StatsService enabled={StatsService.Enabled}");

			// Taken from the entry assembly, while the mutex name uses the executing assembly.
			StatsService.AppVersion = Version();
            StatsService.Schema = ApplicationSchemaManager.CURRENT_SCHEMA_VERSION.ToString();
            StatsService.Uid = userPreferences.InstallIdentifier;

            Installation = new InstallationService();

            StatsService.RecordEvent(StatsEventPayloadAction.AppLaunched);

			// Each successful sync asks listeners to reset their model.
			SyncCompleteSuccess += (s, a) => { ModelUpdated?.Invoke(s, true); };

	        ApplicationBeginUnlocking += delegate
	        {
		        // Runs on every unlock, before any ApplicationUnlocking handler.
		        InitializeApplicationServices();

		        // The Codebook Cloud client's sign-in events are passed on; the client lives as long
		        // as the services, so its events are hooked once.
		        ICodebookCloudClient client = GetApplicationService<ICodebookCloudClient>();
		        if (client != null && client != forwardedCodebookCloudClient)
		        {
			        forwardedCodebookCloudClient = client;
			        client.AuthenticationChanged += (s, status, source) => SyncAuthenticationChanged?.Invoke(s, status, source);
			        client.AuthenticationCompleted += (s, result) => SyncAuthenticationStatusDetected?.Invoke(s, result);
		        }
	        };

			ApplicationExiting += delegate
            {
                // When the service resolves to null, the ?. calls skip saving both timestamps.
                UserPreferences preferences = GetApplicationService<UserPreferences>();

                if (SyncAllowedUtcTimestamp.HasValue)
                {
                    preferences?.SetSyncAllowedTimestamp(SyncAllowedUtcTimestamp);
                }

				if (LastRestoredAtUtcTimestamp.HasValue)
				{
					preferences?.SetLastRestoredAtTimestamp(LastRestoredAtUtcTimestamp);
				}
            };

			// Needs CurrentReleaseChannel, read a few lines earlier, for the manifest URL.
			InitializeUpdateClient();

			// Attached after startup's own channel assignment; later changes through
			// SetCurrentReleaseChannel raise it.
			ReleaseChannelUpdated += (s, a) =>
			{
				if (userPreferences.AutoUpdateCheck)
				{
					CheckForUpdates();
				}
			};

            _splash.Close(TimeSpan.FromSeconds(5));
            
            // One line config dump
            logger.Trace("Application configuration:{0}{1}", Environment.NewLine, ApplicationConfiguration);

			// The startup update check. CheckForUpdates also attaches the update-available handler
			// the first time it sees the current client.
			if (userPreferences.AutoUpdateCheck)
			{
				CheckForUpdates();
			}

            // Created late in startup. DisplayCurrentWindow and SetNotificationIconToolTip use ?.
            // on it and do nothing until then.
            windowMediator = new WindowMediator(this, ApplicationConfiguration);

			// Setup toast notification handling, invoked when the user selects action from a toast notification
			ToastNotificationManagerCompat.OnActivated += toastArgs =>
            {
	            // The toast argument is parsed as a query string. Example: ContactsUpdated=1 opens
	            // the contact window and stops; EntryId=abc raises SharedEntryDisplayRequested
	            // with abc; an argument with neither key does nothing.
	            try
				{
					// Obtain the arguments from the notification
					NameValueCollection args = HttpUtility.ParseQueryString(toastArgs.Argument);

					if (!String.IsNullOrEmpty(args.Get("ContactsUpdated")))
					{
						DisplayContactWindow();
						return;
					}

					if (args.AllKeys.Contains("EntryId"))
					{
						string entryId = args.Get("EntryId");
						RaiseSharedEntryDisplayRequested(entryId);
					}
				}
	            catch (Exception ex)
	            {
		            logger.Error(ex, "Failure during toast notification processing");
	            }
            };
        }

	    public void RaiseSharedEntryDisplayRequested(string entryId)
	    {
		    SharedEntryDisplayRequested?.Invoke(this, entryId);
	    }

		public string InvitationCode { get; set; }
		/// <summary>
		/// Applies the configured culture to the dispatcher thread of every window already open, to
		/// this thread, to the defaults for threads created later and to the shared resource class.
		/// </summary>
		private void InitializeLocalization(ApplicationConfiguration configuration)
		{
			CultureInfo culture = configuration.Culture;
			logger.Info($"Initializing localization with culture {culture}");

			foreach (Window w in Application.Current.Windows)
			{
				w.Dispatcher.Thread.CurrentCulture = culture;
				w.Dispatcher.Thread.CurrentUICulture = culture;
			}

			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;

			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;

			StripLib.Properties.Resources.Culture = culture;
		}

		public void RecordEvent(StatsEventPayloadAction action)
        {
            StatsService.RecordEvent(action);
        }

        /// <summary>
        /// Called from the ApplicationBeginUnlocking handler on every unlock.
        /// </summary>
        public void InitializeApplicationServices()
        {
            applicationServices.Initialize();
        }

        /// <summary>
        /// Goes through the FileSystem set in Application_Startup, so it must run after that
        /// assignment.
        /// </summary>
        public void CreateApplicationSyncBackupFolderIfNecessary()
        {
            if (!FileSystem.DirectoryExists(ApplicationSyncBackupFolder))
            {
                FileSystem.CreateDirectory(ApplicationSyncBackupFolder);
            }
        }

        /// <summary>
        /// Only creating the sync folder affects the result. If that fails, the result is false and
        /// no subfolder is attempted; subfolder failures are not reported. Example: sync present
        /// and cloud creation failing still returns true.
        /// </summary>
        public bool CreateApplicationSyncFoldersIfNecessary()
        {
	        bool result = true;

            if (!FileSystem.DirectoryExists(ApplicationSyncFolder))
            {
				logger.Debug("Creating sync folder {0}", ApplicationSyncFolder);
				result = FileSystem.CreateDirectory(ApplicationSyncFolder);
            }

            if (result && !FileSystem.DirectoryExists(ApplicationCloudFolder))
            {
				logger.Debug("Creating cloud folder {0}", ApplicationCloudFolder);
				FileSystem.CreateDirectory(ApplicationCloudFolder);
            }

            if (result && !FileSystem.DirectoryExists(ApplicationLocalNetworkFolder))
            {
				logger.Debug("Creating local-network folder {0}", ApplicationLocalNetworkFolder);
				FileSystem.CreateDirectory(ApplicationLocalNetworkFolder);
            }

			if (result && !FileSystem.DirectoryExists(ApplicationCodebookCloudFolder))
			{
				logger.Debug("Creating Codebook Cloud folder {0}", ApplicationCodebookCloudFolder);
				FileSystem.CreateDirectory(ApplicationCodebookCloudFolder);
			}

			if (result && !FileSystem.DirectoryExists(ApplicationMessagesFolder))
			{
				logger.Debug("Creating messages folder {0}", ApplicationMessagesFolder);
				FileSystem.CreateDirectory(ApplicationMessagesFolder);
			}

	        return result;
        }

        public IDispatcher Dispatcher { get; set; }

        /// <summary>
        /// The getter reads the main context only; the setter writes both contexts, so the main and
        /// settings databases share one password.
        /// </summary>
        public string Password
        {
            get { return connection.Password; }
            set
            {
                connection.Password = value;
                userSettingsConnection.Password = value;
            }
        }

	    /// <summary>
	    /// A delegate property rather than an event, so outside code can add handlers with += and
	    /// can also replace all of them with a plain assignment.
	    /// </summary>
	    public EventHandler<bool> ModelUpdated { get { return modelUpdated; } set { modelUpdated = value; } }

	    private EventHandler<bool> modelUpdated;
	    private int hotKeyCount;

	    public void RaiseModelUpdated(object sender, bool requestModelReset)
        {
            RaiseEventHandler(InvocationStyle.Synchronous, ModelUpdated, sender, requestModelReset);
        }

        /// <summary>
        /// Duplicates collapse in the set, and Key.None is not counted. Example: (A, B, None) gives
        /// count 2 and a two-key chord; (A, A, B) also gives 2; (A, None, None) gives 1, and then
        /// the listener never fires.
        /// </summary>
        public void SetCurrentHotKeyBinding(Key hotkey1, Key hotkey2, Key hotkey3)
        {
            hotkeys = new HashSet<Key> {hotkey1, hotkey2, hotkey3};
            hotKeyCount = hotkeys.Count(x => x != Key.None);
        }

        /// <summary>
        /// True when the pressed key is any bound hotkey; an exception, such as hotkeys not yet
        /// bound, gives false.
        /// </summary>
        public bool IsASecretAgentHotKey(KeyEventArgs args)
        {
            try
            {
                return hotkeys.Contains(args.Key);
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// True only when every key in the set is down at this moment; any exception gives false.
        /// </summary>
        public bool IsSecretAgentHotKeyDown(KeyEventArgs args)
        {
            try
            {
                return hotkeys.All(Keyboard.IsKeyDown);
            }
            catch (Exception)
            {
            }

            return false;
        }

        public void RaiseCommitProcessStarting(object sender, UnitOfWork work)
        {
            // CommitProcessStarting is raised for every unit of work; AsyncSaveEntryRequested only
            // when new, existing and deleted items together number at least one. Example: 0 new, 2
            // existing and 0 deleted raises both.
            CommitProcessStarting?.Invoke(sender, work);

            // The queue commits, and so reports completed, only a unit of work that holds changes.
            if (work.GetNewItems<ModelBase>().Count + work.GetExistingItems<ModelBase>().Count + work.GetDeletedItems<ModelBase>().Count > 0)
            {
                AsyncSaveEntryRequested?.Invoke(sender, work);
            }
        }

        public void RaiseCommitProcessEnding(object sender, UnitOfWork work)
        {
            CommitProcessEnding?.Invoke(sender, work);
        }

        public ISQLCipherContext Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        public ISQLCipherContext UserSettingsConnection
        {
            get { return userSettingsConnection; }
        }

        public bool DatabaseExists
        {
            // Only checks that the file exists, not that it opens with the current password.
            get { return File.Exists(DatabaseFilename); }
        }

        public void DisplayCurrentWindow()
        {
            windowMediator?.DisplayCurrentWindow();
        }

        public bool PostNewInstallBackupSyncKeyPrompt { get; set; }
        public bool PostNewInstallManualSyncPrompt { get; set; }

        /// <summary>
        /// Opens the changesets database with the current sync key and runs a trivial query to
        /// prove the key opens it. Nothing happens when there is no key or no changesets file.
        /// </summary>
        public void ValidateSyncKeyAccess()
        {
            try
            {
                if (SyncKeyValue != null && SyncKeyValue.Length > 0 && FileSystem.FileExists(ChangesetsFilename))
                {
                    SyncKey key = new SyncKey(SyncKeyValue);
                    SQLCipherContext context = new SQLCipherContext(ChangesetsFilename, key.GetBlobLiteralKey());
                    context.Open();
                    context.QueryScalar("select count(*) from sqlite_master;");
                    context.Close();
                }
            }
            catch (Exception)
            {
                // Any failure, including a key that does not open the file, shows this dialog
                // later through the current thread's dispatcher rather than inside this call.
                ErrorDialog dialog = new ErrorDialog(StripLib.Properties.Resources.CodebookError, StripLib.Properties.Resources.SyncKeyUnableToAccessChangesetDatabase)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => dialog.ShowDialog()));
            }
        }

        /// <summary>
        /// The Windows Hello setting is copied out first, while UserPreferences can still be
        /// resolved and read.
        /// </summary>
        public void CloseDatabases()
        {
            UserPreferences settings = GetApplicationService<UserPreferences>();

            if (settings != null)
            {
                IsWindowsHelloUnlockEnabled = settings.IsWindowsHelloUnlockEnabled;
            }
            
			// Both closes are attempted even if the first fails, because CloseDatabase catches and
			// logs its own errors.
			CloseDatabase(connection, DatabaseFilename);
            CloseDatabase(userSettingsConnection, UserSettingsDatabaseFilename);
        }

        /// <summary>
        /// Version of the entry assembly, as sent to StatsService at startup.
        /// </summary>
        public string Version()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        public IUnitOfWorkQueue UnitOfWorkQueue { get; set; }

        public event EventHandler<UnitOfWork> CommitProcessStarting;

        public event EventHandler<UnitOfWork> CommitProcessEnding;

        public event EventHandler<UnitOfWork> AsyncSaveEntryRequested;
        public event EventHandler<UnitOfWork> AsyncSaveEntryCompleted;
        public event EventHandler<bool> ShareWithStatusAvailabilityChanged;
        public event EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> SyncAuthenticationChanged;
        public event EventHandler<OAuthAuthenticationResult> SyncAuthenticationStatusDetected;
        public event EventHandler<MessageDetails> SyncRequestCompleted;
        public event EventHandler<MessageDetails> SyncRequestTimedOut;
        public event EventHandler<MessageDetails> SyncToServerFailed;
        public event EventHandler<MessageDetails> SyncUploadCompleted;
        public event EventHandler<MessageDetails> SyncDownloadCompleted;
        public event EventHandler<SyncCompleteSuccessArgs> SyncCompleted;
        public event EventHandler<MessageDetails> SynchronizationProcessing;
        public event EventArgHandler<SyncServiceStatus, MessageDetails> SynchronizationProcessingComplete;
        public event EventHandler<bool> AutoSyncStatusDetected;
        public event EventHandler<bool> MigrationResetRequested;
        public event EventHandler StrongPasswordChanged;

        public string UserEmailIdentity { get; set; }

        public void RaiseSyncRequestCompleted(object sender, MessageDetails message) => SyncRequestCompleted?.Invoke(sender, message);

        public void RaiseSyncToServerFailed(object sender, MessageDetails message) => SyncToServerFailed?.Invoke(sender, message);

        public void RaiseSyncUploadCompleted(object sender, MessageDetails message) => SyncUploadCompleted?.Invoke(sender, message);

        public void RaiseSyncDownloadCompleted(object sender, MessageDetails message) => SyncDownloadCompleted?.Invoke(sender, message);

        public void RaiseMigrationResetRequested(object sender, bool requestModelReset) => MigrationResetRequested?.Invoke(sender, requestModelReset);

        public void RaiseStrongPasswordChanged(object sender) => StrongPasswordChanged?.Invoke(sender, EventArgs.Empty);

        public bool IsSyncReady() => CurrentSyncStatusAvailability.CanSyncSyncWithCodebookCloud();

        public void LogException(string title, string message, Exception exception)
        {
            logger.Error(exception, $"{title}: {message}");
        }

        /// <summary>
        /// The crash log report is the window listing crash logs with sensitive lines.
        /// </summary>
        public void CloseCrashLogReport(object sender)
        {
            // Runs on the UI thread. The list is copied first because closing windows changes the
            // Windows collection while it is being enumerated.
            RunOnUiThread(() => Windows.OfType<CrashLogCleanupWindow>().ToList().ForEach(window => window.Close()));
        }

        public void DismissLockNotification()
        {
            if (windowMediator != null)
                windowMediator.DismissNotification();
        }

        public void DispatchExceptionToUiThread(Exception exception)
        {
            // The exception is rethrown on the UI thread, wrapped in an ApplicationException, at
            // Send priority.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action<Exception>(e =>
            {
                throw new ApplicationException("An error occurred within Codebook", exception);
            }), exception);
        }

        public ImageSource GetApplicationIcon()
        {
	        return FromFile("Images/Codebook.ico");
        }

		public ImageSource FromFile(string filename)
		{
			string name = Assembly.GetExecutingAssembly().GetName().Name;
			// Builds a pack URI to a component resource in this assembly, so the file must be
			// compiled into this assembly as a resource.
			Uri resourceLocater = new Uri(string.Format("pack://application:,,,/{0};component/{1}", name, filename));
			return new BitmapImage(resourceLocater);
		}

        public RollingLog RollingLog { get { return rollingLog; }  }

        /// <summary>
        /// Null contexts are skipped and close errors are logged, so no exception leaves this
        /// method.
        /// </summary>
        private void CloseDatabase(ISQLCipherContext context, string name)
        {
            if (context != null)
            {
                try
                {
                    context.Close();
                }
                catch (Exception e)
                {
                    logger.Error("Error occurred closing {0}", name, e);
                }
            }
        }

		/// <summary>
		/// Flushes stats, disposes the update client and window mediator when they exist, then
		/// disposes the keyboard listener, which startup always creates.
		/// </summary>
		private void Application_Exit(object sender, ExitEventArgs e)
        {
			logger.Info("Application exiting");
            StatsService.Dispatch();

			if (updater != null)
			{
				updater.Dispose();
			}

			if (windowMediator != null)
			{
				windowMediator.Dispose();
			}

            keyboardListener.Dispose();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking it handled keeps the dispatcher from ending the application after the
            // report.
            e.Handled = true;
            ReportUnhandledApplicationException(sender, e.Exception);
        }

		private void CurrentDomainOnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; the as cast passes null for any other
            // object.
            ReportUnhandledApplicationException(sender, e.ExceptionObject as Exception);
        }

        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ReportUnhandledApplicationException(sender, e.Exception);
        }

        /// <summary>
        /// Logs the exception, writes the rolling log through ErrorReportWriterService, then shows
        /// the error dialog with the log text synchronously on the UI thread. Any failure in these
        /// steps is written only to the console.
        /// </summary>
        private void ReportUnhandledApplicationException(object sender, Exception ex)
        {
            try
            {
                logger.Error($"Unhandled exception:{ex} stack trace:{ex.StackTrace}");
                WriteErrorToLogFile(ex);
                Application.Current.Dispatcher.Invoke(() => new ErrorDialog(StripLib.Properties.Resources.CodebookError, StripLib.Properties.Resources.CodebookUnknownError, rollingLog?.ToString()) { WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog());
            }
			catch (Exception e)
            {
				Console.WriteLine($"An error occurred within the unhandled exception handler:{e}");
            }
        }

		/// <summary>
		/// Stops any existing client without waiting, then builds a new one for the current
		/// channel's manifest; CheckForUpdates notices the new instance and attaches its handler
		/// again.
		/// </summary>
		private void InitializeUpdateClient()
		{
			updater?.StopAsync();
			// Eight hours in milliseconds: 8 × 3,600,000 = 28,800,000, well within int range.
			int updateCheckIntervalMS = (int)TimeSpan.FromHours(8).TotalMilliseconds;
			updater = new UpdateClient(this, CurrentReleaseChannel.ManifestURL, updateCheckIntervalMS, UpdaterCertificate, _updaterPublicKeys);
		}

        private void WriteErrorToLogFile(Exception e)
        {
            ErrorReportWriterService w = new ErrorReportWriterService(this);
	        w.Write(rollingLog);
        }

        /// <summary>
        /// Opens the main database with the password already set, migrates its schema and loads the
        /// sync key. It returns the migration result, and any exception on open, including a wrong
        /// password, returns false after logging.
        /// </summary>
        public bool OpenApplicationDatabase(bool includeSampleData = true)
        {
            bool success = false;

            try
            {
                logger.Debug("Attempting to open database {0}", DatabaseFilename);

                connection.Open();

				// An exception after this line leaves success as the migration set it.
				success = connection.MigrateSchemaIfNeeded(x => new ApplicationSchemaManager(this, x, includeSampleData, true));
                
				SyncKeyRepository syncKeyRepository = new SyncKeyRepository(Connection.DatabaseConnection);

				// Sync key should always exist at this point, but we confirm before reading it in
				string s;
				// SyncKeyValue is replaced only when a key is stored; otherwise any earlier value
				// stays.
				if (syncKeyRepository.GetSyncKeyExists())
				{
					SyncKey key = syncKeyRepository.GetSyncKey();
					SyncKeyValue = key.RawValue;
				}

				if (SyncKeyValue != null && SyncKeyValue.Length > 0)
				{
					s = $"Sync key exists with length of {SyncKeyValue.Length} bytes";
				}
				else
					s = "Sync key does not exist";

				logger.Debug(s);
                
                // Switches the main database to write-ahead logging once migration is done.
                connection.ExecuteStatement("PRAGMA journal_mode = WAL;");
                connection.AttachSessionTrackingDatabase();
            }
            catch (Exception e)
            {
                logger.Info(e, "An error occurred openning the application database");
            }

            return success;
        }

        public bool OpenUserSettingsDatabase()
        {
            bool success = false;

            try
            {
                logger.Debug("Attempting to open database {0}", UserSettingsDatabaseFilename);

                userSettingsConnection.Open();

                // Same pattern as the main database: returns the migration result, or false when
                // opening or migrating throws.
                success = userSettingsConnection.MigrateSchemaIfNeeded(x => new UserSettingsSchemaManager(x));
            }
            catch (Exception e)
            {
                logger.Info(e, "An error occurred openning the user settings database");
            }

            return success;
        }

        /// <summary>
        /// Creates or opens a separate encrypted file with the given key and writes the metadata
        /// schema for uuid and the current schema version. It returns true once every step passes,
        /// and false after logging any exception.
        /// </summary>
        public bool CreateCodebookMetadata(string filename, string key, Guid uuid)
        {
            bool success = false;

            try
            {
                SQLCipherContext context = new SQLCipherContext(filename, key);
                context.Open();
                context.MigrateSchemaIfNeeded(x => new CodebookMetadata(x, uuid, ApplicationSchemaManager.CURRENT_SCHEMA_VERSION));
                context.Close();
                success = true;
            }
            catch (Exception e)
            {
                logger.Info(e, "Failed to create codebook metadata file");
            }

            return success;
        }

        /// <summary>
        /// Creates the changesets file if absent, or opens the existing one, with the given key,
        /// then applies its schema. It returns true on success and false after logging.
        /// </summary>
        public bool CreateChangesetsOutput(string filename, string key)
        {
            bool success = false;

            try
            {
                if (FileSystem.FileExists(filename))
                {
                    logger.Info("Attempting to open existing changesets output:" + filename);
                }
                else
                {
                    logger.Info("Attempting to create changesets output:" + filename);
                }

                SQLCipherContext context = new SQLCipherContext(filename, key);
                context.Open();
                logger.Info("Applying schema migration to changesets output if necessary");
                context.MigrateSchemaIfNeeded(x => new ChangesetsOutput(x));
                logger.Info("Migration attempt successful");
                context.Close();
                success = true;
            }
            catch (Exception e)
            {
                logger.Info(e, "Failed to create or open changesets output file");
            }

            return success;
        }

        public TaskScheduler MainThreadScheduler { get; set; }

        public void SetCurrentReleaseChannel(ReleaseChannel channel)
        {
		    // Changing the channel raises ReleaseChannelUpdated; the check below then runs on the
		    // same AutoUpdateCheck condition.
		    CurrentReleaseChannel = channel;

            if (userPreferences.AutoUpdateCheck)
            {
                CheckForUpdates();
            }
        }

        /// <summary>
        /// The client that UpdateAvailable is already attached to, so CheckForUpdates attaches only
        /// once per client.
        /// </summary>
        private UpdateClient updateAvailableSubscriber;

        private void CheckForUpdates()
        {
            // Example: the first call attaches to the client from InitializeUpdateClient; later
            // calls go straight to Start; after a new client is built, the next call attaches
            // again.
            if (updateAvailableSubscriber != updater)
            {
            updateAvailableSubscriber = updater;
            updater.UpdateAvailable += o =>
            {
                // The update window is built through Dispatcher, so it is created on the UI thread
                // whichever thread raises UpdateAvailable.
                Dispatcher.Invoke(new Action(() =>
				{
                    UpdateWindow uw = new UpdateWindow(this, o)
                    {
                        Icon = GetApplicationIcon(), Title = StripLib.Properties.Resources.CodebookForWindowsUpdateAvailable
                    };

                    uw.PreviewKeyDown += (s, args) =>
                    {
                        if (args.Key == Key.Escape)
                        {
                            uw.Close();
                        }
                    };

                    uw.Focus();
                    uw.Topmost = true;
                    uw.Show();
                    // Centered after Show, once the window has a handle and the foreground window
                    // identifies the screen.
                    CenterWindowOnActiveScreen(uw);
                }));
            };
            }

            updater.Start();
        }

		/// <summary>
		/// Sends the launch command, with its key and value, to the first other process of the same
		/// name, then kills this process whether or not one was found.
		/// </summary>
		private void HandleApplicationRelaunch(LaunchIdentifier launchIdentifier)
        {

			logger.Info("Codebook is already running within another process");
            Process currentProcess = Process.GetCurrentProcess();

			foreach (Process runningProcess in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (runningProcess.Id != currentProcess.Id)
                {
                    // Codebook is already running, send the open main window command to it
					logger.Info("Main window was previously launched, displaying main window now");

					// Launch key and value are null when this launch had no matching identifier.
					CommandClientArguments args = new CommandClientArguments{ Command = CommandServer.LaunchMainWindowCommand, LaunchKey = launchIdentifier?.Key, LaunchValue = launchIdentifier?.Value};
					commandClient.Send(args);
                    break;
                }
            }

            currentProcess.Kill();
        }

        /// <summary>
        /// Forgets partial chords and resets the keyboard hook.
        /// </summary>
        public void ResetKeyTracking()
        {
            previousArgs = null;
            secondPreviousArgs = null;
            KeyboardListener.ResetHook();
        }

        /// <summary>
        /// Releasing a tracked key drops it from the chord history, so the keys must be held down
        /// together for the listener to match.
        /// </summary>
        private void OmniWindowKeyboardKeyUp(object sender, RawKeyEventArgs args)
        {
            if (previousArgs != null)
            {
                if (previousArgs.Key == args.Key)
                {
                    previousArgs = null;
                }
            }

            if (secondPreviousArgs != null)
            {
                if (secondPreviousArgs.Key == args.Key)
                {
                    secondPreviousArgs = null;
                }
            }
        }

        /// <summary>
        /// Matches a chord of distinct bound keys pressed in a row. Example with A and B bound: A
        /// down then B down shows the window. A, an auto-repeated A, then B still matches on the
        /// last two. An unbound key in between breaks the chord.
        /// </summary>
        private void OmniWindowKeyboardListener(object sender, RawKeyEventArgs args)
        {
            if (!MonitorHotkeys)
                return;

            bool transitionOccurred = false;

            if (hotKeyCount == 2)
            {
                if (previousArgs != null)
                {
                    if (hotkeys.Contains(previousArgs.Key) && hotkeys.Contains(args.Key))
                    {
                        if (args.Key != previousArgs.Key)
                        {
                            transitionOccurred = true;
                            DisplaySecretAgentWindow();
                        }
                    }
                }
            }
            else
            {
                if (hotKeyCount == 3)
                {
                    if (previousArgs != null)
                    {
                        if (secondPreviousArgs != null)
                        {
                            if (hotkeys.Contains(secondPreviousArgs.Key) && hotkeys.Contains(previousArgs.Key) && hotkeys.Contains(args.Key))
                            {
                                if (args.Key != previousArgs.Key && args.Key != secondPreviousArgs.Key && previousArgs.Key != secondPreviousArgs.Key)
                                {
                                    transitionOccurred = true;
                                    DisplaySecretAgentWindow();
                                }
                            }
                        }
                    }
                }
            }

            // After a match the history is not shifted, since DisplaySecretAgentWindow has already
            // cleared it.
            if (transitionOccurred)
                return;

            secondPreviousArgs = previousArgs;
            previousArgs = args;
        }

        public void DisplaySecretAgentWindow()
        {
            previousArgs = null;
            secondPreviousArgs = null;
            // Captured here, before the window shows, so the window that had focus can still be
            // identified afterwards.
            ForegroundWindow = Native.GetForegroundWindow();

            RunOnUiThread(() =>
            {
                logger.Info("Requesting display of secret agent window");
                windowMediator.DisplaySecretAgentWindow();
            });
        }

        public void RunOnUiThread(Action action)
        {
            Application.Current?.Dispatcher?.Invoke(action);
        }

        public void RunOnUiThread(Action action, DispatcherPriority priority)
        {
            Application.Current?.Dispatcher?.Invoke(action, priority);
        }

        /// <summary>
        /// Centers window on the working area of the screen that holds hPtr, converting its size
        /// with hPtr's DPI.
        /// </summary>
        public void CenterWindowOnScreenWithWindow(IntPtr hPtr, Window window)
        {
            try
            {
                Screen currentScreen = Screen.FromHandle(hPtr);
                Rectangle screenBounds = currentScreen.WorkingArea;
                float screenPixelDensityX, screenPixelDensityY;

                using (Graphics g = Graphics.FromHwnd(hPtr))
                {
                    screenPixelDensityX = g.DpiX;
                    screenPixelDensityY = g.DpiY;
                }

                // Converts the window's device-independent size to pixels at the target's DPI.
                // Example: 144 DPI and a width of 400 gives 600 pixels.
                double windowWidth = screenPixelDensityX / 96 * window.Width;
                double windowHeight = screenPixelDensityY / 96 * window.Height;
                // Example: a working area starting at x 0 with width 1920 and a 600-pixel window
                // gives x 660.
                int windowPositionX = screenBounds.Left + (int)((screenBounds.Width / 2d) - (windowWidth / 2d));
                int windowPositionY = screenBounds.Top + (int)((screenBounds.Height / 2d) - (windowHeight / 2d));

                Native.SetWindowPos(new WindowInteropHelper(window).Handle, Native.HWND_TOP, windowPositionX, windowPositionY, 0, 0, 0x0041);
            }
            catch (Exception e)
            {
                // If the given window failed, for instance because it has closed, this retries
                // with the current foreground window, but not when that is the same handle.
                logger.Info(e, "problem occurred centering window on screen with specific window (possibly closed), attempting with current foreground");
                if (hPtr != Native.GetForegroundWindow())
                    CenterWindowOnActiveScreen(window);
            }
        }

        /// <summary>
        /// Centers on the screen of whatever window is in the foreground; does nothing when there
        /// is none.
        /// </summary>
        public void CenterWindowOnActiveScreen(Window window)
        {
            // double check it's not zero
            if (Native.GetForegroundWindow() != IntPtr.Zero) 
				CenterWindowOnScreenWithWindow(Native.GetForegroundWindow(), window);
        }

		public IThemeService ThemeService => themeService;

		/// <summary>
		/// Brings a native window to the front in steps. It clears topmost from the current
		/// foreground window, places the target just below it and optionally makes it topmost. On
		/// the UI thread it then attaches to the foreground thread's input, sets the foreground and
		/// active window, and detaches. If another window still has the foreground, a tray balloon
		/// asks the user to retry.
		/// </summary>
		public void ShowAndSetForegroundWindow(IntPtr window, IntPtr currentForeground, bool topmost)
		{
			logger.Debug("In ShowAndSetForegroundWindow window = {0}, currentForeground = {1}, topmost = {2}", window, currentForeground, topmost);
			bool status = false;

			// When the target already is the foreground window, the z-order steps are skipped and
			// only activation follows.
			if (window != currentForeground)
			{
				uint topMostStyle = Native.GetWindowLong(currentForeground, Native.GWL_EXSTYLE);

				// If the foreground window currently has the WS_EX_TOPMOST parameter set, we need to clear it
				if ((topMostStyle & Native.WS_EX_TOPMOST) == Native.WS_EX_TOPMOST)
				{
					logger.Debug("currentForeground window style WS_EX_TOPMOST, setting HWND_NOTOPMOST");
					status = Native.SetWindowPos(currentForeground, Native.HWND_NOTOPMOST, 0, 0, 0, 0, 0x4003);
					logger.Debug("SetWindowPos(currentForeground, Native.HWND_NOTOPMOST) returned {0}", status);

					if (!status)
					{
						logger.Debug("Last error was {0}", Marshal.GetLastWin32Error());
					}
				}

				// We need to place the window lower in the z-order than the foreground window
				// so that the activate call somehow brings the window higher in the z-order.
				status = Native.SetWindowPos(window, currentForeground, 0, 0, 0, 0, 0x4043);
				logger.Debug("SetWindowPos(window,currentForeground) returned {0}", status);
				if (!status)
				{
					logger.Debug("Last error was {0}", Marshal.GetLastWin32Error());
				}
			}

			if (topmost)
			{
				status = Native.SetWindowPos(window, Native.HWND_TOPMOST, 0, 0, 0, 0, 0x4043);
				logger.Debug("SetWindowPos(window,HWND_TOPMOST) returned {0}", status);
				if (!status)
				{
					logger.Debug("Last error was {0}", Marshal.GetLastWin32Error());
				}
			}

			RunOnUiThread(() =>
			{
				int fgProcessId = 0;

				// Despite its name, foregroundThreadProcessId holds the thread id returned by
				// GetWindowThreadProcessId; the process id goes to fgProcessId.
				uint foregroundThreadProcessId =
					Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out fgProcessId);

				// Shares input state between this thread and the foreground window's thread for
				// the SetForegroundWindow and SetActiveWindow calls below; the matching detach
				// follows them.
				bool attached = Native.AttachThreadInput(foregroundThreadProcessId,
					Native.GetCurrentThreadId(), true);
				logger.Debug("AttachThreadInput({0}, {1}, true) returned {2}", foregroundThreadProcessId, Native.GetCurrentThreadId(), attached);

				logger.Debug("AttachThreadInput({0}, {1}, true) returned {2}", foregroundThreadProcessId, Native.GetCurrentThreadId(), attached);
				if (!attached)
				{
					logger.Debug("Last error was {0}", Marshal.GetLastWin32Error());
				}

				bool foregroundResult = Native.SetForegroundWindow(window);
				logger.Debug("SetForegroundWindow(window) returned {0}", foregroundResult);
				if (!foregroundResult)
				{
					logger.Debug("Last error was {0}", Marshal.GetLastWin32Error());
				}

				IntPtr activateResult = Native.SetActiveWindow(window);
				logger.Debug("SetActiveWindow(window) returned {0}", activateResult);

				if (!status)
				{
					logger.Debug("Last error was {0}", Marshal.GetLastWin32Error());
				}

				bool detached = Native.AttachThreadInput(foregroundThreadProcessId, Native.GetCurrentThreadId(), false);
				logger.Debug("AttachThreadInput({0}, {1}, false) returned {2}", foregroundThreadProcessId, Native.GetCurrentThreadId(), detached);
				if (!attached)
				{
					logger.Debug("Last error was {0}", Marshal.GetLastWin32Error());
				}

				var foreground = Native.GetForegroundWindow();

				// WM_SETFOCUS
				Native.SendMessage(foreground, 0x0007, activateResult, IntPtr.Zero);

				logger.Debug("Following window reordering, GetForegroundWindow() = {0}", foreground);

				// Success ends here; the balloon below is shown only when another window still has
				// the foreground.
				if (foreground == window)
				{
					return;
				}

				// Codebook was unable to set the foreground window, initiate workaround and inform the user
				// https://web.archive.org/web/20161029034544/https://support.microsoft.com/en-us/kb/142626

				using (var taskbarIcon = new Hardcodet.Wpf.TaskbarNotification.TaskbarIcon())
				{
					// The taskbar icon exists only to show this balloon and is disposed when the
					// using block ends.
					taskbarIcon.IconSource = GetApplicationIcon();
					taskbarIcon.ToolTipText = "Codebook";

					const string message =
						"Codebook was unable to set the foreground window; please retry Secret Agent Hotkey or launch manually using the taskbar icon";

					taskbarIcon.ShowBalloonTip("Codebook", message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Error);
				}
			}, DispatcherPriority.Send);
		}

		/// <summary>
		/// Resolves the WPF window's handle, creating it if needed; a null window or a zero handle
		/// does nothing.
		/// </summary>
		public void ShowAndSetForegroundWindow(Window window, IntPtr currentForeground, bool topmost)
        {
	        if (window == null)
	        {
				return;
	        }

            IntPtr hWnd = new WindowInteropHelper(window).EnsureHandle();

            if (hWnd == IntPtr.Zero)
            {
                return;
            }

            ShowAndSetForegroundWindow(hWnd, currentForeground, topmost);
        }

        public void SetNotificationIconToolTip(string tooltip)
        {
            windowMediator?.SetNotificationIconToolTip(tooltip);
        }

        /// <summary>
        /// All service lookups go to applicationServices, built in Application_Startup and
        /// initialized on each unlock.
        /// </summary>
        public T GetApplicationService<T>()
        {
            return applicationServices.GetApplicationService<T>();
        }

        public T GetApplicationService<T>(string argument)
        {
            return applicationServices.GetApplicationService<T>(argument);
        }

        public T GetApplicationService<T>(Arguments arguments)
        {
            return applicationServices.GetApplicationService<T>(arguments);
        }

        public T[] GetAllApplicationServices<T>()
        {
            return applicationServices.GetAllApplicationServices<T>();
        }

        public LaunchIdentifier GetLaunchIdentifier(string key)
        {
	        // Ordinal, case-sensitive match on the key; returns null when no processor has that
	        // key.
	        return launchIdentifiers.FirstOrDefault(l => String.CompareOrdinal(l.Key, key) == 0);
        }

        /// <summary>
        /// Calls the processor with the identifier's value; a null identifier or processor is
        /// logged and ignored.
        /// </summary>
        public void ProcessLaunchIdentifier(LaunchIdentifier identifier)
        {
	        if (identifier == null)
	        {
		        logger.Debug("LaunchIdentifier was null, exiting");
		        return;
	        }

			if (identifier.LaunchProcessor == null)
			{
				logger.Debug("LaunchProcesser was null, exiting");
				return;
			}

			identifier.LaunchProcessor(identifier.Value);
        }

        public void RequestCodebookCloudSync()
		{
			// A plain sync request with no conflict authority chosen.
			SyncConfiguration syncConfiguration = new SyncConfiguration
			{
				ConflictAuthority = Maybe<ConflictAuthority>.Nothing(),
				SyncOperation = SyncOperation.Sync
			};

			RequestCodebookCloudSync(syncConfiguration);
		}

        /// <summary>
        /// Returns at once; the DirectRequestTrigger lookup and the request run on the thread pool,
        /// and nothing happens when the trigger does not resolve.
        /// </summary>
        public void RequestCodebookCloudSync(SyncConfiguration syncConfiguration)
        {
            Task.Run(() =>
            {
                ISyncTrigger directRequestTrigger = GetApplicationService<ISyncTrigger>("DirectRequestTrigger");
                directRequestTrigger?.RaiseSyncRequest(this, syncConfiguration);
            });
        }

	    public void RaiseInvitationRequestReceived(string invitationCode)
	    {
		    logger.Info("Application raising invitation request received event");
			RaiseEventHandler(InvocationStyle.Synchronous, this.InvitationRequestReceived, this, invitationCode);
		}

	    /// <summary>
	    /// Only one contact window at a time: if one is open, a contact id is forwarded to it and
	    /// the call returns. Otherwise it creates the window owned by MainWindow and shows it
	    /// modally on the UI thread. Afterwards it clears the field, raises ContactsReviewCompleted
	    /// asynchronously and removes the ContactsUpdated toast group.
	    /// </summary>
	    public void DisplayContactWindow(ICommand shareCommand = null, IMessageCoordinator messageCoordinator = null, string contactId = null)
        {
            RunOnUiThread(() =>
            {
	            if (shareWithWindow != null)
	            {
		            if (!String.IsNullOrEmpty(contactId))
		            {
						logger.Info("ShareWithWindow initialized and displaying, forwarding contact id for viewing, exiting");
						shareWithWindow.ViewContactDetails(contactId);
			            return;
		            }

					logger.Info("ShareWithWindow initialized and displaying, preventing duplicate display, exiting");
		            return;
	            }

                ICodebookCloudClient client = GetApplicationService<ICodebookCloudClient>();

	            // A coordinator passed by the caller takes precedence over the registered service.
	            if (messageCoordinator == null)
	            {
		            messageCoordinator = GetApplicationService<IMessageCoordinator>();
	            }

                shareWithWindow = new ShareWithWindow(this, messageCoordinator, client, shareCommand)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = MainWindow
                };

                shareWithWindow.ViewContactDetails(contactId);
				shareWithWindow.ShowDialog();
	            // Cleared after the modal dialog closes, which lets the next call open a new
	            // window.
	            shareWithWindow = null;
				RaiseEventHandler(InvocationStyle.Asynchronous, ContactsReviewCompleted, this, EventArgs.Empty);
	            ToastNotificationManagerCompat.History.RemoveGroup("ContactsUpdated");
			});
        }

	    public event EventHandler<EventArgs> ContactsReviewCompleted;
    }
}
