/*
 * Gives the sync layer a single place to read and change public keys and key pairs, passing each
 * query on to PublicKeyRepository or KeyPairRepository. Single lookups turn a null repository
 * result into Maybe.Nothing, while list queries return the repository's list unchanged. Each write
 * runs as a repository transaction nested inside the data context's PerformWithSessionTracking,
 * with the caller's SessionTrackingOptions passed through. The result comes back as a Response
 * wrapping a Maybe<long>.
 */
using System.Collections.Generic;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop
{
    public class KeyStore : IKeyStore
    {
        /// <summary>
        /// The shared database context whose session tracking wraps each write below.
        /// </summary>
        private ISQLCipherContext dataContext;
        private PublicKeyRepository publicKeyRepository;
        private KeyPairRepository keyPairRepository;

        public KeyStore(ISQLCipherContext dataContext, PublicKeyRepository publicKeyRepository, KeyPairRepository keyPairRepository)
        {
            this.dataContext = dataContext;
            this.publicKeyRepository = publicKeyRepository;
            this.keyPairRepository = keyPairRepository;
        }

        /// <summary>
        /// Uses the same email lookup as GetPublicKeyByEmailAddress, so it returns true exactly
        /// when that method would return Just.
        /// </summary>
        public bool PublicKeyExistsByEmailAddress(string emailAddress)
        {
            return this.publicKeyRepository.FindByEmailAddress(emailAddress) != null;
        }

        public IList<PublicKey> GetAllPublicKeys()
        {
            return this.publicKeyRepository.GetAllPublicKeys();
        }

        public IList<PublicKey> GetAllActivePendingAndTrustedPublicKeys()
        {
            return this.publicKeyRepository.GetAllActivePendingAndTrustedPublicKeys();
        }

        public IList<PublicKey> GetAllVerifiedPublicKeys()
        {
            return this.publicKeyRepository.GetAllVerifiedPublicKeys();
        }

        /// <summary>
        /// Unlike GetPublicKeyByEmailAddress, returns the repository's list of search matches
        /// rather than one exact record.
        /// </summary>
        public IList<PublicKey> SearchPublicKeysByEmailAddress(string emailAddress)
        {
            return this.publicKeyRepository.SearchByEmailAddress(emailAddress);
        }

        public Maybe<PublicKey> GetPublicKeyByUserId(string userId)
        {
            var publicKey = this.publicKeyRepository.FindByUserId(userId);

            if (publicKey != null)
            {
                return Maybe<PublicKey>.Just(publicKey);
            }

            return Maybe<PublicKey>.Nothing();
        }

        public IList<PublicKey> GetPublicKeysByTrustType(TrustType trustType)
        {
            return this.publicKeyRepository.GetPublicKeysByTrustType(trustType);
        }

        public Maybe<PublicKey> GetPublicKeyByEmailAddress(string emailAddress)
        {
            var publicKey = this.publicKeyRepository.FindByEmailAddress(emailAddress);

            if (publicKey != null)
            {
                return Maybe<PublicKey>.Just(publicKey);
            }

            return Maybe<PublicKey>.Nothing();
        }

        /// <summary>
        /// Built on GetKeyPair, which turns a null repository result into Nothing.
        /// </summary>
        public bool KeyPairExistsByUserId(string userId)
        {
            return this.GetKeyPair(userId) != Maybe<KeyPair>.Nothing();
        }

        public Maybe<KeyPair> GetKeyPair(string userId)
        {
            var keyPair = this.keyPairRepository.FindByUserId(userId);

            if (keyPair != null)
            {
                return Maybe<KeyPair>.Just(keyPair);
            }

            return Maybe<KeyPair>.Nothing();
        }

        /// <summary>
        /// Save decides between insert and update itself. For a new key pair, it also assigns the
        /// id on the passed object.
        /// </summary>
        public Response<Maybe<long>> SaveKeyPair(KeyPair keyPair, SessionTrackingOptions options)
        {
            return this.dataContext.PerformWithSessionTracking(() => this.keyPairRepository.PerformInTransaction(t => this.keyPairRepository.Save(t, keyPair)), options);
        }

        /// <summary>
        /// Removes, in one transaction, all key pairs stored for the user.
        /// </summary>
        public Response<Maybe<long>> DeleteKeyPairByUserId(string userId, SessionTrackingOptions options)
        {
            return this.dataContext.PerformWithSessionTracking(() => this.keyPairRepository.PerformInTransaction(t => this.keyPairRepository.DeleteByUserId(t, userId)), options);
        }

        /// <summary>
        /// Whatever Delete returns becomes the result of the transaction lambda.
        /// </summary>
        public Response<Maybe<long>> DeletePublicKey(PublicKey publicKey, SessionTrackingOptions options)
        {
            return this.dataContext.PerformWithSessionTracking(() => this.publicKeyRepository.PerformInTransaction(t => {
                return this.publicKeyRepository.Delete(t, publicKey);
            }), options);
        }

        /// <summary>
        /// Deletes in list order inside one transaction and stops at the first delete that returns
        /// false. That false becomes the lambda's result. An empty list also gives false, because
        /// no delete runs.
        /// </summary>
        public Response<Maybe<long>> DeletePublicKeys(IList<PublicKey> publicKeys, SessionTrackingOptions options)
        {
            return this.dataContext.PerformWithSessionTracking(() => this.publicKeyRepository.PerformInTransaction(t => {
                var result = false;

                foreach (var pk in publicKeys)
                {
                    result = this.publicKeyRepository.Delete(t, pk);

                    if (!result)
                    {
                        break;
                    }
                }
                return result;
            }), options);
        }

        /// <summary>
        /// Follows the same pattern as DeletePublicKeys: it saves in order, stops at the first
        /// false, and gives false for an empty list.
        /// </summary>
        public Response<Maybe<long>> SavePublicKeys(IList<PublicKey> publicKeys, SessionTrackingOptions options)
        {
            return this.dataContext.PerformWithSessionTracking(() => this.publicKeyRepository.PerformInTransaction(t =>
            {
                var result = false;

                foreach (var pk in publicKeys)
                {
                    result = this.publicKeyRepository.Save(t, pk);

                    if (!result)
                    {
                        break;
                    }
                }
                return result;
            }), options);
        }
    }
}
