/*
 * Coordinates sharing between accounts. It covers this account's key pair, contacts' public keys
 * with their trust and approval, and the sending and fetching of messages, with results wrapped in
 * Response. Events report changes to public keys, the creation of the account's key and the start
 * and end of each send.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public interface IMessageCoordinator
{
    event EventHandler PublicKeysChanged;
    /// <summary>
    /// This account's own sharing key pair was created and saved.
    /// </summary>
    event EventHandler VerificationKeyCreated;

    event EventHandler SendMessageStarted;
    event EventHandler SendMessageCompleted;

    Maybe<KeyPair> GetKeyPair();
    bool RegisteredKeyPairExists(User user);
    /// <summary>
    /// The async form takes only options, while the synchronous form also names the user, the
    /// captured CSN values and whether an existing key pair may be replaced.
    /// </summary>
    Task<Response<Unit>> InitializeKeyPairAsync(SessionTrackingOptions options);
    Response<Unit> InitializeKeyPair(User user, SessionTrackingOptions options, IList<long> capturedCsnValues, bool allowReplace);

    IList<PublicKey> GetAllPublicKeys();
    IList<PublicKey> GetAllActivePendingAndTrustedPublicKeys();
    IList<PublicKey> GetAllVerifiedPublicKeys();
    /// <summary>
    /// PublicKeySource is a flags enum, so Local | Remote asks for both sources in one call.
    /// </summary>
    IList<PublicKey> FindPublicKeys(string emailAddress, PublicKeySource source);
    Response<Maybe<long>> RefreshPublicKeys(ICodebookCloudClient client);
    Response<Unit> SendMessage(User user, PublicKey sendToKey, Entry entry, SessionTrackingOptions options);
    bool HasPendingContacts();
    bool CheckForMessages();
    Response<MessageStats> GetMessagesStats();
    /// <summary>
    /// The callback receives SharedEntryDetails, and the result is a list of longs, the same type
    /// that ReplaceSharingKey returns.
    /// </summary>
    Response<IList<long>> GetMessages(User user, SessionTrackingOptions options, Action<SharedEntryDetails> completionCallback);

    bool SavePublicKeys(IList<PublicKey> keys, SessionTrackingOptions options);
    Response<IList<long>> ReplaceSharingKey(User user, SessionTrackingOptions options);

    Response<Unit> ApprovePendingContact(PublicKey publicKey, SessionTrackingOptions options);
    Response<Unit> RemoveApprovedContact(PublicKey publicKey, SessionTrackingOptions options);
    Response<string> SendContactRequest(string emailAddress);
    Response<Unit> Trust(PublicKey publicKey, SessionTrackingOptions options);
    Response<Unit> UnTrust(PublicKey publicKey, SessionTrackingOptions options);
}
