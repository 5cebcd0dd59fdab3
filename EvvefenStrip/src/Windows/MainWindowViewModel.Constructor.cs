using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using Evvefen.Strip.Core;
using Evvefen.Strip.Win32;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.Dropbox;
using Evvefen.StripLib.Sync.GoogleDrive;
using Application = System.Windows.Application;
using Category = Evvefen.StripLib.Model.Category;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;

namespace Evvefen.Strip.Windows
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private readonly AttachmentFactory attachmentFactory = new AttachmentFactory();
        private readonly int SearchTextDelayInMilliseconds = 200;
        private readonly DebounceDispatcher debounceDispatcher = new DebounceDispatcher();

        private readonly IDictionary<Guid, UnitOfWork> pendingUnitOfWorkItems =
            new ConcurrentDictionary<Guid, UnitOfWork>();

        private Cursor statusBarCursor = Cursors.Arrow;
        private Visibility debugModeVisibility = Visibility.Collapsed;
        /// <summary>
        /// Zero width until Reset loads the saved column widths.
        /// </summary>
        private GridLength categoryListColumnWidth = new GridLength(0);
        private GridLength entryListColumnWidth = new GridLength(0);
        private Visibility entryListSelectorVisibility = Visibility.Collapsed;

        public MainWindowViewModel(IApplicationContext application, IPublicKeyRepository publicKeyRepository) :
            base(application)
        {
            ShouldDisplayWelcomeMessage = true;

            UserSettingsContext = ApplicationContext.UserSettingsConnection;

            categoryRepository = new CategoryRepository(ApplicationContext.Connection.DatabaseConnection);
            entryRepository = new EntryRepository(ApplicationContext.Connection.DatabaseConnection);
            fieldRepository = new FieldRepository(ApplicationContext.Connection.DatabaseConnection, true);
            fieldTypeRepository = new FieldTypeRepository(ApplicationContext.Connection.DatabaseConnection);
            syncKeyRepository = new SyncKeyRepository(ApplicationContext.Connection.DatabaseConnection);
            attachmentRepository = new AttachmentRepository(ApplicationContext.Connection.DatabaseConnection);
            messageLogRepository = new MessageLogRepository(ApplicationContext.Connection.DatabaseConnection, ApplicationContext.Clock);

            SetPublicKeyRepository(publicKeyRepository);

            // A static instance replaced by every constructed view model. ReIndexFields registers
            // into whatever instance is current.
            DefaultUnitOfWork.Instance = new DefaultUnitOfWork(ApplicationContext, ApplicationContext.Connection,
                ApplicationContext.Clock);

            // CommitProcessCompleted is false from the start of a commit until its end event. Both
            // events are forwarded to this view model's own subscribers after the flag changes.
            ApplicationContext.CommitProcessStarting += (sender, unitOfWork) =>
            {
                CommitProcessCompleted = false;
                CommitProcessStarting?.Invoke(sender, unitOfWork);
            };

            ApplicationContext.CommitProcessEnding += (sender, unitOfWork) =>
            {
                CommitProcessCompleted = true;
                CommitProcessEnding?.Invoke(sender, unitOfWork);
            };

            _userPreferences = new UserPreferences(ApplicationContext,
                new RegistryRepository());
            _clipboard = new SystemClipboard();

            AllowEdit = false;
            ActivityIndicatorVisibility = Visibility.Collapsed;
            _registryRepository = new RegistryRepository();

            // -1 means no pseudo category is selected.
            PseudoCategorySelectedIndex = -1;

            codebookCloudClient = ApplicationContext.GetApplicationService<ICodebookCloudClient>();
            directRequestTrigger = ApplicationContext.GetApplicationService<ISyncTrigger>("DirectRequestTrigger");

            messageCoordinator = ApplicationContext.GetApplicationService<IMessageCoordinator>();

            // The whole verified key list is reloaded on any change.
            messageCoordinator.PublicKeysChanged +=
                delegate { PublicKeys = messageCoordinator.GetAllVerifiedPublicKeys(); };

            ApplicationContext.CurrentSyncStatusAvailability.LocalSystemStateChanged += ShowLocalSystemState;
            ApplicationContext.CurrentSyncStatusAvailability.CanSyncWithCodebookCloudChanged += (sender, args) =>
            {
                OnPropertyChanged(this, nameof(ShareWithFeatureAvailable));
            };

            codebookCloudClient.AuthenticationChanged += (sender, status, source) =>
            {
                switch (status)
                {
                    case AuthenticationStatus.Failed:
                        StatusWithIconVisible = false;
                        // A failed automatic sign-in only clears the authenticated flag and keeps
                        // the saved sync service. Any other failure also resets the service to
                        // None and saves that.
                        if (source == AuthenticationChangeSource.FailedAutoAuthentication)
                        {
                            CodebookCloudAuthenticated = false;
                        }
                        else
                        {
                            SyncServiceType = SyncServiceType.None;
                            _userPreferences.SetSyncServiceType(SyncServiceType);
                            CodebookCloudAuthenticated = false;
                        }

                        break;
                    case AuthenticationStatus.InvalidToken:
                        SyncServiceType = SyncServiceType.None;
                        _userPreferences.SetSyncServiceType(SyncServiceType);
                        CodebookCloudAuthenticated = false;
                        break;
                    case AuthenticationStatus.Revoked:
                        SyncServiceType = SyncServiceType.None;
                        _userPreferences.SetSyncServiceType(SyncServiceType);
                        CodebookCloudAuthenticated = false;
                        break;
                    case AuthenticationStatus.TierChange:
                        // Auto-sync will cease to function automatically, but
                        // we want to alert the user to allow for immediate manual sync
                        // and explanation.
                        SyncServiceType = SyncServiceType.None;
                        // We don't save this preference just yet, as it would cause the trial
                        // activation process to not work properly, because the GUI uses preference
                        // settings to show the proper icon.

                        break;
                    case AuthenticationStatus.Authenticated:
                        StatusWithIconVisible = false;
                        codebookCloudClient.VerifyAccount();
                        SyncServiceType = SyncServiceType.CodebookCloud;
                        _userPreferences.SetSyncServiceType(SyncServiceType);
                        if (source != AuthenticationChangeSource.AutoAuthentication)
                        {
                            // Only set this on startup if the registry key isn't present.  On all
                            // successive startups, this property will get set to the value of the
                            // registry key.
                            codebookCloudClient.Auto = true;
                        }

                        // Counts as authenticated only when a sync key is present as well as a
                        // client session.
                        CodebookCloudAuthenticated =
                            ApplicationContext.SyncKeyValue != null && codebookCloudClient.Authenticated();
                        break;
                    case AuthenticationStatus.Timeout:
                        StatusWithIconVisible = false;
                        // An abandoned attempt only clears the flag. A timeout at startup also
                        // resets and saves the service as None. Timeouts from any other source
                        // change nothing here.
                        if (source == AuthenticationChangeSource.AbandonedAuthenticationAttempt)
                        {
                            CodebookCloudAuthenticated = false;
                        }
                        else
                        {
                            if (source == AuthenticationChangeSource.ApplicationStartup)
                            {
                                SyncServiceType = SyncServiceType.None;
                                _userPreferences.SetSyncServiceType(SyncServiceType);
                                CodebookCloudAuthenticated = false;
                            }
                        }

                        break;
                    case AuthenticationStatus.InProgress:
                        StatusWithIconVisible = true;
                        // Automatic sign-in in progress leaves the service type untouched. Only
                        // user-started sign-in switches it to CodebookCloud early.
                        if (source != AuthenticationChangeSource.AutoAuthentication) SyncServiceType = SyncServiceType.CodebookCloud;
                        break;
                    case AuthenticationStatus.Canceled:
                        StatusWithIconVisible = false;
                        Status = string.Empty;
                        break;
                    case AuthenticationStatus.UnAuthenticated:
                        // Signed out on this device: only the flag is cleared and the saved sync
                        // service stays, so the status bar offers signing in again.
                        StatusWithIconVisible = false;
                        CodebookCloudAuthenticated = false;
                        break;
                    default:
                        // Any status not listed throws.
                        throw new ArgumentOutOfRangeException(nameof(status), status, null);
                }
            };

            codebookCloudClient.AuthenticationCompleted += (sender, result) =>
            {
                ApplicationContext.RunOnUiThread(delegate
                {
                    // Only a sign-in that succeeded has an identity to determine.
                    if (result.Status != AuthenticationStatus.Authenticated) return;

                    string emailAddress;
                    if (result.IdToken != null)
                    {
                        emailAddress = result.IdToken.EmailAddress;
                    }
                    else
                    {
                        // Falls back to the identity token claims. SingleOrDefault throws if more
                        // than one "email_address" claim is present, and a missing claim yields an
                        // empty string.
                        emailAddress = result.IdentityTokenClaims.Claims
                                            .SingleOrDefault(claim => claim.Item1.CompareTo("email_address") == 0)?.Item2 ??
                                       string.Empty;
                    }

                    if (string.IsNullOrEmpty(emailAddress))
                    {
                        // Logged with the detail text, then a modal dialog is shown.
                        // UserEmailIdentity is left unchanged.
                        var error = GetString("CannotDetermineCbcUserIdentity_DetailMessage");
                        var ex = new Exception(error);

                        ApplicationContext.LogException("Error", error, ex);

                        var dialog = new ErrorDialog(
                            GetString("CannotDetermineEmailIdentity_SummaryMessage"),
                            GetString("CannotDetermineEmailIdentity_DetailMessage"), string.Empty)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Owner = Application.Current.MainWindow
                        };

                        dialog.ShowDialog();

                        return;
                    }

                    // Set before the required-operation switch so registration and key creation
                    // run under this identity.
                    ApplicationContext.UserEmailIdentity = emailAddress;

                    // If the enciphermentPublicKey is not populated, this indicates
                    // that the account isn't configured and a registration of the
                    // enclipherment key happens at this point and the user needs to choose
                    // a password to protect his sync key
                    switch (result.TokenAuthenticationUserRequiredOperation)
                    {
                        case TokenAuthenticationUserRequiredOperation.AccountRegistration:
                        {
                            PerformAccountRegistration();
                        }
                            break;
                        case TokenAuthenticationUserRequiredOperation.None:
                        {
                            // When trial activation occurs, this event isn't raised, as we'll be in the process of
                            // activating one of our specific licenses.
                            if (IsDeviceWithoutSyncKey() &&
                                !IsDisplayingLicenseActivationFrame)
                            {
                                // The device gets its sync key through the sync key setup.
                                SetupSyncKeyCommand.Execute(null);
                                // Do not attempt a resync, this scenario is most likely one where the account has
                                // been migrated to another KDF Algorith, so we simply download the sync key for 
                                // the device, and ask for the CBC account password in order to prime the pump.
                                if (Application.Current.MainWindow != null)
                                    Application.Current.MainWindow.Activate();
                            }
                        }
                            break;
                        case TokenAuthenticationUserRequiredOperation.MessagingKeyRegistration:
                        {
                            // Key creation needs the main window. Without it the user only gets a
                            // message box.
                            if (MainWindow == null)
                            {
                                MessageBox.Show("The main window must be open to create a password");
                            }
                            else
                            {
                                MainWindow.PerformMessagingKeyCreationProcess();
                            }
                        }
                            break;
                        // A null required operation throws from inside the UI-thread delegate.
                        case null:
                            throw new ArgumentOutOfRangeException();
                    }
                });

                // All settings must be complete and available at this point, so there's no reason to do the
                // following in another thread -- it isn't necessary and will only lead to UI locking after CBC
                // token authentication has completed successfully.
                LoadContactsListAsync(null);
            };

            ApplicationContext.SyncKeyChanged += (sender, syncKey) =>
            {
                if (syncKey != null && (SyncServiceType == SyncServiceType.LocalFolder) | 
                    (codebookCloudClient.Authenticated() && codebookCloudClient.Auto))
                    ApplicationContext.RequestCodebookCloudSync();

                // A sync key was imported (or removed), which the sync method needs.
                methodCompatibleImported?.Invoke(this, syncKey != null);
            };

            ApplicationContext.SyncStarted += (sender, message) =>
            {
                // Sync events are ignored while no sync service is selected.
                if (SyncServiceType == SyncServiceType.None) return;

                // If there is already a property set, we do not wish to display the "in-progress" message. In  
                // this case, we wait until we have made progress in order to show the message.
                if (ActivityIndicatorVisibility != Visibility.Visible)
                {
                    ShowStatus(this, SyncServiceStatus.SyncStarted, message);
                }
            };

            ApplicationContext.SyncProgressChanged += (sender, message) =>
            {
                if (SyncServiceType == SyncServiceType.None) return;

                ShowStatus(this, SyncServiceStatus.InProgress, message);
            };

            ApplicationContext.SyncErrorOccurred += (sender, message) =>
            {
                if (SyncServiceType == SyncServiceType.None) return;

                // Connection-unavailable errors are neither stored nor shown. The match is on
                // message text, so it depends on that exact wording.
                if (message.Value.Contains("Internet connection is unavailable")) return;

                StoreCodebookCloudError(ApplicationContext, message);

                ShowStatus(this, SyncServiceStatus.Error, message);
            };

            ApplicationContext.SyncCompleteSuccess += (sender, e) =>
            {
                if (SyncServiceType == SyncServiceType.None) return;

                // No-change results are reported with the fixed response text.
                if (e.ResponseStatus == CodebookCloudSyncResult.SuccessNoChange)
                {
                    ShowStatus(this, SyncServiceStatus.SyncCompleted, Resources.NoChangesReceivedResponse);
                }
                else if (e.MessageCountProcessed > 0)
                {
                    // Builds a summary such as 3 messages with DaoCountProcessed {2, 1}, giving "3
                    // Messages Received: 2 Entries: 1 FieldType". Only indexes 0 and 1 have
                    // labels. The plural is used only for counts above 1, so 0 reads "0 Entry".
                    var message = $"{e.MessageCountProcessed} Messages Received";
                    if (e.DaoCountProcessed != null)
                        for (var i = 0; i < e.DaoCountProcessed.Length; i++)
                        {
                            message += ": ";
                            switch (i)
                            {
                                // Entry Count
                                case 0:
                                {
                                    message += e.DaoCountProcessed[i] + (e.DaoCountProcessed[i] > 1
                                        ? " Entries"
                                        : " Entry");
                                }
                                    break;
                                // FieldType Count
                                case 1:
                                {
                                    message += e.DaoCountProcessed[i] + (e.DaoCountProcessed[i] > 1
                                        ? " FieldTypes"
                                        : " FieldType");
                                }
                                    break;
                            }
                        }

                    ShowStatus(this, SyncServiceStatus.SyncCompleted, message);

                    // Local-folder and Google Drive syncs rebuild the whole model through Reset on
                    // the UI thread, and the registry flag records that an update is pending. The
                    // InsideReset check stops a sync that completes during Reset from starting a
                    // nested Reset. Other services only raise ModelUpdated.
                    if ((SyncServiceType == SyncServiceType.LocalFolder || SyncServiceType == SyncServiceType.GoogleDrive) && InsideReset == false)
                    {
                        ApplicationContext.RegistryPreferences.SetSyncModelUpdateNeeded(true);
                        ApplicationContext.RunOnUiThread(Reset);
                    }
                    else
                    {
                        ModelUpdated(this, true);
                        NotifyPropertyChanged();
                    }
                }
                else
                {
                    // Only show the message when complete and no messages need to be received, otherwise, it will obscure what's going on.
                    if (e.ResponseStatus == CodebookCloudSyncResult.SuccessNoChange)
                    {
                        ShowStatus(this, SyncServiceStatus.SyncCompleted, GetString("SyncCompleteMessage"));
                    }
                }
            };

            ApplicationContext.TokenAuthenticationProcessBeginning += (sender, message) =>
            {
                // Do nothing if the current sync service isn't set to
                // CBC.
                if (SyncServiceType != SyncServiceType.CodebookCloud) return;

                ShowStatus(this, SyncServiceStatus.SyncStarted, message);
            };

            ApplicationContext.TokenAuthenticationProcessEnded += (sender, message) =>
            {
                if (SyncServiceType != SyncServiceType.CodebookCloud) return;

                // The same message is shown as an error or as completion depending on whether sync
                // is ready.
                if (!ApplicationContext.IsSyncReady())
                    ShowStatus(this, SyncServiceStatus.Error, message);
                else
                    ShowStatus(this, SyncServiceStatus.SyncCompleted, message);
            };

            ApplicationContext.CodebookCloudAutoSyncToggled += (sender, auto) =>
            {
                if (codebookCloudClient.Authenticated() && ApplicationContext.SyncKeyValue != null)
                {
                    // Auto-sync is already recorded as off (or on) in the application setting
                    // when this is raised, so the requested sync runs with that state.
                    ApplicationContext.RequestCodebookCloudSync();
                }
            };

            ApplicationContext.SyncPreFlightCheckFailure += (sender, message) =>
            {
                if (SyncServiceType == SyncServiceType.None) return;

                // Do not display this error. This is a request to reauth with dropbox, and not relevant to the user.
                if (SyncServiceType == SyncServiceType.Dropbox &&
                    message.Value.Contains(
                        "The Dropbox authentication state has been verified, but must be resynchronized"))
                    return;

                ShowStatus(this, SyncServiceStatus.Error, message);
            };

            ApplicationContext.SyncServiceStatusChanged += (sender, status, message) =>
            {
                // Only errors are persisted. Every status is still shown.
                if (status == SyncServiceStatus.Error)
                    StoreCodebookCloudError(ApplicationContext, message);
                ShowStatus(this, status, message);
            };

            ApplicationContext.SyncServiceChanged += (sender, newSyncServiceType) =>
            {
                OnPropertyChanged(this, nameof(ShareWithFeatureAvailable));
                // Pending contact keys are rechecked on every service change.
                ContactsReviewRequested = publicKeyRepository.HasPendingPublicKeys();

                if (newSyncServiceType == SyncServiceType.CodebookCloud)
                {
                    // This handler only ever sets the flag to true. Clearing it is left to the
                    // sign-in handlers.
                    if (ApplicationContext.SyncKeyValue != null)
                    {
                        if (codebookCloudClient.Authenticated())
                        {
                            CodebookCloudAuthenticated = true;
                        }
                    }
                }
            };

            // The status icon starts visible whenever the saved sync service is CodebookCloud,
            // before any sign-in result arrives.
            StatusWithIconVisible = _userPreferences.GetSyncServiceType() == SyncServiceType.CodebookCloud;

            // WireUp Event Handlers
            // Raised from the reset command's pool task; the lists are bound, so they change on
            // the UI thread.
            EditEntryCancelled += (s, a) => ApplicationContext.RunOnUiThread(delegate
            {
                // Delete entries which do not have an id if they are newly created and not persisted.
                var currentEntry = (Entry)EntryViewSource.CurrentItem;
                // An entry with no id was never persisted, so cancelling the edit just drops it
                // from the list.
                if (currentEntry?.id == null)
                    Entries.Remove(currentEntry);

                // Categories with no identifiers should just be removed from the list.  This group is categories
                // which are newly added for the purposes of collecting initial data.
                if (Categories != null)
                {
                    // Copied to an array so Categories can be changed while looping.
                    var categoriesNotPersisted = Categories.Where(category => category.id == null).ToArray();

                    foreach (var category in categoriesNotPersisted)
                        Categories.Remove(category);
                }
            });

            SaveEntry += delegate { saveStarted?.Invoke(this, EventArgs.Empty); };

            ToggleFavoriteEntry += delegate(object o, IList e)
            {
                // All toggled entries are registered in one unit of work and committed together.
                var entries = e.Cast<Entry>().ToList();
                // The command has flipped each flag and registered the entries with the
                // application's unit of work, which entriesUpdated commits.
                entriesUpdated?.Invoke(o, entries);
            };

            SelectedEntryChanged += delegate(object o, Entry e)
            {
                if (e == null) return;

                // Stored in the registry so the same entry can be reselected after a restart.
                ApplicationContext.RegistryPreferences.SetCurrentStateEntryId(e.id);

                // The entry id is persisted even while editing, but the last-touched flags are
                // left alone during edits.
                if (AllowEdit) return;

                // Outside edits the entrySelected handler marks the entry as the last touched one
                // (its touched_at) through TrackEntryTouched.
            };

            SelectedCategoryChanged += delegate(object o, Category category)
            {
                // A null category stores a null id.
                ApplicationContext.RegistryPreferences.SetCurrentStateCategoryId(category?.id);
            };

            FieldSelected += delegate
            {
                OnPropertyChanged(this, nameof(SelectedFieldValue));
            };

            // Registers every listed entry with the repository. Nothing is committed here.
            EntryMoved += delegate { Entries.ToList().ForEach(entryRepository.Register); };
            PastedEntry += (o, e) => { ModelUpdated?.Invoke(o, EmptyEventArgs); };
            DeleteEntry += delegate
            {
                var size = Entries.Count;

                // The command has already deleted the entries (committed, or registered during an
                // edit) and taken them off the list, so the selection is now another entry.

                // Falls back to the first entry when the view has no current item after removal.
                SelectedEntry = (Entry)EntryViewSource.CurrentItem ??
                                (EntryViewSource.MoveCurrentToFirst() ? (Entry)EntryViewSource.CurrentItem : null);

                if (Fields != null)
                {
                    // Iterates backwards so removing an item does not skip the one after it.
                    for (var i = Fields.Count - 1; i >= 0; i--)
                        if (fieldIsMarkedForDeletion(Fields[i]))
                            Fields.Remove(Fields[i]);
                }
                else
                {
                    Fields = new ObservableCollection<Field>();
                }

                // If the size doesn't increment or decrement, there's a case where the selection changed isn't 
                // bubbled up to the masterdata source.
                if (Entries.Count == size)
                    SelectedEntry = SelectedEntry;
            };
            // Both exit handlers run in subscription order: the crash log report closes before
            // AutoLock shuts down.
            ApplicationContext.ApplicationExiting += delegate { ApplicationContext.CloseCrashLogReport(this); };

            EditEntry += delegate { StatsService.RecordEvent(StatsEventPayloadAction.EditEntry); };
            AddNoteEntry += delegate { StatsService.RecordEvent(StatsEventPayloadAction.CreateNote); };
            AddCategory += delegate { StatsService.RecordEvent(StatsEventPayloadAction.CreateCategory); };
            DeleteCategory += delegate
            {
                // The command has committed the deletion, which removes the categories' entries
                // with them, and taken the categories off the list.
                var size = categoryRepository.GetAll().Count();
                // Deletions started by a trigger are not counted in usage statistics.
                if (!TriggerGeneratedCategoryDeletion)
                {
                    StatsService.RecordEvent(StatsEventPayloadAction.DeleteCategory);
                }

                var newSize = categoryRepository.GetAll().Count();

                // An unchanged count means the removal did not register. Reassigning
                // SelectedCategory re-raises the selection change.
                if (newSize == size)
                    SelectedCategory = SelectedCategory;
            };
            EditCategory += delegate { StatsService.RecordEvent(StatsEventPayloadAction.EditCategory); };
            AddField += delegate { StatsService.RecordEvent(StatsEventPayloadAction.CreateField); };
            DeleteField += delegate { StatsService.RecordEvent(StatsEventPayloadAction.DeleteField); };
            // Subscribed after the statistics handlers, so re-indexing runs after the event is
            // recorded.
            AddField += ReIndexFields;
            DeleteField += ReIndexFields;
            SearchComplete += opportunisticCacheRefreshSwitch;
            FavoritesAccessed += delegate { StatsService.RecordEvent(StatsEventPayloadAction.FavoritesAccessed); };
            RecentsAccessed += delegate { StatsService.RecordEvent(StatsEventPayloadAction.RecentsAccessed); };
            HistoryAccessed += delegate { StatsService.RecordEvent(StatsEventPayloadAction.HistoryAccessed); };
            CopiedEntry += delegate { StatsService.RecordEvent(StatsEventPayloadAction.CopiedEntry); };
            SyncKeyPresence += delegate(object o, bool syncKeyPresence)
            {
                // Losing the sync key also removes any pending backup reminder.
                if (!syncKeyPresence && _userPreferences.SyncKeyBackupReminderExists())
                    _userPreferences.DeleteSyncKeyBackupReminder();

                // Display the travel prep UI.
                if (syncKeyPresence)
                    RemoteAccessVisibility = Visibility.Visible;
                else
                    RemoteAccessVisibility = Visibility.Collapsed;
            };
            ApplicationContext.ApplicationExiting += delegate { AutoLock.Instance.Shutdown(); };

            SearchScopeChanged += delegate { OnPropertyChanged(this, nameof(CanChangeScope)); };

            ApplicationContext.DebugModeChanged += (sender, debugMode) => { BindDebugMode(debugMode); };
            ApplicationContext.DebugModeChanged += (sender, debugMode) => debugModeChanged?.Invoke(sender, debugMode);

            BindDebugMode(ApplicationContext.DebugMode);

            AttachmentsImported += (sender, attachments) =>
            {
                String commaSeparatedAttachmentIds = "";
                foreach (Attachment attachment in attachments)
                {
                    // Requires a selected entry with an id. Every imported attachment is linked to
                    // it before the single commit.
                    attachment.entry_id = SelectedEntry.id;
                    if (commaSeparatedAttachmentIds.Length > 0) commaSeparatedAttachmentIds += ", ";
                    commaSeparatedAttachmentIds += attachment.id;
                    attachmentRepository.Register(attachment);
                }

                // Stored at once outside an edit; during an edit the save commits them with the
                // entry.
                if (!AllowEdit) DefaultUnitOfWork.Instance.Commit();

                // Setting the selected entry id to the same id will cause a re-enumeration of all of the attachments 
                // for the purposes of update/use.
                SelectedEntryId = SelectedEntry.id;
            };

            var needsToSeeNewOfferNotification = !ApplicationContext.RegistryPreferences.GetCodebookCloudUpgradePitchDisplayed();

            // A reminder is due only if its key exists and the current UTC time is past the stored
            // time.
            var reminderRequest = ApplicationContext.RegistryPreferences.GetCodebookCloudRemindMeLaterKeyExists() &&
                                  ApplicationContext.Clock.GetCurrentUtcDateTime() >
                                  ApplicationContext.RegistryPreferences.GetCodebookCloudRemindMeLater();

            var codebookCloudUnauthenticated = (_userPreferences.GetSyncServiceType() == SyncServiceType.CodebookCloud) &&
                                               !codebookCloudClient.Authenticated();

            var noAuth = codebookCloudClient.Authenticated();

            // The never-displayed reason takes precedence over a due reminder.
            if (needsToSeeNewOfferNotification)
                DisplayUpgradePitchReason = DisplayReason.NeverDisplayed;
            else if (reminderRequest)
                DisplayUpgradePitchReason = DisplayReason.RemindMeLater;
            else
                DisplayUpgradePitchReason = DisplayReason.None;

            // The pitch is shown only to users not signed in to the cloud service.
            ShouldDisplayUpgradePitch =
                !codebookCloudClient.Authenticated() && (needsToSeeNewOfferNotification || reminderRequest);

            ApplicationContext.ModelUpdated += (sender, e) => { UpdateVisibility(Visibility.Visible); };

            ApplicationContext.SharedEntryDisplayRequested += (sender, text) =>
            {
                // Three version parts, such as "2.5.1". The shared text is URL-encoded into the
                // query string.
                var versionTag = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                var encodedText = HttpUtility.UrlEncode(text);
                Uri url = new Uri($@"http://share.example/v/{versionTag}/?t={encodedText}");
                Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
            };

            StatusBarStyle = (Style)ApplicationContext.Resources["CodebookDefaultTextBlockStyle"];

            PublicKeys = new List<PublicKey>();
            ContactsReviewRequested = publicKeyRepository.HasPendingPublicKeys();

            AssignApplicationDelegates(ApplicationContext);

            // Runs last, after every handler is wired, so events raised while loading reach them.
            Reset();
        }

        protected void SetPublicKeyRepository(IPublicKeyRepository publicKeyRepository)
        {
            this.publicKeyRepository = publicKeyRepository;
        }

        /// <summary>
        /// Forwarded from the application: a unit of work starts or ends being written. While one
        /// is being written CommitProcessCompleted is false.
        /// </summary>
        public event EventHandler<UnitOfWork> CommitProcessStarting;
        public event EventHandler<UnitOfWork> CommitProcessEnding;
        public bool CommitProcessCompleted { get; private set; } = true;

        /// <summary>
        /// Set while categories are deleted by a trigger rather than by the user, so the deletion
        /// is not counted in usage statistics.
        /// </summary>
        private bool TriggerGeneratedCategoryDeletion { get; set; }

        /// <summary>
        /// The search scope can be changed once at least one area is searched.
        /// </summary>
        public bool CanChangeScope => SearchScope != SearchScope.None;

        public string SelectedFieldValue => SelectedField?.value;

        private bool IsDeviceWithoutSyncKey() => !syncKeyRepository.GetSyncKeyExists();

        /// <summary>
        /// True while the license window is open, in which a license or trial is being activated.
        /// </summary>
        private bool IsDisplayingLicenseActivationFrame => Application.Current.Windows.OfType<LicenseWindow>().Any();

        /// <summary>
        /// An account that has no sync key on this device registers one through the sync key setup.
        /// </summary>
        private void PerformAccountRegistration() => SetupSyncKeyCommand.Execute(null);

        /// <summary>
        /// Refreshes the sharing contacts from Codebook Cloud off the calling thread, then shows
        /// the verified ones.
        /// </summary>
        private void LoadContactsListAsync(object state)
        {
            Task.Run(() =>
            {
                messageCoordinator.RefreshPublicKeys(codebookCloudClient);
                PublicKeys = messageCoordinator.GetAllVerifiedPublicKeys();
                ContactsReviewRequested = publicKeyRepository.HasPendingPublicKeys();
            }).FireAndForgetSafeAsync(ex => logger.Error(ex, "Failed to load the contacts list"));
        }

        /// <summary>
        /// After a search the recent sharing messages are read again, since the search may follow
        /// a sync that received some.
        /// </summary>
        private void opportunisticCacheRefreshSwitch(object sender, EventArgs args)
        {
            MessageLogEntries = messageLogRepository.GetRecentMessagesLog();
        }

        /// <summary>
        /// Raised next to the public events of the same actions (ResetCommand, SaveEntry,
        /// ToggleFavoriteEntry, the selections, Move, Search, the sync key and debug mode) for the
        /// handlers AssignApplicationDelegates wires.
        /// </summary>
        private event EventHandler editCancelledRequested;
        private event EventHandler saveStarted;
        private event EventHandler<IList<Entry>> entriesUpdated;
        private event EventHandler<Entry> entrySelected;
        private event EventHandler<Category> categorySelected;
        private event EventHandler entryFieldSelected;
        private event EventHandler<Entry[]> entriesMovedCategory;
        private event ModelBaseHandler<Entry> entryMoved;
        private event EventHandler categoriesSearchCompleted;
        private event EventHandler searchCompleted;
        private event EventHandler searchStarted;
        private event EventHandler entriesSearchCompleted;
        private event EventHandler<bool> methodCompatibleImported;
        private event EventHandler<bool> debugModeChanged;

        /// <summary>
        /// The application's model-updated handlers; EmptyEventArgs is an update that asks for no
        /// full reset.
        /// </summary>
        private EventHandler<bool> ModelUpdated => ApplicationContext.ModelUpdated;
        private const bool EmptyEventArgs = false;

        /// <summary>
        /// Tells the bindings that every property may have changed.
        /// </summary>
        private void NotifyPropertyChanged() => OnPropertyChanged(this, string.Empty);

        /// <summary>
        /// A resource text by its name, in the current UI culture.
        /// </summary>
        private string GetString(string key) => Resources.ResourceManager.GetString(key, Resources.Culture);

        /// <summary>
        /// The application's main window while it is open, else null.
        /// </summary>
        private MainWindow MainWindow => Application.Current.MainWindow as MainWindow;

        private bool fieldIsMarkedForDeletion(Field field) => DefaultUnitOfWork.Instance.GetDeletedItems<Field>().Contains(field);

        /// <summary>
        /// Called when the application reports changed data. While the main view is visible, the
        /// application unlocked and no edit open, the lists are reloaded so they match storage;
        /// search results are left as they are.
        /// </summary>
        private void UpdateVisibility(Visibility visibility)
        {
            if (visibility == Visibility.Visible && ApplicationContext.LockState == LockState.Unlocked && !AllowEdit && !InsideReset
                && EntrySort != EntrySortType.Search)
            {
                ApplicationContext.RunOnUiThread(Reset);
            }
        }

        /// <summary>
        /// Shows a status message and clears it once, 5 seconds later, on the UI thread.
        /// </summary>
        public void ShowTimedStatusDisplayMessage(string message)
        {
            ApplicationContext.RunOnUiThread(() => { Status = message; });

            // AutoReset false makes the timer fire once.
            var timer = new System.Timers.Timer
            {
                Interval = TimeSpan.FromSeconds(5).TotalMilliseconds,
                AutoReset = false
            };
            timer.Elapsed += (s, e) =>
            {
                ApplicationContext.RunOnUiThread(() =>
                {
                    // Clears the status only if it still holds this exact message. If another
                    // message replaced it within the 5 seconds, the later text stays. For example,
                    // "A" shown at 0 s and "B" at 2 s: A's timer fires at 5 s, finds "B" and
                    // leaves it.
                    if (string.CompareOrdinal(Status, message) == 0) Status = string.Empty;
                });
            };
            timer.Start();
        }

        public DisplayReason DisplayUpgradePitchReason
        {
            get => displayUpgradePitchReason;
            set
            {
                displayUpgradePitchReason = value;
                OnPropertyChanged(this, nameof(DisplayUpgradePitchReason));
            }
        }

        private void StoreCodebookCloudError(IApplicationContext application, MessageDetails m)
        {
            // Kept in memory and in the registry, so Reset reports the same error after a restart
            // until the registry flag is cleared.
            CodebookCloudSyncErrorExists = true;
            CodebookCloudSyncError = m;
            application.RegistryPreferences.SetCodebookCloudSyncError(m);
        }

        public IClipboard SystemClipboard => _clipboard;

        /// <summary>
        /// Renumbers each field's idx to match its position in Fields. A null or empty list is left
        /// as it is.
        /// </summary>
        private void ReIndexFields(object sender, EventArgs args)
        {
            var currentFields = Fields;
            if (currentFields == null || currentFields.Count == 0) return;
            for (var i = 0; i < currentFields.Count; i++)
            {
                var field = currentFields[i];
                // Only fields whose idx differs from their list position are registered and
                // renumbered. For example, idx 0, 2, 3 after a delete become 0, 1, 2, and only the
                // last two are registered.
                if (field == null || field.idx == i) continue;
                // Registered before idx changes, into the shared DefaultUnitOfWork.Instance, so
                // the change is committed with that unit of work rather than here.
                DefaultUnitOfWork.Instance.Register(new[] { field });
                field.idx = i;
            }
        }

        /// <summary>
        /// Reloads categories, entries, field types, selection and preferences from storage,
        /// restoring the prior selection where it still exists.
        /// </summary>
        public virtual void Reset()
        {
            // Only reports a call from a non-UI thread, by posting a dialog to the UI thread. The
            // reset below still runs on the calling thread.
            if (!Application.Current.CheckAccess())
                ApplicationContext.RunOnUiThread(
                    () => new ErrorDialog("Non-UI Thread Access",
                            "This shouldn't occur, Reset is being invoked from a non-UI thread.",
                            Environment.StackTrace)
                        { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current.MainWindow }
                        .ShowDialog());

            try
            {
                ModelResetBeginning?.Invoke(this, EventArgs.Empty);
                // Set after ModelResetBeginning is raised. The finally block clears it and raises
                // ModelResetCompleted even when loading throws, so handlers always see a matching
                // begin and end.
                InsideReset = true;

                // Captured before the collections and selections are replaced, and written back
                // near the end, so the pseudo-category selection survives whatever the intervening
                // setters do to it.
                var pseudoCategorySelectedIndex = PseudoCategorySelectedIndex;

                // Sorts category names by the current thread culture, case-sensitively, since
                // ignoreCase is false.
                var stringComparer = StringComparer.Create(Thread.CurrentThread.CurrentCulture, false);

                var categories = categoryRepository.GetAll()
                    .OrderBy(c => c.name, stringComparer).ToList();

                FieldTypes = fieldTypeRepository.GetAll();

                if (LabelSortPreference == LabelSortType.FrequencyOfUse)
                {
                    foreach (var fieldTypeIndex in GetFieldTypesFrequencyIndex())
                    {
                        // Every id in the frequency index must exist in FieldTypes, since First
                        // throws when no element matches. The null check only covers a null
                        // FieldTypes.
                        var fieldType = FieldTypes?.First(x => x.id == fieldTypeIndex.Key);
                        if (fieldType != null) fieldType.FrequencyIndex = fieldTypeIndex.Value;
                    }

                    FieldTypesSortKey = "FrequencyIndex";
                    FieldTypesSortDirection = ListSortDirection.Descending;
                }
                else
                {
                    FieldTypesSortKey = "name";
                    FieldTypesSortDirection = ListSortDirection.Ascending;
                }

                Category selectedCategory = null;
                Entry selectedEntry = null;

                var entryLastTouched = entryRepository.GetLastTouched();

                IList<Entry> resultingEntries = null;

                // We want to force the SelectedCategory to be null when there's a
                // context happening, such as when a user wishes to view the most
                // recently used entries, since an entry will not have the is_latest
                // datum unless it was touched previously.
                if (SelectedCategory == null)
                {
                    // Normal case, when Resetting shows the previously selected category, select it, otherwise,
                    // select the first one.
                    if (string.IsNullOrEmpty(SelectedEntryId) && entryLastTouched == null)
                        selectedCategory = categories != null ? categories.FirstOrDefault() : null;
                    else if (!string.IsNullOrEmpty(SelectedEntryId))
                    {
                        // SelectedEntryId must name an existing entry, because its category_id is
                        // read without a null check. The same holds for the last-touched entry
                        // below.
                        selectedEntry = entryRepository.FindById(SelectedEntryId);
                        selectedCategory = categories?.FirstOrDefault(c => string.CompareOrdinal(c.id,
                            selectedEntry.category_id) == 0);
                    }
                    else if (!string.IsNullOrEmpty(SelectedCategoryId))
                        selectedCategory = categories?.FirstOrDefault(c => string.CompareOrdinal(c.id,
                            SelectedCategoryId) == 0);
                    else
                    {
                        // Covers the case where we use the timestamp last touched, but we don't have a category id available
                        // to set as the SelectedCategoryId, when the application starts up.  This opens up to the
                        // most recently used entry in the most recently used category, which is the expected behavior.
                        selectedEntry = entryRepository.FindById(entryLastTouched.id);
                        selectedCategory = categories?.FirstOrDefault(c => string.CompareOrdinal(c.id,
                            selectedEntry.category_id) == 0);
                    }
                }
                else
                {
                    selectedCategory = SelectedCategory;
                }

                // With no category to show, the entry list is empty instead of null.
                resultingEntries = selectedCategory == null
                    ? new ObservableCollection<Entry>()
                    : entryRepository.FindByCategoryId(selectedCategory.id);

                if (EntrySort == EntrySortType.Unknown) EntrySort = EntrySortType.Name;

                if (resultingEntries == null) resultingEntries = new ObservableCollection<Entry>();

                // Outside edit mode, pending unit-of-work items are merged into the loaded
                // entries. In edit mode the repository results are used as loaded.
                var resultingFinalEntries = AllowEdit ? resultingEntries : MergePendingUnitOfWorkItem(resultingEntries);

                Categories = categories;
                // Re-resolved by id so the selection refers to an instance in the new Categories
                // list, not the object from before the reload.
                SelectedCategory = categories?.SingleOrDefault(c => string.CompareOrdinal(c?.id, selectedCategory?.id) == 0);
                Entries = resultingFinalEntries;

                // Picks the entry to select from the freshly loaded list. With no SelectedEntryId
                // and nothing last touched it takes the first entry. Otherwise SelectedEntryId
                // wins, and the last-touched id is used only when SelectedEntryId is empty.
                selectedEntry = string.IsNullOrEmpty(SelectedEntryId) && entryLastTouched == null ? entries?.FirstOrDefault() : entries?.FirstOrDefault(e => e.id == (string.IsNullOrEmpty(SelectedEntryId) ? entryLastTouched?.id : SelectedEntryId));

                // Set the selected entry to the last touched entry if last touched is present, otherwise
                // set the selected entry to the CurrentItem of the EntryViewSource -- which arguably should
                // not be used this way, as these are different access methods.
                SelectedEntry = selectedEntry != null ? selectedEntry : (Entry)EntryViewSource.CurrentItem;

                // Select the field that the user was viewing before the reset, or the first field if it's
                // nothing specific.
                if (string.IsNullOrEmpty(SelectedFieldId)) SelectFieldForSelectedEntry();
                else if (Fields != null)
                    SelectedField = Fields?.SingleOrDefault(f => f.id == SelectedFieldId);

                // Written back so the next Reset restores the same category, entry and field.
                if (SelectedCategory != null) SelectedCategoryId = SelectedCategory.id;
                if (SelectedEntry != null) SelectedEntryId = SelectedEntry.id;
                if (SelectedField != null) SelectedFieldId = SelectedField.id;

                CategoryListColumnWidth = new GridLength(_userPreferences.GetCategoryListColumnWidth());
                EntryListColumnWidth = new GridLength(_userPreferences.GetEntryListColumnWidth());

                // The "old" second column will be reused for PseudoCategories.
                PseudoCategorySelectedIndex = pseudoCategorySelectedIndex;

                // Loaded from preferences only while the scope is still the default, so a scope
                // chosen in this session survives Reset.
                if (searchScopeValue == default(SearchScope)) searchScopeValue = _userPreferences.GetSearchScope();

                GoogleDriveRefreshToken = _userPreferences.GetGoogleDriveRefreshToken();
                GoogleDriveAccessToken = _userPreferences.GetGoogleDriveAccessToken();
                GoogleDriveAccount = _userPreferences.GetGoogleDriveAccount();

                LocalFolderSyncDirectory = _userPreferences.GetLocalFolderSyncDirectory();

                WindowsPlacement = _userPreferences.GetWindowsPlacement();
                SyncServiceType = _userPreferences.GetSyncServiceType();
                CheckForUpdatesVisibility = Visibility.Visible;
                RemoteAccessVisibility = Visibility.Visible;
                CodebookCloudAuthenticated = codebookCloudClient.Authenticated();
                if (SyncServiceType == SyncServiceType.CodebookCloud)
                {
                    ApplicationContext.CurrentSyncStatusAvailability.CodebookCloudAuthenticated =
                        CodebookCloudAuthenticated;
                    ApplicationContext.CurrentSyncStatusAvailability.AutoSyncEnabled =
                        ApplicationContext.CodebookCloudAutoSyncEnabled;

                    ApplicationContext.CurrentSyncStatusAvailability.SyncKeyPresent =
                        ApplicationContext.SyncKeyValue != null;

                    PublicKeys = messageCoordinator.GetAllVerifiedPublicKeys();
                }

                // Restores a sync error stored in an earlier session.
                CodebookCloudSyncErrorExists = ApplicationContext.RegistryPreferences
                    .GetCodebookCloudSyncErrorPresent();

                if (CodebookCloudSyncErrorExists)
                {
                    CodebookCloudSyncError = ApplicationContext.RegistryPreferences.GetCodebookCloudSyncError();
                    ShowStatus(this, SyncServiceStatus.Error, CodebookCloudSyncError);
                }

                DropboxToken = _userPreferences.GetDropboxToken();
                _dropboxAccount = _userPreferences.GetDropboxAccount();

                SyncKeyPresent = syncKeyRepository.GetSyncKeyExists();

                SyncKeyBackupReminderPresent = _userPreferences.SyncKeyBackupReminderExists();
                if (SyncKeyBackupReminderPresent)
                    SyncKeyBackupReminderDateTime = _userPreferences.GetSyncKeyBackupReminder();

                CrashLogCleanupReportVisibility = _userPreferences.CrashLogCleanupReportExists()
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                SelectedAttachments = new List<Attachment>();
                FieldListSelected = true;
            }
            finally
            {
                InsideReset = false;
                ModelResetCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ModelResetBeginning;
        public event EventHandler ModelResetCompleted;

        public IList<MessageLogEntry> MessageLogEntries
        {
            get => messageLogEntries;
            set
            {
                messageLogEntries = value;
                OnPropertyChanged(this, nameof(MessageLogEntries));
            }
        }

        /// <summary>
        /// Computed on each read. The setter discards its value and only raises the change
        /// notification.
        /// </summary>
        public bool ShareWithFeatureAvailable
        {
            get =>
                SyncServiceType == SyncServiceType.CodebookCloud &&
                ApplicationContext.CurrentSyncStatusAvailability.CanSyncSyncWithCodebookCloud();

            set
            {
                OnPropertyChanged(this, nameof(ShareWithFeatureAvailable));
            }
        }

        public IList<PublicKey> PublicKeys
        {
            get => publicKeys;
            set
            {
                publicKeys = value;
                OnPropertyChanged(this, nameof(PublicKeys));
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

        public Visibility DebugModeVisibility
        {
            get => debugModeVisibility;
            set
            {
                debugModeVisibility = value;
                OnPropertyChanged(this, nameof(DebugModeVisibility));
            }
        }

        public bool OperationSyncSelected
        {
            get => operationSyncSelected;
            set
            {
                operationSyncSelected = value;
                OnPropertyChanged(this, nameof(OperationSyncSelected));
            }
        }

        public bool OperationRestoreSelected
        {
            get => operationRestoreSelected;
            set
            {
                operationRestoreSelected = value;
                OnPropertyChanged(this, nameof(OperationRestoreSelected));
            }
        }

        public bool OperationOverwriteSelected
        {
            get => operationOverwriteSelected;
            set
            {
                operationOverwriteSelected = value;
                OnPropertyChanged(this, nameof(OperationOverwriteSelected));
            }
        }

        public bool OperationMergeSelected
        {
            get => operationMergeSelected;
            set
            {
                operationMergeSelected = value;
                OnPropertyChanged(this, nameof(OperationMergeSelected));
            }
        }
    }
}
