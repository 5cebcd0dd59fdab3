/*
 * Saves or deletes one item inside a caller's SQLite transaction, optionally with explicit created
 * and updated timestamp strings.
 */
namespace Evvefen.StripLib.Data.Repositories
{
    public interface IDataRepository<T>
    {
        void Save(ISQLiteTransaction transaction, T item);
        void Save(ISQLiteTransaction transaction, T item, string createdAt, string updatedAt);
        void Delete(ISQLiteTransaction transaction, T item);
    }
}
