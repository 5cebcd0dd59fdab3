/*
 * Adds entry operations: deletion that also takes commit statistics, fetching the last touched
 * entry, and saving an entry's touched time.
 */
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
    public interface IEntryRepository : IDataRepository<Entry>
    {
        void Delete(ISQLiteTransaction transaction, Entry entry, CommitStats stats);
        Entry GetLastTouched();
        void SaveEntryTouchedAt(ISQLiteTransaction transaction, Entry entry);
    }
}
