/*
 * Keeps the account's key pairs and contacts' public keys. Single lookups return Maybe, so absence
 * needs no null, while list queries return IList. Each write takes SessionTrackingOptions and
 * returns Response<Maybe<long>>.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public interface IKeyStore
{
    bool PublicKeyExistsByEmailAddress(string emailAddress);

    IList<PublicKey> SearchPublicKeysByEmailAddress(string emailAddress);

    bool KeyPairExistsByUserId(string userId);

    IList<PublicKey> GetAllPublicKeys();
    IList<PublicKey> GetAllActivePendingAndTrustedPublicKeys(); // trusted + pending approval contacts
    IList<PublicKey> GetAllVerifiedPublicKeys(); // verified contacts and the users
    Maybe<PublicKey> GetPublicKeyByUserId(string userId);
    /// <summary>
    /// Filters by the TrustType enum, whose members are Account, Contact and Worked.
    /// </summary>
    IList<PublicKey> GetPublicKeysByTrustType(TrustType trustType);
    Maybe<PublicKey> GetPublicKeyByEmailAddress(string emailAddress);
    /// <summary>
    /// Keyed by user id, like KeyPairExistsByUserId and DeleteKeyPairByUserId, so a caller can test
    /// for a key pair before fetching it.
    /// </summary>
    Maybe<KeyPair> GetKeyPair(string userId);
    Response<Maybe<long>> SaveKeyPair(KeyPair keyPair, SessionTrackingOptions options);
    Response<Maybe<long>> DeleteKeyPairByUserId(string userId, SessionTrackingOptions options);
    Response<Maybe<long>> SavePublicKeys(IList<PublicKey> publicKeys, SessionTrackingOptions options);
    Response<Maybe<long>> DeletePublicKey(PublicKey publicKey, SessionTrackingOptions options);
    Response<Maybe<long>> DeletePublicKeys(IList<PublicKey> publicKeys, SessionTrackingOptions options);
}
