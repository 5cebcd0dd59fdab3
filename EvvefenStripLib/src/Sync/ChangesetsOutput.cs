/*
 * Defines the migration steps for the encrypted changeset database, whose changeset_queue table
 * holds changeset blobs. SessionSyncEvaluator opens each changeset file through it with
 * MigrateSchemaIfNeeded before attaching the file for session_apply. Versions 1 to 4 are handled,
 * and a file without the table gets the full column layout at step 1.
 */
using Evvefen.StripLib.Data;

namespace Evvefen.StripLib.Sync {
    public class ChangesetsOutput : SchemaManager {

        public const int CurrentSchemaVersion = 4;

        public ChangesetsOutput(ISQLCipherContext connection) : base(connection) {
        }

        public override int CurrentVersion {
            get { return CurrentSchemaVersion; }
        }

        public override bool SupportsSessionTracking {
            get {
                return false;
            }
        }

        /// <summary>
        /// Already includes csn and chunk_index, so a freshly created table has the same columns
        /// that step 2 adds to an older one; the csn index is created only by step 3.
        /// </summary>
        private readonly string[] ddl = { @"CREATE TABLE IF NOT EXISTS changeset_queue (
               id INTEGER PRIMARY KEY AUTOINCREMENT,
               occurred_at TEXT,
               changeset BLOB NOT NULL,
               is_inverted INTEGER NOT NULL DEFAULT 0,
               csn INTEGER,
               chunk_index INTEGER NOT NULL DEFAULT 0
            );" };


        public override bool ApplyMigration(ISQLiteTransaction transaction, int schemaVersion) {
            switch(schemaVersion) {
                case 1:
                    // Reads sqlite_master through the connection rather than the transaction; a
                    // count above zero means the file already has the table, so step 1 runs no
                    // statements.
                    var changesetQueueTableExists = _connection.QueryScalar<long>("SELECT count(*) FROM sqlite_master WHERE name = 'changeset_queue';");
                    if (changesetQueueTableExists > 0)
                        RunMigrations(transaction, schemaVersion, new string[] { });
                    else {
                        RunMigrations(transaction, schemaVersion, ddl);
                        // Only this branch returns false, and only after creating the table with
                        // the columns of later versions.
                        return false;
                    }

                    break;
                case 2:
                    // Backfills csn from id so each existing row gets its own number: rows with id
                    // 1, 2, 3 get csn 1, 2, 3.
                    var ddl2 = new[] {
                        "ALTER TABLE changeset_queue ADD COLUMN csn INTEGER;",
                        "ALTER TABLE changeset_queue ADD COLUMN chunk_index INTEGER NOT NULL DEFAULT 0;",
                        "UPDATE changeset_queue SET csn = id;"
                    };

                    RunMigrations(transaction, schemaVersion, ddl2);
                    break;
                case 3:
                    var ddl3 = new[] {
                        "CREATE INDEX csn_changeset_queue_idx ON changeset_queue(csn);",
                    };
                    RunMigrations(transaction, schemaVersion, ddl3);
                    break;
                case 4:
                    RunMigrations(transaction, schemaVersion, new string[] { });
                    break;
            }

            return true;
        }
    }
}
