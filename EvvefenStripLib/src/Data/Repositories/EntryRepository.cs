/*
 * Loads and stores entries in SQLite, mostly through one SELECT shape that joins each entry to its
 * entries_touched_at row and its category, with category columns aliased by a _category_ prefix.
 * Queries that also join attachments group by e.id, count attachment ids and are read with
 * EntryCategoryAttachmentCountMapper; the rest omit attachment_count and run without that mapper.
 * Save updates or inserts an entry and then upserts its touched_at row, while Delete removes
 * thumbnails, binaries and attachments before the entry itself. Overloads that take a transaction
 * pass it straight to ExecuteNonQuery.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories {
    public class EntryRepository : DataRepository<Entry>, IEntryRepository {

        /// <summary>
        /// Always uses a new SystemClock, so no other clock can be supplied through this
        /// constructor.
        /// </summary>
        public EntryRepository(ISQLiteConnection connection) : base(connection, new SystemClock()) {
        }

        public override IList<Entry> GetAll() {
            // Each entry appears once: the attachments join yields one row per attachment, GROUP
            // BY e.id folds them back, and count(a.id) skips the NULL a.id of entries without
            // attachments, giving 0. Example: an entry with three attachments produces three
            // joined rows and one result with attachment_count 3. Results are ordered by
            // updated_at, descending.
            string SQL = @"SELECT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                        et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                        c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at, count(a.id) as attachment_count
                        FROM entries e
                        LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                        LEFT OUTER JOIN categories c on e.category_id = c.id
                        LEFT OUTER JOIN attachments a on e.id = a.entry_id
                        GROUP BY e.id
                        ORDER BY e.updated_at DESC;";

            return ExecuteQuery(new EntryCategoryAttachmentCountMapper(), SQL);
        }

        public IList<Entry> GetRecentEntries() {

            // Only entries with a non-NULL, non-empty touched_at qualify; they are sorted by that
            // value in descending order and capped at 20 rows.
            string SQL = @"SELECT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                        et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                        c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at,
                        count(a.id) as attachment_count
                        FROM entries e
                        LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                        LEFT OUTER JOIN categories c on e.category_id = c.id
                        LEFT OUTER JOIN attachments a on e.id = a.entry_id
                        WHERE et.touched_at IS NOT NULL
                        AND et.touched_at != ''
                        GROUP BY e.id
                        ORDER BY et.touched_at DESC
                        LIMIT 20;";

            return ExecuteQuery(new EntryCategoryAttachmentCountMapper(), SQL);
        }

        public IList<Entry> GetFavorites() {
            // Filters on is_favorite equal to 1; with no ORDER BY, the query does not fix the
            // order of the returned favorites.
            string SQL = @"SELECT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                        et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                        c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at, count(a.id) as attachment_count
                        FROM entries e
                        LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                        LEFT OUTER JOIN categories c on e.category_id = c.id
                        LEFT OUTER JOIN attachments a on e.id = a.entry_id
                        WHERE is_favorite == 1
                        GROUP BY e.id;";

            return ExecuteQuery(new EntryCategoryAttachmentCountMapper(), SQL);
        }

        //Returns the last touched entry.
        public Entry GetLastTouched() {
            // Selects no attachment_count, so it runs without EntryCategoryAttachmentCountMapper
            // and HasAttachments is not set by this query; LIMIT 1 leaves at most one row for
            // Single.
            string SQL = @"SELECT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                        et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                        c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at
                        FROM entries e
                        LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                        LEFT OUTER JOIN categories c on e.category_id = c.id
                        WHERE et.touched_at IS NOT NULL
                        AND et.touched_at != ''
                        ORDER BY et.touched_at DESC LIMIT 1;";

            return Single(ExecuteQuery(SQL));
        }

        public override Entry FindById(string id) {

            // Same column set as GetLastTouched, without the attachments join; the id is bound as
            // the only parameter.
            string SQL = @"SELECT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                        et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                        c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at
                        FROM entries e
                        LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                        LEFT OUTER JOIN categories c on e.category_id = c.id
                        WHERE e.id = ?";

            return Single(ExecuteQuery(SQL, id));
        }

        public Entry FindByName(string name) {

            // nameof(name) evaluates to the literal text name, so the interpolation yields e.name
            // = ? and the value itself is bound, not spliced into the SQL.
            string SQL = $@"SELECT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                 et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                 c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at
                 FROM entries e
                 LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                 LEFT OUTER JOIN categories c on e.category_id = c.id
                 WHERE e.{nameof(name)} = ? LIMIT 1;";

            return Single(ExecuteQuery(SQL, name));
        }

        //Gets the entries based on the category id specified.
        public IList<Entry> FindByCategoryId(string categoryId) {

            // Entries in the given category, one row each through GROUP BY e.id, with attachment
            // counts; no ORDER BY is applied.
            string SQL = @"SELECT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                    et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                    c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at, count(a.id) as attachment_count
                    FROM entries e
                    LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                    LEFT OUTER JOIN categories c on e.category_id = c.id
                    LEFT OUTER JOIN attachments a on e.id = a.entry_id
                    WHERE category_id = ?
                    GROUP BY e.id;";

            return ExecuteQuery(new EntryCategoryAttachmentCountMapper(), SQL, categoryId);
        }

        public IList<Entry> FindByTerm(string term, SearchScope scope) {

            // count tracks how many LIKE clauses were appended, both to decide whether the next
            // one needs an OR and to size the parameter array.
            var count = 0;
            var where = new StringBuilder();
            // Wrapping the term in % on both sides lets LIKE match it anywhere in the value, e.g.
            // ab becomes %ab%.
            var valueTerm = "%" + term + "%";

            // Each scope flag is tested on its own, so a combined scope appends several clauses
            // joined by OR.
            if ((scope & SearchScope.Entries) == SearchScope.Entries) {
                where.Append(" e.name LIKE ? ");
                count++;
            }
            if ((scope & SearchScope.Attachments) == SearchScope.Attachments) {
                where.Append(" " + (count > 0 ? "OR" : string.Empty) + " a.name LIKE ? ");
                count++;
            }
            if ((scope & SearchScope.Fields) == SearchScope.Fields) {
                where.Append(" " + (count > 0 ? "OR" : string.Empty) + " f.value LIKE ? ");
                count++;
            }
            // Labels matches the name of the field's type, reached through the fields-to-types
            // join.
            if ((scope & SearchScope.Labels) == SearchScope.Labels) {
                where.Append(" " + (count > 0 ? "OR" : string.Empty) + " t.name LIKE ? ");
                count++;
            }
            // One copy of the wrapped term per placeholder. Example: scope Entries | Fields builds
            // e.name LIKE ? OR f.value LIKE ?, count is 2, and the array holds %ab% twice.
            var termsArray = System.Linq.Enumerable.Repeat(valueTerm, count).ToArray();

            // Joining both fields and attachments multiplies rows, so count(a.id) can exceed the
            // real attachment count (two fields and three attachments give 6); the mapper only
            // tests it for being above zero. Favorites sort first, then names compared
            // case-insensitively through UPPER.
            var SQL = string.Format(@"SELECT DISTINCT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                      et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                      c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at,
                      count(a.id) as attachment_count
                      FROM entries e
                      LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                      LEFT OUTER JOIN categories c on e.category_id = c.id
                      LEFT OUTER JOIN fields f on e.id = f.entry_id
                      LEFT OUTER JOIN types t on f.type_id = t.id
                      LEFT OUTER JOIN attachments a on e.id = a.entry_id
                      WHERE {0}
                      GROUP BY e.id
                      ORDER BY e.is_favorite DESC, UPPER(e.name) ASC", where);

            return ExecuteQuery(new EntryCategoryAttachmentCountMapper(), SQL, termsArray);
        }

        public IList<Entry> FindStandardEntriesByTerm(string term) {

            // A null or empty term returns an empty ObservableCollection without querying the
            // database.
            if (string.IsNullOrEmpty(term)) {
                return new System.Collections.ObjectModel.ObservableCollection<Entry>();
            }
            var valueTerm = $"%{term}%";

            // The INNER JOIN to fields means an entry with no fields is never returned, even if
            // its name matches; DISTINCT collapses the one-row-per-field duplicates. Only rows
            // with type 0 are searched, and the same wrapped term fills both placeholders.
            var SQL = @"SELECT DISTINCT e.id, e.category_id, e.name, e.image, e.updated_at, e.created_at, e.idx, e.type, e.is_favorite, e.is_template,
                        et.touched_at, c.id as _category_id, c.name as _category_name, c.image as _category_image,
                        c.idx as _category_idx, c.created_at as _category_created_at, c.updated_at as _category_updated_at
                        FROM entries e
                        LEFT OUTER JOIN entries_touched_at et on e.id = et.entry_id
                        LEFT OUTER JOIN categories c on e.category_id = c.id
                        INNER JOIN fields f on e.id = f.entry_id
                        WHERE e.type == 0 and (e.name LIKE ? OR f.value LIKE ?)
                        ORDER BY e.is_favorite DESC, UPPER(e.name) ASC";

            return ExecuteQuery(SQL, valueTerm, valueTerm);
        }

        public int GetEntryCountByCategoryId(string categoryId) {

            // Counts rows straight from entries, with no joins.
            string SQL = @"SELECT count(*)
                        FROM entries
                        WHERE category_id = ?";

            return GetInt32(ExecuteRawQuery(SQL, categoryId));
        }

        /// <summary>
        /// Hands the entry to the application's unit of work; it is written on the next commit.
        /// </summary>
        public void Register(Entry entry) {
            DefaultUnitOfWork.Instance.Register(entry);
        }

        public void Save(Entry entry) {
            // Passes a null transaction and no timestamps on to the full overload.
            Save(null, entry);
        }

        public void Delete(ISQLiteTransaction transaction, Entry entry) {
            Delete(transaction, entry, null);
        }

        public void Delete(ISQLiteTransaction transaction, Entry entry, CommitStats stats) {
            // A null entry is ignored and nothing is deleted.
            if (entry == null) {
                return;
            }

            // Thumbnails and binaries are found through a subquery on attachments by entry_id, so
            // they must be deleted while those attachment rows still exist; after the attachments
            // delete these subqueries would match nothing.
            var deleteThumbnailsSql = "delete from thumbnails where attachment_id in (select id from attachments where entry_id = ?)";

            var deleteBinariesSql = "delete from binaries where attachment_id in (select id from attachments where entry_id = ?)";

            var deleteAttachmentsSql = "delete from attachments where entry_id = ?;";

            ExecuteNonQuery(transaction, deleteThumbnailsSql, entry.id);
            ExecuteNonQuery(transaction, deleteBinariesSql, entry.id);

            var attachmentsDeleted = ExecuteNonQuery(transaction, deleteAttachmentsSql, entry.id); //need to do binaries first since it references attachment_id
            // The value ExecuteNonQuery returns for the attachments delete is added to the tally
            // only when stats is given.
            if (stats != null) {
                stats.AttachmentsDeleted += attachmentsDeleted;
            }

            // The entry row goes last, after the rows that refer to it.
            string SQL = "DELETE FROM entries WHERE id = ?";

            ExecuteNonQuery(transaction, SQL, entry.id);
        }

        public override DataMapper<Entry> GetDataMapper() {
            // The default mapper reads the joined category columns but not attachment_count.
            return new EntryCategoryMapper();
        }

        public override string GetTableName() {
            return "entries";
        }

        public void Save(ISQLiteTransaction transaction, Entry entry) {
            Save(transaction, entry, null, null);
        }

        public void Save(ISQLiteTransaction transaction, Entry entry, string createdAt, string updatedAt) {

            // A null entry writes nothing, not even a touched_at row.
            if (entry == null) {
                return;
            }

            // The update rewrites every column, created_at included, from the entry's current
            // values after UpdateAuditTimestamp has run.
            if (entry.Exists()) {
                var SQL = @"UPDATE entries SET category_id = ?, name = ?,
                            image = ?, updated_at = ?, created_at = ?,
                            idx = ?, type = ?, is_favorite = ?, is_template = ?
                            WHERE id = ?";
                entry.UpdateAuditTimestamp();
                ExecuteNonQuery(transaction, SQL, entry.category_id, entry.name, entry.image, entry.updated_at,
                    entry.created_at, entry.idx, entry.type, entry.is_favorite, entry.is_template, entry.id);
            }
            else {
                // The new id is assigned before the insert and before SaveEntryTouchedAt, which
                // keys its row on entry.id.
                entry.id = this.CreateUUID();

                var insert = @"INSERT INTO entries
                            (id, category_id, name, image, updated_at,
                            created_at, idx, type, is_favorite, is_template)
                            VALUES (?,?,?,?,?,?,?,?,?,?)";
                entry.SetAuditTimestamp();
                ExecuteNonQuery(transaction, insert, entry.id, entry.category_id, entry.name, entry.image, entry.updated_at,
                    entry.created_at, entry.idx, entry.type, entry.is_favorite, entry.is_template);
            }

            // Runs after both branches, so each save also upserts the entry's touched_at row.
            this.SaveEntryTouchedAt(transaction, entry);
        }

        public void SaveEntryTouchedAt(ISQLiteTransaction transaction, Entry entry) {
            // On a first insert only entry_id is written, so touched_at takes whatever the column
            // defaults to; when a row already exists, ON CONFLICT overwrites touched_at with
            // entry.touched_at, the parameter bound only in the update clause.
            ExecuteNonQuery(transaction, "insert into entries_touched_at(entry_id) values (?) on conflict (entry_id) do update set touched_at = ?;", entry.id, entry.touched_at);
        }
    }
}
