/*
 * Saves a model item, alone or within a caller's transaction, returning a bool.
 */
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
    public interface IPersistantDataRepository<T> where T : ModelBase
    {
        bool Save(T item);

        bool Save(ISQLiteTransaction transaction, T item);
    }
}
