/*
 * Extends the single-item repository contract with list overloads that save or delete several
 * items inside one caller-supplied SQLite transaction.
 */
using System.Collections.Generic;

namespace Evvefen.StripLib.Data.Repositories
{
    public interface IDataMultipleRepository<T> : IDataRepository<T>
    {
        void Save(ISQLiteTransaction transaction, IList<T> items);
        void Save(ISQLiteTransaction transaction, IList<T> items, string createdAt, string updatedAt);
        void Delete(ISQLiteTransaction transaction, IList<T> items);
    }
}
