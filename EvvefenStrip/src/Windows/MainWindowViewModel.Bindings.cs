/*
 * Holds the main window's bindable state and the commands the view invokes. Most properties store
 * a backing field and raise PropertyChanged; some also raise their own event, so views can react
 * directly. Typing in SearchText is debounced into Search on a worker thread, which queries
 * entryRepository and posts the results to the UI thread. Commands are created lazily on first get
 * and reused after that. They either raise an event for the view to show a dialog, or do their
 * work off the UI thread and marshal results back through RunOnUiThread or BackgroundWorker
 * completion.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.GoogleDrive;
using StashCategory = Evvefen.StripLib.Model.Category;
using ICommand = System.Windows.Input.ICommand;
using Path = System.IO.Path;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Raises PropertyChanged for the property whose setter calls it.
        /// </summary>
        private void OnPropertyChanged(MainWindowViewModel target, [CallerMemberName] string propertyName = null)
        {
            // Setters pass `this`, and the name of the calling property is filled in by
            // CallerMemberName, so each setter notifies for itself without a string literal.
            base.OnPropertyChanged(target, propertyName);
        }

        /// <summary>
        /// Raised by the EntryListColumnWidth setter after PropertyChanged, carrying the new width,
        /// for listeners that do not use bindings.
        /// </summary>
        public event EventArgHandler<GridLength> EntryListColumnWidthChanged;

        public GridLength EntryListColumnWidth {
            get { return entryListColumnWidth; }
            set {
                entryListColumnWidth = value;
                OnPropertyChanged(this);
                // Raised on every set, even when the width is unchanged, because the setter does
                // no equality check.
                EntryListColumnWidthChanged?.Invoke(this, value);
            }
        }

        public double EntryListNameWidth {
            get { return entryListNameWidth; }
            set {
                entryListNameWidth = value;
                OnPropertyChanged(this);
            }
        }

        public double EntryDetailsEntryNameWidth {
            get { return entryDetailsEntryNameWidth; }
            set {
                entryDetailsEntryNameWidth = value;
                OnPropertyChanged(this);
            }
        }

        public double EntryDetailsEntryNameEditWidth {
            get { return entryDetailsEntryNameEditWidth; }
            set {
                entryDetailsEntryNameEditWidth = value;
                OnPropertyChanged(this);
            }
        }

        public double EntryDetailsCategoryNameWidth {
            get { return entryDetailsCategoryNameWidth; }
            set {
                entryDetailsCategoryNameWidth = value;
                OnPropertyChanged(this);
            }
        }

        public IList<Field> Fields {
            get { return fields; }
            set {
                fields = value;
                OnPropertyChanged(this);
            }
        }

        public IList<Attachment> Attachments {
            get { return attachments; }
            set {
                attachments = value;
                OnPropertyChanged(this);
            }
        }

        /// <summary>
        /// Besides notifying, this setter can record the selected field's id in SelectedFieldId.
        /// </summary>
        public Field SelectedField {
            get { return _selectedField; }
            set {
                _selectedField = value;

                // The remembered id is left alone while search results are shown or while Reset is
                // running. Selections made in a result list, or cleared by a reset, therefore do
                // not overwrite it. A null field stores an empty string rather than null.
                if (EntrySort != EntrySortType.Search && !InsideReset) {
                    SelectedFieldId = value != null ? value.id : string.Empty;
                }

                OnPropertyChanged(this);
            }
        }

        public IList<FieldType> FieldTypes {
            get { return fieldTypes; }
            set {
                fieldTypes = value;
                OnPropertyChanged(this);
            }
        }

        public Visibility ActivityIndicatorVisibility {
            get { return _activityIndicatorVisibility; }
            set {
                _activityIndicatorVisibility = value;
                OnPropertyChanged(this);
            }
        }

        public string Status {
            get { return _status; }
            set {
                _status = value;
                OnPropertyChanged(this);
            }
        }

        public string StatusDetails {
            get { return statusDetails; }
            set {
                statusDetails = value;
                OnPropertyChanged(this);
            }
        }

        public Brush StatusIconColor {
            get { return statusIconColor; }
            set {
                statusIconColor = value;
                OnPropertyChanged(this);
            }
        }

        public string FileName {
            get { return _fileName; }
            set {
                _fileName = value;
                OnPropertyChanged(this);
            }
        }

        /// <summary>
        /// Plain auto-property: assigning it raises no PropertyChanged, so bindings are not
        /// refreshed when it changes.
        /// </summary>
        public Evvefen.StripLib.Model.Entry EntryToCopy { get; set; }

        public string GoogleDriveRefreshToken {
            get { return _googleDriveRefreshToken; }
            set {
                _googleDriveRefreshToken = value;
                OnPropertyChanged(this);
            }
        }

        public string GoogleDriveAccessToken {
            get { return _googleDriveAccessToken; }
            set {
                _googleDriveAccessToken = value;
                OnPropertyChanged(this);
            }
        }

        public string GoogleDriveAccount {
            get { return _googleDriveAccount; }
            set {
                _googleDriveAccount = value;
                OnPropertyChanged(this);
            }
        }

        public string LocalFolderSyncDirectory {
            get { return _localFolderSyncDirectory; }
            set {
                _localFolderSyncDirectory = value;
                OnPropertyChanged(this);
            }
        }

        public string WindowsPlacement {
            get { return _windowsPlacement; }
            set {
                _windowsPlacement = value;
                OnPropertyChanged(this);
            }
        }

        /// <summary>
        /// Private, yet it still raises PropertyChanged through the same helper as the public
        /// properties.
        /// </summary>
        private string DropboxToken {
            get { return _dropboxToken; }
            set {
                _dropboxToken = value;
                OnPropertyChanged(this);
            }
        }
        /// <summary>
        /// Setting the search text either clears the search at once or schedules a delayed search;
        /// setting the same text again does nothing beyond storing it.
        /// </summary>
        public string SearchText {
            get { return _searchText; }
            set {
                // Null is stored as an empty string, so null and "" compare as equal below and the
                // getter never returns null after a set.
                string normalizedValue = string.IsNullOrEmpty(value) ? string.Empty : value;
                // Ordinal comparison against the previous text. For example, "Bank" after "bank"
                // counts as a change and starts a new search.
                var hasChanged = string.CompareOrdinal(_searchText, normalizedValue) != 0;

                _searchText = normalizedValue;

                // The early return skips PropertyChanged as well, so only real changes notify the
                // view.
                if (!hasChanged) { return; }

                if (string.IsNullOrEmpty(normalizedValue)) {
                    // Clearing the box drops any search still waiting in the debouncer, so an old
                    // term cannot fire after the list has been reset to name order.
                    debounceDispatcher.Reset();

                    EntrySort = EntrySortType.Name;
                    Reset();
                } else {
                    // Each keystroke hands a fresh callback to debounceDispatcher with
                    // SearchTextDelayInMilliseconds. The lambda captures normalizedValue, so the
                    // search runs with the text as it was when that callback was scheduled.
                    debounceDispatcher.Debounce(SearchTextDelayInMilliseconds, p => {
                        // Search is run on a thread-pool thread so the repository query stays off
                        // the UI thread; FireAndForgetSafeAsync is applied to the returned task.
                        Task.Run(() => Search(normalizedValue)).FireAndForgetSafeAsync();
                    });
                }

                OnPropertyChanged(this);
            }
        }

        /// <summary>
        /// Raised on the UI thread after Search has replaced Entries, whether the term was empty or
        /// not.
        /// </summary>
        public event EventHandler SearchComplete;

        /// <summary>
        /// Search can be called from any thread. It queries on the calling thread and does all
        /// view-model assignments inside RunOnUiThread.
        /// </summary>
        public void Search(string text)
        {
            // Raised on the calling thread before any query, so its handlers run before the search
            // and before any result is posted.
            searchStarted?.Invoke(this, EventArgs.Empty);

            // An empty term still switches to search mode, but with an empty entry list. In this
            // case it raises categoriesSearchCompleted, not entriesSearchCompleted as a real
            // search does.
            if (string.IsNullOrEmpty(text)) {
                RunOnUiThread(() => {
                    EntrySort = EntrySortType.Search;
                    Entries = new ObservableCollection<Evvefen.StripLib.Model.Entry>();
                    SelectedCategory = null;
                    SearchComplete?.Invoke(this, EventArgs.Empty);
                    categoriesSearchCompleted?.Invoke(this, EventArgs.Empty);
                });
                return;
            }

            // FindByTerm runs on the caller's thread, which is a worker thread when reached from
            // SearchText. SearchScope is read at this moment.
            var results = entryRepository.FindByTerm(text, SearchScope);
            // On the calling thread, since its handler waits for a commit.
            searchCompleted?.Invoke(this, EventArgs.Empty);

            // EntrySort is set to Search before SelectedEntry is cleared. This lets the
            // SelectedField setter, and any logic that checks the sort mode, see search mode
            // during the updates that follow.
            RunOnUiThread(() => {
                EntrySort = EntrySortType.Search;
                SelectedCategory = null;
                Entries = results;
                SelectedEntry = null;
                // -1 leaves no pseudo-category selected, matching SelectedCategory being null
                // while results are shown.
                PseudoCategorySelectedIndex = -1;

                // The public and internal completion events are raised only after Entries and the
                // selections are in place, so handlers see the final state.
                SearchComplete?.Invoke(this, EventArgs.Empty);
                entriesSearchCompleted?.Invoke(this, EventArgs.Empty);
            });
        }

        public Visibility CrashLogCleanupReportVisibility {
            get { return crashLogCleanupReportVisibility; }
            set {
                crashLogCleanupReportVisibility = value;
                OnPropertyChanged(this);
            }
        }

        /// <summary>
        /// Declared here for the view to subscribe to; nothing in this part of the class raises it.
        /// </summary>
        public event ErrorMessageHandler Error;

        public event EventHandler AddCategory;
        public event EventHandler FindEvent;
        public event EventHandler GeneratePassword;
        public event EventHandler<PreferencesTab> ViewPreferences;
        public event EventHandler CustomizeLabels;
        public event EventHandler FieldSelected;
        public event EventHandler BeginSynchronization;
        public event EventHandler<bool> SyncKeyPresence;
        public event EventHandler BackupSyncKeyRequested;
        public event EventHandler DeleteSyncKeyRequested;
        public event EventHandler AddAttachmentRequested;
        public event EventHandler<IList<Attachment>> DeleteAttachmentRequested;
        /// <summary>
        /// Raised once per successfully imported file by ImportFileAttachmentCommand, each time
        /// with a one-item list.
        /// </summary>
        public event EventArgHandler<List<Attachment>> AttachmentsImported;
        /// <summary>
        /// Raised once at the end of an import, with every Failure and CompressionFailed response
        /// gathered during it.
        /// </summary>
        public event EventHandler<IList<AttachmentResponse>> ImportAttachmentsFailed;

        public Geometry StatusIconData {
            get => statusIconData;
            set {
                statusIconData = value;
                OnPropertyChanged(this);
            }
        }

        public bool StatusWithIconVisible {
            get => statusWithIconVisible;
            set {
                statusWithIconVisible = value;
                OnPropertyChanged(this);
            }
        }

        public IList<Attachment> SelectedAttachments {
            get { return _selectedAttachments; }
            set {
                _selectedAttachments = value;
                OnPropertyChanged(this);
            }
        }

        public Attachment SelectedAttachment {
            get { return _selectedAttachment; }
            set {
                _selectedAttachment = value;
                OnPropertyChanged(this);
            }
        }

        /// <summary>
        /// Raised by the AttachmentNameEditing setter after PropertyChanged, with the new editing
        /// state.
        /// </summary>
        public event EventArgHandler<bool> AttachmentEditingFired;

        public bool AttachmentNameEditing {
            get { return attachmentNameEditing; }
            set {
                attachmentNameEditing = value;
                OnPropertyChanged(this);
                AttachmentEditingFired?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Raised by the FieldListSelected setter on every set, after PropertyChanged.
        /// </summary>
        public event EventHandler<bool> FieldListSelectedChanged;

        public bool FieldListSelected
        {
            get => fieldListSelected;
            set
            {
                fieldListSelected = value;
                OnPropertyChanged(this);
                FieldListSelectedChanged?.Invoke(this, value);
            }
        }

        public MessageDetails CodebookCloudSyncError {
            get { return codebookCloudSyncError; }
            set {
                codebookCloudSyncError = value;
                // The property name is passed explicitly here instead of through CallerMemberName;
                // the result is the same notification.
                OnPropertyChanged(this, nameof(CodebookCloudSyncError));
            }
        }

        public bool CodebookCloudSyncErrorExists {
            get { return codebookCloudSyncErrorExists; }
            set {
                codebookCloudSyncErrorExists = value;
                OnPropertyChanged(this);
            }
        }

        public event EventHandler<string> RequestViewFingerprint;

        /// <summary>
        /// Reads the key pair each time it runs, not when the command is created, so the
        /// fingerprint shown always matches the current key.
        /// </summary>
        public ICommand ViewFingerprintCommand {
            get {
                if (viewFingerprintCommand == null) {
                    viewFingerprintCommand = new RelayCommand(x => {
                        var maybeKeyPair = messageCoordinator.GetKeyPair();
                        // With no key pair, the command ends silently and RequestViewFingerprint
                        // is not raised.
                        if (maybeKeyPair.IsNothing()) {
                            return;
                        }
                        // The handler receives only the computed fingerprint string, not the key
                        // itself.
                        var fingerprint = PublicKey.ComputeFingerprint(maybeKeyPair.Value.public_key);
                        RequestViewFingerprint?.Invoke(this, fingerprint);
                    });
                }

                return viewFingerprintCommand;
            }
        }

        //---------------------- Share Sheet Operations

        public bool ContactsReviewRequested
        {
            get => contactsReviewRequested;
            set
            {
                contactsReviewRequested = value;
                OnPropertyChanged(this);
            }
        }

        public bool SharedEntryReceived
        {
            get => sharedEntryReceived;
            set
            {
                sharedEntryReceived = value;
                OnPropertyChanged(this);
            }
        }

        public bool SharedEntryReceivedSingleEntry
        {
            get => sharedEntryReceivedSingleEntry;
            set
            {
                sharedEntryReceivedSingleEntry = value;
                OnPropertyChanged(this);
            }
        }

        public string SharedEntryReceivedMessage
        {
            get => sharedEntryReceivedMessage;
            set
            {
                sharedEntryReceivedMessage = value;
                OnPropertyChanged(this);
            }
        }

        public string SharedEntryIdToDisplay
        {
            get => sharedEntryIdToDisplay;
            set {
                sharedEntryIdToDisplay = value;
                OnPropertyChanged(this);
            }
        }

        public event EventHandler ReplaceSharingKeyCompleted;
        public event EventHandler<Error> ReplaceSharingKeyError;

        /// <summary>
        /// Replaces the sharing key after the user confirms. The work runs on a worker task while a
        /// long-running operation is announced to the view.
        /// </summary>
        public ICommand ReplaceSharingKeyCommand {
            get {
                if (replaceSharingKeyCommand == null) {
                    replaceSharingKeyCommand = new RelayCommand(x => {
                        // The result is a nullable bool: it is null when no confirmation predicate
                        // is attached, and that case is treated like a refusal.
                        var confirmed = ConfirmReplaceSharingKeyPredicate?.Invoke();
                        
                        // Because && short-circuits, the sync lock is requested only after the
                        // user has confirmed. If the lock cannot be obtained, nothing is started
                        // and no event is raised.
                        if (confirmed != null && (bool)confirmed && ApplicationContext.RequestSyncLock()) {
                            var syncOpArgs = new LongRunningOperationArgs {
                                ConcurrentEditsAllowed = false,
                                Title = Resources.ReplacingSharingKey
                            };
                            // Announced before the task starts, with concurrent edits disallowed,
                            // so the view can block editing while the key is replaced.
                            LongRunningOperationStarted?.Invoke(this, syncOpArgs);
                            Task.Run(() => {
                                var user = codebookCloudClient.GetUser();
                                // A failed user lookup is turned into a failed Response of the
                                // same type that ReplaceSharingKey returns. The continuation can
                                // then handle both outcomes one way.
                                if (user.Status == ResponseStatus.Failure)
                                    return Response<IList<long>>.Failure(user.Error);

                                // RequestSyncLock is false here, unlike ShareWithCommand, since
                                // this command already obtained the lock before starting the task.
                                var options = new SessionTrackingOptions
                                {
                                    RequestSyncLock = false,
                                    DisableSyncTriggerMonitor = true,
                                };
                                return messageCoordinator.ReplaceSharingKey(user.Value, options);
                            }).ContinueWith(HandleReplaceSharingKeyResponse);
                        }
                    });
                }

                return replaceSharingKeyCommand;
            }
        }

        /// <summary>
        /// Sends the selected entry to the recipient whose PublicKey is the command parameter. All
        /// of the work, including the confirmation predicate, runs on a thread-pool task.
        /// </summary>
        public ICommand ShareWithCommand {
            get {
                if (sendToCommand == null) {
                    sendToCommand = new RelayCommand(x => {
                        Task.Run(() => {
                            try {
                                // A null parameter casts to null and ends the command quietly. A
                                // parameter of another type throws here and is reported through
                                // the catch below as a generic share failure.
                                var publicKey = (PublicKey)x;
                                if (publicKey == null)
                                    return;
                                
                                var sendInfo = new MessageSendInfo() {
                                    Entry = SelectedEntry,
                                    PublicKey = publicKey
                                };
                                
                                // Without an attached predicate nothing is sent. The predicate
                                // gets the same entry and key that are then used for the send.
                                if (ConfirmShareWithPredicate != null 
                                    && ConfirmShareWithPredicate.Invoke(sendInfo)) {
                                    var options = new SessionTrackingOptions
                                    {
                                        DisableSyncTriggerMonitor = true,
                                        RequestSyncLock = true
                                    };
                                    var userResult = codebookCloudClient.GetUser();

                                    // Sending is two steps: fetch the user, then send. A failure
                                    // at either step raises MessageSentError with that step's own
                                    // Error.
                                    if (userResult.Status == ResponseStatus.Success) {
                                        var response = messageCoordinator.SendMessage(userResult.Value, publicKey, SelectedEntry, options);

                                        if (response.Status == ResponseStatus.Success) {
                                            logger.Info("Successfully sent message");
                                            MessageSentSuccess?.Invoke(this, sendInfo);
                                        } else {
                                            logger.Info($"Failure: {response}");
                                            MessageSentError?.Invoke(this, response.Error);
                                        }
                                    } else {
                                        logger.Info($"Failure: {userResult}");
                                        MessageSentError?.Invoke(this, userResult.Error);
                                    }
                                }
                            } catch (Exception ex) {
                                logger.Error(ex, "Failure to share entry");

                                MessageSentError?.Invoke(this, new Error("Failure to share entry"));
                            }
                        });
                    });
                }

                return sendToCommand;
            }
        }

        public event MessageSuccess MessageSentSuccess;
        public event MessageError MessageSentError;

        public event EventHandler<ShareSheetEventArgs> SearchPublicKeysRequested;

        /// <summary>
        /// Only packages the message coordinator with the entry for the view; the search itself is
        /// left to the SearchPublicKeysRequested handler.
        /// </summary>
        public ICommand PublicKeySearchCommand {
            get {
                if (publicKeySearchCommand == null) {
                    publicKeySearchCommand = new RelayCommand(x => {
                        var shareSheetEventArgs = new ShareSheetEventArgs() {
                            MessageCoordinator = messageCoordinator,
                            Entry = x as Evvefen.StripLib.Model.Entry
                        };

                        SearchPublicKeysRequested?.Invoke(this, shareSheetEventArgs);
                    });
                }

                return publicKeySearchCommand;
            }
        }

        public ICommand ResumeCodebookCloudAutoSyncAfterErrorCommand {
            get {
                if (resumeCodebookCloudAutoSyncAfterErrorCommand == null) {
                    resumeCodebookCloudAutoSyncAfterErrorCommand = new RelayCommand(x => {
                        // The error flag becomes false only when the stored error was actually
                        // deleted from the registry preferences. If deletion fails, the flag stays
                        // true while the error details below are still cleared.
                        CodebookCloudSyncErrorExists = !ApplicationContext.RegistryPreferences.DeleteCodebookCloudSyncError();
                        CodebookCloudSyncError = null;

                        ShowStatus(this, SyncServiceStatus.Idle, null);

                        // Runs after the status is shown as idle, putting the monitors back to
                        // available so automatic sync can resume.
                        ApplicationContext.ResetMonitorsToAvailable();
                    });
                }

                return resumeCodebookCloudAutoSyncAfterErrorCommand;
            }
        }
        
        public event CompressionOfferWhenTooLarge CompressionOfferWhenTooLarge;

        /// <summary>
        /// Imports the file paths given as a string[] parameter into the selected entry. Files are
        /// processed one at a time on a BackgroundWorker, and each result is handed to the UI
        /// thread.
        /// </summary>
        public ICommand ImportFileAttachmentCommand {
            get {
                if (importAttachmentCommand == null) {
                    importAttachmentCommand = new RelayCommand(x => {
                        var files = (string[]) x;
                        var attachments = new List<Attachment>();
                        var failedFileAttachments = new List<AttachmentResponse>();
                        // A null or empty array does nothing: the activity indicator is not shown
                        // and no worker is started.
                        if (files != null && files.Length > 0) {
                            ActivityIndicatorVisibility = Visibility.Visible;
                            // Counted once for the whole batch and passed unchanged into each
                            // request together with the running position.
                            int compressibleFiles = attachmentFactory.CountCompressibleFiles(files);
                            BackgroundWorker worker = new BackgroundWorker();
                            // Shared between the worker loop and the UI callbacks below; it is set
                            // only when a response comes back as Cancel.
                            var stopProcessing = false;

                            worker.DoWork += (s, a) => {
                                // Numbering starts from the entry's existing attachment count, not
                                // zero. For example, with 2 existing attachments and 3 files, the
                                // requests carry 2, 3 and 4.
                                int filesProcessed = Attachments.Count;

                                foreach (var file in files) {
                                    // Checked before each file, so a cancel stops the files not
                                    // yet started. The file whose response was Cancel is not
                                    // retried.
                                    if (stopProcessing) {
                                        return;
                                    }

                                    var fileSource = new FileSource(file);

                                    ApplicationContext.RunOnUiThread(() => {
                                        Status = $"Processing {fileSource.Name}";
                                    });

                                    // CompressionOfferWhenTooLarge is this class's event, passed
                                    // as a delegate, so the factory can ask the user about
                                    // compressing an oversized file.
                                    var request = new AttachmentRequest(
                                        fileSource, 
                                        CompressionOfferWhenTooLarge,
                                        compressibleFiles,
                                        filesProcessed);
                                    var attachmentResponse = attachmentFactory.CreateAttachmentFrom(request);

                                    filesProcessed++;

                                    // Each response is handled on the UI thread, because it
                                    // touches SelectedEntry, the unit of work and events that
                                    // views handle.
                                    ApplicationContext.RunOnUiThread(() =>
                                    {
                                        if (attachmentResponse.Status == AttachmentResponseStatus.Success) {
                                            var attachment = attachmentResponse.GetAttachment();
                                            // Links the new attachment to the entry that is
                                            // selected when this callback runs.
                                            attachment.entry_id = SelectedEntry.id;
                                            attachment.EntryTrackingId = SelectedEntry.TrackingId;

                                            DefaultUnitOfWork.Instance.Register(attachment);
                                            attachments.Add(attachment);
                                            // The local list holds only this batch's successes, so
                                            // after any success the count is above zero and the
                                            // flag becomes true.
                                            SelectedEntry.HasAttachments = attachments.Count > 0;

                                            AttachmentsImported?.Invoke(this, new List<Attachment>() { attachment });
                                        } else if (attachmentResponse.Status == AttachmentResponseStatus.Cancel) {
                                            logger.Info("User cancelled file import");
                                            stopProcessing = true;
                                        } else if (attachmentResponse.Status == AttachmentResponseStatus.TooLarge) {
                                            logger.Info($"User excluded {fileSource.Name} from import due to file size");
                                        } else if (attachmentResponse.Status == AttachmentResponseStatus.Failure) {
                                            logger.Info($"Failed to import attachment {attachmentResponse.File}");
                                            failedFileAttachments.Add(attachmentResponse);
                                        } else if (attachmentResponse.Status == AttachmentResponseStatus.CompressionFailed) {
                                            logger.Info($"Failed to import attachment {attachmentResponse.File}");
                                            failedFileAttachments.Add(attachmentResponse);
                                        }
                                    });
                                }
                            };

                            // BackgroundWorker raises this on the thread that called
                            // RunWorkerAsync, which here is the thread running the command,
                            // normally the UI thread. It then clears the status, hides the
                            // indicator and resets the factory once for the whole batch.
                            worker.RunWorkerCompleted += (s, a) => {
                                Status = "";
                                ActivityIndicatorVisibility = Visibility.Hidden;
                                attachmentFactory.Reset();

                                // Failures are reported together once, after all files, rather
                                // than per file.
                                if (failedFileAttachments.Count > 0) {
                                    ImportAttachmentsFailed?.Invoke(this, failedFileAttachments);
                                }
                            };
                            worker.RunWorkerAsync();
                        }
                    });
                }

                return importAttachmentCommand;
            }
        }

        public ICommand AddAttachmentCommand {
            get {
                if (addAttachmentCommand == null) {
                    addAttachmentCommand = new RelayCommand(x => {
                        AddAttachmentRequested?.Invoke(this, EventArgs.Empty);
                    }, x => AllowEdit);
                }

                return addAttachmentCommand;
            }
        }

        public ICommand DeleteAttachmentCommand {
            get {
                if (deleteAttachmentCommand == null) {
                    deleteAttachmentCommand = new RelayCommand(x => {
                        // Passes the current multi-selection, not SelectedAttachment, so the
                        // handler receives every selected attachment.
                        DeleteAttachmentRequested?.Invoke(this, SelectedAttachments);
                    }, x => AllowEdit);
                }

                return deleteAttachmentCommand;
            }
        }

        public ICommand DeleteSyncKeyCommand {
            get {
                if (deleteSyncKeyCommand == null) {
                    deleteSyncKeyCommand = new RelayCommand(x => {
                        DeleteSyncKeyRequested?.Invoke(this, EventArgs.Empty);
                    });
                }

                return deleteSyncKeyCommand;
            }
        }

        public bool SyncKeyPresent {
            get => syncKeyPresent;
            set {
                syncKeyPresent = value;
                OnPropertyChanged(this);
            }
        }

        public ICommand BackupSyncKeyCommand {
            get {
                if (backupSyncKeyCommand == null) {
                    backupSyncKeyCommand = new RelayCommand(x => {
                        BackupSyncKeyRequested?.Invoke(this, EventArgs.Empty);
                    });
                }

                return backupSyncKeyCommand;
            }
        }

        public ICommand CheckForSyncKeyCommand {
            get {
                if (checkForSyncKeyCommand == null) {
                    checkForSyncKeyCommand = new RelayCommand(x => {
                        // Asks the repository on every execution, so the reported presence
                        // reflects the current state and not the cached SyncKeyPresent value.
                        var keyPresent = syncKeyRepository.GetSyncKeyExists();
                        SyncKeyPresence?.Invoke(this, keyPresent);
                    });
                }

                return checkForSyncKeyCommand;
            }
        }

        public event EventHandler AddDevice;

        public ICommand AddDeviceCommand {
            get {
                if (addDeviceCommand == null) {
                    addDeviceCommand = new RelayCommand(x => {
                        AddDevice?.Invoke(this, EventArgs.Empty);
                    });
                }

                return addDeviceCommand;
            }
        }

        public event EventHandler MagnifySelectedField;

        public ICommand MagnifySelectedFieldCommand {
            get {
                if (magnifySelectedFieldCommand == null) {
                    magnifySelectedFieldCommand = new RelayCommand(x => {
                        MagnifySelectedField?.Invoke(this, EventArgs.Empty);
                    }, x => SelectedField != null
                        && SelectedField.FieldType != null
                        && SelectedField.FieldType.mode != FieldType.Modes.Note
                        && SelectedEntry.IsStandardEntry
                        && !string.IsNullOrEmpty(SelectedField.value)
                        && !AllowEdit);
                }

                return magnifySelectedFieldCommand;
            }
        }

        /// <summary>
        /// Toggles masking for all maskable fields of the selected entry together, using the
        /// entry's CurrentlyMasked state as the reference.
        /// </summary>
        public ICommand ToggleMaskedFieldsCommand {
            get {
                if (toggleMaskedFieldsCommand == null) {
                    toggleMaskedFieldsCommand = new RelayCommand(x => {
                        if (SelectedEntry != null) {
                            // True when no maskable field is currently masked, and also when the
                            // entry has no maskable fields, since All on an empty sequence is
                            // true.
                            bool allUnmasked = Fields.Where(f => f.is_masked).All(f => !f.CurrentlyMasked);
                            Fields.EachWithIndex((f, i) => {
                                // A field is considered if it is maskable or is currently masked
                                // for some other reason.
                                if (f.is_masked || f.CurrentlyMasked) {
                                    // Only fields in step with the entry change, unless everything
                                    // is unmasked. For example, with the entry masked and fields A
                                    // and B both masked, each matches and becomes false || !true =
                                    // false, so both unmask. The next run finds everything
                                    // unmasked and masks both again.
                                    if (f.CurrentlyMasked == SelectedEntry.CurrentlyMasked || allUnmasked) {
                                        f.CurrentlyMasked = allUnmasked || !SelectedEntry.CurrentlyMasked;
                                    }
                                }
                            });
                            // The entry's state follows the same formula as its fields. In a mixed
                            // case (entry unmasked, A unmasked, B masked) A becomes masked, B is
                            // left as it was, and the entry ends up masked.
                            SelectedEntry.CurrentlyMasked = allUnmasked || !SelectedEntry.CurrentlyMasked;
                        }
                    });
                }

                return toggleMaskedFieldsCommand;
            }
        }
        public bool SyncInProgress {
            get => syncInProgress;
            set {
                syncInProgress = value;
                OnPropertyChanged(this);
            }
        }

        public event EventHandler CodebookCloudAutoSyncToggled;

        public ICommand ToggleCodebookCloudAutoSyncCommand {
            get {
                if (toggleCodebookCloudAutoSyncCommand == null) {
                    toggleCodebookCloudAutoSyncCommand = new RelayCommand(x => {
                        if (ApplicationContext.CodebookCloudAutoSyncEnabled) {
                            // Turning auto-sync off needs the confirmation delegate to return
                            // true; turning it on happens without asking. The toggled event fires
                            // only when the setting actually changed.
                            if (ConfirmDisableCodebookCloudAutoSync.Invoke()) {
                                ApplicationContext.CodebookCloudAutoSyncEnabled = false;
                                CodebookCloudAutoSyncToggled?.Invoke(this, EventArgs.Empty);
                            }
                        } else {
                            ApplicationContext.CodebookCloudAutoSyncEnabled = true;
                            CodebookCloudAutoSyncToggled?.Invoke(this, EventArgs.Empty);

                        }
                    });
                }

                return toggleCodebookCloudAutoSyncCommand;
            }
        }

        public ICommand SyncCommand {
            get {
                if (syncCommand == null) {
                    syncCommand = new RelayCommand(x => {
                        // Set before the event, so the can-execute check (SyncOperationEnabled &&
                        // !SyncInProgress) blocks a second start. This command never clears the
                        // flag itself.
                        SyncInProgress = true;
                        BeginSynchronization?.Invoke(this, EventArgs.Empty);
                    }, o => SyncOperationEnabled && !SyncInProgress);
                }

                return syncCommand;
            }
        }

        public ICommand FieldSelectedCommand {
            get {
                if (fieldSelectedCommand == null) {
                    fieldSelectedCommand = new RelayCommand(x => {
                        // The public FieldSelected event is raised before the internal
                        // entryFieldSelected, so view handlers run first.
                        FieldSelected?.Invoke(this, EventArgs.Empty);
                        entryFieldSelected?.Invoke(this, EventArgs.Empty);
                    });
                }

                return fieldSelectedCommand;
            }
        }

        public ICommand AutoLockCommand {
            get {
                if (_autoLockCommand == null) {
                    _autoLockCommand = new RelayCommand(x => {
                        // Locks immediately through the shared AutoLock instance; there is no
                        // can-execute check.
                        AutoLock.Instance.Lock();
                    });
                }

                return _autoLockCommand;
            }
        }
    }
}
