/*
 * Saves or deletes lists of fields in a caller's SQLite transaction; it offers no single-item
 * form.
 */
using System.Collections.Generic;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
    public interface IFieldRepository
    {
        void Save(ISQLiteTransaction transaction, IList<Field> fields);
        void Delete(ISQLiteTransaction transaction, IList<Field> fields);
    }
}
