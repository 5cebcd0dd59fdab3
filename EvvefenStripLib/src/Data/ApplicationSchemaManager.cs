/*
 * Builds and upgrades the SQLite schema for categories, entries, fields, types, tags, attachments,
 * sync bookkeeping, key material and a message log. When ApplyMigration is asked for version 1, it
 * creates the whole current schema from the _ddl array and, if requested, adds the _dml sample
 * rows. Any other version number selects a switch case that holds only the statements moving an
 * older database up by that one step. Each batch goes, with the transaction and version number, to
 * the inherited RunMigrations, and a few cases first query the live connection to decide which
 * statements to include. Delete triggers record tombstone rows unless the session_state flag row
 * says a changeset is being applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Security;

namespace Evvefen.StripLib.Data
{
    /// <summary>
    /// Gives the base SchemaManager the current version number, the statements for each version
    /// step, a set of prefix statements, the session-tracking switch and a hook that runs after
    /// migrations. All SQL goes through the _connection field and RunMigrations method it inherits.
    /// Neither is declared here, so their behaviour on failure comes from the base class.
    /// </summary>
    public class ApplicationSchemaManager : SchemaManager
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This field is used only in MigrationChangesApplied, and only through null-conditional
        /// access, so constructing the manager with a null context does not break migrations.
        /// </summary>
        private readonly IApplicationContext applicationContext;
        /// <summary>
        /// This value must match the highest case in ApplyMigration, which is currently 32. A new
        /// migration step adds case 33 and raises this constant to 33 in the same change.
        /// </summary>
        public const int CURRENT_SCHEMA_VERSION = 32;
        /// <summary>
        /// This flag is read only when version 1 is applied. When true, CreateBaseData runs right
        /// after CreateSchema, so a fresh database also gets the built-in types, the two default
        /// categories and the sample entries.
        /// </summary>
        private bool includeSampleDataDuringMigration;
        /// <summary>
        /// This flag is exposed unchanged through SupportsSessionTracking and is not otherwise read
        /// in this class.
        /// </summary>
        private readonly bool supportsSessionCapture;

        /// <summary>
        /// The connection goes to the base constructor, and the inherited _connection used by
        /// TableExists, case 18, case 24 and MigrationChangesApplied refers to it. The two flags
        /// default to false, so a plain construction gets neither sample data nor session tracking.
        /// </summary>
        public ApplicationSchemaManager(
            IApplicationContext applicationContext,
            ISQLCipherContext conn,
            bool includeSampleDataDuringMigration = false,
            bool supportsSessionCapture = false)
            : base(conn)
        {
            this.applicationContext = applicationContext;
            this.includeSampleDataDuringMigration = includeSampleDataDuringMigration;
            this.supportsSessionCapture = supportsSessionCapture;
        }

        /// <summary>
        /// These statements describe the complete current schema, not the original version-1
        /// schema. The version-1 step therefore builds a fresh database at its final shape in one
        /// pass. The tables come first because the indexes and triggers below refer to them. The
        /// session_state seed row sits after its table and before any trigger is used. The later
        /// switch cases add columns that already exist here, so they expect a database created by
        /// an older release.
        /// </summary>
        private string[] _ddl = new string[]
        {
			// table definitions
			"CREATE TABLE IF NOT EXISTS categories	(id TEXT PRIMARY KEY, name TEXT, image TEXT, created_at TEXT, updated_at TEXT, idx INTEGER, is_deleted INTEGER DEFAULT 0, deleted_at TEXT);",
            "CREATE TABLE IF NOT EXISTS entries     (id TEXT PRIMARY KEY, category_id TEXT, name TEXT, image TEXT, touched_at TEXT, updated_at TEXT, created_at TEXT, idx INTEGER, type INTEGER DEFAULT 0, is_favorite INTEGER DEFAULT 0, is_template INTEGER DEFAULT 0, is_deleted INTEGER DEFAULT 0, deleted_at TEXT);",
			"CREATE TABLE IF NOT EXISTS fields		(id TEXT PRIMARY KEY, entry_id TEXT, idx INTEGER, type_id TEXT, value TEXT, created_at TEXT, updated_at TEXT, is_deleted INTEGER DEFAULT 0, deleted_at TEXT);",
			"CREATE TABLE IF NOT EXISTS types		(id TEXT PRIMARY KEY, mode TEXT, name TEXT, created_at TEXT, is_masked INTEGER DEFAULT 0, updated_at TEXT, idx INTEGER);",
			"CREATE TABLE IF NOT EXISTS preferences (id TEXT PRIMARY KEY, scope TEXT, name TEXT, value TEXT, created_at TEXT, updated_at TEXT);",
			"CREATE TABLE IF NOT EXISTS tags (id TEXT PRIMARY KEY, name TEXT, color TEXT);",
			"CREATE TABLE IF NOT EXISTS entries_tags (id TEXT PRIMARY KEY, entry_id TEXT, tag_id TEXT);",

			// indexes
			"CREATE INDEX entries_category_id_idx ON entries(category_id);",
			"CREATE INDEX fields_entry_id_idx ON fields(entry_id);",
			"CREATE INDEX fields_type_id_idx ON fields(type_id);",
			"CREATE INDEX fields_idx_idx ON fields(idx);",
			"CREATE INDEX types_mode_idx ON types(mode);",
			"CREATE INDEX types_idx_idx ON types(idx);",
			"CREATE INDEX categories_name_id ON categories(name);",
			"CREATE INDEX categories_idx_idx ON categories(idx);",
			"CREATE INDEX entries_name_idx ON entries(name);",
			"CREATE INDEX entries_touched_at_idx ON entries(touched_at);",
			"CREATE INDEX entries_idx_idx ON entries(idx);",
			"CREATE INDEX preferences_id_idx ON preferences(id);",
			"CREATE INDEX preferences_id_scope ON preferences(scope);",
			"CREATE INDEX preferences_id_name ON preferences(name);",
			"CREATE INDEX tags_id_idx ON tags(id);",
			"CREATE INDEX entries_tags_idx ON entries_tags(entry_id, tag_id);",
			"CREATE INDEX entries_tags_tag_id_idx ON entries_tags(tag_id);",
			"CREATE INDEX entries_tags_entry_id_idx ON entries_tags(entry_id);",
			"CREATE INDEX entries_type_idx ON entries(type);",
			"CREATE INDEX entries_is_favorite_idx ON entries(is_favorite);",
			"CREATE INDEX entries_is_template_idx ON entries(is_template);",

			// Sync-related tables
			@"CREATE TABLE IF NOT EXISTS evvefen_sync (
                            id INTEGER PRIMARY KEY CHECK(id = 1),
                            sync_key BLOB,
                            sync_username TEXT,
                            local_queue_csn INTEGER,
                            user_id TEXT
                          );",
            @"CREATE TABLE IF NOT EXISTS changeset_remotes (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            name TEXT,
                            identifier TEXT,
                            uuid TEXT,
                            local_csn INTEGER NOT NULL DEFAULT 0,
                            remote_csn INTEGER NOT NULL DEFAULT 0,
                            updated_at TEXT
                          );",

			// attachments capability
			"CREATE TABLE IF NOT EXISTS attachments (id TEXT PRIMARY KEY, entry_id TEXT, name TEXT, created_at TEXT, updated_at TEXT, idx INTEGER, size INTEGER, mime_type TEXT, type INTEGER, is_deleted INTEGER DEFAULT 0, deleted_at TEXT)",
			"CREATE TABLE IF NOT EXISTS thumbnails (id TEXT PRIMARY KEY, attachment_id TEXT, data BLOB, created_at TEXT, updated_at TEXT);",
			"CREATE TABLE IF NOT EXISTS binaries (id TEXT PRIMARY KEY, attachment_id TEXT, data BLOB, created_at TEXT, updated_at TEXT);",
            "CREATE TABLE IF NOT EXISTS session_state(id TEXT PRIMARY KEY, state INTEGER DEFAULT 0);",
			"CREATE TABLE IF NOT EXISTS tombstone_deletes(id TEXT PRIMARY KEY, table_name TEXT, updated_at TEXT);",
			"INSERT INTO session_state(id, state) VALUES('applying_changeset', 0) ON CONFLICT(id) DO UPDATE SET state = 0 WHERE id = 'applying_changeset';",
            "create table if not exists entries_touched_at(\r\n            entry_id text primary key,\r\n            touched_at text default(datetime('now')),\r\n            constraint fk_entries foreign key (entry_id) references entries(id) on delete cascade\r\n            );",
            "CREATE TABLE IF NOT EXISTS cc_remote_csns_pushed(id INTEGER PRIMARY KEY AUTOINCREMENT, remote_csn TEXT);",
			"CREATE TABLE IF NOT EXISTS private_keys (" +
							@"id TEXT PRIMARY KEY,
							user_id TEXT NOT NULL,
							private_key TEXT NOT NULL,
							public_key TEXT NOT NULL,
							key_type TEXT NOT NULL,
							registered_id TEXT,
							registered_at INTEGER DEFAULT 0,
							created_at TEXT NOT NULL DEFAULT (DATETIME('now')),
							updated_at TEXT NOT NULL DEFAULT (DATETIME('now'))
						);",
			"CREATE TABLE IF NOT EXISTS user_keys (" +
							@"id TEXT PRIMARY KEY,
							user_id TEXT NOT NULL,
							email TEXT NOT NULL,
							first_name TEXT NOT NULL,
							last_name TEXT NOT NULL,
							public_key TEXT NOT NULL,
							key_type TEXT NOT NULL,
							trust_type INTEGER NOT NULL,
    						status INTEGER NOT NULL,
							registered_at INTEGER DEFAULT 0,
							refreshed_at INTEGER DEFAULT 0,
							created_at TEXT NOT NULL DEFAULT (DATETIME('now')),
							updated_at TEXT NOT NULL DEFAULT (DATETIME('now')),
    						verified INTEGER DEFAULT 0,
        					contact_id TEXT,
    						contact_approval INTEGER DEFAULT -1
						);",
			"CREATE TABLE IF NOT EXISTS messages_log(id TEXT PRIMARY KEY, entry_id TEXT NOT NULL, user_id TEXT NOT NULL, message_type INTEGER NOT NULL DEFAULT 0, is_seen INTEGER DEFAULT 0, device_name TEXT, created_at TEXT NOT NULL DEFAULT (DATETIME('now')), updated_at TEXT NOT NULL DEFAULT (DATETIME('now')));",
			"CREATE INDEX IF NOT EXISTS messages_log_entry_id_idx ON messages_log(entry_id);",
			"CREATE INDEX IF NOT EXISTS messages_log_unseen_messages_idx ON messages_log(is_seen, created_at);",
			"CREATE INDEX IF NOT EXISTS messages_log_message_type_idx ON messages_log(message_type, created_at);",

			// table delete triggers
			"CREATE TRIGGER tombstone_private_keys_delete AFTER DELETE ON private_keys WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES (old.id, 'private_keys', DATETIME('now')); END",
			"CREATE TRIGGER tombstone_user_keys_delete AFTER DELETE ON user_keys WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES (old.id, 'user_keys', DATETIME('now')); END",
            "CREATE TRIGGER tombstone_categories_delete AFTER DELETE ON categories WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'categories', DATETIME('now')); END",
            "CREATE TRIGGER tombstone_entries_delete AFTER DELETE ON entries WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'entries', DATETIME('now')); END",
            "CREATE TRIGGER tombstone_fields_delete AFTER DELETE ON fields WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'fields', DATETIME('now')); END",
            "CREATE TRIGGER tombstone_types_delete AFTER DELETE ON types WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'types', DATETIME('now')); END",
			"CREATE TRIGGER tombstone_attachments_delete AFTER DELETE ON attachments WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'attachments', DATETIME('now')); END",
			"CREATE TRIGGER tombstone_binaries_delete AFTER DELETE ON binaries WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'binaries', DATETIME('now')); END",
			"CREATE TRIGGER tombstone_thumbnails_delete AFTER DELETE ON thumbnails WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'thumbnails', DATETIME('now')); END",
		}; //_ddl ends

		/// <summary>
		/// This array is the seed data for a new database: built-in field types with fixed ids, two
		/// categories, a sample password entry with eight fields at idx 0 to 7, and a favourite
		/// note entry with one field. The values listed after each SQL string match its ? markers
		/// one for one. Entries find their category by name and fields find their entry and type by
		/// name, so these inserts rely on those names being distinct when the array runs.
		/// </summary>
		private SQLiteStatement[] _dml = new SQLiteStatement[]
        {
			// built-in types
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-d3a4b5521d7faec63d78c8a11bd5f627', 'password', ?, 1, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Password),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-db87575fba30f6a21f292008b3a9a077', 'pin', ?, 1, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Pin),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-f0e277f3841e4ff37df60365f53ad824', 'field', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Username),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-001341109f6d68218a403b92f1d093ca', 'note', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Note),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-0199a1bbd808da83f4a9d3d56a824cea', 'url', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Website),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-234e04c2d82b71160a7c4ece406ce03b', 'number', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Account),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-62cae33cc152990234f5e960eaef6568', 'email', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Email),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-44504da7cac106d7fb66710c83fae59e', 'phone', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Phone),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-1f615877c0129d84764b53b24302b03d', 'totp', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.TwoStepCode),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-7341fa997e7710f8cc14811bc15a2adb', 'date', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.Date),
			new SQLiteStatement("INSERT INTO types (id, mode, name, is_masked, created_at, updated_at) VALUES ('zt-2e8cef13dde8d42a7c6a5777426e702d', 'saaction', ?, 0, DATETIME('now'), DATETIME('now'));", FieldType.DefaultDisplayName.SecretAgentAction),

			// default categories and entries
			new SQLiteStatement(@"-- Create Notes category
            INSERT INTO categories(id, name, image, created_at, updated_at) 
            VALUES (
	            'zt-6f68bffe0f6a749a82922e3c99e69f0e', 
	            ?,	
	            'icon_notepad.png', 
	            DATETIME('now'), 
	            DATETIME('now')
            );", Resources.Notes),

			new SQLiteStatement(@"-- Create Passwords category
            INSERT INTO categories(id, name, image, created_at, updated_at) 
            VALUES (
	            'zt-ffafb216b50d006c4d6d7c4a00314c24', 
	            ?,	
	            'icon_computer_terminal.png', 
	            DATETIME('now'), 
	            DATETIME('now')
            );", Resources.Passwords),

			new SQLiteStatement(@"-- Create My Website sample entry in Passwords category
            INSERT INTO entries(id, category_id, name, image, created_at, updated_at, touched_at, type, is_favorite, is_template) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM categories WHERE name=?), 
	            ?, 
	            'icon_culinary_coffee.png',
	            DATETIME('now'),
	            DATETIME('now'),
	            DATETIME('now'),
	            0, -- type 0 for entry (non-note) records
	            0,
	            0
            );", Resources.Passwords, Resources.MyWebsite),

			new SQLiteStatement(@"-- Add fields to My Website
            INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM entries WHERE name=?),
	            0, 
	            (SELECT id FROM types WHERE name=?),
	            '',
	            DATETIME('now'),
	            DATETIME('now')
            );", Resources.MyWebsite, FieldType.DefaultDisplayName.Username),

			new SQLiteStatement(@"INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM entries WHERE name=?),
	            1, 
	            (SELECT id FROM types WHERE name=?),
	            '',
	            DATETIME('now'),
	            DATETIME('now')
            );", Resources.MyWebsite, FieldType.DefaultDisplayName.Password),

			new SQLiteStatement(@"INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM entries WHERE name=?),
	            2, 
	            (SELECT id FROM types WHERE name=?),
	            'https://forum.example/c/support',
	            DATETIME('now'),
	            DATETIME('now')
            );", Resources.MyWebsite, FieldType.DefaultDisplayName.Website),

			new SQLiteStatement(@"INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM entries WHERE name=?),
	            3, 
	            (SELECT id FROM types WHERE name=?),
	            'ofmq jnnw nfso h3z5 bpfh b7jz 6e',
	            DATETIME('now'),
	            DATETIME('now')
            );", Resources.MyWebsite, Resources._2StepCode),

			new SQLiteStatement(@"INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM entries WHERE name=?),
	            4, 
	            (SELECT id FROM types WHERE name=?),
	            ?,
	            DATETIME('now'),
	            DATETIME('now')
            );", Resources.MyWebsite, FieldType.DefaultDisplayName.Note, Resources.MyWebsiteNote),

			new SQLiteStatement(@"INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))),
	            (SELECT id FROM entries WHERE name=?),
	            5,
	            (SELECT id FROM types WHERE name=?),
	            '',
	            DATETIME('now'),
	            DATETIME('now')
            );", Resources.MyWebsite, FieldType.DefaultDisplayName.Phone),

			new SQLiteStatement(@"INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))),
	            (SELECT id FROM entries WHERE name=?),
	            6,
	            (SELECT id FROM types WHERE name=?),
	            '',
	            DATETIME('now'),
	            DATETIME('now')
            );", Resources.MyWebsite, FieldType.DefaultDisplayName.Email),

			new SQLiteStatement(@"INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM entries WHERE name=?),
	            7, 
	            (SELECT id FROM types WHERE name=?),
	            '1234',
	            DATETIME('now'),
	            DATETIME('now')
            );", Resources.MyWebsite,FieldType.DefaultDisplayName.Pin),

			new SQLiteStatement(@"-- Create Welcome to Codebook initial note entry in Notes category
            INSERT INTO entries(id, category_id, name, image, created_at, updated_at, touched_at, type, is_favorite, is_template) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM categories WHERE name=?), 
	            ?, 
	            'icon_notepad.png', 
	            DATETIME('now'),
	            DATETIME('now'),
	            DATETIME('now'),
	            1, -- type 1 for note records
	            1, -- totes fave!
	            0
            );", Resources.Notes, Resources.WelcomeToCodebookBang),

			new SQLiteStatement(@"-- Add the note field with welcoming text to the note entry's fields
            INSERT INTO fields(id, entry_id, idx, type_id, value, created_at, updated_at) 
            VALUES (
	            lower(hex(randomblob(16))), 
	            (SELECT id FROM entries WHERE name=?),
	            0, 
	            null,
				?,
				DATETIME('now'),
				DATETIME('now'));", Resources.WelcomeToCodebookBang, Resources.WelcomeToCodebookNoteText),
        };

		/// <summary>
		/// This method creates every table, index and trigger in _ddl, tagged as version 1, inside
		/// the caller's transaction. It is called from case 1 of ApplyMigration.
		/// </summary>
		public void CreateSchema(ISQLiteTransaction transaction)
        {
			logger.Info("running ddl statements");

			// The version passed here is always 1, whatever version triggered the call, because
			// _ddl is the version-1 baseline batch.
			RunMigrations(transaction, 1, _ddl);
        }


        /// <summary>
        /// These statements replace created_at, updated_at or touched_at with the current UTC time
        /// wherever DATETIME() cannot read the stored value. That covers NULL and unparseable text.
        /// For example, a row with updated_at 'abc' gets DATETIME('now'), while '2020-01-01
        /// 08:00:00' is left as it is. The array is public and static, and case 30 appends it after
        /// rebuilding categories.
        /// </summary>
        public static readonly string[] Schema30AuditFieldCleanupCommands = new string[]
        {
            "UPDATE categories SET created_at = DATETIME('now') WHERE DATETIME(created_at) IS NULL;",
            "UPDATE categories SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE entries SET created_at = DATETIME('now') WHERE DATETIME(created_at) IS NULL;",
            "UPDATE entries SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE fields SET created_at = DATETIME('now') WHERE DATETIME(created_at) IS NULL;",
            "UPDATE fields SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE types SET created_at = DATETIME('now') WHERE DATETIME(created_at) IS NULL;",
            "UPDATE types SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE preferences SET created_at = DATETIME('now') WHERE DATETIME(created_at) IS NULL;",
            "UPDATE preferences SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE tombstone_deletes SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE attachments SET created_at = DATETIME('now') WHERE DATETIME(created_at) IS NULL;",
            "UPDATE attachments SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE thumbnails SET created_at = DATETIME('now') WHERE DATETIME(created_at) IS NULL;",
            "UPDATE thumbnails SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE binaries SET created_at = DATETIME('now') WHERE DATETIME(created_at) IS NULL;",
            "UPDATE binaries SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE changeset_remotes SET updated_at = DATETIME('now') WHERE DATETIME(updated_at) IS NULL;",
            "UPDATE entries_touched_at SET touched_at = DATETIME('now') WHERE DATETIME(touched_at) IS NULL;"
        };

		/// <summary>
		/// This method inserts the _dml seed rows as a version-1 batch. It must run after
		/// CreateSchema in the same transaction, because the inserts look up categories, entries
		/// and types that only exist once the tables are created and filled in order.
		/// </summary>
		public void CreateBaseData(ISQLiteTransaction transaction)
        {
			logger.Info("running dml statements");

			RunMigrations(transaction, 1, _dml);
        }

        /// <summary>
        /// The base class reads this to know the target version, which is the constant 32.
        /// </summary>
        public override int CurrentVersion
        {
            get { return CURRENT_SCHEMA_VERSION; }
        }

        /// <summary>
        /// This property returns the constructor's supportsSessionCapture flag unchanged.
        /// </summary>
        public override bool SupportsSessionTracking
        {
            get { return supportsSessionCapture; }
        }

        /// <summary>
        /// Each statement removes one of the older after-insert, after-update or after-delete
        /// triggers from seven tables. Because of IF EXISTS, a statement is harmless when its
        /// trigger was never created or was already dropped, so the list can run against a database
        /// of any age.
        /// </summary>
        protected override IEnumerable<string> GetPrefixMigrations()
        {
            return new[]
            {
                "DROP TRIGGER IF EXISTS categories_ditto_after_delete",
                "DROP TRIGGER IF EXISTS categories_ditto_after_insert",
                "DROP TRIGGER IF EXISTS categories_ditto_after_update",
                "DROP TRIGGER IF EXISTS entries_ditto_after_delete",
                "DROP TRIGGER IF EXISTS entries_ditto_after_insert",
                "DROP TRIGGER IF EXISTS entries_ditto_after_update",
                "DROP TRIGGER IF EXISTS entries_tags_ditto_after_delete",
                "DROP TRIGGER IF EXISTS entries_tags_ditto_after_insert",
                "DROP TRIGGER IF EXISTS entries_tags_ditto_after_update",
                "DROP TRIGGER IF EXISTS fields_ditto_after_delete",
                "DROP TRIGGER IF EXISTS fields_ditto_after_insert",
                "DROP TRIGGER IF EXISTS fields_ditto_after_update",
                "DROP TRIGGER IF EXISTS preferences_ditto_after_delete",
                "DROP TRIGGER IF EXISTS preferences_ditto_after_insert",
                "DROP TRIGGER IF EXISTS preferences_ditto_after_update",
                "DROP TRIGGER IF EXISTS tags_ditto_after_delete",
                "DROP TRIGGER IF EXISTS tags_ditto_after_insert",
                "DROP TRIGGER IF EXISTS tags_ditto_after_update",
                "DROP TRIGGER IF EXISTS types_ditto_after_delete",
                "DROP TRIGGER IF EXISTS types_ditto_after_insert",
                "DROP TRIGGER IF EXISTS types_ditto_after_update"
            };
        }

		/// <summary>
		/// This hook runs once migration changes have been applied. It clears a stored sync error
		/// only when the open database file is the one named by the literal below.
		/// </summary>
		public override void MigrationChangesApplied()
		{
			// Without a connection there is no file name to check, so the hook does nothing.
			if (this._connection == null) return;


			// FileInfo.Name drops the directory and ToLower makes the match case-insensitive. For
			// example, a path ending in Strip.DB becomes strip.db, compares as 0 and triggers the
			// clearing call. If the context or its RegistryPreferences is null, the
			// null-conditional chain skips the call silently.
			if (string.CompareOrdinal(new FileInfo(this._connection.DatabaseConnection.Filename).Name.ToLower(), "strip.db") == 0)
				this.applicationContext?.RegistryPreferences?.DeleteCodebookCloudSyncError();

		}

		/// <summary>
		/// This method applies exactly one version step to the given transaction. Version 1 returns
		/// false after building the full schema. Every other number returns true, including numbers
		/// with no case (2 to 6, and any above 32), which change nothing.
		/// </summary>
		public override bool ApplyMigration(ISQLiteTransaction transaction, int schemaVersion)
        {
            switch(schemaVersion)
            {
                // A fresh database is built here from _ddl, and the optional seed rows from _dml,
                // instead of replaying the older steps below.
                case 1:
                    CreateSchema(transaction);
                    if(includeSampleDataDuringMigration)
                    {
                        CreateBaseData(transaction);
                    }
                    // This is the only return of false in the switch. Every version that leaves
                    // the switch through break reaches the true at the end of the method.
                    return false;

                case 7:

                    // This older preferences table has no audit columns. Case 9 adds created_at
                    // and updated_at to it later.
                    string[] preferenceCmds = new[] {
                        "CREATE TABLE IF NOT EXISTS preferences (id TEXT PRIMARY KEY, scope TEXT, name TEXT, value TEXT);",
                        "CREATE INDEX preferences_id_scope ON preferences(scope);",
                        "CREATE INDEX preferences_id_name ON preferences(name);"
                    };

					RunMigrations(transaction, schemaVersion, preferenceCmds);

					break;

                // Existing types rows get is_masked 0 from the column default. Case 11 later sets
                // the value by mode.
                case 8:

                    string[] isMaskedCmds = new[] {
                        "ALTER TABLE types ADD COLUMN is_masked INTEGER DEFAULT 0;"
                    };

					RunMigrations(transaction, schemaVersion, isMaskedCmds);

					break;

                // The audit columns are added without defaults, so existing rows hold NULL. Cases
                // 10 and 22 fill some of them, and case 29 converts the rest.
                case 9:
                    string[] auditCmds = new[] {
						"ALTER TABLE categories ADD COLUMN updated_at TEXT;",
						"ALTER TABLE entries ADD COLUMN created_at TEXT;",
						"ALTER TABLE entries ADD COLUMN updated_at TEXT;",
						"ALTER TABLE fields ADD COLUMN created_at TEXT;",
						"ALTER TABLE fields ADD COLUMN updated_at TEXT;",
						"ALTER TABLE types ADD COLUMN updated_at TEXT;",
						"ALTER TABLE preferences ADD COLUMN created_at TEXT;",
						"ALTER TABLE preferences ADD COLUMN updated_at TEXT;",
					};

					RunMigrations(transaction, schemaVersion, auditCmds);

					break;

				// Only categories and entries rows with a NULL updated_at are stamped, using local
				// time. Case 29 later converts such local values to UTC.
				case 10:
					var localNowMigrationStmts = new[]
					{
						"UPDATE categories SET updated_at = DATETIME('now', 'localtime') WHERE updated_at IS NULL;",
						"UPDATE entries SET updated_at = DATETIME('now', 'localtime') WHERE updated_at IS NULL;"
					};

					RunMigrations(transaction, schemaVersion, localNowMigrationStmts);

					break;

				// The two masking updates together set is_masked to 1 for exactly the password and
				// pin modes and to 0 for every other mode. Rows with a NULL mode match neither
				// WHERE clause and keep their value.
				case 11:
					var tagDataMigrationStatements = new string[]
					{
						"UPDATE types set is_masked = 0 WHERE mode <> 'password' and mode <> 'pin';",
						"UPDATE types set is_masked = 1 WHERE mode = 'password' or mode = 'pin';",
						"CREATE TABLE IF NOT EXISTS tags (id TEXT PRIMARY KEY, name TEXT, color TEXT);",
						"CREATE TABLE IF NOT EXISTS entries_tags (id TEXT PRIMARY KEY, entry_id TEXT, tag_id TEXT);",
						"CREATE INDEX tags_id_idx ON tags(id);",
						"CREATE INDEX entries_tags_idx ON entries_tags(entry_id, tag_id);",
						"CREATE INDEX entries_tags_tag_id_idx ON entries_tags(tag_id);",
						"CREATE INDEX entries_tags_entry_id_idx ON entries_tags(entry_id);"
					};

					RunMigrations(transaction, schemaVersion, tagDataMigrationStatements);

					break;

				// The ordering column idx starts as NULL on every existing category, entry and
				// type row.
				case 12:
					var idxMigrationStatements = new[]
					{
						"ALTER TABLE categories ADD COLUMN idx INTEGER;",
						"ALTER TABLE entries ADD COLUMN idx INTEGER;",
						"ALTER TABLE types ADD COLUMN idx INTEGER;",
						"CREATE INDEX categories_idx_idx ON categories(idx);",
						"CREATE INDEX entries_idx_idx ON entries(idx);",
						"CREATE INDEX types_idx_idx ON types(idx);",
					};

					RunMigrations(transaction, schemaVersion, idxMigrationStatements);

					break;

				// Each old icon file name on the left is rewritten to the name on the right, in
				// both entries and categories. For example, a row with image icon_car.png ends up
				// with icon_travel_car_blue.png. No target name appears among the source names, so
				// the iteration order of the dictionary cannot chain two renames together.
				case 13:
					// migrate image/icon changes between beta 1 and 2
					var imageToIconNameChanges = new Dictionary<string, string>()
					{
						{ "icon_building.png", "icon_finance_bank.png" },
						{ "icon_car.png", "icon_travel_car_blue.png" },
						{ "icon_card.png", "icon_gaming_card.png" },
						{ "icon_charts.png", "icon_finance_charts.png" },
						{ "icon_chat.png", "icon_social_chat_blueorange.png" },
						{ "icon_computer.png", "icon_computer_imac.png" },
						{ "icon_disk.png", "icon_locks_combosafe.png" },
						{ "icon_dogtag.png", "icon_id_dogtag.png" },
						{ "icon_dollar.png", "icon_finance_moneybag.png" },
						{ "icon_house.png", "icon_building_house.png" },
						{ "icon_laptop.png", "icon_computer_laptop.png" },
						{ "icon_lock.png", "icon_locks_keylock.png" },
						{ "icon_man.png", "icon_people_labman.png" },
						{ "icon_map.png", "icon_travel_mapapp.png" },
						{ "icon_medical.png", "icon_medical_bluecross.png" },
						{ "icon_network.png", "icon_computer_network.png" },
						{ "icon_package.png", "icon_delivery_package.png" },
						{ "icon_plane.png", "icon_travel_plane.png" },
						{ "icon_servers.png", "icon_computer_servers.png" },
						{ "icon_shopping.png", "icon_shopping_cart.png" },
						{ "icon_sport.png", "icon_sports_soccerball.png" },
						{ "icon_tie.png", "icon_id_tie.png" },
						{ "icon_tweet.png", "icon_social_twitter.png" },
						{ "icon_wallet.png", "icon_finance_wallet.png" },
						{ "icon_widget.png", "icon_settings_gears.png" },
						{ "icon_woman.png", "icon_people_labwoman.png" },
						{ "icon_badge.png", "icon_id_badge.png" },
						{ "icon_football.png", "icon_sports_americanfootball.png" },
					};

					// Placeholder {0} takes the new name and {1} the old one, so the format
					// arguments below are passed as value first, key second.
					string entriesImageMigrationStmt = "UPDATE entries SET image = '{0}' WHERE image = '{1}';";
					string categoriesImageMigrationStmt = "UPDATE categories SET image = '{0}' WHERE image = '{1}';";

					foreach (KeyValuePair<string, string> kvp in imageToIconNameChanges)
					{
						var imageMigrationCmd = new[]
						{
							string.Format(entriesImageMigrationStmt, kvp.Value, kvp.Key),
							string.Format(categoriesImageMigrationStmt, kvp.Value, kvp.Key),
						};

						// Each pair is run as its own two-statement batch under the same version
						// number, so this one step calls RunMigrations 28 times.
						RunMigrations(transaction, schemaVersion, imageMigrationCmd);
					}

					break;

					// This step adds the two-step code type with the fixed id '11' and a
					// local-time created_at, which case 29 converts to UTC.
					case 14:
						// added TOTP type
						string totpTypeCmd = "INSERT INTO types (id, mode, name, is_masked, created_at) VALUES ('11', 'totp', 'TOTP', 0, DATETIME('now', 'localtime'));";

						RunMigrations(transaction, schemaVersion, new[] {totpTypeCmd});
						break;

					// All three new flags default to 0, so every existing entry becomes a plain
					// entry that is neither a favourite nor a template.
					case 15:
						var entryTypeMigratoin = new[]
						{
							"ALTER TABLE entries ADD COLUMN type INTEGER DEFAULT 0;",
							"ALTER TABLE entries ADD COLUMN is_favorite INTEGER DEFAULT 0;",
							"ALTER TABLE entries ADD COLUMN is_template INTEGER DEFAULT 0;",
							"CREATE INDEX entries_type_idx ON entries(type);",
							"CREATE INDEX entries_is_favorite_idx ON entries(is_favorite);",
							"CREATE INDEX entries_is_template_idx ON entries(is_template);",
						};

						RunMigrations(transaction, schemaVersion, entryTypeMigratoin);

						break;

					// This step passes an empty batch to RunMigrations and makes no schema change.
					case 16:
						string[] dropDitto = new string[0];

						RunMigrations(transaction, schemaVersion, dropDitto);
						break;

					// This step creates the sync and attachment tables and the first tombstone
					// triggers, and rebuilds entries.
					case 17:

						// The entries rebuild renames the table, creates a fresh one, copies the
						// eleven columns and drops the old copy. In SQLite the existing indexes
						// move with the renamed table and disappear when entries_old is dropped,
						// which is why the CREATE INDEX statements come after the DROP. The final
						// insert copies deletes from ditto_log as tombstones, one row per
						// object_guid with its latest timestamp, leaving out preferences, so
						// ditto_log has to exist when this step runs.
						string[] changeSetSetup = new[]
						{
							@"CREATE TABLE IF NOT EXISTS evvefen_sync (
                            id INTEGER PRIMARY KEY CHECK(id = 1),
                            sync_key BLOB,
                            sync_username TEXT
                          );",
                            @"CREATE TABLE IF NOT EXISTS changeset_remotes (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            name TEXT,
                            identifier TEXT,
                            uuid TEXT,
                            local_csn INTEGER NOT NULL DEFAULT 0,
                            remote_csn INTEGER NOT NULL DEFAULT 0,
                            updated_at TEXT
                          );",
							// add integer type to entries in preparation for adding attachments
							"ALTER TABLE entries RENAME TO entries_old;",
							"CREATE TABLE IF NOT EXISTS entries (id TEXT PRIMARY KEY, category_id TEXT, name TEXT, image TEXT, touched_at TEXT, updated_at TEXT, created_at TEXT, idx INTEGER, type INTEGER DEFAULT 0, is_favorite INTEGER DEFAULT 0, is_template INTEGER DEFAULT 0);",
							"INSERT INTO entries (id, category_id, name, image, touched_at, updated_at, created_at, idx, type, is_favorite, is_template) SELECT id, category_id, name, image, touched_at, updated_at, created_at, idx, type, is_favorite, is_template FROM entries_old",
							"DROP TABLE entries_old;",

							"CREATE INDEX entries_category_id_idx ON entries(category_id);",
							"CREATE INDEX entries_name_idx ON entries(name);",
							"CREATE INDEX entries_touched_at_idx ON entries(touched_at);",
							"CREATE INDEX entries_idx_idx ON entries(idx);",
							"CREATE INDEX entries_type_idx ON entries(type);",
							"CREATE INDEX entries_is_favorite_idx ON entries(is_favorite);",
							"CREATE INDEX entries_is_template_idx ON entries(is_template);",

							// attachments capability
							"CREATE TABLE IF NOT EXISTS attachments (id TEXT PRIMARY KEY, entry_id TEXT, name TEXT, created_at TEXT, updated_at TEXT, idx INTEGER, size INTEGER, mime_type TEXT, type INTEGER)",
							"CREATE TABLE IF NOT EXISTS thumbnails (id TEXT PRIMARY KEY, attachment_id TEXT, data BLOB);",
							"CREATE TABLE IF NOT EXISTS binaries (id TEXT PRIMARY KEY, attachment_id TEXT, data BLOB);",
							"CREATE TABLE IF NOT EXISTS session_state(id TEXT PRIMARY KEY, state INTEGER DEFAULT 0);",
							"CREATE TABLE IF NOT EXISTS tombstone_deletes(id TEXT PRIMARY KEY, table_name TEXT, updated_at TEXT);",

							// tombstone delete triggers
							"CREATE TRIGGER tombstone_categories_delete AFTER DELETE ON categories WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'categories', old.updated_at); END",
							"CREATE TRIGGER tombstone_entries_delete AFTER DELETE ON entries WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'entries', old.updated_at); END",
							"CREATE TRIGGER tombstone_fields_delete AFTER DELETE ON fields WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'fields', old.updated_at); END",
							"CREATE TRIGGER tombstone_types_delete AFTER DELETE ON types WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'types', old.updated_at); END",

							// migrate existing tombstone deletes from ditto
							"INSERT INTO tombstone_deletes(id, table_name, updated_at) SELECT object_guid, object_name, MAX(timestamp) as timestamp FROM ditto_log WHERE operation = 'D' AND object_name != 'preferences' GROUP BY object_guid;",
						};

						RunMigrations(transaction, schemaVersion, changeSetSetup);
						break;

					// The 'True' and 'False' strings stored in is_masked are turned into 1 and 0.
					// A saaction type is added only if none exists yet.
					case 18:

					// This count is read from the live connection before the batch runs, so it
					// reflects the database as it was before this step.
					bool hasSaActionType = _connection.QueryScalar<long>("select count(*) from types where mode = 'saaction';") > 0;

					var updateMasks = new List<string>
					{
						"UPDATE types SET is_masked = 1 WHERE is_masked = 'True';",
						"UPDATE types SET is_masked = 0 WHERE is_masked = 'False';",
					};

					// The new type gets a random 32-character hex id, unlike the fixed ids in
					// _dml, and the literal English name given here.
					if (!hasSaActionType)
						updateMasks.Add("INSERT INTO types (id, mode, name, is_masked, created_at) VALUES (lower(hex(randomblob(16))), 'saaction', 'Secret Agent Action', 0, DATETIME('now', 'localtime'));");


					RunMigrations(transaction, schemaVersion, updateMasks);
					break;

				// The upsert leaves exactly one applying_changeset row with state 0. The tombstone
				// triggers compare that row to 0. With no row the subquery yields NULL, NULL = 0
				// is not true, and no tombstone would be written.
				case 19:
					// seed session.state table and wipe out last session state
					string[] seedSessionStateStmts = new[]
					{
						"INSERT INTO session_state(id, state) VALUES('applying_changeset', 0) ON CONFLICT(id) DO UPDATE SET state = 0 WHERE id = 'applying_changeset';",
					};

					RunMigrations(transaction, schemaVersion, seedSessionStateStmts);
					break;

				// This step builds the drop list from TableExists checks. When neither table is
				// found, it passes an empty list.
				case 20:

					List<string> dropStatements = new List<string>();

					// TableExists returns false when its query fails, so a lookup error leaves the
					// table in place and the step still completes.
					if (TableExists("ditto_log"))
					{
						dropStatements.Add("DROP TABLE IF EXISTS ditto_log;");
					}

					if (TableExists("ditto_reps"))
					{
						dropStatements.Add("DROP TABLE IF EXISTS ditto_reps;");
					}

					RunMigrations(transaction, schemaVersion, dropStatements);
					break;

				// Version 21 has no statements and goes straight to the final return of true.
				case 21:

					break;

				// Each field missing updated_at or created_at takes its parent entry's updated_at.
				// A field whose entry is gone gets NULL from the subquery and stays NULL until the
				// case-29 conversion stamps it.
				case 22:
					// clear out changeset_remotes, will rebuild till the next sync
					// set updated_at for existing records that were created before beta 16
					// this migration is for existing installs upgraded to beta 16, fields created prior to beta 16 did not have updated_at
					var v22UpdateCmd = new[]
					{
						"DELETE FROM changeset_remotes;",
						"UPDATE fields SET updated_at = (SELECT updated_at FROM entries WHERE id = entry_id) WHERE updated_at IS NULL;",
						"UPDATE fields SET created_at = (SELECT updated_at FROM entries WHERE id = entry_id) WHERE created_at IS NULL;",
					};

					RunMigrations(transaction, schemaVersion, v22UpdateCmd);
					break;

				// The new columns start as NULL on existing binary and thumbnail rows. The three
				// triggers extend tombstone recording to the attachment tables, with
				// old.updated_at as the tombstone time.
				case 23:
					// add created_at/updated_at to attachment BLOB tables
					var v23UpdateStmts = new[] {
						"ALTER TABLE binaries ADD COLUMN created_at TEXT;",
						"ALTER TABLE binaries ADD COLUMN updated_at TEXT;",
						"ALTER TABLE thumbnails ADD COLUMN created_at TEXT;",
						"ALTER TABLE thumbnails ADD COLUMN updated_at TEXT;",
						// delete triggers for attachments
						"CREATE TRIGGER tombstone_attachments_delete AFTER DELETE ON attachments WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'attachments', old.updated_at); END",
						"CREATE TRIGGER tombstone_binaries_delete AFTER DELETE ON binaries WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'binaries', old.updated_at); END",
						"CREATE TRIGGER tombstone_thumbnails_delete AFTER DELETE ON thumbnails WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'thumbnails', old.updated_at); END",
					};

					RunMigrations(transaction, schemaVersion, v23UpdateStmts);
					break;

				// The new column stores the last queue number of the attached local database when
				// sync is already set up.
				case 24:
					// add local queue csn for use in simple sync fixture
					var v24stmts = new List<string>();

					// The ALTER must stay ahead of the UPDATE added below in this list, because
					// the UPDATE writes to the column it creates.
					v24stmts.Add("ALTER TABLE evvefen_sync ADD COLUMN local_queue_csn INTEGER;");

					// evvefen_sync holds at most one row because its id is checked to be 1. The
					// queue number is therefore copied only once sync has been set up.
					if (_connection.QueryScalar<long>("SELECT count(*) FROM evvefen_sync ;") > 0)
					{
						// The attach has to happen before the next query, because that query reads
						// sqlite_sequence through the Local alias of the attached database.
						_connection.AttachSessionTrackingDatabase();
						// sqlite_sequence keeps, per AUTOINCREMENT table, the highest id handed
						// out. This value is the latest changeset_queue number, for example 57
						// after 57 queued changesets.
						long maxSn = _connection.QueryScalar<long>("SELECT seq FROM " + Sync.DatabaseAlias.Local + ".sqlite_sequence WHERE name = 'changeset_queue';");
						// The number is formatted into the SQL text. Continuing the example, the
						// statement reads SET local_queue_csn = 57.
						v24stmts.Add(string.Format("UPDATE evvefen_sync SET local_queue_csn = {0};", maxSn));
					}

					RunMigrations(transaction, schemaVersion, v24stmts);
					break;

				// The new column starts as NULL on the single sync row, if that row exists.
				case 25:
					// add user_id to evvefen_sync
					var v25Stmts = new List<string>
					{
						"ALTER TABLE evvefen_sync ADD COLUMN user_id TEXT;"
					};

					RunMigrations(transaction, schemaVersion, v25Stmts);
					break;

				// The touch times move into their own table keyed by entry id, copied from
				// entries. The ON DELETE CASCADE link only acts when the connection has SQLite
				// foreign-key enforcement enabled.
				case 26:
					var v26Stmts = new List<string>
					{
						"create table if not exists entries_touched_at(\r\n                        entry_id text primary key,\r\n                        touched_at text default(datetime('now', 'localtime')),\r\n                        constraint fk_entries foreign key (entry_id) references entries(id) on delete cascade\r\n                        );",
						"insert into entries_touched_at(entry_id, touched_at) select id, touched_at from entries;"
					};

					RunMigrations(transaction, schemaVersion, v26Stmts);
					break;

				// This step adds only the new table, which starts empty.
				case 27:
					var v27Stmts = new List<string>
					{
						"CREATE TABLE IF NOT EXISTS cc_remote_csns_pushed(id INTEGER PRIMARY KEY AUTOINCREMENT, remote_csn TEXT);"
					};
					RunMigrations(transaction, schemaVersion, v27Stmts);
					break;

					// These columns support soft deletion. After this step every existing
					// category, entry, field and attachment row is marked not deleted, with a NULL
					// deleted_at.
					case 28:
						var v28UpdateStmts = new List<string>
						{
							"ALTER TABLE categories ADD COLUMN is_deleted INTEGER DEFAULT 0;",
							"ALTER TABLE categories ADD COLUMN deleted_at TEXT;",
							"UPDATE categories SET is_deleted = 0;",
							"ALTER TABLE entries ADD COLUMN is_deleted INTEGER DEFAULT 0;",
							"ALTER TABLE entries ADD COLUMN deleted_at TEXT;",
							"UPDATE entries SET is_deleted = 0;",
							"ALTER TABLE fields ADD COLUMN is_deleted INTEGER DEFAULT 0;",
							"ALTER TABLE fields ADD COLUMN deleted_at TEXT;",
							"UPDATE fields SET is_deleted = 0;",
							"ALTER TABLE attachments ADD COLUMN is_deleted INTEGER DEFAULT 0;",
							"ALTER TABLE attachments ADD COLUMN deleted_at TEXT;",
							"UPDATE attachments SET is_deleted = 0;",
						};
						RunMigrations(transaction, schemaVersion, v28UpdateStmts);
						break;

				// DATETIME(x, 'utc') reads a stored local time and shifts it to UTC. On a machine
				// at UTC+2, '2020-01-01 10:00:00' becomes '2020-01-01 08:00:00'. NULL or
				// unparseable values fall back to the current UTC time through IFNULL.
				case 29:
					// entries_touched_at is rebuilt rather than altered because SQLite cannot
					// change a column default in place. The new default is datetime('now') in UTC
					// instead of local time, and the rows are copied across with the same UTC
					// conversion.
					var datetimeConversionStmts = new List<string>
					{
						"UPDATE categories SET " +
							"created_at = IFNULL(DATETIME(created_at, 'utc'), DATETIME('now')), " +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE entries SET\n" +
							"touched_at = IFNULL(DATETIME(touched_at, 'utc'), DATETIME('now')),\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now')),\n" +
							"created_at = IFNULL(DATETIME(created_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE fields SET\n" +
							"created_at = IFNULL(DATETIME(created_at, 'utc'), DATETIME('now')),\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE types SET\n" +
							"created_at = IFNULL(DATETIME(created_at, 'utc'), DATETIME('now')),\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE preferences SET\n" +
							"created_at = IFNULL(DATETIME(created_at, 'utc'), DATETIME('now')),\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE tombstone_deletes SET\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE attachments SET\n" +
							"created_at = IFNULL(DATETIME(created_at, 'utc'), DATETIME('now')),\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE thumbnails SET\n" +
							"created_at = IFNULL(DATETIME(created_at, 'utc'), DATETIME('now')),\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE binaries SET\n" +
							"created_at = IFNULL(DATETIME(created_at, 'utc'), DATETIME('now')),\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"UPDATE changeset_remotes SET\n" +
							"updated_at = IFNULL(DATETIME(updated_at, 'utc'), DATETIME('now'));\n" +
						"",
						"ALTER TABLE entries_touched_at RENAME TO entries_touched_at_old;",
						"CREATE TABLE entries_touched_at(\n" +
							"entry_id TEXT PRIMARY KEY, \n" +
							"touched_at TEXT DEFAULT(datetime('now')), \n" +
							"CONSTRAINT fk_entries FOREIGN KEY (entry_id) \n" +
							"  REFERENCES entries(id) ON DELETE CASCADE\n" +
						");\n" +
						"",
						"INSERT INTO entries_touched_at(entry_id, touched_at)\n" +
						"  SELECT entry_id, IFNULL(DATETIME(touched_at, 'utc'), DATETIME('now')) FROM entries_touched_at_old;\n" +
						"",
						"DROP TABLE entries_touched_at_old;",
					};

					RunMigrations(transaction, schemaVersion, datetimeConversionStmts);
					break;

				// SELECT * copies by column position, so the existing categories table must hold
				// exactly these eight columns in this order. The rebuild gives categories the same
				// column definition as _ddl.
				case 30:
				{
					var v30Stmts = new List<string>
					{
						"CREATE TABLE IF NOT EXISTS categories_temp(id TEXT PRIMARY KEY, name TEXT, image TEXT, created_at TEXT, updated_at TEXT, idx INTEGER, is_deleted INTEGER DEFAULT 0, deleted_at TEXT);",
						"INSERT INTO categories_temp(id, name, image, created_at, updated_at, idx, is_deleted, deleted_at) SELECT * FROM categories;",
						"DROP TABLE categories;",
						"ALTER TABLE categories_temp RENAME TO categories;",
					};
					// The timestamp cleanup runs after the rebuild and covers every audited table,
					// not just categories.
					v30Stmts.AddRange(Schema30AuditFieldCleanupCommands);
					RunMigrations(transaction, schemaVersion, v30Stmts);
					break;
				}

				// As in case 30, SELECT * relies on the existing types table holding exactly the
				// seven listed columns in this order.
				case 31:
				{
					var v31Stmts = new List<string>
					{
						"CREATE TABLE IF NOT EXISTS types_temp(id TEXT PRIMARY KEY, mode TEXT, name TEXT, created_at TEXT, is_masked INTEGER DEFAULT 0, updated_at TEXT, idx INTEGER);",
						"INSERT INTO types_temp(id, mode, name, created_at, is_masked, updated_at, idx) SELECT * FROM types;",
						"DROP TABLE types;",
						"ALTER TABLE types_temp RENAME TO types;",
					};

					RunMigrations(transaction, schemaVersion, v31Stmts);
					break;
				}

				// This step adds the key and message tables with their indexes and tombstone
				// triggers, then replaces the seven older tombstone triggers.
				case 32:
				{
					// The older triggers are dropped first because a plain CREATE TRIGGER fails
					// when a trigger with that name exists. Once recreated, they stamp each
					// tombstone with DATETIME('now') instead of the deleted row's updated_at,
					// which could be NULL. INSERT OR IGNORE keeps the first tombstone when the
					// same id is deleted twice.
					var v32Stmts = new List<string>
					{
						"CREATE TABLE IF NOT EXISTS private_keys (" +
						@"id TEXT PRIMARY KEY,
							user_id TEXT NOT NULL,
							private_key TEXT NOT NULL,
							public_key TEXT NOT NULL,
							key_type TEXT NOT NULL,
							registered_id TEXT,
							registered_at INTEGER DEFAULT 0,
							created_at TEXT NOT NULL DEFAULT (DATETIME('now')),
							updated_at TEXT NOT NULL DEFAULT (DATETIME('now'))
						);",
						"CREATE TABLE IF NOT EXISTS user_keys (" +
						@"id TEXT PRIMARY KEY,
							user_id TEXT NOT NULL,
							email TEXT NOT NULL,
							first_name TEXT NOT NULL,
							last_name TEXT NOT NULL,
							public_key TEXT NOT NULL,
							key_type TEXT NOT NULL,
							trust_type INTEGER NOT NULL,
    						status INTEGER NOT NULL,
							registered_at INTEGER DEFAULT 0,
							refreshed_at INTEGER DEFAULT 0,
							created_at TEXT NOT NULL DEFAULT (DATETIME('now')),
							updated_at TEXT NOT NULL DEFAULT (DATETIME('now')),
    						verified INTEGER DEFAULT 0,
    						contact_id TEXT,
    						contact_approval INTEGER DEFAULT -1
						);",
						"CREATE TRIGGER IF NOT EXISTS tombstone_private_keys_delete AFTER DELETE ON private_keys WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES (old.id, 'private_keys', DATETIME('now')); END",
						"CREATE TRIGGER IF NOT EXISTS tombstone_user_keys_delete AFTER DELETE ON user_keys WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES (old.id, 'user_keys', DATETIME('now')); END",
						"CREATE TABLE IF NOT EXISTS messages_log(id TEXT PRIMARY KEY, entry_id TEXT NOT NULL, user_id TEXT NOT NULL, message_type INTEGER NOT NULL DEFAULT 0, is_seen INTEGER DEFAULT 0, device_name TEXT, created_at TEXT NOT NULL DEFAULT (DATETIME('now')), updated_at TEXT NOT NULL DEFAULT (DATETIME('now')));",
						"CREATE INDEX IF NOT EXISTS messages_log_entry_id_idx ON messages_log(entry_id);",
						"CREATE INDEX IF NOT EXISTS messages_log_unseen_messages_idx ON messages_log(is_seen, created_at);",
						"CREATE INDEX IF NOT EXISTS messages_log_message_type_idx ON messages_log(message_type, created_at);",

						"DROP TRIGGER IF EXISTS tombstone_categories_delete;",
						"DROP TRIGGER IF EXISTS tombstone_entries_delete;",
						"DROP TRIGGER IF EXISTS tombstone_fields_delete;",
						"DROP TRIGGER IF EXISTS tombstone_types_delete;",
						"DROP TRIGGER IF EXISTS tombstone_attachments_delete;",
						"DROP TRIGGER IF EXISTS tombstone_binaries_delete;",
						"DROP TRIGGER IF EXISTS tombstone_thumbnails_delete;",

						// tombstone delete triggers
						"CREATE TRIGGER tombstone_categories_delete AFTER DELETE ON categories WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'categories', DATETIME('now')); END",
						"CREATE TRIGGER tombstone_entries_delete AFTER DELETE ON entries WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'entries', DATETIME('now')); END",
						"CREATE TRIGGER tombstone_fields_delete AFTER DELETE ON fields WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'fields', DATETIME('now')); END",
						"CREATE TRIGGER tombstone_types_delete AFTER DELETE ON types WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'types', DATETIME('now')); END",
						"CREATE TRIGGER tombstone_attachments_delete AFTER DELETE ON attachments WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'attachments', DATETIME('now')); END",
						"CREATE TRIGGER tombstone_binaries_delete AFTER DELETE ON binaries WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'binaries', DATETIME('now')); END",
                        "CREATE TRIGGER tombstone_thumbnails_delete AFTER DELETE ON thumbnails WHEN (SELECT state FROM session_state WHERE id = 'applying_changeset') = 0 BEGIN INSERT OR IGNORE INTO tombstone_deletes(id, table_name, updated_at) VALUES(old.id, 'thumbnails', DATETIME('now')); END"
					};

					RunMigrations(transaction, schemaVersion, v32Stmts);
					break;
				}
			}

			// Every case except 1 ends here, as do numbers with no case of their own.
			return true;
        }

		/// <summary>
		/// This helper reports whether sqlite_master has any object with the given name. A match on
		/// an index, trigger or view of that name also counts.
		/// </summary>
		private bool TableExists(string table)
		{
			bool exists = false;

			try
			{
				// The name is bound as a parameter, so it is not spliced into the SQL text.
				exists = _connection.QueryScalar<long>("SELECT count(*) FROM sqlite_master where name = ?;", table) > 0;
			}
			catch (Exception ex)
			{
				// The failure is only logged. The method then returns the initial false, and
				// callers treat that the same as an absent table.
				logger.Error(ex, "Failed to determine if '" + table + "' exists");
			}

			return exists;
		}

        private byte[] GenerateRandomSyncKey()
        {
            return Enumerable.Range(0, ApplicationSchemaManager.CURRENT_SCHEMA_VERSION)
                                    .Select(x => RandomHelper.RandomByte(255))
                                    .ToArray();
        }
    }
}
