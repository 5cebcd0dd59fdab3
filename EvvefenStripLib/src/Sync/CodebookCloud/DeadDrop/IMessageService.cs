/*
 * Declares the server calls behind sharing: publishing or replacing a public key, searching and
 * refreshing contacts' keys, sending and fetching messages, and changing contact approval and
 * trust.
 */
using System.Collections.Generic;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public interface IMessageService
{
    RegisterResult PublishPublicKey(KeyPair keyPair);
    RegisterResult ReplacePublicKey(KeyPair newKeyPair);
    IList<PublicKey> SearchPublicKeysByEmailAddress(string emailAddress);
    bool GetPublicKeyRegisteredOnServer();
    /// <summary>
    /// RefreshPubicKeys takes an array of keys and returns keys, while the RefreshPublicKeys
    /// overload below takes refresh items and returns a RefreshKeysResponse.
    /// </summary>
    Response<IList<PublicKey>> RefreshPubicKeys(PublicKey[] keys);
    Response<RefreshKeysResponse> RefreshPublicKeys(IList<PublicKeyRefreshItem> items);
    Response<Unit> DeleteContactsUpdated();
    Response<Unit> SendMessage(KeyPair keyPair, PublicKey sendToKey, UploadMessageFile uploadMessageFile);
    bool MessagesExist();
    Response<MessageStats> GetMessageStats();
    /// <summary>
    /// Needs the key store and a local directory for downloaded files; progress is reported as two
    /// strings.
    /// </summary>
    Response<List<DownloadMessageFile>> GetMessageFiles(IKeyStore keyStore, string directoryForRemoteChanges, System.Action<string, string> progressChangedFunc, SessionTrackingOptions options);
    bool DeleteMessage(long maxCSN);
    Response<User> GetUser();
    Response<Unit> RemoveApprovedContact(PublicKey publicKey);
    Response<Unit> ApprovePendingContact(PublicKey publicKey);
    Response<Unit> CancelPendingContact(PublicKey publicKey);
    Response<Unit> UntrustContact(PublicKey publicKey);
    Response<string> SendContactRequest(string emailAddress);
}
