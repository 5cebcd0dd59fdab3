/*
 * Hub contract for cloud sync that gathers events for sync progress, OAuth token authentication,
 * contacts, invitations and subscription status. Many of these events have a matching Raise
 * method, so sync and contact services fire them through this object and listeners subscribe here.
 * The OAuth events, CodebookCloudAutoSyncToggled and ContactsReviewCompleted have no Raise method
 * on this interface. Shared properties hold the current sync service status, its message details,
 * subscription status, availability, the auto-sync flag and sync-related timestamps. The sync lock
 * and the message-coordinator lock are each taken through a bool-returning Request method and
 * given back through a separate Release method.
 */
using System;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;

namespace Evvefen.StripLib.Core
{
    public interface ICodebookCloud
    {
        // ICodebookCloudBackupService events
        event EventHandler<MessageDetails>             SyncPreFlightCheckFailure;
        event EventHandler<MessageDetails>             SyncStarted;
        event EventHandler<MessageDetails>             SyncProgressChanged;
        event EventHandler<SharedEntryDetails>         SyncSharedEntriesReceived;
        event EventHandler<MessageDetails>             SyncErrorOccurred;
        event EventHandler<Sync.CodebookCloud.SyncCompleteSuccessArgs> SyncCompleteSuccess;

        // OAuth events
        event EventHandler<MessageDetails>             TokenAuthenticationProcessBeginning;
        event EventHandler<MessageDetails>             TokenAuthenticationProcessEnded;
        event EventHandler<MessageDetails>             TokenAuthenticationFailed;

        // Contacts events
        event EventHandler<ContactsRefreshedArgs>      ContactsUpdated;
        event EventHandler<EventArgs>                  SyncDone;

        event EventHandler<bool>           CodebookCloudAutoSyncToggled;

        void                               RaiseSharedEntryDisplayRequested(string entryId);

        string                             InvitationCode { get; set; }
        event EventHandler<string>         InvitationRequestReceived;
        /// <summary>
        /// Takes the same string type that InvitationRequestReceived carries and that
        /// InvitationCode holds.
        /// </summary>
        void RaiseInvitationRequestReceived(string invitationCode);
        event EventHandler<EventArgs>         InvitationRequestProcessed;
        event EventHandler<EventArgs>         ContactsReviewCompleted;
        void RaiseInvitationRequestProcessed();
        /// <summary>
        /// All three parameters default to null, so a caller can open the window without a share
        /// command, a message coordinator or a contact id.
        /// </summary>
        void DisplayContactWindow(System.Windows.Input.ICommand shareCommand = null, IMessageCoordinator messageCoordinator = null, string contactId = null);


        // ICodebookCloudBackupService
        void                               RaiseSyncPreFlightCheckFailure(object sender, MessageDetails message);
        void                               RaiseSyncStarted(object sender, MessageDetails message);
        void                               RaiseSyncProgressChanged(object sender, MessageDetails message);
        void                               RaiseSyncSharedEntriesReceived(object sender, SharedEntryDetails details);
        void                               RaiseSyncErrorOccurred(object sender, MessageDetails message);
        void                               RaiseSyncCompleteSuccess(object sender, Sync.CodebookCloud.SyncCompleteSuccessArgs args);
        /// <summary>
        /// Unlike the other Raise methods here, this one matches no event on this interface,
        /// because none of the events carries a SyncServiceType.
        /// </summary>
        void                               RaiseSyncServiceChanged(object sender, Sync.SyncServiceType serviceType);

        // Contacts
        void                               RaiseSyncDone(object sender, EventArgs args);
        void                               RaiseContactsUpdated(object sender, ContactsRefreshedArgs args);
        /// <summary>
        /// The parameterless overload takes no timeout, while the overload below bounds the wait by
        /// a count of milliseconds.
        /// </summary>
        bool                               RequestSyncLock();
        bool                               RequestSyncLock(int millisecondTimeout);
        void                               ReleaseSyncLock();
        /// <summary>
        /// The message-coordinator lock has only a timeout form, and ReleaseMessageCoordinatorLock
        /// is its matching release.
        /// </summary>
        bool                               RequestMessageCoordinatorLock(int millisecondTimeout);
        void                               ReleaseMessageCoordinatorLock();
        Sync.SyncServiceStatus             CurrentSyncServiceStatus { get; set; }
        bool                               CodebookCloudAutoSyncEnabled { get; set; }
        MessageDetails                     CurrentSyncServiceMessageDetails { get; set; }

        void                               RaiseSubscriptionStatusChanged(object sender, SubscriptionStatus status);
        SubscriptionStatus                 CurrentSubscriptionStatus { get; set; }

        Sync.SyncStatusAvailability        CurrentSyncStatusAvailability { get; set; }

        event EventHandler<SubscriptionStatus>      SubscriptionStatusChanged;

        /// <summary>
        /// Takes the cloud account email address and password as plain strings.
        /// </summary>
        void                               StoreCodebookCloudAccountInDatabase(string codebookCloudEmailAddress, string codebookCloudPassword);

        void ResetMonitorsToAvailable();

        /// <summary>
        /// Both timestamps are nullable, so null stands for no value.
        /// </summary>
        DateTime?                          SyncAllowedUtcTimestamp { get; set; }
        DateTime?                          LastRestoredAtUtcTimestamp { get; set; }
        void RequestCodebookCloudSync();
        /// <summary>
        /// This overload passes a SyncConfiguration, while the one above takes no argument.
        /// </summary>
        void RequestCodebookCloudSync(Sync.SyncConfiguration syncConfiguration);
    }
}
