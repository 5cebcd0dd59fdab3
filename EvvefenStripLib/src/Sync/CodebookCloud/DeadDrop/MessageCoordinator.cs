/*
 * Coordinates the user's sharing key pair, contacts' public keys and entry messages between the
 * local key store and repositories on one side and the remote message service on the other.
 * InitializeKeyPair runs under an application-wide lock: it reuses a complete local key pair,
 * registers one that lacks a registered_id, defers to sync or replaces the key when the server
 * already holds one, and otherwise creates, saves and registers a fresh pair. Each of its exits
 * records the outcome in CurrentKeyPairState. Contact actions (approve, remove, cancel, untrust)
 * call the service first and change the local repository only after the server reports success,
 * wrapping that write in session tracking. RefreshPublicKeys applies a batch of server-side key
 * changes inside one tracking span and returns the value that closes it. Several methods collect
 * values of type long ("csn" values) from store saves and deletes so callers can gather them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.CodebookCloud.Monitors;
using Resources = Evvefen.StripLib.Properties.Resources;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop {
    /// <summary>
    /// Besides CurrentKeyPairState and cachedUser, instances hold only injected collaborators, so
    /// all persistent state lives in the store, repositories and service.
    /// </summary>
    public class MessageCoordinator : IMessageCoordinator {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext application;
        private readonly ISQLCipherContext dbContext;
        private readonly IFileSystem fileSystem;
        private readonly IKeyStore store;
        private readonly IPublicKeyRepository publicKeyRepository;
        private readonly IKeyFactory factory;
        private readonly IMessageService service;
        private readonly IUploadMessageFileFactory uploadMessageFileFactory;
        private readonly IDownloadMessageFileProcessor downloadMessageFileProcessor;
        private readonly IPersistantDataRepository<MessageLog> messageLogRepository;
        private readonly ISyncTriggerMonitor syncTriggerMonitor;
        /// <summary>
        /// Used only by InitializeKeyPairAsync, to run the key pair initialization as a Task.
        /// </summary>
        private readonly TaskRunner taskRunner;
        /// <summary>
        /// Written by InitializeKeyPair once the message coordinator lock is held.
        /// </summary>
        private User cachedUser;

        public MessageCoordinator(IApplicationContext application, ISQLCipherContext dbContext,
            IFileSystem fileSystem, IKeyStore store, IPublicKeyRepository publicKeyRepository, IKeyFactory factory, IMessageService service,
            IUploadMessageFileFactory uploadMessageFileFactory, IDownloadMessageFileProcessor downloadMessageFileProcessor,
            IPersistantDataRepository<MessageLog> messageLogRepository, ISyncTriggerMonitor syncTriggerMonitor, TaskRunner taskRunner) {
            this.application = application;
            this.dbContext = dbContext;
            this.fileSystem = fileSystem;
            this.store = store;
            this.publicKeyRepository = publicKeyRepository;
            this.factory = factory;
            this.service = service;
            this.uploadMessageFileFactory = uploadMessageFileFactory;
            this.downloadMessageFileProcessor = downloadMessageFileProcessor;
            this.messageLogRepository = messageLogRepository;
            this.syncTriggerMonitor = syncTriggerMonitor;
            this.taskRunner = taskRunner;
        }

        /// <summary>
        /// Written only by InitializeKeyPair and its local RegisterPublicKey. Valid means a
        /// registered pair is stored locally, AwaitingSync means the server holds a key the local
        /// store lacks, and Invalid covers missing key parts, failed saves, failed or unknown
        /// registration results and exceptions. A failed lock request leaves it unchanged.
        /// </summary>
        public KeyPairState CurrentKeyPairState { get; private set; }

        /// <summary>
        /// Raised by SavePublicKeys after every save attempt, whether or not the store reports
        /// success.
        /// </summary>
        public event EventHandler PublicKeysChanged;

        /// <summary>
        /// Raised once a new key pair is saved locally: in InitializeKeyPair before registration is
        /// attempted, and in ReplaceSharingKey after the server accepts the replacement.
        /// </summary>
        public event EventHandler VerificationKeyCreated;

        /// <summary>
        /// SendMessage raises this before any of its argument checks, so listeners also see calls
        /// that fail immediately.
        /// </summary>
        public event EventHandler SendMessageStarted;

        /// <summary>
        /// Raised from SendMessage's finally block, so every SendMessageStarted is followed by this
        /// event, even on early returns and exceptions.
        /// </summary>
        public event EventHandler SendMessageCompleted;

        /// <summary>
        /// Returns true only when the store returns a non-null Maybe that holds a pair with a
        /// non-empty registered_id. A pair that was generated but never registered therefore counts
        /// as absent.
        /// </summary>
        public virtual bool RegisteredKeyPairExists(User user) {
            var maybeKeyPair = store.GetKeyPair(user.UserId);

            return maybeKeyPair != null && maybeKeyPair.HasValue() && !string.IsNullOrEmpty(maybeKeyPair.Value.registered_id);
        }

        /// <summary>
        /// Looks up the current user through the service first. A null or Failure user response
        /// yields Nothing instead of an error, so callers cannot tell "no user" from "no key pair".
        /// </summary>
        public Maybe<KeyPair> GetKeyPair() {
            var userResponse = service.GetUser();

            if (userResponse == null || (userResponse.Status == ResponseStatus.Failure)) {
                return Maybe<KeyPair>.Nothing();
            }

            return store.GetKeyPair(userResponse.Value.UserId);
        }

        public virtual bool HasPendingContacts() {
            return publicKeyRepository.HasPendingPublicKeys();
        }

        /// <summary>
        /// Passes a fresh list, so the captured csn values are discarded. Because allowReplace is
        /// false, a key already registered on the server leads to AwaitingSync and never to a
        /// replacement.
        /// </summary>
        public virtual Task<Response<Unit>> InitializeKeyPairAsync(SessionTrackingOptions options) {
            return taskRunner.Run(() => {
                var userResponse = service.GetUser();

                if (userResponse == null) {
                    return Response<Unit>.Failure("Unable to access CC user");
                }

                if (userResponse.Status == ResponseStatus.Failure) {
                    return Response<Unit>.Failure(userResponse.Error);
                }

                return InitializeKeyPair(userResponse.Value, options, new List<long>(), false);
            });
        }

        /// <summary>
        /// capturedCsnValues belongs to the caller and only ever grows; every store save or
        /// replacement that returns a value appends to it. allowReplace decides what happens when
        /// no local pair exists but the server already has a key: true replaces the server key,
        /// false leaves the state at AwaitingSync.
        /// </summary>
        public virtual Response<Unit> InitializeKeyPair(User user, SessionTrackingOptions options, IList<long> capturedCsnValues, bool allowReplace) {
            // Tracked separately so that the finally block releases the lock only when this call
            // actually obtained it.
            var hasMessageCoordinatorLock = false;

            // Publishes the public key. Only a Success result stores the registered id and time on
            // the pair and saves it again, which is what InitializeKeyPair later checks through
            // registered_id.
            Response<Unit> RegisterPublicKey(KeyPair keyPair, SessionTrackingOptions s, IList<long> csnValues) {
                var registerResult = service.PublishPublicKey(keyPair);

                if (registerResult != null) {
                    Response<Maybe<long>> keyPairCsn;

                    switch (registerResult.State) {
                        case RegisterResultState.Failure:
                            CurrentKeyPairState = KeyPairState.Invalid;
                            return Response<Unit>.Failure(Resources.PublicKeyRegistrationFailed);

                        // The server holds a different key for this user. The local pair is
                        // removed so that a later sync can restore the server's pair. The caller
                        // gets a failure even though the state becomes AwaitingSync instead of
                        // Invalid.
                        case RegisterResultState.PublicKeyAlreadyRegistered:
                            CurrentKeyPairState = KeyPairState.AwaitingSync;
                            store.DeleteKeyPairByUserId(user.UserId, s);
                            logger.Info("Public key already registered, deleting the local key pair, awaiting sync completion");
                            return Response<Unit>.Failure(Resources.DifferentPublicKeyAlreadyRegistered);

                        case RegisterResultState.Success:
                            keyPair.registered_id = registerResult.RegisteredId;
                            keyPair.registered_at = registerResult.RegisteredAt;
                            keyPairCsn = store.SaveKeyPair(keyPair, s);

                            if (keyPairCsn == null || keyPairCsn.Status != ResponseStatus.Success) {
                                CurrentKeyPairState = KeyPairState.Invalid;
                                return Response<Unit>.Failure(Resources.FailureToSaveKeyPair);
                            }

                            // A successful save may carry no value. In that case nothing is
                            // appended, so the list can be shorter than the number of saves.
                            if (keyPairCsn != null && keyPairCsn.Status == ResponseStatus.Success && keyPairCsn.Value.HasValue()) {
                                csnValues.Add(keyPairCsn.Value.Value);
                            }

                            CurrentKeyPairState = KeyPairState.Valid;
                            return Response<Unit>.Success(Unit.Default);
                    }
                }

                // Reached when registerResult is null or has a state not handled above. A null
                // result interpolates as an empty string, so the message ends after the colon.
                var message = $"Unknown key registration result: {registerResult}";

                logger.Info(message);

                CurrentKeyPairState = KeyPairState.Invalid;

                return Response<Unit>.Failure(message);
            }

            try {
                // When the lock is not granted, the method returns at once without touching the
                // store, the service or CurrentKeyPairState.
                hasMessageCoordinatorLock = application.RequestMessageCoordinatorLock(0);

                if (!hasMessageCoordinatorLock) {
                    return Response<Unit>.Failure(Resources.FailedToAcquireMessageLock);
                }

                cachedUser = user;

                var message = "Checking for local share with key pair";

                logger.Debug(message);

                // The local pair is checked in order: private key, public key, then registration.
                // For example, a pair with both keys and an empty registered_id is registered as
                // it is instead of being regenerated.
                var maybeKeyPair = store.GetKeyPair(user.UserId);

                if (maybeKeyPair.HasValue()) {
                    if (string.IsNullOrEmpty(maybeKeyPair.Value.private_key)) {
                        CurrentKeyPairState = KeyPairState.Invalid;
                        return Response<Unit>.Failure(Resources.ThePrivateKeyIsMissing);
                    }

                    if (string.IsNullOrEmpty(maybeKeyPair.Value.public_key)) {
                        CurrentKeyPairState = KeyPairState.Invalid;
                        return Response<Unit>.Failure(Resources.ThePublicKeyIsMissing);
                    }

                    if (string.IsNullOrEmpty(maybeKeyPair.Value.registered_id)) {
                        return RegisterPublicKey(maybeKeyPair.Value, options, capturedCsnValues);
                    }

                    logger.Debug("Share with key pair already initialized, exiting");

                    CurrentKeyPairState = KeyPairState.Valid;

                    return Response<Unit>.Success(Unit.Default);
                }

                // Only reached when the store has no pair for this user, so the server is asked
                // whether a key already exists before a new one is generated.
                if (service.GetPublicKeyRegisteredOnServer()) {
                    if (allowReplace) {
                        logger.Debug("Remote public key exists, allow replace enabled, performing replacement of keypair");

                        var replaceResponse = ReplaceSharingKey(user, options);

                        // When the replacement fails, execution leaves this block and continues to
                        // the new-key path below, which then tries to publish a freshly generated
                        // key.
                        if ((replaceResponse != null) && (replaceResponse.Status == ResponseStatus.Success) &&
                            (replaceResponse.Value != null)) {
                            foreach (var csnValue in replaceResponse.Value) {
                                capturedCsnValues.Add(csnValue);
                            }

                            logger.Debug("Remote keypair replaced successfully");
                            CurrentKeyPairState = KeyPairState.Valid;

                            return Response<Unit>.Success(Unit.Default);
                        }
                    }
                    else {
                        logger.Debug("Remote public key exists, skipping key generation, will restore with CC sync");
                        CurrentKeyPairState = KeyPairState.AwaitingSync;

                        return Response<Unit>.Success(Unit.Default);
                    }
                }

                logger.Debug("Creating new share with key pair");

                // The new pair is saved before registration. If registration then fails, the
                // unregistered pair stays in the store, and the next call takes the empty
                // registered_id branch and retries registration with the same keys.
                var newKeyPair = factory.Create(user);
                var savedKeyPair = store.SaveKeyPair(newKeyPair, options);

                Response<Unit> initializeResponse;
                if (savedKeyPair != null && savedKeyPair.Status == ResponseStatus.Success) {
                    if (savedKeyPair.Value.HasValue()) {
                        capturedCsnValues.Add(savedKeyPair.Value.Value);
                    }

                    logger.Debug("Saved share with key pair");
                    // Fires before RegisterPublicKey runs, so listeners hear of the new key even
                    // if registration then fails or reports that a different key is already
                    // registered.
                    VerificationKeyCreated?.Invoke(this, EventArgs.Empty);

                    initializeResponse = RegisterPublicKey(newKeyPair, options, capturedCsnValues);
                } else {
                    CurrentKeyPairState = KeyPairState.Invalid;

                    initializeResponse = Response<Unit>.Failure(Resources.FailureToSaveKeyPair);
                }

                return initializeResponse;
            } catch (Exception e) {
                // Any exception, from the store, the service or the factory, marks the state
                // Invalid and returns the exception's message as the failure.
                CurrentKeyPairState = KeyPairState.Invalid;

                logger.Error(e, "Failure in InitializeKeyPair");

                var response = Response<Unit>.Failure(e.Message);

                return response;
            } finally {
                // Runs on every exit path after the lock request, including the early failures for
                // missing key parts.
                if (hasMessageCoordinatorLock) {
                    application.ReleaseMessageCoordinatorLock();
                }
            }
        }

        /// <summary>
        /// The store result decides only the return value. The change event is raised first in
        /// every case, so listeners may refresh after a failed save.
        /// </summary>
        public bool SavePublicKeys(IList<PublicKey> publicKeys, SessionTrackingOptions options) {
            var response = store.SavePublicKeys(publicKeys, options);

            PublicKeysChanged?.Invoke(this, EventArgs.Empty);

            return response != null && response.Status == ResponseStatus.Success;
        }

        public virtual IList<PublicKey> GetAllPublicKeys() {
            return store.GetAllPublicKeys();
        }

        public virtual IList<PublicKey> GetAllActivePendingAndTrustedPublicKeys() {
            return store.GetAllActivePendingAndTrustedPublicKeys();
        }

        public virtual IList<PublicKey> GetAllVerifiedPublicKeys() {
            return store.GetAllVerifiedPublicKeys();
        }

        /// <summary>
        /// Local and remote searches run in that order when both flags are set, and their results
        /// are concatenated without removing duplicates. An exception is logged and ends the
        /// search, so whatever was collected by then is returned. For example, local hits survive
        /// when the remote search throws.
        /// </summary>
        public virtual IList<PublicKey> FindPublicKeys(string emailAddress, PublicKeySource source) {
            var result = new List<PublicKey>();

            try {
                if (source.HasFlag(PublicKeySource.Local)) {
                    var localResult = store.SearchPublicKeysByEmailAddress(emailAddress);

                    if ((localResult != null) && (localResult.Count > 0)) {
                        result.AddRange(localResult);
                    }
                }

                if (source.HasFlag(PublicKeySource.Remote)) {
                    var remoteResult = service.SearchPublicKeysByEmailAddress(emailAddress);

                    if ((remoteResult != null) && (remoteResult.Count > 0)) {
                        result.AddRange(remoteResult);
                    }
                }
            } catch (Exception e) {
                logger.Error(e, "Failure in FindPublicKeys");
            }

            return result;
        }

        /// <summary>
        /// Order: null checks, the sync-blocked check, the sender key pair lookup, building the
        /// upload file, then sending. The finally block deletes the temporary file, records the
        /// SharedEntry statistic and raises SendMessageCompleted on every path.
        /// </summary>
        public virtual Response<Unit> SendMessage(User user, PublicKey sendToKey, Entry entry, SessionTrackingOptions options) {
            UploadMessageFile uploadMessageFile = null;

            try {
                SendMessageStarted?.Invoke(this, EventArgs.Empty);

                if (user == null) {
                    return Response<Unit>.Failure(Resources.UserNotAvailable);
                }

                if (sendToKey == null) {
                    return Response<Unit>.Failure(Resources.ThePublicKeyIsMissing);
                }

                // A missing monitor skips this check. When sync is blocked, Off and Error get
                // specific detail text and any other blocked state gets an empty detail string.
                if (syncTriggerMonitor != null) {
                    var state = syncTriggerMonitor.CurrentState;

                    if (state.IsSyncBlocked()) {
                        var detailsMessage = state switch {
                            SyncTriggerMonitorState.Off => Resources.CodebookCloudAutoSyncIsDisabled,
                            SyncTriggerMonitorState.Error => Resources.ALocalHaltingErrorPreventsSyncWithCodebookCloud,
                            _ => string.Empty
                        };

                        return Response<Unit>.Failure(new MessageDetails(Resources.UnableToShareEntryUsingCodebookCloud, detailsMessage));
                    }
                }

                var maybeSenderKeyPair = store.GetKeyPair(user.UserId);

                if (maybeSenderKeyPair == null || maybeSenderKeyPair.IsNothing()) {
                    return Response<Unit>.Failure(Resources.MissingKeyPair);
                }

                var senderKeyPair = maybeSenderKeyPair.Value;

                // If the factory returns null or Nothing, uploadMessageFile stays null, so the
                // finally block has no file to delete.
                var maybeMessageFile = uploadMessageFileFactory.Create(senderKeyPair, sendToKey, entry);

                if (maybeMessageFile == null || maybeMessageFile.IsNothing()) {
                    return Response<Unit>.Failure(Resources.FailureToCreateUploadMessageFile);
                }

                uploadMessageFile = maybeMessageFile.Value;

                // The service response is returned as it is. The local sent-message log is written
                // only when the status is Success.
                var sendResponse = service.SendMessage(senderKeyPair, sendToKey, uploadMessageFile);

                if (sendResponse != null && sendResponse.Status == ResponseStatus.Success) {
                    // The log entry links the entry id to the recipient's user id, and the lambda
                    // returns true regardless of what Save does, so the send result does not
                    // depend on logging.
                    dbContext.PerformWithSessionTracking(() => {
                        var messageLog = MessageLog.Create(application, entry.id, sendToKey.UserId, MessageType.Sent);

                        messageLogRepository.Save(messageLog);

                        return true;
                    }, options);
                }

                return sendResponse;
            } catch (Exception e) {
                logger.Error(e, "Failure in SendMessage");

                return Response<Unit>.Failure(e.Message);
            } finally {
                // The message file is temporary and is removed whether the send succeeded, failed
                // or threw.
                if (uploadMessageFile != null) {
                    fileSystem.DeleteFile(uploadMessageFile.MessageFilePath);
                }

                // Counted on every call, including ones rejected by the null or sync checks.
                application.RecordEvent(StatsEventPayloadAction.SharedEntry);

                SendMessageCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Exceptions become false, which callers cannot tell apart from "no messages".
        /// </summary>
        public virtual bool CheckForMessages() {
            try {
                return service.MessagesExist();
            } catch (Exception e) {
                logger.Error(e, "Failure in CheckForMessages");

                return false;
            }
        }

        /// <summary>
        /// Exceptions become a Failure response that carries the exception message.
        /// </summary>
        public virtual Response<MessageStats> GetMessagesStats() {
            try {
                return service.GetMessageStats();
            } catch (Exception e) {
                logger.Error(e, "Failure in GetMessagesStats");

                return Response<MessageStats>.Failure(e.Message);
            }
        }

        /// <summary>
        /// Sends the repository's refresh items to the client, then applies each returned result as
        /// a new key, an updated key or a replaced key. A batch with no results returns Success
        /// with Nothing and never starts session tracking. Otherwise the returned value comes from
        /// StopSessionTracking after all writes.
        /// </summary>
        public Response<Maybe<long>> RefreshPublicKeys(ICodebookCloudClient client) {
            var refreshItems = publicKeyRepository.FindAllRefreshItems();

            var refreshKeysResponse = client.RefreshPublicKeys(refreshItems);

            if (refreshKeysResponse.Status == ResponseStatus.Failure) {
                logger.Error("Unable to refresh public keys: %s", refreshKeysResponse.Error);

                return Response<Maybe<long>>.Failure(refreshKeysResponse.Error);
            }

            var results = refreshKeysResponse.Value.Results;

            if ((results == null) || (results.Count == 0)) {
                // No updates to perform, so nothing to do
                return Response<Maybe<long>>.Success(Maybe<long>.Nothing());
            }

            // The flag lets the finally block stop tracking only on paths that did not already
            // stop it, namely the early Failure returns and exceptions.
            dbContext.StartSessionTracking();
            var sessionStopped = false;
            try {

            // Counts changes for the ContactsRefreshed notification. Items that fail validation
            // return before the notification is raised.
            var args = new ContactsRefreshedArgs();

            foreach (var refreshKeysResponseItem in results) {
                PublicKeyResponse newKey = null;
                SharingContact sharingContact = null;

                // Only New, Update and Replace are handled. Any other refresh type falls through
                // the switch and changes nothing.
                switch (refreshKeysResponseItem.GetRefreshType()) {
                    case RefreshType.New:
                        newKey = refreshKeysResponseItem.UpdatedKeys.NewKey;

                        if (newKey != null) {
                            sharingContact = refreshKeysResponseItem.SharingContact;

                            InsertNewKey(newKey, sharingContact);

                            // The key is saved whatever its status, but only Active keys count as
                            // new contacts.
                            if (newKey.Status == Status.Active) {
                                args.NewContacts += 1;
                            }
                        } else {
                            // An early return here stops session tracking in the finally block
                            // below, and changes from earlier items have already been written.
                            return Response<Maybe<long>>.Failure(new Error("Invalid refresh keys request for NEW item type, missing data"));
                        }

                        break;

                    case RefreshType.Update:
                        var oldKey = refreshKeysResponseItem.UpdatedKeys.OldKey;

                        if (oldKey != null) {
                            sharingContact = refreshKeysResponseItem.SharingContact;

                            UpdateOldKey(oldKey, sharingContact);

                            // Counted as soon as the metadata is present, even if UpdateOldKey
                            // finds no local key with that id and changes nothing.
                            args.UpdatedContacts += 1;
                        }
                        else {
                            return Response<Maybe<long>>.Failure(new Error("Invalid refresh keys request for UPDATE item type, missing meta data"));
                        }

                        break;

                    // The old key is updated or deleted first, without contact data, and then the
                    // new key is inserted with the contact. If the new key is missing, the failure
                    // returns after the old key has already been changed.
                    case RefreshType.Replace:
                        oldKey = refreshKeysResponseItem.UpdatedKeys.OldKey;

                        if (oldKey != null) {
                            UpdateOldKey(oldKey, null);
                        }
                        else {
                            return Response<Maybe<long>>.Failure(new Error("Invalid refresh keys request for REPLACE item type, missing meta data"));
                        }

                        newKey = refreshKeysResponseItem.UpdatedKeys.NewKey;
                        sharingContact = refreshKeysResponseItem.SharingContact;

                        if (newKey != null) {
                            InsertReplacementKey(newKey, sharingContact);

                            args.ReplacedContacts += 1;
                        } else {
                            return Response<Maybe<long>>.Failure(new Error("Invalid refresh keys request for REPLACE item type, missing data"));
                        }

                        break;
                }
            }

            // HasPendingContacts is read after all writes in the batch, so the event reports the
            // pending state that includes this refresh.
            if (args.ContainsChanges()) {
                args.HasPendingContacts = HasPendingContacts();

                application.RaiseContactsUpdated(this, args);
            }

            // The value returned by stopping the tracking span becomes the method's success value.
            var csn = dbContext.StopSessionTracking();
            sessionStopped = true;

            return Response<Maybe<long>>.Success(csn);
            } finally {
                if (!sessionStopped) {
                    dbContext.StopSessionTracking();
                }
            }
        }

        /// <summary>
        /// Keys whose trust type is Worked are stored as Trusted right away. InsertReplacementKey
        /// does not do this.
        /// </summary>
        public void InsertNewKey(PublicKeyResponse publicKeyResponse, SharingContact sharingContact) {
            var newKey = PublicKey.FromPublicKeyResponse(publicKeyResponse);

            if (newKey.TrustType == TrustType.Worked) {
                newKey.Verified = Verified.Trusted;
            }

            newKey.UpdateWithSharingContact(sharingContact);

            publicKeyRepository.Save(newKey);
        }

        /// <summary>
        /// An id with no local key is a no-op. A Deleted status removes the row. Otherwise the
        /// metadata is applied first, and the sharing contact, when given, is applied over it
        /// before saving.
        /// </summary>
        public void UpdateOldKey(PublicKeyMetaData metaData, SharingContact sharingContact) {
            var oldKey = publicKeyRepository.FindById(metaData.Id);

            if (oldKey != null) {
                if (metaData.Status == Status.Deleted) {
                    publicKeyRepository.Delete(oldKey);
                } else {
                    oldKey.UpdateWithMetaData(metaData);
                    if (sharingContact != null) {
                        oldKey.UpdateWithSharingContact(sharingContact);
                    }
                    publicKeyRepository.Save(oldKey);
                }
            }
        }

        /// <summary>
        /// Builds the key the same way as InsertNewKey but keeps the Verified value that
        /// FromPublicKeyResponse produces, whatever the trust type.
        /// </summary>
        public void InsertReplacementKey(PublicKeyResponse publicKeyResponse, SharingContact sharingContact) {
            var newKey = PublicKey.FromPublicKeyResponse(publicKeyResponse);

            newKey.UpdateWithSharingContact(sharingContact);

            publicKeyRepository.Save(newKey);
        }

        /// <summary>
        /// A local key pair must exist before anything is downloaded. Files are downloaded into the
        /// application messages folder, each one is given its sender's active trusted key, and then
        /// the processor is called with the user's key pair. Any exception becomes a Failure
        /// carrying its message.
        /// </summary>
        public Response<IList<long>> GetMessages(User user, SessionTrackingOptions options, Action<SharedEntryDetails> completionCallback) {
            try {
                var maybeKeyPair = store.GetKeyPair(user.UserId);

                if (maybeKeyPair == null || maybeKeyPair.IsNothing()) {
                    return Response<IList<long>>.Failure(Resources.MissingKeyPair);
                }

                // The progress callback only logs each update. The store is passed through to the
                // service unchanged.
                var downloadResponse = service.GetMessageFiles(store, application.ApplicationMessagesFolder, (update, details) => {
                    logger.Info("Received " + update + " " + details);
                }, options);

                if (downloadResponse.Status == ResponseStatus.Success) {
                    // The PublicKey of each file is set from a lookup by the file's FromId, before
                    // the processor sees the files.
                    downloadResponse.Value?.EachWithIndex((f, i) => {
                        var publicKey = publicKeyRepository.FindActiveTrustedPublicKeyByUserId(f.FromId);

                        f.PublicKey = publicKey;
                    });
                }
                else {
                    return Response<IList<long>>.Failure(downloadResponse.Error);
                }

                return downloadMessageFileProcessor.Process(user, downloadResponse, maybeKeyPair.Value, options, completionCallback);
            } catch (Exception e) {
                logger.Error(e, "Failure in GetMessages");

                return Response<IList<long>>.Failure(e.Message);
            }
        }

        /// <summary>
        /// A new pair is generated and sent to the server first. Only a Success result deletes the
        /// old local pair and saves the new one with its registration details. On any other result
        /// or an exception, the local store is left untouched and the same generic failure is
        /// returned. The list collects the delete value and then the save value, for example two
        /// entries when both return one.
        /// </summary>
        public virtual Response<IList<long>> ReplaceSharingKey(User user, SessionTrackingOptions options) {
            var result = new List<long>();

            try {
                var newKeyPair = factory.Create(user);
                var registerResult = service.ReplacePublicKey(newKeyPair);

                if (registerResult != null && registerResult.State == RegisterResultState.Success) {
                    var deleteResponse = store.DeleteKeyPairByUserId(user.UserId, options);

                    if (deleteResponse != null && deleteResponse.Status == ResponseStatus.Success && deleteResponse.Value.HasValue()) {
                        result.Add(deleteResponse.Value.Value);
                    }

                    newKeyPair.registered_id = registerResult.RegisteredId;
                    newKeyPair.registered_at = registerResult.RegisteredAt;

                    var saveResponse = store.SaveKeyPair(newKeyPair, options);

                    // At this point the server already holds the new key while the old local pair
                    // has been deleted, and this failure is returned without restoring anything.
                    if (saveResponse == null || saveResponse.Status != ResponseStatus.Success) {
                        logger.Error("Failure to save replacement key pair");

                        return Response<IList<long>>.Failure(new Error(Resources.FailureToSaveKeyPair));
                    }

                    if (saveResponse != null && saveResponse.Status == ResponseStatus.Success && saveResponse.Value.HasValue()) {
                        result.Add(saveResponse.Value.Value);
                    }

                    VerificationKeyCreated?.Invoke(this, EventArgs.Empty);

                    return Response<IList<long>>.Success(result);
                }

                logger.Info($"Replace public key result: {registerResult.State}");

                return Response<IList<long>>.Failure(new Error(Resources.FailedToReplaceSharingKey));
            } catch (Exception e) {
                logger.Error(e, "Failure to replace sharing key");

                return Response<IList<long>>.Failure(new Error(Resources.FailedToReplaceSharingKey));
            }
        }

        /// <summary>
        /// The server approves first. Only on Success is the key marked Approved and Trusted
        /// locally under session tracking, and then a cloud sync is requested.
        /// </summary>
        public Response<Unit> ApprovePendingContact(PublicKey publicKey, SessionTrackingOptions options) {
            try {
                var response = service.ApprovePendingContact(publicKey);

                if (response == null) {
                    logger.Error("Service returned null when attempting to approve pending contact");

                    return Response<Unit>.Failure(new Error("Failure to approve pending contact"));
                }

                switch (response.Status) {
                    case ResponseStatus.Success:
                        var saveResponse = dbContext.PerformWithSessionTracking(() => {
                            publicKey.ContactApproval = ContactApproval.Approved;
                            publicKey.Verified = Verified.Trusted;

                            return publicKeyRepository.Save(publicKey);
                        }, options);

                        // Only an explicit Failure stops the flow. A null save response is treated
                        // like success and still requests a sync.
                        if ((saveResponse != null) && (saveResponse.Status == ResponseStatus.Failure)) {
                            logger.Error("Failure to save contact approval change to database %s", saveResponse.Error);

                            return Response<Unit>.Failure(saveResponse.Error);
                        }

                        application.RequestCodebookCloudSync();

                        return Response<Unit>.Success(Unit.Default);

                    case ResponseStatus.Failure:
                        logger.Error("Failure to approve pending contact");

                        return Response<Unit>.Failure(response.Error);

                    default:
                        return Response<Unit>.Failure(new Error("Failure to approve pending contact"));
                }
            } catch (Exception e) {
                logger.Error(e, "Failure to approve pending contact");

                return Response<Unit>.Failure(new Error(e.Message));
            }
        }

        /// <summary>
        /// The local key is kept and marked Deleted instead of being removed, so the change is
        /// written through Save like other key updates.
        /// </summary>
        public Response<Unit> RemoveApprovedContact(PublicKey publicKey, SessionTrackingOptions options) {
            try {
                var response = service.RemoveApprovedContact(publicKey);

                if (response == null) {
                    logger.Error("Service returned null when attempting to reject approved contact");

                    return Response<Unit>.Failure(new Error("Failure to reject approved contact"));
                }

                switch (response.Status) {
                    case ResponseStatus.Success:
                        var saveResponse = dbContext.PerformWithSessionTracking(() => {
                            publicKey.Status = Status.Deleted;

                            return publicKeyRepository.Save(publicKey);
                        }, options);

                        if ((saveResponse != null) && (saveResponse.Status == ResponseStatus.Failure)) {
                            logger.Error("Failure to delete contact in database %s", saveResponse.Error);

                            return Response<Unit>.Failure(saveResponse.Error);
                        }

                        application.RequestCodebookCloudSync();

                        return Response<Unit>.Success(Unit.Default);

                    case ResponseStatus.Failure:
                        logger.Error("Failure to reject approved contact");

                        return Response<Unit>.Failure(response.Error);

                    default:
                        return Response<Unit>.Failure(new Error("Failure to reject approved contact"));
                }
            } catch (Exception e) {
                logger.Error(e, "Failure to reject approved contact");

                return Response<Unit>.Failure(new Error(e.Message));
            }
        }

        /// <summary>
        /// Unlike RemoveApprovedContact, this removes the local public key row outright once the
        /// server has cancelled the request.
        /// </summary>
        public Response<Unit> CancelPendingContact(PublicKey publicKey, SessionTrackingOptions options) {
            try {
                var response = service.CancelPendingContact(publicKey);

                if (response == null) {
                    logger.Error("Service returned null when attempting to cancel pending contact");

                    return Response<Unit>.Failure(new Error("Failure to cancel pending contact"));
                }

                switch (response.Status) {
                    case ResponseStatus.Success:
                        var saveResponse = dbContext.PerformWithSessionTracking(() => publicKeyRepository.Delete(publicKey), options);

                        if ((saveResponse != null) && (saveResponse.Status == ResponseStatus.Failure)) {
                            logger.Error("Failure to delete public key in database %s", saveResponse.Error);

                            return Response<Unit>.Failure(saveResponse.Error);
                        }

                        application.RequestCodebookCloudSync();

                        return Response<Unit>.Success(Unit.Default);

                    case ResponseStatus.Failure:
                        logger.Error("Failure to cancel pending contact");

                        return Response<Unit>.Failure(response.Error);

                    default:
                        return Response<Unit>.Failure(new Error("Failure to cancel pending contact"));
                }
            } catch (Exception e) {
                logger.Error(e, "Failure to approve pending contact");

                return Response<Unit>.Failure(new Error(e.Message));
            }
        }

        /// <summary>
        /// The AddSharingContact statistic is recorded in the finally block, so failed and throwing
        /// requests are counted too.
        /// </summary>
        public virtual Response<string> SendContactRequest(string emailAddress) {
            try {
                return service.SendContactRequest(emailAddress);
            } catch (Exception e) {
                return Response<string>.Failure(new Error(e.Message));
            }
            finally {
                application.RecordEvent(StatsEventPayloadAction.AddSharingContact);
            }
        }

        /// <summary>
        /// Changes only the local record, with no service call. The sync is requested before the
        /// save result is checked, so it is requested even when the save fails.
        /// </summary>
        public Response<Unit> Trust(PublicKey publicKey, SessionTrackingOptions options) {
            publicKey.Verified = Verified.Trusted;

            var response = dbContext.PerformWithSessionTracking<bool>(() => publicKeyRepository.Save(publicKey), options);

            application.RequestCodebookCloudSync();

            if (response.Status != ResponseStatus.Success) {
                return Response<Unit>.Failure(response.Error);
            }

            return Response<Unit>.Success(Unit.Default);
        }

        /// <summary>
        /// The server is asked first. The local Verified flag changes to Untrusted only after the
        /// server reports Success. This method requests no cloud sync.
        /// </summary>
        public Response<Unit> UnTrust(PublicKey publicKey, SessionTrackingOptions options) {
            var genericErrorResponse = $"An unknown error occurred untrusting public key for {publicKey.FullName}";
            
            var setVerifiedOnServerResponse = service.UntrustContact(publicKey);

            if (setVerifiedOnServerResponse == null) {
                return Response<Unit>.Failure(new Error(genericErrorResponse));
            }

            if ((setVerifiedOnServerResponse != null) && (setVerifiedOnServerResponse.Status == ResponseStatus.Failure)) {
                return Response<Unit>.Failure(setVerifiedOnServerResponse.Error);
            }

            if ((setVerifiedOnServerResponse != null) && (setVerifiedOnServerResponse.Status == ResponseStatus.Success)) {
                var saveResponse = dbContext.PerformWithSessionTracking(() => {
                    publicKey.Verified = Verified.Untrusted;
                    return publicKeyRepository.Save(publicKey);
                }, options);

                if ((saveResponse == null) || (saveResponse.Status != ResponseStatus.Success)) {
                    return Response<Unit>.Failure(setVerifiedOnServerResponse.Error);
                }

                return Response<Unit>.Success(Unit.Default);
            }

            // Reached only when the server response has a status that is neither Success nor
            // Failure.
            return Response<Unit>.Failure(new Error(genericErrorResponse));
        }
    }
}
