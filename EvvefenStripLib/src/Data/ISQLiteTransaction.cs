/*
 * Transaction contract that exposes its connection, with Commit and Rollback returning ints, plus
 * SQLite's three BEGIN modes.
 */
namespace Evvefen.StripLib.Data
{
    public interface ISQLiteTransaction
    {
        ISQLiteConnection Connection { get; }

        int Commit();
        int Rollback();
    }

    public enum SQLiteTransactionMode
    {
        DEFERRED,
        IMMEDIATE,
        EXCLUSIVE
    }
}
