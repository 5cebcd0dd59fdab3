/*
 * Checks an encrypted SQLite database and repairs broken references in place. Run works inside
 * session tracking and a single transaction. It first runs SQLite's integrity_check and
 * SQLCipher's cipher_integrity_check, and stops if either reports a problem. Otherwise it moves
 * orphaned entries, fields and attachments under a placeholder category and entry, gives untyped
 * fields a placeholder type, normalises boolean columns, wraps orphaned binaries in new
 * attachments, deletes dangling thumbnails, renumbers idx values and runs the schema's audit
 * cleanup commands. The public counters and flags record what was found, and ProblemsIdentified
 * reports whether any of them is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Model
{
    public class IntegrityCheck
    {
        /// <summary>
        /// Shared name for the placeholder category and the placeholder field type; both lookups
        /// reuse an existing row with this name before creating another.
        /// </summary>
        public static readonly string ElementName = Resources.Recovered;
        /// <summary>
        /// Name of the single placeholder entry that collects orphaned fields, attachments and
        /// binaries.
        /// </summary>
        public static readonly string EntryName = Resources.RecoveredData;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly CategoryRepository categoryRepository;
        private readonly EntryRepository entryRepository;
        private readonly FieldRepository fieldRepository;
        private readonly FieldTypeRepository fieldTypeRepository;
        private readonly AttachmentRepository attachmentRepository;
        private readonly BinaryRepository binaryRepository;
        private readonly ThumbnailRepository thumbnailRepository;
        private readonly ISQLiteConnection connection;

        /// <summary>
        /// Run sets these values. BadFieldIndexCount, BadAttachmentIndexCount and
        /// CleanupAuditFieldsCount are added to rather than assigned, so a second Run on the same
        /// instance accumulates them. The other counters are either overwritten or, when their step
        /// is skipped, left at their earlier values.
        /// </summary>
        public int BadFieldIndexCount { get; set; } = 0;
        public int BadCategoryCount { get; set; } = 0;
        public int BadEntryCount { get; set; } = 0;
        public int BadTypeCount { get; set; } = 0;
        public int BadFavoriteCount { get; set; } = 0;
        public int BadAttachmentIndexCount { get; set; } = 0;
        public int OrphanedAttachments { get; set; } = 0;
        public int OrphanedBinaries { get; set; } = 0;
        public int OrphanedThumbnails { get; set; } = 0;
        public int DeletedEntryTouchedAtCount { get; set; } = 0;
        /// <summary>
        /// Set when integrity_check returns any row other than ok or throws; it is also set when
        /// the cipher check query throws.
        /// </summary>
        public bool IntegrityCheckError { get; set; } = false;
        /// <summary>
        /// Set when cipher_integrity_check returns any row at all.
        /// </summary>
        public bool CipherIntegrityCheckError { get; set; } = false;
        public int CleanupAuditFieldsCount { get; set; } = 0;

        protected ISQLCipherContext Context { get; set; }

        /// <summary>
        /// Every repository gets the context's connection, so their lookups and saves act on the
        /// same database that Run checks.
        /// </summary>
        public IntegrityCheck(ISQLCipherContext context)
        {
            Context = context;

            connection = context.DatabaseConnection;

            entryRepository = new EntryRepository(connection);
            fieldRepository = new FieldRepository(connection, true);
            categoryRepository = new CategoryRepository(connection);
            fieldTypeRepository = new FieldTypeRepository(connection);
            attachmentRepository = new AttachmentRepository(connection);
            binaryRepository = new BinaryRepository(connection);
            thumbnailRepository = new ThumbnailRepository(connection);
        }

        /// <summary>
        /// Looks up the placeholder category by name and creates and saves it in the given
        /// transaction only when absent, so repeated calls reuse one row.
        /// </summary>
        private Category GetUnfiledCategory(ISQLiteTransaction transaction)
        {
            var category = categoryRepository.FindByName(ElementName);
            if (category == null)
            {
                category = new Category { name = ElementName };
                categoryRepository.Save(transaction, category);
            }

            return category;
        }

        /// <summary>
        /// Same find-or-create pattern for the placeholder entry. Creating the entry may also
        /// create the placeholder category, whose id becomes the entry's category_id.
        /// </summary>
        private Entry GetOrphanedFieldsEntry(ISQLiteTransaction transaction)
        {
            var entry = entryRepository.FindByName(EntryName);
            if (entry == null)
            {
                entry = new Entry
                {
                    category_id = GetUnfiledCategory(transaction).id,
                    name = EntryName,
                    image = "icon_shield.png",
                    IsNote = false
                };

                entryRepository.Save(transaction, entry);
            }

            return entry;
        }

        /// <summary>
        /// Find-or-create for the placeholder field type, created in field mode.
        /// </summary>
        private FieldType GetUnknownFieldType(ISQLiteTransaction transaction)
        {
            var type = fieldTypeRepository.FindByName(ElementName);
            if (type == null)
            {
                type = new FieldType { name = ElementName, mode = FieldType.Modes.Field };
                fieldTypeRepository.Save(transaction, type);
            }

            return type;
        }

        /// <summary>
        /// All work runs under session tracking with a sync lock requested and the sync trigger
        /// monitor disabled. The tracked action always returns true, and exceptions in the repair
        /// stage are logged, not rethrown.
        /// </summary>
        public void Run()
        {
            Context.PerformWithSessionTracking(() =>
            {
                connection.PerformInTransaction(transaction =>
                {
                    System.Data.Common.DbDataReader resultsReader;

                    try
                    {
                        // A healthy database gives a single ok row; otherwise there is one row per
                        // problem. Each non-ok row is logged and sets the error flag, and reading
                        // stops at the first ok row.
                        resultsReader = connection.ExecuteQuery("PRAGMA integrity_check;" );
                        if (resultsReader != null)
                        {
                            while (resultsReader.Read())
                            {
                                string result = resultsReader.GetString(0);
                                // The comparison is ordinal after lowercasing, so both "OK" and
                                // "ok" count as healthy.
                                if (0 == string.CompareOrdinal(result.ToLower(), "ok"))
                                {
                                    logger.Info("PRAGMA integrity_check found no issues.");
                                    break;
                                }

                                logger.Error("PRAGMA integrity_check result:" + result);
                                IntegrityCheckError = true;
                            }

                            resultsReader.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "PRAGMA integrity_check failure");
                        IntegrityCheckError = true;
                    }

                    try
                    {
                        // Unlike integrity_check, any row from cipher_integrity_check means a
                        // problem, so reading the first row decides the case. A null reader or an
                        // empty result is logged as no issues.
                        resultsReader = connection.ExecuteQuery("PRAGMA cipher_integrity_check;");
                        if (resultsReader != null && resultsReader.Read())
                        {
                            do
                            {
                                string result = resultsReader.GetString(0);
                                logger.Error("PRAGMA cipher_integrity_check result:" + result);
                                CipherIntegrityCheckError = true;
                            }
                            while (resultsReader.Read());

                            resultsReader.Close();
                        }
                        else
                        {
                            logger.Info("PRAGMA cipher_integrity_check found no issues.");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "PRAGMA cipher_integrity_check failure");
                        IntegrityCheckError = true;
                    }

                    try
                    {
                        // If we can't even run SQLCipher's integrity checks then trying
                        // to do simple UPDATE and DELETE commands on the database is likely to fail
                        // with a SQLITE_CORRUPT exception and kill off the final commit (even with State.Partial) so
                        // we're better to prevent trying to carry out any more commands in this sequence and
                        // just allow things to finish cleanly. This is also more appropriate as the corruption
                        // is a cipher specific error so the user will need to handle that first before further
                        // modifications can be made to their database.
                        if (IntegrityCheckError || CipherIntegrityCheckError)
                            return;

                        // Entries whose category is null or missing are moved to the placeholder
                        // category. The count is taken first, so the placeholder is created only
                        // when needed.
                        var sqlStatement =
                            "SELECT count(*) FROM entries WHERE category_id NOT IN (SELECT id FROM categories) or category_id is null;";
                        BadCategoryCount =
                            Convert.ToInt32(connection.ExecuteScalar(
                                sqlStatement));
                        if (BadCategoryCount > 0)
                        {

                            var category = GetUnfiledCategory(transaction);
                            sqlStatement =
                                "UPDATE entries SET category_id = ? WHERE category_id NOT IN (SELECT id FROM categories) or category_id is null;";
                            connection.ExecuteNonQuery(transaction,
                                sqlStatement,
                                category.id);
                        }


                        // Fields with a null or missing entry are moved to the placeholder entry
                        // in the same way.
                        sqlStatement =
                            "SELECT count(*) FROM fields WHERE entry_id NOT IN (SELECT id FROM entries) or entry_id is null;";
                        BadEntryCount =
                            Convert.ToInt32(connection.ExecuteScalar(
                                sqlStatement));
                        if (BadEntryCount > 0)
                        {


                            var entry = GetOrphanedFieldsEntry(transaction);
                            sqlStatement =
                                "UPDATE fields SET entry_id = ? WHERE entry_id NOT IN (SELECT id FROM entries) or entry_id is null;";
                            connection.ExecuteNonQuery(transaction,
                                sqlStatement,
                                entry.id);
                        }


                        // Only fields belonging to entries of type 0 are checked for a null or
                        // unknown type_id, and those fields get the placeholder type.
                        sqlStatement =
                            "SELECT count(*) FROM fields WHERE entry_id IN (SELECT id FROM entries WHERE type = 0) AND (type_id NOT IN (SELECT id FROM types) or type_id is null);";
                        BadTypeCount =
                            Convert.ToInt32(connection.ExecuteScalar(
                                sqlStatement));
                        if (BadTypeCount > 0)
                        {


                            var type = GetUnknownFieldType(transaction);
                            sqlStatement =
                                "UPDATE fields SET type_id = ? WHERE entry_id IN (SELECT id FROM entries WHERE type = 0) AND (type_id NOT IN (SELECT id FROM types) or type_id is null);";
                            connection.ExecuteNonQuery(transaction, sqlStatement, type.id);
                        }

                        // Null is_favorite values become 0, and the number of rows changed is kept
                        // as BadFavoriteCount.
                        sqlStatement =
                            string.Format("UPDATE entries SET {0} = 0 WHERE {0} IS NULL;", "is_favorite");
                        BadFavoriteCount =
                            connection.ExecuteNonQuery(transaction, sqlStatement);

                        // is_masked values stored as the strings 'False' and 'True' are rewritten
                        // as 0 and 1; these two updates are not counted.
                        sqlStatement =
                            string.Format("UPDATE types SET {0} = 0 WHERE {0} = 'False';", "is_masked");
                        connection.ExecuteNonQuery(transaction, sqlStatement);

                        sqlStatement =
                            string.Format("UPDATE types SET {0} = 1 WHERE {0} = 'True';", "is_masked");
                        connection.ExecuteNonQuery(transaction, sqlStatement);

                        // Attachments with a null or missing entry are moved to the placeholder
                        // entry, and the number of updated rows becomes OrphanedAttachments.
                        sqlStatement =
                            "SELECT count(*) FROM attachments WHERE entry_id NOT IN (SELECT id FROM entries) or entry_id is null;";
                        var badAttachmentCount = Convert.ToInt32(connection.ExecuteScalar(
                            sqlStatement));
                        if (badAttachmentCount > 0)
                        {

                            var entry = GetOrphanedFieldsEntry(transaction);
                            sqlStatement =
                                "UPDATE attachments SET entry_id = ? WHERE entry_id NOT IN (SELECT id FROM entries) or entry_id is null; ";
                            OrphanedAttachments = connection.ExecuteNonQuery(transaction, sqlStatement,
                                entry.id);
                        }

                        // Each binary returned here gets a new attachment under the placeholder
                        // entry, with a GUID as its name, its data length as size and a generic
                        // MIME type.
                        var orphanedBinaries = binaryRepository.FindOrphanedBinaries();
                        if (orphanedBinaries.Count > 0)
                        {

                            var entry = GetOrphanedFieldsEntry(transaction);
                            foreach (var orphan in orphanedBinaries)
                            {
                                var attachment = new Attachment
                                {
                                    entry_id = entry.id,
                                    name = Guid.NewGuid().ToString(),
                                    size = orphan.data.Length,
                                    mime_type = "application/octet-stream",
                                    attachment_type = AttachmentType.Image
                                };

                                // A binary that still names an attachment id keeps its own row.
                                // The new attachment is saved first because the updates that
                                // follow use its id. Then any thumbnail tied to the old attachment
                                // id, and the binary itself, are repointed to the new attachment.
                                if (!string.IsNullOrEmpty(orphan.attachment_id))
                                {
                                    var maybeThumbnail =
                                        thumbnailRepository.FindByAttachmentId(orphan.attachment_id);
                                    attachmentRepository.Save(transaction, attachment);

                                    if (maybeThumbnail.HasValue())
                                        thumbnailRepository.ExecuteNonQuery(transaction,
                                            "UPDATE thumbnails SET attachment_id = ? WHERE id = ?;",
                                            attachment.id, maybeThumbnail.Value.id);

                                    binaryRepository.ExecuteNonQuery(transaction,
                                        "UPDATE binaries SET attachment_id = ? WHERE id = ?;",
                                        attachment.id, orphan.id);
                                }
                                else
                                {
                                    // Without an attachment id, the binary is set on the new
                                    // attachment object and saved along with it.
                                    attachment.Binary = orphan;
                                    attachmentRepository.Save(transaction, attachment);
                                }
                            }

                            OrphanedBinaries = orphanedBinaries.Count;
                        }

                        // This delete runs after the attachment repairs, so thumbnails that were
                        // just repointed survive. Any thumbnail still without a valid attachment
                        // is deleted and counted.
                        OrphanedThumbnails = thumbnailRepository.ExecuteNonQuery(transaction,
                            "DELETE FROM thumbnails WHERE attachment_id IS NULL or attachment_id NOT IN (SELECT id FROM attachments);");

                        // Changed rows are collected across all entries and saved in two batches
                        // after the loop.
                        var allFieldsToSave = new List<Field>();
                        var allAttachmentsToSave = new List<Attachment>();
                        var entries = entryRepository.GetAll();
                        foreach (var entry in entries)
                        {
                            var entryFields = fieldRepository.FindByEntryId(entry.id);
                            for (var i = 0; i < entryFields.Count; ++i)
                            {
                                var entryField = entryFields[i];
                                // idx must equal the item's position in the list returned for its
                                // entry. For stored idx values 0, 2, 5, the last two become 1 and
                                // 2, and the count rises by 2.
                                if (entryField.idx != i)
                                {
                                    entryField.idx = i;
                                    allFieldsToSave.Add(entryField);
                                    BadFieldIndexCount++;
                                }
                            }

                            var entryAttachments = attachmentRepository.FindByEntryId(entry.id);
                            for (var i = 0; i < entryAttachments.Count; ++i)
                            {
                                var entryAttachment = entryAttachments[i];
                                // Attachments are renumbered by the same rule and counted
                                // separately.
                                if (entryAttachment.idx != i)
                                {
                                    entryAttachment.idx = i;
                                    allAttachmentsToSave.Add(entryAttachment);
                                    BadAttachmentIndexCount++;
                                }
                            }
                        }

                        fieldRepository.Save(transaction, allFieldsToSave);
                        attachmentRepository.Save(transaction, allAttachmentsToSave);

                        // Rows with a null touched_at are deleted, and the number deleted is
                        // recorded.
                        sqlStatement = "DELETE FROM entries_touched_at WHERE touched_at IS NULL;";
                        DeletedEntryTouchedAtCount =
                            Convert.ToInt32(connection.ExecuteNonQuery(transaction, sqlStatement));

                        // Each schema cleanup command runs in the transaction, and its affected
                        // row count is added to CleanupAuditFieldsCount.
                        foreach (var schemaCleanupCommand in ApplicationSchemaManager
                                     .Schema30AuditFieldCleanupCommands)
                            CleanupAuditFieldsCount +=
                                connection.ExecuteNonQuery(transaction, schemaCleanupCommand);
                    }
                    catch (Exception e)
                    {
                        // A failure here is only logged; counters set before the failure keep
                        // their values.
                        logger.Error(e, "Error during integrity check");
                    }
                });

                return true;
            }, new SessionTrackingOptions { DisableSyncTriggerMonitor = true, RequestSyncLock = true });
        }

        /// <summary>
        /// True when any counter is above zero or either check flag is set; on a fresh instance it
        /// returns false.
        /// </summary>
        public bool ProblemsIdentified()
        {
            return BadCategoryCount > 0
                   || BadEntryCount > 0
                   || BadTypeCount > 0
                   || BadFieldIndexCount > 0
                   || BadFavoriteCount > 0
                   || BadAttachmentIndexCount > 0
                   || OrphanedAttachments > 0
                   || OrphanedBinaries > 0
                   || OrphanedThumbnails > 0
                   || DeletedEntryTouchedAtCount > 0
                   || IntegrityCheckError
                   || CipherIntegrityCheckError
                   || CleanupAuditFieldsCount > 0;
        }
    }
}
