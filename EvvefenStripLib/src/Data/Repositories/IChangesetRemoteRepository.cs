/*
 * Stores ChangesetRemote records and can find one by UUID, save one or delete them all.
 */
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
    public interface IChangesetRemoteRepository
    {
        ChangesetRemote FindByUUID(string uuid);
        void Save(ChangesetRemote changesetRemote);
        void DeleteAll();
    }
}
