/*
 * Ends a transaction on a connection by running COMMIT or ROLLBACK on its raw handle, throwing
 * SQLiteException on any code other than SQLITE_OK. It keeps no state, so a second Commit or
 * Rollback after the transaction has ended fails in SQLite and throws.
 */
using SQLitePCL;

namespace Evvefen.StripLib.Data
{
    public class SQLiteTransaction : ISQLiteTransaction
    {
        private readonly ISQLiteConnection connection;

        public SQLiteTransaction(ISQLiteConnection connection)
        {
            this.connection = connection;
        }

        public ISQLiteConnection Connection => connection;

        public int Commit()
        {
            var rc = raw.sqlite3_exec(connection.Database, "COMMIT;");
            if (rc != raw.SQLITE_OK)
                throw new SQLiteException("Failed to commit transaction");

            // Always SQLITE_OK when returned, since any other code has already thrown.
            return rc;
        }

        public int Rollback()
        {
            var rc = raw.sqlite3_exec(connection.Database, "ROLLBACK TRANSACTION;");
            if (rc != raw.SQLITE_OK)
                throw new SQLiteException("Failed to rollback transaction");

            return rc;
        }
    }


}
