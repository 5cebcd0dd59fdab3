/*
 * Creates and migrates the SQLite table that holds user settings as id/name/value text rows,
 * reports schema version 2 to the base SchemaManager, and opts out of session tracking.
 */
using System.Collections.Generic;
using Evvefen.StripLib.Data;

namespace Evvefen.StripLib.Settings
{
    public class UserSettingsSchemaManager : SchemaManager
    {
        public const int CURRENT_SCHEMA_VERSION = 2;

        public UserSettingsSchemaManager(ISQLCipherContext connection) : base(connection) { }

        public override int CurrentVersion => CURRENT_SCHEMA_VERSION;

        public override bool SupportsSessionTracking => false;

        public override bool ApplyMigration(ISQLiteTransaction transaction, int schemaVersion)
        {
            // Applies one version step; versions other than 1 and 2 do nothing and still report
            // success.
            switch (schemaVersion)
            { 
                case 1:
                    CreateSchema(transaction);
                    break;
                case 2:
                    AddIndexToUserSettings(transaction, schemaVersion);
                    break;
            }
            return true;
        }

        private void CreateSchema(ISQLiteTransaction transaction)
        {
            var statements = new List<string> {
                "CREATE TABLE IF NOT EXISTS usersettings (id TEXT PRIMARY KEY, name TEXT, value TEXT);"
            };

            this.RunMigrations(transaction, 1, statements);
        }

        private void AddIndexToUserSettings(ISQLiteTransaction transaction, int schemaVersion)
        {
            // The unique index allows only one row per setting name; SQLite refuses to create it
            // if duplicate names already exist.
            var statements = new List<string> {
                "CREATE UNIQUE INDEX IF NOT EXISTS iname ON usersettings (name);"
            };

            this.RunMigrations(transaction, schemaVersion, statements);
        }
    }
}
