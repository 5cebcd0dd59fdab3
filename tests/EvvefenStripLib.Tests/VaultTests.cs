/*
 * Exercises the vault end to end on real encrypted SQLite files in a temporary folder: first-run
 * setup, unlock, edits to categories, entries, labels and attachments, search, CSV import and
 * export, rekeying, integrity repair, crash log cleanup, compaction and value-level encryption.
 * Most tests build a Vault, which holds one SQLCipherContext, one DefaultUnitOfWork and a
 * UnitOfWorkQueue, wired together through a TestContext. Writes go either through the unit of work
 * (Register or RegisterDeleted, then Commit) or straight through repositories and raw SQL on the
 * same connection. Results are read back through fresh repository instances. Disposing a Vault
 * shuts the queue, closes the database and deletes the folder, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Export;
using Evvefen.StripLib.Import;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using Xunit;

namespace Evvefen.StripLib.Tests
{
    /// <summary>
    /// The vault jobs on real encrypted files: the database is opened, migrated and written the
    /// way App.OpenApplicationDatabase, App.InitializeApplicationWith and the main window's
    /// commands do it (SQLCipherContext, ApplicationSchemaManager, DefaultUnitOfWork on a
    /// UnitOfWorkQueue, the repositories).
    /// </summary>
    public class VaultTests
    {
        /// <summary>
        /// Shared by every Vault and by the settings databases below, so the wrong-password and
        /// rekey tests can compare against it.
        /// </summary>
        private const string Password = "correct horse battery staple";

        /// <summary>strip.db and changesets.db in a folder of their own, with the app's context.</summary>
        private sealed class Vault : IDisposable
        {
            /// <summary>
            /// Every file a test creates lives here, so disposing it removes the databases, WAL
            /// files, CSVs and crash logs together.
            /// </summary>
            public readonly TempFolder Folder = new TempFolder();
            /// <summary>
            /// Handed to the app context under "UnitOfWorkQueue" and shut down first in Dispose.
            /// </summary>
            public readonly UnitOfWorkQueue Queue = new UnitOfWorkQueue();
            public readonly IApplicationContext App;
            public readonly SQLCipherContext Context;
            public readonly DefaultUnitOfWork Work;

            /// <summary>Like the App, one context (and one unit of work) for every lock and unlock.</summary>
            public Vault()
            {
                // The changesets file sits beside strip.db in the same temporary folder, so
                // session tracking never reaches outside it.
                App = TestContext.Create(("ChangesetsFilename", Folder.File("changesets.db")), ("UnitOfWorkQueue", Queue));
                // The context needs App at construction, so App must exist first.
                Context = new SQLCipherContext(File, Password, App);
                ((TestContext)(object)App).Values["Connection"] = Context;
                // Built once and reused across every commit and reopen, so state it tracks
                // persists across Reopen.
                Work = new DefaultUnitOfWork(App, Context, new TestClock());
            }

            /// <summary>
            /// Recomputed on each access from the folder, never cached.
            /// </summary>
            public string File => Folder.File("strip.db");

            /// <summary>
            /// Read from the context on every access rather than stored. Repositories should
            /// therefore be created after the Open they are meant to use.
            /// </summary>
            public ISQLiteConnection Connection => Context.DatabaseConnection;

            /// <summary>First-run setup (App.InitializeApplicationWith): open, then the new sync key, then its changesets file.</summary>
            public static Vault Setup(bool sampleData = true)
            {
                // Open is told to add sample data. Later opens default to false.
                var vault = new Vault();
                Assert.True(vault.Open(Password, sampleData));
                // A new random key is generated and saved into strip.db before the changesets file
                // is attached.
                var key = new SyncKey();
                key.GenerateNewKey();
                new SyncKeyRepository(vault.Connection).Save(key.RawValue);
                // Open already tried this attach and ignored its result. Here it runs again once
                // the sync key is stored, and it must succeed.
                Assert.True(vault.Context.AttachSessionTrackingDatabase());
                return vault;
            }

            /// <summary>
            /// LoginWindow.Unlock and App.OpenApplicationDatabase: false, and closed again, when the
            /// password cannot read the file.
            /// </summary>
            public bool Open(string password, bool sampleData = false)
            {
                // The password is set on the shared context, so one Vault can be tried with
                // several passwords in turn.
                Context.Password = password;
                try
                {
                    Context.Open();
                    // The schema manager is built from the open connection. sampleData only
                    // matters when the schema is being created.
                    var success = Context.MigrateSchemaIfNeeded(x => new ApplicationSchemaManager(App, x, sampleData, true));
                    // Puts the database in write-ahead-log mode. The first test relies on this
                    // when it reads the -wal file.
                    Context.ExecuteStatement("PRAGMA journal_mode = WAL;");
                    // Its result is ignored here. Setup checks the attach separately.
                    Context.AttachSessionTrackingDatabase();
                    if (success)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                // Reached on an exception or a failed migration, so a later Open starts from a
                // closed context.
                Context.Close();
                return false;
            }

            /// <summary>DefaultUnitOfWork.Commit, waited for as the app's continuations do.</summary>
            public bool Commit(params ModelBase[] register)
            {
                // Everything passed in joins the same commit. With no arguments, whatever was
                // registered earlier is committed.
                Work.Register(register);
                // Blocks on the commit task. True means the write went through.
                return Work.Commit().Result;
            }

            public void Reopen()
            {
                // Closes and reopens with the constant Password, without sample data, to prove
                // changes reached the file.
                Context.Close();
                Assert.True(Open(Password));
            }

            /// <summary>
            /// The table name is pasted into the SQL text, so callers pass only fixed names.
            /// count(*) comes back as a long.
            /// </summary>
            public long Count(string table) => Context.QueryScalar<long>($"SELECT count(*) FROM {table};");

            public void Dispose()
            {
                // The queue stops before the connection closes. The folder is deleted last, once
                // no database handle is open on its files.
                Queue.Shutdown(null);
                Context.Close();
                Folder.Dispose();
            }
        }

        /// <summary>
        /// Reports whether a file starts with the standard SQLite header. An encrypted file must
        /// not.
        /// </summary>
        private static bool LooksPlain(string file)
        {
            var header = new byte[16];
            using (var stream = File.OpenRead(file))
            {
                // Throws if the file is shorter than 16 bytes.
                stream.ReadExactly(header);
            }
            // "SQLite format 3" plus a terminating NUL byte is the 16-byte header of every
            // unencrypted SQLite database file.
            return Encoding.ASCII.GetString(header) == "SQLite format 3\0";
        }

        [Fact]
        public void SetupCreatesAnEncryptedVaultWithTheSchemaSampleDataAndSyncKey()
        {
            using var vault = Vault.Setup();

            // Migration ran all the way to the newest schema on a fresh file.
            Assert.Equal(ApplicationSchemaManager.CURRENT_SCHEMA_VERSION, vault.Context.SchemaVersion);
            Assert.True(vault.Context.SyncKeyExists());
            Assert.True(vault.Context.IsSessionTrackingDatabaseAttached());
            var categories = new CategoryRepository(vault.Connection).GetAllOrderByName().Select(c => c.name);
            // Sorted by name, the two sample categories come back as Notes then Passwords.
            Assert.Equal(new[] { Resources.Notes, Resources.Passwords }, categories);
            var website = new EntryRepository(vault.Connection).FindByName(Resources.MyWebsite);
            // The sample website entry starts with 8 fields. Later tests rely on this count.
            Assert.Equal(8, new FieldRepository(vault.Connection, true).FindByEntryId(website.id).Count);
            Assert.True(new EntryRepository(vault.Connection).FindByName(Resources.WelcomeToCodebookBang).IsFavorite);
            // What is written goes to the write-ahead log encrypted too.
            Assert.True(vault.Commit(new Category { name = "Unmistakable category" }));
            // Read while the context is still open, so the row is still in the write-ahead log.
            Assert.DoesNotContain("Unmistakable", Encoding.ASCII.GetString(File.ReadAllBytes(vault.File + "-wal")));

            // Closed before reading the headers, so the files are complete on disk.
            vault.Context.Close();
            Assert.False(LooksPlain(vault.File));
            Assert.False(LooksPlain(vault.Folder.File("changesets.db")));
            // Checks the raw main file for this text. Only ciphertext should be there.
            Assert.DoesNotContain("forum.example", Encoding.ASCII.GetString(File.ReadAllBytes(vault.File)));
        }

        [Fact]
        public void UnlockOpensWithTheRightPasswordAndRefusesAWrongOne()
        {
            using var vault = Vault.Setup();
            // Open expects a closed context, so the one Setup left open is closed first.
            vault.Context.Close();

            // A wrong password returns false and leaves the context closed, so the same context
            // can be opened again.
            Assert.False(vault.Open("wrong password"));

            Assert.True(vault.Open(Password));
            Assert.NotNull(new EntryRepository(vault.Connection).FindByName(Resources.MyWebsite));
            // App.ValidateSyncKeyAccess: the changesets file opens with the stored sync key.
            Assert.True(Opens(vault.Folder.File("changesets.db"), new SyncKeyRepository(vault.Connection).GetSyncKey().GetBlobLiteralKey()));
        }

        [Fact]
        public void CategoriesAreAddedEditedAndDeletedWithWhatTheyHold()
        {
            using var vault = Vault.Setup();
            var category = new Category { name = "Banking", image = "icon_bank.png" };
            // The first commit inserts the category and gives it an id.
            Assert.True(vault.Commit(category));

            // Registration comes before the change. The unit of work commits the state of
            // registered objects at Commit time.
            vault.Work.Register(category);
            category.name = "Money";
            Assert.True(vault.Work.Commit().Result);
            // Reopening proves the rename reached the file, not just the in-memory object.
            vault.Reopen();
            var categories = new CategoryRepository(vault.Connection);
            Assert.Null(categories.FindByName("Banking"));
            Assert.Equal("icon_bank.png", categories.FindByName("Money").image);

            // Deleting a category takes its entries and their fields with it.
            var website = new EntryRepository(vault.Connection).FindByName(Resources.MyWebsite);
            // Deleting only the category row. The test then checks that its entries and their
            // fields went too.
            vault.Work.RegisterDeleted(categories.FindByName(Resources.Passwords));
            Assert.True(vault.Work.Commit().Result);
            // Sorted by name: "Money" comes before Notes, and Passwords is gone.
            Assert.Equal(new[] { "Money", Resources.Notes }, categories.GetAllOrderByName().Select(c => c.name));
            Assert.Null(new EntryRepository(vault.Connection).FindById(website.id));
            Assert.Empty(new FieldRepository(vault.Connection, true).FindByEntryId(website.id));
            // Each commit ran under session tracking and left its changeset for sync, and the
            // deletes left tombstones.
            Assert.Equal(3, vault.Count("local.changeset_queue"));
            // The deleted website entry left exactly one tombstone under its own id.
            Assert.Equal(1, vault.Context.QueryScalar<long>("SELECT count(*) FROM tombstone_deletes WHERE id = ?;", website.id));

            // New Category with an entry selected: the entry moves into the category saved with it.
            var entries = new EntryRepository(vault.Connection);
            // Any entry of the Notes category serves.
            var note = entries.FindByCategoryId(categories.FindByName(Resources.Notes).id).First();
            var travel = new Category { name = "Travel" };
            // The note is registered before its Category is set to an unsaved category. Committing
            // the new category in the same commit gives the note the category's new id.
            vault.Work.Register(note);
            note.Category = travel;
            Assert.True(vault.Commit(travel));
            Assert.Equal(travel.id, entries.FindById(note.id).category_id);
        }

        [Fact]
        public void EntriesWithFieldsAreAddedEditedMovedAndDeleted()
        {
            using var vault = Vault.Setup();
            var categories = new CategoryRepository(vault.Connection);
            var types = new FieldTypeRepository(vault.Connection);
            var entries = new EntryRepository(vault.Connection);
            var fields = new FieldRepository(vault.Connection, true);
            var passwords = categories.FindByName(Resources.Passwords);
            var notes = categories.FindByName(Resources.Notes);
            // The entry has no id yet. The fields point to it through EntryTrackingId, and all
            // three are committed together so the ids can be resolved.
            var entry = new Entry { Category = passwords, name = "Bank", image = passwords.image };
            var user = new Field { idx = 0, FieldType = types.FindByName(FieldType.DefaultDisplayName.Username), value = "alice", EntryTrackingId = entry.TrackingId };
            var pin = new Field { idx = 1, FieldType = types.FindByName(FieldType.DefaultDisplayName.Pin), value = "1234", EntryTrackingId = entry.TrackingId };
            Assert.True(vault.Commit(entry, user, pin));

            // Assert.Single with a predicate fails unless exactly one entry of the category is
            // named "Bank".
            var stored = Assert.Single(entries.FindByCategoryId(passwords.id), e => e.name == "Bank");
            var storedFields = fields.FindByEntryId(stored.id);
            Assert.Equal(new[] { "alice", "1234" }, storedFields.Select(f => f.value));
            // Fields come back ordered by idx, so the PIN field is second.
            Assert.Equal(FieldType.DefaultDisplayName.Pin, storedFields[1].FieldType.name);
            // A field's value box suggests the values stored under its label.
            Assert.Contains("alice", fields.FindFieldValuesByFieldTypeId(user.FieldType.id));

            // Edit: rename, favourite, drop the first field, change the other and re-index it
            // (ReIndexFields); then drag onto Notes.
            vault.Work.Register(stored, storedFields[1]);
            stored.name = "Bank of Test";
            stored.IsFavorite = true;
            vault.Work.RegisterDeleted(storedFields[0]);
            storedFields[1].value = "9876";
            // With the idx-0 field gone, the remaining field is renumbered to 0 so indices stay
            // contiguous from zero.
            storedFields[1].idx = 0;
            Assert.True(vault.Work.Commit().Result);
            // The move is a separate commit after the edit commit.
            vault.Work.Register(stored);
            stored.Category = notes;
            Assert.True(vault.Work.Commit().Result);

            var moved = Assert.Single(entries.FindByCategoryId(notes.id), e => e.id == stored.id);
            Assert.Equal("Bank of Test", moved.name);
            Assert.Contains(entries.GetFavorites(), e => e.id == stored.id);
            // After both commits one field is left: "0:9876".
            Assert.Equal(new[] { "0:9876" }, fields.FindByEntryId(stored.id).Select(f => f.idx + ":" + f.value));
            // A value that no binding takes is refused, not written as NULL.
            Assert.Throws<ArgumentException>(() => vault.Context.ExecuteNonQuery("UPDATE entries SET name = ? WHERE id = ?;", 1.5, stored.id));
            // The refused update left the name as it was.
            Assert.Equal("Bank of Test", entries.FindById(stored.id).name);

            // DeleteEntryCommand: the entry's fields, then the entry.
            vault.Work.RegisterDeleted(fields.FindByEntryId(stored.id).Cast<ModelBase>().Append(moved).ToArray());
            Assert.True(vault.Work.Commit().Result);
            Assert.Null(entries.FindById(stored.id));
            // Checked with raw SQL as well, so no field row for the entry remains.
            Assert.Equal(0, vault.Context.QueryScalar<long>("SELECT count(*) FROM fields WHERE entry_id = ?;", stored.id));
        }

        [Fact]
        public void LabelsAreAddedRenamedMergedAndDeleted()
        {
            using var vault = Vault.Setup();
            var types = new FieldTypeRepository(vault.Connection);
            var fields = new FieldRepository(vault.Connection, true);
            var website = new EntryRepository(vault.Connection).FindByName(Resources.MyWebsite);
            // idx 11 places the new label after the existing ones in label order.
            var label = new FieldType { name = FieldType.Defaults.Name, mode = FieldType.Defaults.Mode, idx = 11 };
            Assert.True(vault.Commit(label));

            // The rename is registered now but committed together with the new field in the next
            // commit.
            vault.Work.Register(label);
            label.name = "Login";
            // The field links by entry_id directly because the website entry already has one. idx
            // 8 follows the entry's 8 sample fields, which use 0 to 7.
            var field = new Field { entry_id = website.id, idx = 8, FieldType = label, value = "alice" };
            Assert.True(vault.Commit(field));
            Assert.Equal("Login", types.FindById(label.id).name);

            // MergeFieldTypeWindowViewModel: move the fields over, drop the label, in one transaction.
            var username = types.FindByName(FieldType.DefaultDisplayName.Username);
            // IMMEDIATE takes the write lock when the transaction begins, so the merge and the
            // delete are applied together or not at all.
            var transaction = vault.Connection.BeginTransaction(SQLiteTransactionMode.IMMEDIATE);
            // All fields of the new label are repointed to Username before the label row is
            // deleted.
            fields.MergeFieldTypes(transaction, label, username);
            types.Delete(transaction, label);
            transaction.Commit();
            Assert.Null(types.FindById(label.id));
            Assert.Equal(username.id, fields.FindById(field.id).type_id);

            // InfoWindowViewModel.DeleteFieldTypeCommand: the label goes with its fields.
            var phone = types.FindByName(FieldType.DefaultDisplayName.Phone);
            // Every Phone field, in any entry, is deleted along with the Phone label, in one
            // commit.
            vault.Work.RegisterDeleted(fields.FindByFieldTypeId(phone.id).Cast<ModelBase>().Append(phone).ToArray());
            Assert.True(vault.Work.Commit().Result);
            Assert.Null(types.FindByName(FieldType.DefaultDisplayName.Phone));
            // The website had 8 sample fields plus the one added above, which makes 9. Removing
            // its Phone field brings it back to 8.
            Assert.Equal(8, fields.FindByEntryId(website.id).Count);
        }

        [Fact]
        public void SearchFindsWhatWasAddedOnlyWithinTheChosenScopeAndRecentsFollowTouches()
        {
            using var vault = Vault.Setup();
            var category = new CategoryRepository(vault.Connection).FindByName(Resources.Passwords);
            // A Pin-mode label that the entry's field will use.
            var combination = new FieldType { name = "Combination", mode = FieldType.Modes.Pin };
            Assert.True(vault.Commit(combination));
            var entry = new Entry { Category = category, name = "Garden shed" };
            var field = new Field { idx = 0, FieldType = combination, value = "padlock 4411", EntryTrackingId = entry.TrackingId };
            Assert.True(vault.Commit(entry, field));
            var entries = new EntryRepository(vault.Connection);

            // A local helper that keeps only the names of the matching entries.
            string[] Find(string term, SearchScope scope) => entries.FindByTerm(term, scope).Select(e => e.name).ToArray();
            // The Entries scope matches entry names.
            Assert.Equal(new[] { "Garden shed" }, Find("shed", SearchScope.Entries));
            // The Entries scope does not look at field values.
            Assert.Empty(Find("padlock", SearchScope.Entries));
            Assert.Equal(new[] { "Garden shed" }, Find("padlock", SearchScope.Fields));
            // The Default scope alone does not search label names.
            Assert.Empty(Find("combination", SearchScope.Default));
            // Adding the Labels flag finds the entry through its field's label "Combination", even
            // though the term is lower-case.
            Assert.Equal(new[] { "Garden shed" }, Find("combination", SearchScope.Default | SearchScope.Labels));
            Assert.Empty(Find("zebra", SearchScope.Default | SearchScope.Labels));

            // Recents: selecting an entry touches it (MainWindowViewModel.TrackEntryTouched).
            var website = entries.FindByName(Resources.MyWebsite);
            // The sample website has not been touched yet, so it is not recent.
            Assert.DoesNotContain(entries.GetRecentEntries(), e => e.id == website.id);
            // The timestamp change only reaches the database through the commit that follows.
            website.Touch();
            Assert.True(vault.Commit(website));
            Assert.Contains(entries.GetRecentEntries(), e => e.id == website.id);
        }

        private static Either<Error, Unit> Import(Vault vault, string csv)
        {
            // The file is overwritten on each call.
            var file = vault.Folder.File("import.csv");
            File.WriteAllText(file, csv);
            using var reader = new CsvFileReader(file);
            // Only "icon_plane.png" counts as a known icon. Failures in the data come back as an
            // Either rather than an exception.
            return new EntryImporter { Connection = vault.Context, Reader = reader, ValidIcons = new List<string> { "icon_plane.png" } }.Import();
        }

        [Fact]
        public void ImportedCsvRowsBecomeCategoriesEntriesAndLabelledFields()
        {
            using var vault = Vault.Setup();
            // Column names match in any case.
            var result = Import(vault, "category,Entry,Entry Icon,Favorite,Username,Password,Note Entry\n" +
                                       "Travel,Airline,icon_plane.png,true,alice,s3cret,\n" +
                                       "Travel,Hotel,icon_unknown.png,,bob,a\\|b|c,\n" +
                                       "Notes,Shopping list,,,,,eggs\n");

            Assert.False(result.ErrorExists());
            var entries = new EntryRepository(vault.Connection);
            var fields = new FieldRepository(vault.Connection, true);
            var travel = new CategoryRepository(vault.Connection).FindByName("Travel");
            Assert.Equal(new[] { "Airline", "Hotel" }, entries.FindByCategoryId(travel.id).Select(e => e.name).OrderBy(n => n));
            var airline = entries.FindByName("Airline");
            Assert.True(airline.IsFavorite);
            Assert.Equal("icon_plane.png", airline.image);
            // An icon outside ValidIcons is not stored.
            Assert.NotEqual("icon_unknown.png", entries.FindByName("Hotel").image);
            Assert.Equal(new[] { "Username:alice", "Password:s3cret" }, fields.FindByEntryId(airline.id).Select(f => f.FieldType.name + ":" + f.value));
            Assert.Equal(new[] { "bob", "a|b", "c" }, fields.FindByEntryId(entries.FindByName("Hotel").id).Select(f => f.value));
            var note = entries.FindByName("Shopping list");
            // Filling the Note Entry column makes the row a note.
            Assert.True(note.IsNote);
            Assert.Equal(Resources.Notes, note.Category.name);
            Assert.Equal("eggs", Assert.Single(fields.FindByEntryId(note.id)).value);
            // The existing Notes category and labels were reused.
            Assert.Equal(3, vault.Count("categories"));
            // No new labels were created: Username, Password and Note Entry matched existing ones.
            Assert.Equal(11, vault.Count("types"));
        }

        [Fact]
        public void ImportMissingAColumnOrACategoryValueIsReportedAndImportsNothing()
        {
            // Without sample data every table starts empty, so the final count shows nothing was
            // written.
            using var vault = Vault.Setup(sampleData: false);

            // A missing required column throws rather than coming back as an Error.
            var error = Assert.Throws<ApplicationException>(() => Import(vault, "Category,Username\nTravel,alice\n"));
            Assert.Equal("Entry column not present in import", error.Message);

            var result = Import(vault, "Category,Entry,Username\nTravel,Airline,alice\n,Hotel,bob\n");
            Assert.True(result.ErrorExists());
            Assert.Equal("Category value missing on line 2", result.Error.Message);
            // Even the valid Travel row was not kept, so an import with an error writes nothing at
            // all.
            Assert.Equal(0, vault.Count("categories") + vault.Count("entries") + vault.Count("fields") + vault.Count("types"));
        }

        /// <summary>The query of MainWindowViewModel.ExportCommand.</summary>
        private const string ExportQuery = "SELECT c.id AS category_id, c.name AS category_name, c.image AS category_image, e.id AS entry_id, e.name AS entry_name, e.image AS entry_image, e.type AS entry_type, e.is_favorite AS entry_is_favorite, t.name AS type_name, f.value AS field_value FROM categories c INNER JOIN entries e ON c.id = e.category_id INNER JOIN fields f ON e.id = f.entry_id LEFT OUTER JOIN types t ON t.id = f.type_id ORDER BY c.id, e.id, f.idx ASC;";

        [Fact]
        public void ExportWritesTwoEntriesToCsvAndTextThatReadBack()
        {
            using var vault = Vault.Setup(sampleData: false);
            // Labels named to match the exporter's column headers.
            var username = new FieldType { name = "Username", mode = FieldType.Modes.Field };
            var password = new FieldType { name = "Password", mode = FieldType.Modes.Password };
            Assert.True(vault.Commit(username, password));
            var category = new Category { name = "Web" };
            var mail = new Entry { Category = category, name = "Mail", IsFavorite = true };
            var recipe = new Entry { Category = category, name = "Recipe", IsNote = true };
            // Category, entries and fields go into one commit, linked by tracking ids before any
            // of them have ids.
            Assert.True(vault.Commit(category, mail, recipe,
                new Field { idx = 0, FieldType = username, value = "alice", EntryTrackingId = mail.TrackingId },
                new Field { idx = 1, FieldType = password, value = "s3,cr\"et", EntryTrackingId = mail.TrackingId },
                new Field { idx = 0, value = "flour|sugar", EntryTrackingId = recipe.TrackingId }));

            var csv = vault.Folder.File("export.csv");
            using (var writer = new CsvFileWriter(csv))
            {
                // Each exporter gets its own reader over the same query.
                new CsvEntryExporter(vault.Connection, vault.Context.QueryReader(ExportQuery, null)) { Writer = writer }.Export();
            }
            var text = vault.Folder.File("export.txt");
            using (var exporter = new TextEntryExporter(vault.Connection, vault.Context.QueryReader(ExportQuery, null), text))
            {
                exporter.Export();
            }

            using (var reader = new CsvFileReader(csv))
            {
                // Columns come out in this fixed order: category, entry, then one column per
                // label.
                Assert.Equal(new[] { "Category", "CategoryID", "Category Icon", "Entry", "EntryID", "Entry Icon", "Favorite", "Username", "Password", "Note Entry" }, reader.Columns);
                // Tries up to three reads. Only iterations where Read succeeds keep a record,
                // taken right after that read. With two entries the third read fails. ToDictionary
                // throws if two rows share an entry name.
                var records = Enumerable.Range(0, 3).Where(_ => reader.Read()).Select(_ => reader.Record).ToDictionary(r => r["Entry"]);
                Assert.Equal(new[] { "Mail", "Recipe" }, records.Keys.OrderBy(k => k));
                Assert.Equal(("Web", "True", "alice", "s3,cr\"et"), (records["Mail"]["Category"], records["Mail"]["Favorite"], records["Mail"]["Username"], records["Mail"]["Password"]));
                // The exporter escapes the pipe with a backslash in the file.
                Assert.Equal("flour\\|sugar", records["Recipe"]["Note Entry"]);
            }
            var lines = File.ReadAllLines(text);
            // One separator line per entry in the text export.
            Assert.Equal(2, lines.Count(l => l.StartsWith("-----")));
            Assert.Contains("Entry: Mail", lines);
            Assert.Contains("Password: s3,cr\"et", lines);
            Assert.Contains("Note Entry: flour\\|sugar", lines);

            // What the export wrote, the import reads back.
            using var copy = Vault.Setup(sampleData: false);
            using (var reader = new CsvFileReader(csv))
            {
                // No ValidIcons is set here.
                Assert.False(new EntryImporter { Connection = copy.Context, Reader = reader }.Import().ErrorExists());
            }
            var copied = new EntryRepository(copy.Connection);
            Assert.True(copied.FindByName("Mail").IsFavorite);
            // The escaped pipe comes back as a single value, not split.
            Assert.Equal("flour|sugar", Assert.Single(new FieldRepository(copy.Connection, true).FindByEntryId(copied.FindByName("Recipe").id)).value);
        }

        private static bool Opens(string file, string password)
        {
            // Opened without an app context, and disposed when the helper returns.
            using var context = new SQLCipherContext(file, password);
            context.Open();
            return context.ValidateConnection();
        }

        [Fact]
        public void ChangingTheMasterPasswordRekeysBothDatabases()
        {
            const string newPassword = "new master password";
            using var vault = Vault.Setup();
            var settingsFile = vault.Folder.File("settings.db");
            // A second encrypted database in the same folder, opened with the same password.
            var settings = new SQLCipherContext(settingsFile, Password, vault.App);
            settings.Open();
            Assert.True(settings.MigrateSchemaIfNeeded(x => new UserSettingsSchemaManager(x)));

            // Both databases get the new key while open. Both are then closed so the test opens
            // them from disk again.
            vault.Context.Rekey(newPassword);
            settings.Rekey(newPassword);
            vault.Context.Close();
            settings.Close();

            // The old password no longer opens strip.db.
            Assert.False(vault.Open(Password));
            Assert.True(vault.Open(newPassword));
            Assert.NotNull(new EntryRepository(vault.Connection).FindByName(Resources.MyWebsite));
            Assert.False(Opens(settingsFile, Password));
            Assert.True(Opens(settingsFile, newPassword));
            vault.Context.Close();
            Assert.False(LooksPlain(vault.File));

            // A file opened without a key and keyed afterwards reopens as itself after a close.
            using var plain = new SQLiteConnection();
            // Opened without a password, so the file starts out unencrypted.
            plain.Open(vault.Folder.File("plain.db"));
            plain.ExecuteNonQuery("CREATE TABLE kept(v);");
            // Keys the file while it is open.
            plain.ChangePassword(newPassword);
            plain.Close();
            // Queried after Close, the connection still finds the table, which is empty, so the
            // count is 0.
            Assert.Equal(0L, plain.ExecuteScalar("SELECT count(*) FROM kept;"));
        }

        [Fact]
        public void IntegrityCheckMovesPlantedOrphansToTheRecoveredEntry()
        {
            using var vault = Vault.Setup();
            // A field whose entry does not exist and whose type_id is NULL, so it counts both as a
            // bad entry and a bad type.
            vault.Context.ExecuteNonQuery("INSERT INTO fields(id, entry_id, idx, type_id, value) VALUES(?, ?, 0, NULL, ?);", "orphan", "no-such-entry", "lost value");
            // A binary whose attachment does not exist.
            vault.Context.ExecuteNonQuery("INSERT INTO binaries(id, attachment_id, data) VALUES(?, ?, ?);", "lost-binary", "gone", new byte[] { 1, 2, 3 });
            // "lost-thumbnail" shares its attachment id with the orphaned binary. "stray" belongs
            // to nothing.
            vault.Context.ExecuteNonQuery("INSERT INTO thumbnails(id, attachment_id, data) VALUES(?, ?, ?), (?, ?, ?);", "lost-thumbnail", "gone", new byte[] { 4 }, "stray", "nowhere", new byte[] { 5 });

            var check = new IntegrityCheck(vault.Context);
            check.Run();

            Assert.True(check.ProblemsIdentified());
            // Two thumbnails were planted but only "stray" counts as orphaned. The other follows
            // the binary into a new attachment.
            Assert.Equal((1, 1, 1, 1), (check.BadEntryCount, check.BadTypeCount, check.OrphanedBinaries, check.OrphanedThumbnails));
            Assert.False(check.IntegrityCheckError || check.CipherIntegrityCheckError);
            var recovered = new EntryRepository(vault.Connection).FindByName(IntegrityCheck.EntryName);
            Assert.Equal(IntegrityCheck.ElementName, recovered.Category.name);
            var field = Assert.Single(new FieldRepository(vault.Connection, true).FindByEntryId(recovered.id));
            // The orphan keeps its id and value and gets a label named after ElementName.
            Assert.Equal(("orphan", "lost value", IntegrityCheck.ElementName), (field.id, field.value, field.FieldType.name));
            // The orphaned binary got a new attachment there, its thumbnail came along, the stray one went.
            var attachment = Assert.Single(new AttachmentRepository(vault.Connection).FindByEntryId(recovered.id));
            Assert.Equal("lost-thumbnail", attachment.Thumbnail.Value.id);
            Assert.Equal(new byte[] { 1, 2, 3 }, new BinaryRepository(vault.Connection).FindByAttachmentId(attachment.id).data);
            // Only the thumbnail that came along with the binary is left in the table.
            Assert.Equal(1, vault.Count("thumbnails"));

            // A second run on the repaired file finds nothing, so the repairs were written.
            var again = new IntegrityCheck(vault.Context);
            again.Run();
            Assert.False(again.ProblemsIdentified());
        }

        [Fact]
        public void CrashLogCleanupRemovesLinesHoldingAMaskedValueAndKeepsThemInTheReport()
        {
            using var vault = Vault.Setup();
            // The crash log cleanup reads its settings through this connection, registered below.
            var settings = new SQLCipherContext(vault.Folder.File("settings.db"), Password, vault.App);
            settings.Open();
            Assert.True(settings.MigrateSchemaIfNeeded(x => new UserSettingsSchemaManager(x)));
            // The crash folder is created inside the temporary folder so it is deleted with it.
            var crashes = Directory.CreateDirectory(vault.Folder.File("crashes")).FullName;
            var values = (TestContext)(object)vault.App;
            values.Values["CrashFolder"] = crashes;
            values.Values["UserSettingsConnection"] = settings;
            values.Values["Clock"] = new TestClock();
            // Any value of at least 4 characters stored under a masked label serves as the secret
            // to look for.
            var secret = vault.Context.QueryScalar<string>("SELECT fields.value FROM fields JOIN types ON fields.type_id = types.id WHERE types.is_masked AND length(fields.value) >= 4 LIMIT 1;");
            Assert.NotNull(secret);
            var log = Path.Combine(crashes, "crash.log");
            // Only the middle line holds the secret.
            File.WriteAllLines(log, new[] { "started", "saving " + secret, "stopped" });
            // Preferences backed by an in-memory registry, so the test writes nothing outside the
            // folder.
            var preferences = new UserPreferences(vault.App, new MemoryRegistry());

            new CrashLogCleanup(vault.App, preferences).Run();

            Assert.Equal(new[] { "started", "stopped" }, File.ReadAllLines(log));
            // The removed line is kept in the report.
            Assert.Contains("saving " + secret, preferences.CrashLogCleanupReport);
            Assert.True(preferences.CrashLogCleanupRun);
            // The settings database is not owned by the Vault, so it is closed here.
            settings.Close();
        }

        [Fact]
        public void CompactShrinksTheFileAndKeepsTheData()
        {
            using var vault = Vault.Setup();
            // 2 * 1024 * 1024 = 2,097,152 random bytes, written as a binary with no attachment.
            vault.Context.ExecuteNonQuery("INSERT INTO binaries(id, data) VALUES(?, ?);", "big", RandomNumberGenerator.GetBytes(2 * 1024 * 1024));
            // Deleting the row frees its pages but does not shrink the file by itself.
            vault.Context.ExecuteNonQuery("DELETE FROM binaries WHERE id = ?;", "big");

            var before = vault.Context.FileSize();
            vault.Context.ExecuteStatement("VACUUM;");

            // VACUUM has to give back more than the 2 MiB that were freed.
            Assert.True(vault.Context.FileSize() < before - 2 * 1024 * 1024);
            // Reopening checks that compaction kept the sample data intact.
            vault.Reopen();
            var website = new EntryRepository(vault.Connection).FindByName(Resources.MyWebsite);
            Assert.Equal(8, new FieldRepository(vault.Connection, true).FindByEntryId(website.id).Count);
        }

        /// <summary>
        /// Stands in for ThumbnailService, whose image generator needs WPF imaging: the preview is
        /// the first bytes of the file.
        /// </summary>
        private sealed class FirstBytesThumbnails : IThumbnailService
        {
            /// <summary>
            /// Take(8) yields fewer bytes when the file is shorter than 8.
            /// </summary>
            public Maybe<Thumbnail> CreateThumbnail(IFileInfo file, byte[] fileData) => Maybe<Thumbnail>.Just(new Thumbnail { data = fileData.Take(8).ToArray() });
        }

        [Fact]
        public void AttachmentsAreStoredReadBackAndDeleted()
        {
            using var vault = Vault.Setup();
            var entry = new EntryRepository(vault.Connection).FindByName(Resources.MyWebsite);
            // A 2 MiB file, large enough for its deletion to trigger compaction at the end.
            var scanBytes = RandomNumberGenerator.GetBytes(2 * 1024 * 1024);
            var photoBytes = RandomNumberGenerator.GetBytes(1000);
            File.WriteAllBytes(vault.Folder.File("scan.webp"), scanBytes);
            File.WriteAllBytes(vault.Folder.File("photo.png"), photoBytes);
            // The same bytes as the photo, under an .exe name.
            File.WriteAllBytes(vault.Folder.File("tool.exe"), photoBytes);
            // The compression chooser returns Nothing for any name. The last argument is the
            // attachment's position.
            AttachmentRequest Request(string name, int index) => new AttachmentRequest(new FileSource(vault.Folder.File(name)), n => Maybe<CompressionOption>.Nothing(), 0, index);

            var factory = new AttachmentFactory();
            // The default factory is used here. The scan is later checked to have no thumbnail.
            var scan = factory.CreateAttachmentFrom(Request("scan.webp", 0)).GetAttachment();
            // This factory is built with the first-bytes thumbnail service, so the photo gets a
            // preview.
            var photo = new AttachmentFactory(KnownFileTypeService.Instance, new FirstBytesThumbnails(), new CompressionService(), new MimeTypeService(), new FileSystem())
                .CreateAttachmentFrom(Request("photo.png", 1)).GetAttachment();
            // The .exe request fails, so no attachment comes back for it.
            Assert.Equal(AttachmentResponseStatus.Failure, factory.CreateAttachmentFrom(Request("tool.exe", 2)).Status);
            foreach (var attachment in new[] { scan, photo })
            {
                // The entry's id and tracking id are both set, as the unit of work expects for
                // attachments.
                attachment.entry_id = entry.id;
                attachment.EntryTrackingId = entry.TrackingId;
            }
            Assert.True(vault.Commit(scan, photo));

            var attachments = new AttachmentRepository(vault.Connection);
            var binaries = new BinaryRepository(vault.Connection);
            var stored = attachments.FindByEntryId(entry.id);
            // Attachments come back in index order, each with a MIME type from its extension.
            Assert.Equal(new[] { "scan.webp:image/webp", "photo.png:image/png" }, stored.Select(a => a.name + ":" + a.mime_type));
            Assert.True(stored[0].Thumbnail.IsNothing());
            // The photo's thumbnail is its first 8 bytes.
            Assert.Equal(photoBytes.Take(8), stored[1].Thumbnail.Value.data);
            Assert.Equal(scanBytes, binaries.FindByAttachmentId(stored[0].id).data);
            Assert.Equal(photoBytes, binaries.FindByAttachmentId(stored[1].id).data);
            // The Attachments scope finds the entry by an attachment's name.
            Assert.Equal(new[] { Resources.MyWebsite }, new EntryRepository(vault.Connection).FindByTerm("photo", SearchScope.Attachments).Select(e => e.name));

            // Renaming (ApplyAttachmentNameEdit) registers the entry with the attachment; twice in a row.
            foreach (var name in new[] { "front.webp", "back.webp" })
            {
                // Registered again on each pass. Only the second name remains after both commits.
                vault.Work.Register(entry, stored[0]);
                stored[0].name = name;
                Assert.True(vault.Work.Commit().Result);
            }
            Assert.Equal(new[] { "back.webp", "photo.png" }, attachments.FindByEntryId(entry.id).Select(a => a.name));

            // Deleting the large one frees enough pages for the commit's clean-up to compact the file.
            var before = vault.Context.FileSize();
            // Removing the 2 MiB attachment also removes its binary.
            vault.Work.RegisterDeleted(stored[0]);
            Assert.True(vault.Work.Commit().Result);
            Assert.Null(binaries.FindByAttachmentId(stored[0].id));
            Assert.Equal(new[] { "photo.png" }, attachments.FindByEntryId(entry.id).Select(a => a.name));
            // The commit itself compacted the file. No VACUUM ran here, and the file shrank by
            // more than 1,048,576 bytes.
            Assert.True(vault.Context.FileSize() < before - 1024 * 1024);
        }

        [Fact]
        public void ValueLevelEncryptionRoundTripsAndRefusesAWrongKey()
        {
            // As WindowsHelloService keeps the master password: a random challenge as salt, the
            // key from PBKDF2 over the Hello signature.
            using var folder = new TempFolder();
            // A connection opened directly with a fixed key string, independent of the vault.
            using var connection = new SQLiteConnection();
            connection.Open(folder.File("kcm.db"), "obfuscation key");
            connection.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS config(name TEXT PRIMARY KEY, value);");
            // sqlcipher_vle_random(64) stores 64 random bytes as the challenge.
            connection.ExecuteNonQuery("INSERT OR REPLACE INTO config (name, value) VALUES (?, sqlcipher_vle_random(?));", "challenge", 64);
            var salt = (byte[])connection.ExecuteScalar("SELECT value FROM config WHERE name = ?;", "challenge");
            var signature = RandomNumberGenerator.GetBytes(256);
            // The key is derived from the signature and the salt with PBKDF2-HMAC-SHA512, 10,000
            // iterations and a 64-byte output.
            const string kdf = "sqlcipher_vle_pbkdf2(?, ?, 'PBKDF2_HMAC_SHA512', 10000, 64)";
            // Parameters fill the placeholders in order: the plaintext, then the signature and the
            // salt for the KDF.
            connection.ExecuteNonQuery($"INSERT OR REPLACE INTO config (name, value) VALUES (?, sqlcipher_vle_encrypt(?, {kdf}));", "credential", Password, signature, salt);

            var stored = (byte[])connection.ExecuteScalar("SELECT value FROM config WHERE name = ?;", "credential");
            Assert.Equal(64, salt.Length);
            // The stored blob must not contain the plaintext.
            Assert.DoesNotContain(Password, Encoding.UTF8.GetString(stored));
            // Decrypting with the same signature and salt gives back the password. The name
            // parameter comes after the KDF's two.
            Assert.Equal(Password, connection.ExecuteScalar($"SELECT sqlcipher_vle_decrypt(value, {kdf}) FROM config WHERE name = ?;", signature, salt, "credential"));
            var wrong = RandomNumberGenerator.GetBytes(256);
            // Another signature with the same salt derives a different key, and decryption throws.
            Assert.Throws<SQLiteException>(() => connection.ExecuteScalar($"SELECT sqlcipher_vle_decrypt(value, {kdf}) FROM config WHERE name = ?;", wrong, salt, "credential"));
        }
    }
}
