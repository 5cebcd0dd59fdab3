/*
 * Creates the codebook metadata database. Schema version 1 makes a changeset_databases table and
 * an identifier table, then stores one identifier row with the vault's uuid and the application
 * schema version passed to the constructor. SessionSyncEvaluator.AttachCodebookMetadata later
 * reads that row back through its uuid and max_schema columns.
 */
using System;
using Evvefen.StripLib.Data;

namespace Evvefen.StripLib.Sync {
    public class CodebookMetadata : SchemaManager {
        private readonly Guid uuid;

        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// Written into identifier.max_schema; it is independent of this class's own
        /// CurrentSchemaVersion.
        /// </summary>
        int currentApplicationSchemaVersion;

        public CodebookMetadata(ISQLCipherContext connection, Guid uuid, int currentApplicationSchemaVersion) : base(connection) {
            this.uuid = uuid;
            this.currentApplicationSchemaVersion = currentApplicationSchemaVersion;
        }

        public override int CurrentVersion {
            get { return CurrentSchemaVersion; }
        }

        public override bool SupportsSessionTracking {
            get {
                return false;
            }
        }

        private readonly string[] ddl = { @"CREATE TABLE IF NOT EXISTS changeset_databases (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                filename TEXT,
                max_csn INTEGER,
                size INTEGER
              );",
                                          @"CREATE TABLE IF NOT EXISTS identifier (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                uuid TEXT NOT NULL,
                max_schema INTEGER
            );"
                                      };

        public override bool ApplyMigration(ISQLiteTransaction transaction, int schemaVersion) {
            switch(schemaVersion) {
                case 1:
                    RunMigrations(transaction, schemaVersion, ddl);
                    // Runs in the same transaction as the DDL, so the tables and their single row
                    // are created together; the Guid is stored in its default hyphenated text
                    // form.
                    _connection.DatabaseConnection.ExecuteNonQuery(transaction, "INSERT INTO identifier(uuid, max_schema) VALUES(?, ?);", uuid.ToString(), currentApplicationSchemaVersion);
                    return false;
            }

            return true;
        }
    }
}
