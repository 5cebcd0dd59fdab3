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
using System.Web;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Evvefen.Strip.Asciidoc;
using Evvefen.Strip.Core;
using Evvefen.Strip.LicenseManager;
using Evvefen.Strip.Markdown;
using Evvefen.Strip.Win32;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.Dropbox;
using Evvefen.StripLib.Sync.GoogleDrive;
using Evvefen.StripLib.Sync.LocalFolder;
using Application = System.Windows.Application;
using Category = Evvefen.StripLib.Model.Category;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using HandledEventArgs = Evvefen.StripLib.Core.HandledEventArgs;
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
                    default:
                        // Any status not listed throws.
                        throw new ArgumentOutOfRangeException(nameof(status), status, null);
                }
            };

            codebookCloudClient.AuthenticationCompleted += (sender, result) =>
            {
                ApplicationContext.RunOnUiThread(delegate
                {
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
                                ConfigureContributorSelfAssessmentPrompt(perform =>
                                {
                                    if (perform)
                                    {
                                        var client = ContributorSelfAssessmentService.BuildClient();
                                        client.PerformContributorSelfAssessment();
                                        HealthResultsVisibility = Visibility.Visible;
                                        HealthService = client.HealthService;
                                    }
                                });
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
                    if (ApplicationContext.SyncManager != null)
                        ApplicationContext.SyncManager.RequestSync("SyncKeyChanged");
            };

            ApplicationContext.SyncStarted += (sender, message) =>
            {
                // Sync events are ignored while no sync service is selected.
                if (SyncServiceType == SyncServiceType.None) return;

                // If there is already a property set, we do not wish to display the "in-progress" message. In  
                // this case, we wait until we have made progress in order to show the message.
                if (ActivityIndicatorVisibility != Visibility.Visible)
                {
                    ShowStatus(this, SyncServiceStatus.Started, message);
                }
            };

            ApplicationContext.SyncProgressChanged += (sender, message) =>
            {
                if (SyncServiceType == SyncServiceType.None) return;

                ShowStatus(this, SyncServiceStatus.Progress, message);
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
                    ShowStatus(this, SyncServiceStatus.Complete, CodebookCloudManager.NoChangesReceivedResponse);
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

                    ShowStatus(this, SyncServiceStatus.Complete, message);

                    ApplicationContext.StatusBarUpdateTimer.Stop();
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
                        ShowStatus(this, SyncServiceStatus.Complete, GetString("SyncCompleteMessage"));

                        // The configured value is in seconds.
                        ApplicationContext.RemoteStateChangeProcessTimer.Interval =
                            TimeSpan.FromSeconds(configuration.GetLong("SyncCompleteResetInterval"));
                        ApplicationContext.RemoteStateChangeProcessTimerElapsedWithoutChange = true;
                    }
                }
            };

            ApplicationContext.TokenAuthenticationProcessBeginning += (sender, message) =>
            {
                // Do nothing if the current sync service isn't set to
                // CBC.
                if (SyncServiceType != SyncServiceType.CodebookCloud) return;

                ShowStatus(this, SyncServiceStatus.Started, message);
            };

            ApplicationContext.TokenAuthenticationProcessEnded += (sender, message) =>
            {
                if (SyncServiceType != SyncServiceType.CodebookCloud) return;

                // The same message is shown as an error or as completion depending on whether sync
                // is ready.
                if (!ApplicationContext.IsSyncReady())
                    ShowStatus(this, SyncServiceStatus.Error, message);
                else
                    ShowStatus(this, SyncServiceStatus.Complete, message);
            };

            ApplicationContext.CodebookCloudAutoSyncToggled += (sender, auto) =>
            {
                if (codebookCloudClient.Authenticated() && ApplicationContext.SyncKeyValue != null)
                {
                    if (!auto)
                    {
                        // Marks the current sync-check request as auto-sync off before the sync
                        // below is requested, so that request runs with auto-sync recorded as off.
                        codebookCloudClient.CurrentSyncCheckRequest()
                            .Result = SyncCheckPreExecutionResult.AutoSyncOff;
                    }

                    if (ApplicationContext.SyncManager != null)
                        ApplicationContext.SyncManager.RequestSync(
                            "RestoreInProgress");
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
            EditEntryCancelled += delegate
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
            };

            SaveEntry += delegate { ApplicationContext.Connection.Commit(); };

            ToggleFavoriteEntry += delegate(object o, IList e)
            {
                // All toggled entries are registered in one unit of work and committed together.
                var entries = e.Cast<Entry>().ToList();
                var unitOfWork = new UnitOfWork(ApplicationContext, ApplicationContext.Connection,
                    ApplicationContext.Clock);
                foreach (var entry in entries)
                {
                    entry.is_favorite = !entry.is_favorite;
                    unitOfWork.Register(entry);
                }

                ApplicationContext.Connection.Commit(unitOfWork);
            };

            SelectedEntryChanged += delegate(object o, Entry e)
            {
                if (e == null) return;

                // Stored in the registry so the same entry can be reselected after a restart.
                ApplicationContext.RegistryPreferences.SetCurrentStateEntryId(e.id);

                // The entry id is persisted even while editing, but the last-touched flags are
                // left alone during edits.
                if (AllowEdit) return;

                var lastTouchedEntry = entryRepository.GetLastTouched();
                // The previous last-touched entry is cleared only when the newly selected id
                // differs from the view's current item. Entry ids are compared ordinally.
                if (lastTouchedEntry != null && string.CompareOrdinal(e.id,
                        ((ModelBase)((Entry)EntryViewSource.CurrentItem)).id) != 0)
                {
                    var currentLastTouched = lastTouchedEntry;
                    var unitOfWork = new UnitOfWork(ApplicationContext, ApplicationContext.Connection,
                        ApplicationContext.Clock);
                    currentLastTouched.last_touched = false;
                    unitOfWork.Register(lastTouchedEntry);
                    ApplicationContext.Connection.Commit(unitOfWork);
                }

                var entry = entryRepository.FirstOrDefault(currentEntry => currentEntry.id.Equals(e.id));

                if (entry != null)
                {
                    // Already marked, so no write is needed.
                    if (entry.last_touched) return;

                    entry.last_touched = true;

                    var unitOfWork = new UnitOfWork(ApplicationContext, ApplicationContext.Connection,
                        ApplicationContext.Clock);
                    unitOfWork.Register(entry);
                    ApplicationContext.Connection.Commit(unitOfWork);
                }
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
            PastedEntry += o => { ModelUpdated?.Invoke(o, EmptyEventArgs); };
            DeleteEntry += delegate
            {
                var size = Entries.Count;

                // An unsaved entry has no id, so it is only removed from the list and nothing is
                // committed.
                if (SelectedEntry.id != null)
                {
                    entryRepository.Delete(SelectedEntry.id);
                    Entries.Remove(SelectedEntry);
                    ApplicationContext.Connection.Commit();
                }
                else
                {
                    Entries.Remove(SelectedEntry);
                }

                // Falls back to the first entry when the view has no current item after removal.
                SelectedEntry = (Entry)EntryViewSource.View.CurrentItem ??
                                (Entry)EntryViewSource.View.MoveCurrentToFirst();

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
            AddNoteEntry += delegate { StatsService.RecordEvent(StatsEventPayloadAction.AddNote); };
            AddCategory += delegate { StatsService.RecordEvent(StatsEventPayloadAction.AddCategory); };
            DeleteCategory += delegate
            {
                if (Entries != null)
                {
                    if (Entries.Count > 0)
                    {
                        // The category's entries are deleted and committed before the category
                        // itself.
                        entryRepository.Delete(Entries);
                        ApplicationContext.Connection.Commit();
                        Entries.Clear();
                    }
                }

                var size = categoryRepository.GetAll().Count();
                // Deletions started by a trigger are not counted in usage statistics.
                if (!TriggerGeneratedCategoryDeletion)
                {
                    StatsService.RecordEvent(StatsEventPayloadAction.DelCategory);
                }

                categoryRepository.Delete(SelectedCategory, ApplicationContext.Connection.DatabaseConnection);
                Categories.Remove(SelectedCategory);
                ApplicationContext.Connection.Commit();

                var newSize = categoryRepository.GetAll().Count();

                // An unchanged count means the removal did not register. Reassigning
                // SelectedCategory re-raises the selection change.
                if (newSize == size)
                    SelectedCategory = SelectedCategory;
            };
            EditCategory += delegate { StatsService.RecordEvent(StatsEventPayloadAction.EditCategory); };
            AddField += delegate { StatsService.RecordEvent(StatsEventPayloadAction.AddField); };
            DeleteField += delegate { StatsService.RecordEvent(StatsEventPayloadAction.DeleteField); };
            // Subscribed after the statistics handlers, so re-indexing runs after the event is
            // recorded.
            AddField += ReIndexFields;
            DeleteField += ReIndexFields;
            SearchComplete += opportunisticCacheRefreshSwitch;
            FavoritesAccessed += delegate { StatsService.RecordEvent(StatsEventPayloadAction.FavoritesAccess); };
            RecentsAccessed += delegate { StatsService.RecordEvent(StatsEventPayloadAction.RecentsAccess); };
            HistoryAccessed += delegate { StatsService.RecordEvent(StatsEventPayloadAction.HistoryAccess); };
            CopiedEntry += delegate { StatsService.RecordEvent(StatsEventPayloadAction.SecretCopyGlobalShortcut); };
            SyncKeyPresence += delegate(object o, bool syncKeyPresence)
            {
                // Losing the sync key also removes any pending backup reminder.
                if (!syncKeyPresence && ApplicationContext.RegistryPreferences.SyncKeyBackupReminderExists())
                    ApplicationContext.RegistryPreferences.DeleteSyncKeyBackupReminder();

                // Display the travel prep UI.
                if (syncKeyPresence)
                    RemoteAccessVisibility = Visibility.Visible;
                else
                    RemoteAccessVisibility = Visibility.Collapsed;
            };
            ApplicationContext.ApplicationExiting += delegate { AutoLock.Instance.Shutdown(); };

            SearchScopeChanged += delegate { OnPropertyChanged(this, nameof(CanChangeScope)); };

            ApplicationContext.DebugModeChanged += (sender, debugMode) => { BindDebugMode(debugMode); };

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

                ApplicationContext.Connection.Commit();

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
                Process.Start(url.ToString());
            };

            StatusBarStyle = (Style)ApplicationContext.Resources["CodebookDefaultTextBlockStyle"];

            PublicKeys = new List<PublicKey>();
            ContactsReviewRequested = publicKeyRepository.HasPendingPublicKeys();

            // Runs last, after every handler is wired, so events raised while loading reach them.
            Reset();
        }

        protected void SetPublicKeyRepository(IPublicKeyRepository publicKeyRepository)
        {
            this.publicKeyRepository = publicKeyRepository;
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

                if (LabelSortPreference == LabelSortType.Ranked)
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
