using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using DataFormats = System.Windows.DataFormats;
using Application = System.Windows.Application;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using System.ComponentModel;
using Evvefen.StripLib.Sync;
using System.Windows.Controls;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Properties;
using System.Diagnostics;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Settings;
using System.Linq;
using Evvefen.Strip.Commands;
using System.Windows.Threading;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.MessageBox;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Evvefen.Strip.Windows;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.StripLib.Import;
using NLog;
using Microsoft.Win32;
using Evvefen.Strip.Windows.Attachments;
using Evvefen.Strip.Win32;
using Evvefen.Strip.Windows.Preferences;
using Evvefen.StripLib.Attachments;
using MessageLogEntry = Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model.MessageLogEntry;
using PublicKey = Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model.PublicKey;

namespace Evvefen.Strip.Windows
{
	/// <summary>
	/// Exposes the properties to which the main window will bind
	/// </summary>
	public partial class MainWindowViewModel : ViewModelBase
	{
		#region UserPreferences
		/// <summary>
		/// A strongly typed user preferences object, useful for setting and storing user preferences
		/// </summary>
		private readonly UserPreferences _userPreferences;
		#endregion

		#region Registry and settings


		/// <summary>
		/// The registry access object (registry I/O code is being removed from this class, accessing these should be re-examined
		/// </summary>
		private readonly RegistryRepository _registryRepository;

		/// <summary>
		/// The clipboard access object
		/// </summary>
		private readonly IClipboard _clipboard;

		#endregion

		#region Dropbox download/upload class constants
		/// <summary>
		/// The refresh token associated with Dropbox access
		/// </summary>
		private string _dropboxToken;
		/// <summary>
		/// The account associated with Dropbox access
		/// </summary>
		private string _dropboxAccount;
		#endregion

		#region Event handling triggers

		/// <summary>
		/// The last sync input state, remembered for sync operation when completed
		/// </summary>
		private ISyncTrigger directRequestTrigger;

		#endregion

		#region Entity Repositories

		/// <summary>
		/// The last entry touched in this session
		/// </summary>
		private Entry lastEntryTouched;

		/// <summary>
		/// The category repository
		/// </summary>
		private readonly CategoryRepository categoryRepository;

		/// <summary>
		/// The entry repository
		/// </summary>
		private readonly EntryRepository entryRepository;

		/// <summary>
		/// The field repository
		/// </summary>
		private readonly FieldRepository fieldRepository;

		/// <summary>
		/// The field type repository
		/// </summary>
		private readonly FieldTypeRepository fieldTypeRepository;

		/// <summary>
		/// The sync key repository, for sync keys stored in the local sqlite database
		/// </summary>
		private readonly SyncKeyRepository syncKeyRepository;

		/// <summary>
		/// The attachment repository
		/// </summary>
		private readonly AttachmentRepository attachmentRepository;

		/// <summary>
		/// The message log repository, containing all events for the dead drop application
		/// </summary>
		private readonly MessageLogRepository messageLogRepository;

		/// <summary>
		/// The public key repository, for public keys received from servers or contacts
		/// </summary>
		private IPublicKeyRepository publicKeyRepository;
		#endregion

		#region Cloud client, Cloud client presenter, and message coordinator
		/// <summary>
		/// The Codebook Cloud client instance
		/// </summary>
		private readonly ICodebookCloudClient codebookCloudClient;

		/// <summary>
		/// The message coordinator
		/// </summary>
		private readonly IMessageCoordinator messageCoordinator;
		#endregion

		#region Session behavior flags
		/// <summary>
		/// Has a sync operation been initiated and not yet completed?
		/// </summary>
		private bool syncOperationInitiated;

		/// <summary>
		/// Boolean predicate flag controlling whether or not the welcome message is visible
		/// </summary>
		private bool shouldDisplayWelcomeMessage;

		/// <summary>
		/// Boolean predicate flag controlling whether or not the upgrade pitch is visible
		/// </summary>
		private bool shouldDisplayUpgradePitch;

		/// <summary>
		/// The status bar button style
		/// </summary>
		private Style statusBarStyle;

		/// <summary>
		/// The command to be executed when the hyperlink in the nag bar is clicked (or when it would be, to display a pop-up if necessary
		/// </summary>
		private ICommand statusBarButtonCommand;

		/// <summary>
		/// The command to display the error information from Codebook Cloud, if it occurs
		/// </summary>
		private ICommand showCodebookCloudSyncErrorCommand;

		/// <summary>
		/// The command to display a Choose subscription message box, if it occurs
		/// </summary>
		private ICommand showChooseSubscriptionCommand;

		/// <summary>
		/// If the upgrade pitch is the visible nag, why was it displayed
		/// </summary>
		private DisplayReason displayUpgradePitchReason;

		/// <summary>
		/// The message log entries (just a cache of the messages we display, to events in the application and on the server, in Dead Drop mode)
		/// </summary>
		private IList<MessageLogEntry> messageLogEntries ;

		/// <summary>
		/// The public keys (contact information essentially, we allow sharing with other dead drop users)
		/// </summary>
		private IList<PublicKey> publicKeys;

		/// <summary>
		/// See if we should show the 'Check for updates' menu item or not
		/// </summary>
		private Visibility checkForUpdatesVisibility = Visibility.Collapsed;
		#endregion

		#region Operation sync settings and object bindings
		/// <summary>
		/// Is the sync selected?
		/// </summary>
		private bool operationSyncSelected;

		/// <summary>
		/// Is the restore selected?
		/// </summary>
		private bool operationRestoreSelected;

		/// <summary>
		/// Is the overwrite selected?
		/// </summary>
		private bool operationOverwriteSelected;

		/// <summary>
		/// Is the merge selected?
		/// </summary>
		private bool operationMergeSelected;

		/// <summary>
		/// Is authentication with the Codebook Cloud server required?
		/// </summary>
		private bool codebookCloudServerAuthenticationRequired;

		/// <summary>
		/// The codebook cloud login button command
		/// </summary>
		private ICommand codebookCloudSignInSignOutCommand;

		/// <summary>
		/// The codebook cloud sync operation command
		/// </summary>
		private ICommand syncOperationCommand;
		/// <summary>
		/// Should we display the remote access tab
		/// </summary>
		private Visibility remoteAccessVisibility = Visibility.Collapsed;
		#endregion

		#region Sync key reminder bindings
		/// <summary>
		/// Is the sync key backup reminder present?
		/// </summary>
		private bool syncKeyBackupReminderPresent;

		/// <summary>
		/// Sync key backup reminder date value
		/// </summary>
		private DateTime syncKeyBackupReminderDateTime;
		#endregion

		/// <summary>
		/// The note entry edit state, is the current edit operation adding or editing?
		/// </summary>
		private EditState _noteEditState = EditState.None;

		/// <summary>
		/// The current category/entry view source, this is a collected view source for the application. Needs filtering based on the current entry type
		/// </summary>
		private ICollectionView _entryViewSource;

		/// <summary>
		/// The current sync-service type (file sync, cloud, remote database, etc)
		/// </summary>
		private SyncServiceType _syncServiceType;

		/// <summary>
		/// Is auto-lock currently enabled?
		/// </summary>
		private bool _autoLockEnabled;

		/// <summary>
		/// Are edits allowed?
		/// </summary>
		private bool _allowEdit = true;

		/// <summary>
		/// The pseudo-category selected index (faves, recents), set it to faves by default
		/// </summary>
		private int _pseudoCategorySelectedIndex = 1;

		/// <summary>
		/// The list of filtered category objects
		/// </summary>
		private IList<Category> _categories;

		/// <summary>
		/// What is the currently selected category?
		/// </summary>
		private Category _selectedCategory;

		/// <summary>
		/// The list of filtered entry objects
		/// </summary>
		private IList<Entry> entries;

		/// <summary>
		/// The currently selected entry object
		/// </summary>
		private Entry _selectedEntry;

		/// <summary>
		/// The entry list name width (entries the max)
		/// </summary>
		private double entryListNameWidth;

		/// <summary>
		/// The entry details entry name width
		/// </summary>
		private double entryDetailsEntryNameWidth;

		/// <summary>
		/// The entry details entry name edit width
		/// </summary>
		private double entryDetailsEntryNameEditWidth;

		/// <summary>
		/// The entry details category name width
		/// </summary>
		private double entryDetailsCategoryNameWidth;

		/// <summary>
		/// The list of fields
		/// </summary>
		private IList<Field> fields;

		/// <summary>
		/// The list of attachments
		/// </summary>
		private IList<Attachment> attachments;

		/// <summary>
		/// The currently selected field
		/// </summary>
		private Field _selectedField;

		/// <summary>
		/// The list of field types
		/// </summary>
		private IList<FieldType> fieldTypes;

		/// <summary>
		/// Is the application doing something we are concerned with progress on?
		/// </summary>
		private Visibility _activityIndicatorVisibility = Visibility.Hidden;

		/// <summary>
		/// The current status
		/// </summary>
		private string _status;

		/// <summary>
		/// The current status details (coincides with tool tip, maybe)
		/// </summary>
		private string statusDetails;

		/// <summary>
		/// The brush to apply to the foreground of the status icon
		/// </summary>
		private Brush statusIconColor;

		/// <summary>
		/// The full path and file name of the file storing the user's passwords and other sensitive information
		/// </summary>
		private string _fileName;

		/// <summary>
		/// Google Drive refresh token
		/// </summary>
		private string _googleDriveRefreshToken;

		/// <summary>
		/// Google Drive access token
		/// </summary>
		private string _googleDriveAccessToken;

		/// <summary>
		/// Google Drive account
		/// </summary>
		private string _googleDriveAccount;

		/// <summary>
		/// The local folder sync directory
		/// </summary>
		private string _localFolderSyncDirectory;

		/// <summary>
		/// What is the last placement of the window on screen, based on registry value? (deprecated, using user preferences now)
		/// </summary>
		private string _windowsPlacement;

		/// <summary>
		/// The search string
		/// </summary>
		private string _searchText;

		/// <summary>
		/// Visibility flag for the crash report indicator
		/// </summary>
		private Visibility crashLogCleanupReportVisibility;

		/// <summary>
		/// Current geometry to apply to the status icon
		/// </summary>
		private Geometry statusIconData;

		/// <summary>
		/// Visibility flag for the status bar / nag bar 
		/// </summary>
		private bool statusWithIconVisible;

		/// <summary>
		/// A set of selected attachments for the current entry (deprecated, hold over from a previous version - multiple attachments not currently supported)
		/// </summary>
		private IList<Attachment> _selectedAttachments;

		/// <summary>
		/// The single selected attachment
		/// </summary>
		private Attachment _selectedAttachment;

		/// <summary>
		/// Edit mode for the attachment
		/// </summary>
		private bool attachmentNameEditing;

		/// <summary>
		/// The field list selected flag (used to keep track of which part of the window has focus in a non-intrusive way)
		/// </summary>
		private bool fieldListSelected;

		/// <summary>
		/// Error from Codebook Cloud
		/// </summary>
		private MessageDetails codebookCloudSyncError;

		/// <summary>
		/// Tags for whether or not there was a sync error from Codebook Cloud
		/// </summary>
		private bool codebookCloudSyncErrorExists;

		/// <summary>
		/// Command for fingerprint verification
		/// </summary>
		private ICommand viewFingerprintCommand;
		
		/// <summary>
		/// Flag, contacts import review requested
		/// </summary>
		private bool contactsReviewRequested;

		/// <summary>
		/// Received shared entry/file? /messages?
		/// </summary>
		private bool sharedEntryReceived = false;

		/// <summary>
		/// Received shared entry?
		/// </summary>
		private bool sharedEntryReceivedSingleEntry = false;

		/// <summary>
		/// Received shared entry message (show once)
		/// </summary>
		private string sharedEntryReceivedMessage;

		/// <summary>
		/// Just received this Id and operation (send-to or receive), to display to the user
		/// </summary>
		private string sharedEntryIdToDisplay;

		/// <summary>
		/// Behavior class for confirming a sharing key replacement behind the UI
		/// </summary>
		public Func<bool> ConfirmReplaceSharingKeyPredicate;

		/// <summary>
		/// Replace the current sharing key with another based on confirmation from the UI
		/// </summary>
		private ICommand replaceSharingKeyCommand;

		/// <summary>
		/// Behavior class for confirming a send-to operation behind the UI
		/// </summary>
		public Func<MessageSendInfo, bool> ConfirmShareWithPredicate;

		/// <summary>
		/// Send an entry/file to another user (or server), based on confirmation from the UI
		/// </summary>
		private ICommand sendToCommand;

		/// <summary>
		/// Search for a public key by name
		/// </summary>
		private ICommand publicKeySearchCommand;

		/// <summary>
		/// Start-up the auto-sync process again, when enabled (user clears out the error dialog which would otherwise live-lock auto-sync indefinitely)
		/// </summary>
		private ICommand resumeCodebookCloudAutoSyncAfterErrorCommand;

		/// <summary>
		/// Import an attachment for an entry
		/// </summary>
		private ICommand importAttachmentCommand;

		/// <summary>
		/// Add an entry attachment by dragging it from an outside source
		/// </summary>
		private ICommand addAttachmentCommand;

		/// <summary>
		/// Delete an attachment from an entry
		/// </summary>
		private ICommand deleteAttachmentCommand;

		/// <summary>
		/// Delete the sync key
		/// </summary>
		private ICommand deleteSyncKeyCommand;

		/// <summary>
		/// Is the sync key currently present on this device, or not?
		/// </summary>
		private bool syncKeyPresent;

		/// <summary>
		/// Command to backup the sync key
		/// </summary>
		private ICommand backupSyncKeyCommand;

		/// <summary>
		/// Command to check for sync keys via QR code
		/// </summary>
		private ICommand checkForSyncKeyCommand;

		/// <summary>
		/// Add a device (like a mobile device, for example), after the user has manually typed in the seven-word mnemonic
		/// </summary>
		private ICommand addDeviceCommand;

		/// <summary>
		/// Make the currently selected field big, for viewing in a theatre
		/// </summary>
		private ICommand magnifySelectedFieldCommand;

		/// <summary>
		/// Toggle masked fields on or off (display of masked info like passwords and credit card information)
		/// </summary>
		private ICommand toggleMaskedFieldsCommand;

		/// <summary>
		/// Is the synchonization process currently running, or not
		/// </summary>
		private bool syncInProgress;

		/// <summary>
		/// Behavior class for confirming toggle behavior with the user behind the UI
		/// </summary>
		public Func<bool> ConfirmDisableCodebookCloudAutoSync;

		/// <summary>
		/// Toggle the codebook auto sync, enabling or disabling auto-sync behavior for Codebook Cloud
		/// </summary>
		private ICommand toggleCodebookCloudAutoSyncCommand;

		/// <summary>
		/// The synchronization process command
		/// </summary>
		private ICommand syncCommand;

		/// <summary>
		/// What to do when a field is selected
		/// </summary>
		private ICommand fieldSelectedCommand;

		/// <summary>
		/// The auto-lock command toggles value is on or off
		/// </summary>
		private ICommand _autoLockCommand;

		/// <summary>
		/// The paste clipboard command
		/// </summary>
		private ICommand _pasteClipboardCommand;

		/// <summary>
		/// Display database information
		/// </summary>
		private ICommand databaseInformationCommand;

		/// <summary>
		/// The customize labels command
		/// </summary>
		private ICommand _customizeLabelsCommand;

		/// <summary>
		/// The view preferences command
		/// </summary>
		private ICommand _viewPreferencesCommand;

		/// <summary>
		/// The generate password command
		/// </summary>
		private ICommand _generatePasswordCommand;

		/// <summary>
		/// The find command
		/// </summary>
		private ICommand _findCommand;

		/// <summary>
		/// The add category command
		/// </summary>
		private ICommand _addCategoryCommand;

		/// <summary>
		/// The edit category command
		/// </summary>
		private ICommand _editCategoryCommand;

		/// <summary>
		/// Behavior class for confirming the delete category behind the UI
		/// </summary>
		public Func<IList, bool> ConfirmDeleteCategory;

		/// <summary>
		/// The delete category command
		/// </summary>
		private ICommand _deleteCategoryCommand;

		/// <summary>
		/// The add note entry command
		/// </summary>
		private ICommand _addNoteEntryCommand;

		/// <summary>
		/// The add entry command
		/// </summary>
		private ICommand _addEntryCommand;

		/// <summary>
		/// Behavior class for confirming a delete entry behind the UI
		/// </summary>
		public Func<IList, bool> ConfirmDeleteEntry;

		/// <summary>
		/// The delete entry command
		/// </summary>
		private ICommand _deleteEntryCommand;

		/// <summary>
		/// The add field command
		/// </summary>
		private ICommand _addFieldCommand;

		/// <summary>
		/// The delete field command
		/// </summary>
		private ICommand _deleteFieldCommand;

		/// <summary>
		/// The edit entry command
		/// </summary>
		private ICommand _editEntryCommand;

		/// <summary>
		/// The save data command
		/// </summary>
		private IAsyncCommand saveCommand;

		/// <summary>
		/// The toggle favorite entry command
		/// </summary>
		private ICommand _toggleFavoriteEntryCommand;

		/// <summary>
		/// The reset command, to clear out the search-filter and restore the user's selected categories
		/// </summary>
		private IAsyncCommand _resetCommand;

		/// <summary>
		/// The toggle sync lock command
		/// </summary>
		private ICommand _toggleSyncLockCommand;

		/// <summary>
		/// The import data command
		/// </summary>
		private ICommand _importCommand;

		/// <summary>
		/// The export data command
		/// </summary>
		private ICommand _exportCommand;

		/// <summary>
		/// The export favorites command
		/// </summary>
		private ICommand _exportFavoritesCommand;

		/// <summary>
		/// The export selected entries command
		/// </summary>
		private ICommand exportSelectedEntriesCommand;

		/// <summary>
		/// The toggle mask command
		/// </summary>
		private ICommand _toggleMaskCommand;

		/// <summary>
		/// The copy field content command
		/// </summary>
		private ICommand _copyCommand;

		/// <summary>
		/// The paste content command
		/// </summary>
		private ICommand _pasteCommand;

		/// <summary>
		/// The cancel in note search
		/// </summary>
		private ICommand cancelInNoteSearchCommand;

		/// <summary>
		/// The cancel search command
		/// </summary>
		private ICommand _cancelSearch;
		
		/// <summary>
		/// Set when the user has confirmed that a compact operation should proceed. This init value
		/// must be false, so the user is pompted for confirmation every time.
		/// </summary>
		public bool CompactConfirmed = false;

		/// <summary>
		/// The compact the database command
		/// </summary>
		private ICommand _compactCommand;

		/// <summary>
		/// The integrity check command
		/// </summary>
		private ICommand _integrityCheckCommand;

		/// <summary>
		/// The sync user control text
		/// </summary>
		private string syncUserControlText;

		/// <summary>
		/// The sync user control tool tip
		/// </summary>
		private string syncUserControlToolTip;

		/// <summary>
		/// Is the sync operation enabled
		/// </summary>
		private bool syncOperationEnabled = false;

		/// <summary>
		/// The restore operation text
		/// </summary>
		private string restoreOperationText;

		/// <summary>
		/// The overwrite operation text
		/// </summary>
		private string overwriteOperationText;

		/// <summary>
		/// The merge operation text
		/// </summary>
		private string mergeOperationText;

		/// <summary>
		/// The current search scope (show all, show all with details, etc)
		/// </summary>
		private SearchScope searchScopeValue;

		
		/// <summary>
		/// How should we calculate the search scope - choose the first one in the enum, or get the current view value if it's different?
		/// </summary>
		private ICommand searchScopeCommand;

		/// <summary>
		/// The setup sync key command initiates setup of a sync key on this device
		/// </summary>
		private ICommand setupSyncKeyCommand;

		/// <summary>
		/// Command to select the favorites view as a view alternative to the logical top-level category
		/// </summary>
		private ICommand _selectFavoritesView = null;
		
		/// <summary>
		/// Command to select the recents view as a view alternative to the logical top-level category
		/// </summary>
		private  ICommand _selectRecentsView = null;
		
		/// <summary>
		/// Command to select the history view as a view alternative to the logical top-level category
		/// </summary>
		private  ICommand selectHistoryView = null;

		/// <summary>
		/// Command to decide whether or not to simply display a status message if there's a new version, or if a download URL is present, try and download it (single-button dialog, then action)
		/// </summary>
		private  ICommand checkForUpdatesCommand = null;


		/// <summary>
		/// Command to view the selected attachment
		/// </summary>
		private  ICommand viewSelectedAttachmentCommand = null;

		/// <summary>
		/// The margin of the entry list selector stack panel
		/// </summary>
		private Thickness entryListSelectorStackPanelMargin;

		/// <summary>
		/// Gets or sets whether a reset is currently in progress
		/// </summary>
		public bool InsideReset { get; set; }

		/// <summary>
		/// Gets or sets which category is selected
		/// </summary>
		private string SelectedCategoryId { get; set; }

		/// <summary>
		/// Gets or sets which entry is selected
		/// </summary>
		private string SelectedEntryId { get; set; }

		/// <summary>
		/// Gets or sets which field is selected
		/// </summary>
		private string SelectedFieldId { get; set; }


		/// <summary>
		/// The property name by which custom field types are sorted
		/// </summary>
		public string FieldTypesSortKey { get; set; }

		/// <summary>
		/// The direction in which custom field types are sorted
		/// </summary>
		public ListSortDirection FieldTypesSortDirection { get; set; }

		/// <summary>
		/// Occurs when this object's list of entries has changed (i.e an entry is deleted)
		/// </summary>
		public event EventHandler EntriesChanged;

		/// <summary>
		/// Occurs when this object is going to save data.
		/// Use the event handler to do anything that is needed before that happens.
		/// </summary>
		public event EventHandler<LongRunningOperationArgs> SaveStarted;

		/// <summary>
		/// Occurs when this object is done saving
		/// </summary>
		public event EventHandler SaveEnded;

		/// <summary>
		/// Occurs when a long running operation begins (i.e copy and paste)
		/// </summary>
		public event EventHandler<LongRunningOperationArgs> LongRunningOperationStarted;

		/// <summary>
		/// Occurs when a long running operation ends (i.e when copying, pasting, anything else remotely complicated)
		/// </summary>
		public event EventHandler LongRunningOperationEnded;

		/// <summary>
		/// Occurs when a request to focus on the selected entry/details panel is received (to focus the keyboard on specific content areas)
		/// </summary>
		public event EventHandler SelectedEntryFocusRequest;

		/// <summary>
		/// Occurs when a network sync service request is received, we refresh the view immediately if so
		/// </summary>
		public event EventHandler<NetworkSyncServiceRequest> NetworkSyncServiceChangeRequested;

		/// <summary>
		/// Occurs when a network sync service is completed successfully
		/// </summary>
		public event EventHandler<SyncCompleteSuccessArgs> SyncCompleteSuccess;

		/// <summary>
		/// Occurs when a sync operation begins somewhere, and clients need to animate something properly
		/// </summary>
		public event EventHandler SyncAnimationBegin;

		/// <summary>
		/// Occurs when a sync operation ends somewhere, and clients need to animate something properly
		/// </summary>
		public event EventHandler SyncAnimationEnd;

		/// <summary>
		/// Generic handler for showing sync messages and status
		/// </summary>
		/// <param name="sender">the message sender</param>
		/// <param name="changeType">the sync status change type</param>
		void ShowLocalSystemState(object sender, SyncStatusChangeType changeType)
		{
			// Status bar precedence for Codebook Cloud. Blocking conditions are checked in a fixed
			// order: missing sync key, not signed in, server unreachable, no subscription,
			// auto-sync off. The first one that is false wins and returns, so a later check never
			// overrides an earlier one. A null value means "not yet known" and skips that check
			// rather than counting as a failure. For example, with SyncKeyPresent false and
			// CodebookCloudAuthenticated false, only the sync key prompt appears.
			logger.Trace( $"Entered ShowLocalSystemState: changeType:{changeType} sender:{sender}" );

			// Only Codebook Cloud drives this status bar. For any other sync service the bar is
			// left exactly as it was.
			if ( SyncServiceType != SyncServiceType.CodebookCloud)
			{
				logger.Debug( $"Current sync service is {SyncServiceType}, exiting" );
				return;
			}

			if ( changeType == SyncStatusChangeType.SyncKeyBackupIntervalChange && SyncServiceType != SyncServiceType.CodebookCloud )

			{
				if ( ApplicationContext.CurrentSyncStatusAvailability.SyncKeyPresent.HasValue )
				{
					Status = StatusDetails = string.Empty;
					StatusIconColor = null;
					StatusIconData = null;
					StatusBarButtonCommand = null;
				}
			}


			// Reordering these blocks changes which prompt the user sees when several conditions
			// fail at once.
			if ( ApplicationContext.CurrentSyncStatusAvailability.SyncKeyPresent.HasValue )
			{
				if ( !ApplicationContext.CurrentSyncStatusAvailability.SyncKeyPresent.Value )
				{
					// The button opens sync key setup. The animation is ended because no sync can
					// run without a key.
					Status = StatusDetails = Resources.PleaseSetupASyncKeyToSync;
					StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];
					StatusIconData = ApplicationGeometry.KeyWithPlusSign;
					// Each blocking branch raises SyncAnimationEnd so that any running sync
					// animation stops. With no subscribers nothing is raised.
					SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
					StatusBarButtonCommand = SetupSyncKeyCommand;
					return;
				}
			}

			// Reached only when the sync key is present or still unknown.
			if ( ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudAuthenticated.HasValue )
			{
				if ( !ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudAuthenticated.Value )
				{
					Status = StatusDetails = Resources.SignInToSyncWithCodebookCloud;
					StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];
					StatusIconData = ApplicationGeometry.CloudWithExclamationMark;
					SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
					StatusBarButtonCommand = CodebookCloudSignInSignOutCommand;
					return;
				}
			}


			if ( ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudServerAvailable.HasValue )
			{
				if ( !ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudServerAvailable.Value )
				{
					// Status and details carry the same text. No button command is set, so the bar
					// shows as plain text with an arrow cursor.
					Status = Resources.CodebookCloudServerUnavailable;
					StatusDetails = Resources.CodebookCloudServerUnavailable;
					StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];
					StatusIconData = ApplicationGeometry.CloudWithError;
					SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
					StatusBarButtonCommand = null;
					return;
				}
			}

			if ( ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudSubscriptionPresent.HasValue )
			{
				if ( !ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudSubscriptionPresent.Value )
				{
					// The button raises ChooseSubscriptionRequest through
					// ShowChooseSubscriptionCommand.
					Status = StatusDetails = Resources.CodebookCloudSubscriptionRequired;
					StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];
					StatusIconData = ApplicationGeometry.PersonShape;
					SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
					StatusBarButtonCommand = ShowChooseSubscriptionCommand;
					return;
				}
			}

			if ( ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled.HasValue )
			{
				if ( !ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled.Value )
				{
					// Clearing the in-progress flag here lets the checkmark state below be reached
					// once auto-sync is enabled again. That block requires syncOperationInitiated
					// to be false.
					syncOperationInitiated = false;
					// Status is left empty, so the message appears only through StatusDetails.
					Status = string.Empty;
					StatusDetails = Resources.CodebookCloudAutoSyncDisabled;
					StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];
					StatusIconData = ApplicationGeometry.CloudWithError;
					SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
					StatusBarButtonCommand = null;
					return;
				}
			}

			// The positive state shows in two cases. The first is when syncing is possible, no
			// sync is running and no Codebook Cloud error is pending. The second is right after a
			// save to the database with auto-sync explicitly on; that path ignores both the
			// running flag and the error flag. "== true" treats a null AutoSyncEnabled as off.
			if ( (ApplicationContext.CurrentSyncStatusAvailability.CanSyncSyncWithCodebookCloud()
			      && !syncOperationInitiated
			      && !CodebookCloudSyncErrorExists)
			    || (changeType == SyncStatusChangeType.SavedToDatabase && ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled == true)
			)
			{
				// A null server availability means neither ServerAvailable nor ServerUnavailable
				// has been received yet. An "initializing" state is shown instead of a checkmark.
				if ( ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudServerAvailable.HasValue == false )
				{
					Status = string.Empty;
					StatusDetails = Resources.InitializingCodebookCloud;
					StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];
					StatusIconData = ApplicationGeometry.CloudOutline;
					SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
					StatusBarButtonCommand = null;
					return;
				}

				Status = string.Empty;
				StatusDetails = Resources.CodebookCloudAutoSyncEnabled;
				StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusPositiveStateColor" ];
				StatusIconData = ApplicationGeometry.CloudWithCheckmark;
				SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
				StatusBarButtonCommand = null;
				return;
			}

			// Reached when the block above did not apply, for example while a sync is running or
			// an error is pending. The null check guards the .Value read.
			if ( ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudServerAvailable != null && ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudServerAvailable.Value )
			{
				// During a sync the bar is left untouched, so the progress text and arrows set by
				// ShowStatus stay visible.
				if ( syncOperationInitiated )
				{
					return;
				}

				Status = string.Empty;
				StatusDetails = Resources.CodebookCloudAutoSyncEnabled;
				StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusPositiveStateColor" ];
				StatusIconData = ApplicationGeometry.CloudWithCheckmark;
				SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
				StatusBarButtonCommand = null;
				// The server is reachable and sign-in was not reported as false above, so the
				// authentication-required flag is cleared.
				CodebookCloudServerAuthenticationRequired = false;
			}
		}

		/// <summary>
		/// Show the current sync status in human-readable terms to the client, and communicate changes in sync information as it happens with the Codebook Cloud server
		/// </summary>
		/// <param name="sender">The message sending control (so we can ignore the ones we want to, like log messages)</param>
		/// <param name="status">The current sync status</param>
		/// <param name="message">The details from the status update</param>
		/// <remarks>Status display also triggers UI-based animation, even if there isn't necessarily sync status filtering</remarks>
		public void ShowStatus(object sender, SyncServiceStatus status, MessageDetails message = null)
		{
			// Maps a sync service status onto the status bar and the sync flags. Every branch
			// except Error and SyncCompleted reads message without a null check, so callers must
			// pass a message for those statuses. Error also reads it directly, as do
			// BeginProcessCodebookCloudLoginLink, SyncStarted and SyncInProgress.
			logger.Trace( $"Entered ShowStatus: status:{status} message:{message} sender:{sender}" );
			
			// There is no return after this branch. Control continues to the error-flag check, and
			// if CodebookCloudSyncErrorExists is false it ends in the final else below, because
			// Error has no branch of its own in that chain.
			if ( status == SyncServiceStatus.Error )
			{
				Status = message.Message;
				StatusDetails = message.Details;
				// Clicking the bar raises ShowCodebookCloudSyncError so the UI can show the full
				// error.
				StatusBarButtonCommand = ShowCodebookCloudSyncErrorCommand;
				StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusErrorStateColor" ];
				StatusIconData = ApplicationGeometry.CloudWithError;
				SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
			}

			// While the error flag is set, every later status is dropped. That includes
			// ServerAvailable and ServerUnavailable, so server availability is not recorded during
			// that time. This method never clears the flag.
			if ( CodebookCloudSyncErrorExists )
			{
				logger.Debug( $"Ignoring other status messages while Codebook Cloud sync error exists" );
				return;
			}

			// Clearing the in-progress flag lets ShowLocalSystemState show its normal states again
			// after sign-in.
			if ( status == SyncServiceStatus.BeginProcessCodebookCloudLoginLink )
			{
				Status = StatusDetails = message.Message;
				syncOperationInitiated = false;
				StatusBarButtonCommand = null;
				StatusIconColor = (Brush) ApplicationContext.Resources[ "SyncStatusPositiveStateColor" ];
				StatusIconData = ApplicationGeometry.Login;
				SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
				logger.Debug( $"MainWindowViewModel received {nameof( SyncServiceStatus )}.{nameof( SyncServiceStatus.BeginProcessCodebookCloudLoginLink )}" );
			}
			else if ( status == SyncServiceStatus.EndProcessCodebookCloudLoginLink )
			{
				logger.Debug( $"MainWindowViewModel received {nameof( SyncServiceStatus )}.{nameof( SyncServiceStatus.EndProcessCodebookCloudLoginLink )}" );
			}
			else if ( status == SyncServiceStatus.Unauthenticated )
			{
				// Only the flag changes; the status bar is not refreshed here.
				CodebookCloudServerAuthenticationRequired = true;
			}
			else if ( status == SyncServiceStatus.RemoteServerUnavailable )
			{
				// Only the shared availability value changes. The bar is not refreshed here; the
				// next ShowLocalSystemState call reads this value and shows the server-unavailable
				// state.
				ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudServerAvailable = false;
			}
			else if ( status == SyncServiceStatus.RemoteServerAvailable )
			{
				// A non-null value also ends the "initializing" state in ShowLocalSystemState.
				ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudServerAvailable = true;
			}
			else if ( status == SyncServiceStatus.SyncStarted )
			{
				Status = string.Empty;
				// Setting this makes ShowLocalSystemState leave the bar alone until SyncCompleted,
				// BeginProcessCodebookCloudLoginLink or disabled auto-sync clears it.
				syncOperationInitiated = true;
				StatusBarButtonCommand = null;
				// Details takes priority over Message. For example, Details "" with Message
				// "Syncing" shows "Syncing".
				StatusDetails = string.IsNullOrEmpty( message.Details ) ? message.Message : message.Details;

				// Positive colour only when auto-sync is known and on. Both null and false give
				// the unavailable colour, which is the same as AutoSyncEnabled == true.
				StatusIconColor = ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled.HasValue && ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled.Value
					? (Brush) ApplicationContext.Resources[ "SyncStatusPositiveStateColor" ]
					: (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];

				StatusIconData = ApplicationGeometry.SyncArrows;

				// The sync arrows and animation begin together; SyncCompleted or any blocking
				// state in ShowLocalSystemState ends the animation.
				SyncAnimationBegin?.Invoke( this, EventArgs.Empty );
			}
			else if ( status == SyncServiceStatus.InProgress )
			{
				// Status shows only Details. When Details is empty, Status is blank and the
				// Message appears only in StatusDetails.
				Status = string.IsNullOrEmpty( message.Details ) ? string.Empty : message.Details;
				// Repeated here so that a progress update arriving without a preceding SyncStarted
				// still blocks the positive state.
				syncOperationInitiated = true;
				StatusBarButtonCommand = null;
				StatusDetails = string.IsNullOrEmpty( message.Details ) ? message.Message : message.Details;

				StatusIconColor =
					ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled.HasValue && ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled.Value
						? (Brush) ApplicationContext.Resources[ "SyncStatusPositiveStateColor" ]
						: (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];
				StatusIconData = ApplicationGeometry.SyncArrows;

				SyncAnimationBegin?.Invoke( this, EventArgs.Empty );
			}
			else if ( status == SyncServiceStatus.SyncCompleted )
			{
				// This is the only branch where message may be null; both texts then stay empty.
				// Status ends up empty in either case.
				Status = StatusDetails = string.Empty;
				if ( message != null )
				{
					Status = string.Empty;
					StatusDetails = string.IsNullOrEmpty(message.Details) ? message.Message : message.Details;
				}

				// Clearing the flag lets the next ShowLocalSystemState call show the checkmark
				// state again.
				syncOperationInitiated = false;
				StatusBarButtonCommand = null;
				StatusIconColor = ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled.HasValue && ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled.Value
					? (Brush) ApplicationContext.Resources[ "SyncStatusPositiveStateColor" ]
					: (Brush) ApplicationContext.Resources[ "SyncStatusUnavailableStateColor" ];
				StatusIconData = ApplicationGeometry.CloudWithCheckmark;
				SyncAnimationEnd?.Invoke( this, EventArgs.Empty );
	
				logger.Debug( $"MainWindowViewModel received {nameof( SyncServiceStatus )}.{nameof( SyncServiceStatus.SyncCompleted )}, set new icon data" );
			}
			else
			{
				// Reached by any status not handled above, including Error when no error flag is
				// set. The bar is refreshed from local state only when syncing is not possible, so
				// the blocking cause (key, sign-in, server, subscription, auto-sync) is shown. The
				// sender is replaced by this.
				if ( ApplicationContext.CurrentSyncStatusAvailability.CanSyncSyncWithCodebookCloud() == false )
				{
					ShowLocalSystemState( this, SyncStatusChangeType.None );
				}
			}
		}



		/// <summary>
		/// Gets/sets a value which controls whether or not the first-time user welcome message is displayed
		/// </summary>
		public bool ShouldDisplayWelcomeMessage
		{
			get
			{
				return shouldDisplayWelcomeMessage;
			}

			set
			{
				shouldDisplayWelcomeMessage = value;
				// The change notification fires on every set, even when the value is unchanged.
				OnPropertyChanged( this, nameof( ShouldDisplayWelcomeMessage ) );
			}
		}

		/// <summary>
		/// Gets/sets a value which controls whether or not the upgrade pitch is currently visible
		/// </summary>
		public bool ShouldDisplayUpgradePitch
		{
			get
			{
				return shouldDisplayUpgradePitch;
			}

			set
			{
				shouldDisplayUpgradePitch = value;
				OnPropertyChanged( this, nameof( ShouldDisplayUpgradePitch ) );
			}
		}

		/// <summary>
		/// Gets/sets the status bar cursor
		/// </summary>
		public Cursor StatusBarCursor
		{
			get { return statusBarCursor; }
			set
			{
				statusBarCursor = value;
				// The property name is passed as a literal string, so renaming the property
				// requires updating this string as well.
				OnPropertyChanged( this, "StatusBarCursor" );
			}
		}

		/// <summary>
		/// Gets/sets the nag bar style, applied with some logic
		/// </summary>
		public Style StatusBarStyle
		{
			get { return statusBarStyle; }
			set
			{
				statusBarStyle = value;
				OnPropertyChanged( this, "StatusBarStyle" );
			}
		}

		/// <summary>
		/// Gets/sets the command (or none) executed when our nag bar link is clicked
		/// </summary>
		public ICommand StatusBarButtonCommand
		{
			get { return statusBarButtonCommand; }
			set
			{
				statusBarButtonCommand = value;
				// Cursor and style always follow the command: null gives an arrow and plain text,
				// any command gives a hand and hyperlink style. Because every command assignment
				// resets them, setting StatusBarStyle or StatusBarCursor on their own is
				// overwritten the next time this property is set.
				StatusBarCursor = value == null ? Cursors.Arrow : Cursors.Hand;
				StatusBarStyle = value == null
					? (Style) ApplicationContext.Resources[ "CodebookDefaultTextBlockStyle" ]
					: (Style) ApplicationContext.Resources[ "CodebookHyperlinkTextBlockStyle" ];
				OnPropertyChanged( this, nameof( StatusBarButtonCommand ) );
			}
		}

		/// <summary>
		/// Event which fires when Codebook Cloud sync encounters an error, and we need to tell the user about it
		/// </summary>
		public event EventHandler ShowCodebookCloudSyncError;
		
		/// <summary>
		/// Gets the show codebook cloud sync error command, which raises the <see cref="ShowCodebookCloudSyncError"/> event
		/// </summary>
		public ICommand ShowCodebookCloudSyncErrorCommand
		{
			get
			{
				// Created on first access and cached, so the same instance is returned for the
				// lifetime of this view model.
				if ( showCodebookCloudSyncErrorCommand == null )
				{
					showCodebookCloudSyncErrorCommand = new RelayCommand(
						x =>
						{
							// With no subscribers, clicking the status bar does nothing.
							ShowCodebookCloudSyncError?.Invoke( this, EventArgs.Empty );
						} );
				}

				return showCodebookCloudSyncErrorCommand;
			}
		}

		/// <summary>
		/// Event which fires to tell the user a subscription is required
		/// </summary>
		public event EventHandler ChooseSubscriptionRequest;

		/// <summary>
		/// Gets the show Choose subscription command, which raises the <see cref="ChooseSubscriptionRequest"/> event
		/// </summary>
		public ICommand ShowChooseSubscriptionCommand
		{
			get
			{
				// Created once and cached, like ShowCodebookCloudSyncErrorCommand.
				if ( showChooseSubscriptionCommand == null )
				{
					showChooseSubscriptionCommand = new RelayCommand(
						x => ChooseSubscriptionRequest?.Invoke( this, EventArgs.Empty ) );
				}

				return showChooseSubscriptionCommand;
			}
		}

		/// <summary>
		/// Event which is triggered when CC sync error occurs, the delegate passes the error information so the UI can display it
		/// </summary>
		public event EventHandler<MessageDetails> CodebookCloudSyncErrorOccurred;

		/// <summary>
		/// Occurs when the cancel edit operation has completed
		/// </summary>
		public event EventHandler CancelEditCompleted;

		/// <summary>
		/// Initializes a new instance of the <see cref="MainWindowViewModel"/> class.
		/// </summary>
		/// <param name="application">The application context</param>
		public MainWindowViewModel(IApplicationContext application) : this(application, new PublicKeyRepository(application.Connection.DatabaseConnection, application.Clock))
		{
		}
	}
}
