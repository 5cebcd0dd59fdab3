/*
 * Persists public keys through the shared repository contract and adds lookups by key id, by user
 * id and for a user's active trusted key, plus deletion, a pending check and refresh items.
 */
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;

using System.Collections.Generic;

public interface IPublicKeyRepository : IPersistantDataRepository<PublicKey>
{
    IList<PublicKeyRefreshItem> FindAllRefreshItems();
    PublicKey FindById(string id);
    PublicKey FindByUserId(string userId);
    PublicKey FindActiveTrustedPublicKeyByUserId(string userId);
    bool Delete(PublicKey publicKey);
    bool HasPendingPublicKeys();
    IList<PublicKey> GetAllActivePendingAndTrustedPublicKeys();
}
