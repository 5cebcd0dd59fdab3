/*
 * Imports signed, encrypted shared-entry message files into the local encrypted database and
 * returns the CSNs that session tracking recorded along the way. For each downloaded message,
 * Process verifies the signature over the encapsulated session key and decapsulates that key with
 * the receiver's ML-KEM private key. It then opens the message file and a blank stage database
 * with the key and applies the message's tombstone deletes locally. Next it copies matching local
 * rows into the stage, diffs the message against the stage into a changeset file, applies that to
 * the local database and logs one received MessageLog per entry. After all messages, each entry's
 * category and favorite flag are restored or assigned, and the finally block deletes the server
 * message of every attempted message and the file of every message that got through the apply
 * step.
 */
using LumenWorks.Framework.IO.Csv;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop
{
    /// <summary>
    /// Per-run state lives only in locals of Process, and the steps are virtual methods, so each
    /// stage can be overridden on its own.
    /// </summary>
    public class DownloadMessageFileProcessor : IDownloadMessageFileProcessor
    {
        // ReSharper disable once InconsistentNaming
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationContext applicationContext;
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Local database that receives the import; Process passes this field as the dbContext
        /// argument to every helper that takes one.
        /// </summary>
        private readonly ISQLCipherContext dbContext;
        private readonly IMessageService messageService;
        private readonly IPersistantDataRepository<MessageLog> messageLogRepository;
        private readonly IMLCryptService cryptService;
        private readonly ISignatureService signatureService;

        /// <summary>
        /// Lookup key for the category that new entries go into; CorrectEntryMetadataAssociation
        /// reuses a category with this name if one exists, otherwise it creates one with the icon
        /// below.
        /// </summary>
        public const string CategoryNameOfSharedEntries = "Shared Entries";
        private const string CategoryIconOfSharedEntries = "icon_computer_networkfolder.png";

        public DownloadMessageFileProcessor(IApplicationContext applicationContext, IFileSystem fileSystem, ISQLCipherContext dbContext, 
            IMessageService messageService, IPersistantDataRepository<MessageLog> messageLogRepository, IMLCryptService cryptService, ISignatureService signatureService)
        {
            this.applicationContext = applicationContext;
            this.fileSystem = fileSystem;
            this.dbContext = dbContext;
            this.messageService = messageService;
            this.messageLogRepository = messageLogRepository;
            this.cryptService = cryptService;
            this.signatureService = signatureService;
        }

        /// <summary>
        /// Pre-import snapshot of an entry's local category and favorite flag, taken before any
        /// changeset overwrites them; an empty CategoryId means no usable local category, and the
        /// final correction then falls back to the shared category.
        /// </summary>
        public class EntryInfo
        {
            public string CategoryId { get; set; }
            public long IsFavorite {  get; set; }
        }

        /// <summary>
        /// Returns Failure only when the incoming response failed or code outside the per-message
        /// loop throws; a failing message is logged and skipped, so Success can carry CSNs from a
        /// partially imported batch. The per-message order matters because each step edits the
        /// message file or the stage that the next step reads.
        /// </summary>
        public Response<IList<long>> Process(User user, Response<List<DownloadMessageFile>> responseMessages, KeyPair receiver, SessionTrackingOptions options = null, Action<SharedEntryDetails> completionCallback = null)
        {
            var sharedEntryDetails = new SharedEntryDetails();
            var csnsGenerated = new List<long>();
            var cleanupFiles = new List<string>();
            var cleanupMessages = new List<long>();
            // May hold the same id more than once when an entry arrives in several messages; the
            // final correction then updates it once per occurrence, with identical values each
            // time.
            var allEntryIdsFromAllMessages = new List<string>();
            // Filled only the first time an entry is staged in this batch, so a later message
            // cannot replace the pre-import state with values an earlier message already wrote.
            var entryIdToExistingLocalEntryInfo = new Dictionary<string, EntryInfo>();

            try
            {
                // A failed download is passed straight through; the cleanup lists are still empty,
                // so the finally block deletes nothing.
                if (responseMessages.Status != ResponseStatus.Success)
                    return Response<IList<long>>.Failure(responseMessages.Error);

                var messageFiles = responseMessages.Value;

                foreach (var messageFile in messageFiles)
                {
                    try
                    {
                        // Recorded before any check, so the server message is deleted in the
                        // finally block even when this message is rejected below or throws later.
                        cleanupMessages.Add(messageFile.MaxCSN);

                        // Verify authenticity of message
                        var verifyResponse = this.signatureService.Verify(messageFile.EncryptedSessionKey, messageFile.Signature, messageFile.PublicKey);
                        // A service failure and a non-matching signature are treated alike: the
                        // server message is deleted and the file is never opened.
                        if (verifyResponse.Status == ResponseStatus.Failure)
                        {
                            logger.Error("An error occurred attempting to verify signature");
                            this.messageService.DeleteMessage(messageFile.MaxCSN);
                            continue;
                        }

                        if (!verifyResponse.Value)
                        {
                            this.messageService.DeleteMessage(messageFile.MaxCSN);
                            logger.Error($"Signature verification failed for max CSN {messageFile.MaxCSN}, message deleted.");
                            continue;
                        }

                        // Decapsulate session key
                        var decapsulationResponse = this.cryptService.Decapsulate(messageFile.EncryptedSessionKey, receiver.GetMlKemPrivateKey());
                        // Without the session key the message file cannot be opened, so the
                        // message is dropped here.
                        if (decapsulationResponse.Status == ResponseStatus.Failure)
                        {
                            this.messageService.DeleteMessage(messageFile.MaxCSN);
                            logger.Error("Failure to decapsulate session key");
                            continue;
                        }

                        // These bytes key the message file, the blank stage file and the changeset
                        // file alike, which is what lets them be attached to one another.
                        var sessionKeyBytes = decapsulationResponse.Value;
                        // Opening also migrates the message file to the application schema, so its
                        // tables match the local ones before they are read, staged or diffed.
                        var messageContext = OpenSQLCipherContextWithApplicationSchema(messageFile.FilenamePath, sessionKeyBytes);

                        LogStatsFromMessageFile(messageContext);

                        // The stage must already be a keyed database with the application schema
                        // for the later ATTACH with the session key to work, which opening and
                        // closing it with the same helper achieves.
                        var stripTempBlankDatabaseFile = this.fileSystem.GetTempFileName();
                        // This is a workaround instead of calling `File.Create` and keeping the stream open.
                        // ( reference https://stackoverflow.com/questions/69168998/sqlite-database-file-unable-to-open-database-file )
                        OpenSQLCipherContextWithApplicationSchema(stripTempBlankDatabaseFile, sessionKeyBytes).Close();

                        // Ids are read now, before the tombstone and staging steps edit the
                        // message file.
                        var entries = GetEntryIdsFromMessageDatabase(messageContext);
                        var attachments = GetAttachmentIdsFromMessageDatabase(messageContext);
                        
                        allEntryIdsFromAllMessages.AddRange(entries);

                        // if there is a single entry in the file, save the ID for reporting.
                        if(entries.Count == 1)
                        {
                            // With several messages the last single-entry message wins; a message
                            // with several entries leaves any earlier value in place.
                            sharedEntryDetails.SharedEntryId = entries[0];
                        }

                        // clean up tombstone deletes
                        Maybe<long> maybeTombstoneCsn = CleanUpDataLocallyFromMessageFileTombstoneDeletes(this.dbContext, messageFile, sessionKeyBytes);
                        if (maybeTombstoneCsn.HasValue())
                        {
                            csnsGenerated.Add(maybeTombstoneCsn.Value);
                        }

                        // Stage existing local content
                        StageDataFromLocalToTempDatabase(this.dbContext, stripTempBlankDatabaseFile, messageFile, sessionKeyBytes, entries, attachments, entryIdToExistingLocalEntryInfo);

                        // GenerateDiff closes messageContext, so that context must not be used
                        // after this call.
                        string tempChangesetPath = this.GenerateDiff(messageContext, stripTempBlankDatabaseFile, sessionKeyBytes);

                        // A failed apply is logged inside the call and yields no CSN instead of
                        // throwing, so processing still goes on to write the message log.
                        var maybeCsnFromChangeset = ApplyChangesetToLocalDatabase(this.dbContext, tempChangesetPath, sessionKeyBytes);
                        if (maybeCsnFromChangeset.HasValue())
                        {
                            csnsGenerated.Add(maybeCsnFromChangeset.Value);
                        }
                        this.fileSystem.DeleteFile(tempChangesetPath);
                        this.fileSystem.DeleteFile(stripTempBlankDatabaseFile);

                        // Only messages that reached this point have their downloaded file deleted
                        // in the finally block.
                        cleanupFiles.Add(messageFile.FilenamePath);

                        // Log rows are written under session tracking so they get their own CSN,
                        // which is added to the result when the tracked action succeeds and yields
                        // a value.
                        var messageResponse = this.dbContext.PerformWithSessionTracking(() =>
                        {
                            foreach (var entryId in entries)
                            {
                                // One Received log per entry, attributed to the sender's FromId.
                                var messageLog = MessageLog.Create(this.applicationContext, entryId, messageFile.FromId, MessageType.Received);
                                this.messageLogRepository.Save(messageLog);
                            }

                            return true;
                        }, options);

                        if (messageResponse != null && messageResponse.Status == ResponseStatus.Success && messageResponse.Value.HasValue())
                            csnsGenerated.Add(messageResponse.Value.Value);
                    }
                    catch(Exception e)
                    {
                        // Catching here keeps one bad message from stopping the batch; its server
                        // message is still deleted in finally because its MaxCSN was recorded
                        // first.
                        logger.Error(e, $"Failure processing message CSN {messageFile.MaxCSN} from {messageFile.FromId}");
                    }
                }

                // for all the entries in all the messages,
                // if an entry already existed locally prior to message processing, then ensure its category & favorite state after message processing matches what existed prior to message processing
                // if the entry didn't exist locally prior to message processing, ensure that the entry's category is "shared entries" and set favorite state to 0.
                var maybeCsnFromUpdateEntryMetadataAssociation = CorrectEntryMetadataAssociation(this.dbContext, allEntryIdsFromAllMessages, entryIdToExistingLocalEntryInfo);
                // Runs once for the whole batch, after every changeset has been applied, so it
                // sees the values the senders wrote and replaces them.
                if (maybeCsnFromUpdateEntryMetadataAssociation != null && maybeCsnFromUpdateEntryMetadataAssociation.HasValue())
                {
                    csnsGenerated.Add(maybeCsnFromUpdateEntryMetadataAssociation.Value);
                }

                if (sharedEntryDetails != null && entryIdToExistingLocalEntryInfo != null)
                {
                    // Counts distinct entry ids recorded during staging across all messages, not
                    // the sum per message: messages with entries {A,B} and {B,C} give 3.
                    sharedEntryDetails.TotalEntriesReceived = entryIdToExistingLocalEntryInfo.Count;
                }                
                // The callback runs before the finally block, so downloaded files that are due for
                // deletion still exist while it runs.
                completionCallback?.Invoke(sharedEntryDetails);
                logger.Info($"Processed {messageFiles.Count} messages successfully");

                return Response<IList<long>>.Success(csnsGenerated);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failure during message processing");

                // Returned only after the finally block has run its deletions; callers get just
                // the exception message.
                return Response<IList<long>>.Failure(e.Message);
            }
            finally
            {
                // Each deletion has its own try, so one failure does not stop the rest and nothing
                // thrown here can replace the method's return value.
                foreach (var file in cleanupFiles)
                {
                    try
                    {
                        fileSystem.DeleteFile(file);
                        logger.Debug("Deleted file " + file);
                    }
                    catch(Exception e)
                    {
                        logger.Error(e, "Failed to delete file " + file);
                    }
                }

                foreach (var csn in cleanupMessages)
                {
                    try
                    {
                        this.messageService.DeleteMessage(csn);
                        logger.Debug($"Deleted message {csn}");
                    }catch(Exception e)
                    {
                        logger.Error(e, $"Failure to delete message {csn}");
                    }
                }
            }
        }

        /// <summary>
        /// Diagnostics only: counts rows per table in the message file; any error is logged and
        /// ignored so it cannot abort an import.
        /// </summary>
        public void LogStatsFromMessageFile(ISQLCipherContext messageFileContext)
        {
            try
            {
                var numEntries = messageFileContext.QueryScalar<long>("select count(*) from entries;");
                var numFields = messageFileContext.QueryScalar<long>("select count(*) from fields;");
                var numTypes = messageFileContext.QueryScalar<long>("select count(*) from types;");
                var numAttachments = messageFileContext.QueryScalar<long>("select count(*) from attachments;");
                var numThumbnails = messageFileContext.QueryScalar<long>("select count(*) from thumbnails;");
                var numBinaries = messageFileContext.QueryScalar<long>("select count(*) from binaries;");
                logger.Debug($"Shared message contains: {numEntries} entries, {numFields} fields, {numTypes} types, {numAttachments} attachments, {numThumbnails} thumbnails, {numBinaries} binaries");
            }
            catch (Exception e)
            {
                logger.Error(e, "Error logging stats from message file");
            }
        }

        /// <summary>
        /// Attaches the message file to the local database under the transfer alias and runs every
        /// statement under session tracking; the returned Maybe is whatever tracking captured.
        /// First it drops local tombstones for rows the message sends again, so those rows are no
        /// longer treated as deleted. Then it deletes local rows that the message marks deleted,
        /// and finally it strips the message's tombstones and any types already known locally from
        /// the message file itself.
        /// </summary>
        public virtual Maybe<long> CleanUpDataLocallyFromMessageFileTombstoneDeletes(ISQLCipherContext dbContext, DownloadMessageFile messageFile, byte[] sessionKeyBytes)
        {
            // Same key conversion used for every ATTACH in this class, so each file opens with the
            // session key.
            var syncKey = SyncKey.GetBlobLiteralKey(sessionKeyBytes);
            var transferAlias = DatabaseAlias.Transfer;
            
            dbContext.ExecuteNonQuery(
                $@"ATTACH DATABASE ? AS {transferAlias} KEY ?;",
                messageFile.FilenamePath,
                syncKey);

            // Stopped in the finally block below, so a failing statement still ends tracking
            // before the exception reaches Process, which then skips this message.
            dbContext.StartSessionTracking();

            Maybe<long> tombstoneDeleteCsn;
            try
            {
                // remove existing tombstone deletes involving the entries, categories, types, fields, attachments, binaries and thumbnails from the message
                dbContext.ExecuteNonQuery($@"DELETE FROM tombstone_deletes WHERE table_name = 'fields' AND id IN ( SELECT id FROM {transferAlias}.fields );");
                dbContext.ExecuteNonQuery($@"DELETE FROM tombstone_deletes WHERE table_name = 'types' AND id IN ( SELECT id FROM {transferAlias}.types );");
                dbContext.ExecuteNonQuery($@"DELETE FROM tombstone_deletes WHERE table_name = 'entries' AND id IN ( SELECT id FROM {transferAlias}.entries );");
                dbContext.ExecuteNonQuery($@"DELETE FROM tombstone_deletes WHERE table_name = 'attachments' AND id IN ( SELECT id FROM {transferAlias}.attachments );");
                dbContext.ExecuteNonQuery($@"DELETE FROM tombstone_deletes WHERE table_name = 'binaries' AND id IN ( SELECT id FROM {transferAlias}.binaries );");
                dbContext.ExecuteNonQuery($@"DELETE FROM tombstone_deletes WHERE table_name = 'thumbnails' AND id IN ( SELECT id FROM {transferAlias}.thumbnails );");

                // Apply the tombstone deletes included in the message to the local db
                dbContext.ExecuteNonQuery($@"DELETE FROM fields WHERE id IN (SELECT id FROM {transferAlias}.tombstone_deletes WHERE table_name = 'fields');");
                // Only fields, entries and attachments are removed outright; tombstones for types
                // are not applied locally.
                dbContext.ExecuteNonQuery($@"DELETE FROM entries WHERE id IN (SELECT id FROM {transferAlias}.tombstone_deletes WHERE table_name = 'entries');");
                dbContext.ExecuteNonQuery($@"DELETE FROM attachments WHERE id IN (SELECT id FROM {transferAlias}.tombstone_deletes WHERE table_name = 'attachments');");
                // delete binaries and thumbnails if they are no longer referred to by an attachment
                dbContext.ExecuteNonQuery($@"DELETE FROM binaries WHERE id IN (SELECT id FROM {transferAlias}.tombstone_deletes WHERE table_name = 'binaries') AND id NOT IN (SELECT attachment_id FROM attachments);");
                // Binaries and thumbnails survive a tombstone while any remaining attachment still
                // names them as attachment_id; these run after the attachment delete, so
                // attachments removed just above no longer protect them.
                dbContext.ExecuteNonQuery($@"DELETE FROM thumbnails WHERE id IN (SELECT id FROM {transferAlias}.tombstone_deletes WHERE table_name = 'thumbnails') AND id NOT IN (SELECT attachment_id FROM attachments);");

                // delete the tombstone deletes from the message db so that they don't
                // end up in the csn and thus picked up by other peers.
                dbContext.ExecuteNonQuery($@"DELETE FROM {transferAlias}.tombstone_deletes;");

                // remove from the message's types table any types already known locally
                dbContext.ExecuteNonQuery($@"DELETE FROM {transferAlias}.types WHERE id IN (SELECT id FROM types);");
            }
            finally
            {
                tombstoneDeleteCsn = dbContext.StopSessionTracking();

                // Frees the transfer alias, which staging reuses next for a different file, the
                // blank stage.
                dbContext.DetachDatabase(transferAlias);
            }

            return tombstoneDeleteCsn;
        }

        /// <summary>
        /// Entries from a pre-existing local row get their recorded category and favorite back;
        /// entries staged without a local row (empty CategoryId, favorite 0) and entries never
        /// staged go to the shared category with favorite 0. For example, local entry A with
        /// category c1 and favorite 1 is set back to c1 and 1, and new entry B gets the shared
        /// category id and 0. Returns Nothing without touching the database when the list is null
        /// or empty.
        /// </summary>
        public virtual Maybe<long> CorrectEntryMetadataAssociation(ISQLCipherContext dbContext, IList<string> allEntryIdsFromAllMessages, Dictionary<string, EntryInfo> entryIdToExistingLocalEntryInfo)
        {
            Maybe<long> updateStatementsCsn = Maybe<long>.Nothing();
            if (allEntryIdsFromAllMessages == null || allEntryIdsFromAllMessages.Count == 0)
            {
                return updateStatementsCsn;
            }

            // Tracking starts before the category lookup, so creating the shared category, when
            // needed, falls inside the tracked work along with the updates.
            dbContext.StartSessionTracking();

            var categoryRepository = this.CreateCategoryRepository(dbContext.DatabaseConnection);
            var existingSharedEntriesCategory = categoryRepository.FindByName(CategoryNameOfSharedEntries);
            // If no category has this name, one is created and saved; the id used for the updates
            // is read from that saved object.
            if(existingSharedEntriesCategory == null)
            {
                existingSharedEntriesCategory = new Category
                {
                    name = CategoryNameOfSharedEntries,
                    image = CategoryIconOfSharedEntries,
                };
                categoryRepository.Save(existingSharedEntriesCategory);
            }
            var sharedEntriesCategoryId = existingSharedEntriesCategory.id;

            foreach (var entryId in allEntryIdsFromAllMessages)
            {
                string categoryToUpdate;
                long favoriteToUpdate = 0;

                if (entryIdToExistingLocalEntryInfo.TryGetValue(entryId, out EntryInfo entryInfoExistingLocally))
                {
                    logger.Debug("Entry from message exists locally, correcting category/favorite association");
                    // An empty recorded category, which staging writes for entries it could not
                    // find locally, also falls back to the shared category.
                    categoryToUpdate = String.IsNullOrEmpty(entryInfoExistingLocally.CategoryId) 
                        ? existingSharedEntriesCategory.id 
                        : entryInfoExistingLocally.CategoryId;
                    favoriteToUpdate = entryInfoExistingLocally.IsFavorite;
                }
                else
                {
                    logger.Debug("Entry from message did not exist locally, assigning entry to Shared Entries category, clearing favorites flag");
                    categoryToUpdate = sharedEntriesCategoryId;
                    favoriteToUpdate = 0;
                }

                // Overwrites whatever category and favorite the applied changeset carried from the
                // sender.
                dbContext.ExecuteNonQuery(@"UPDATE entries SET category_id = ?, is_favorite = ? WHERE id = ?;",
                    categoryToUpdate,
                    favoriteToUpdate,
                    entryId);
            }

            updateStatementsCsn = dbContext.StopSessionTracking();

            return updateStatementsCsn;
        }

        /// <summary>
        /// Overridable factory for a category repository bound to the given connection.
        /// </summary>
        public virtual ICategoryRepository CreateCategoryRepository(ISQLiteConnection connection)
        {
            return new CategoryRepository(connection);
        }

        /// <summary>
        /// Attaches the stage to the message context as the migrate alias and calls session_diff
        /// under tracking, so the tracked changes describe how the message differs from the staged
        /// local copies. Stopping tracking with SessionSyncTrackingInfo writes those changes to a
        /// new temp changeset file keyed with the session key. The message context is closed on
        /// success; on failure the error is logged and rethrown to Process.
        /// </summary>
        public virtual string GenerateDiff(ISQLCipherContext messageContext, string stripTempBlankDatabaseFile, byte[] sessionKeyBytes)
        {
            var migrateAlias = DatabaseAlias.Migrate;
            string tempChangesetPath = String.Empty;

            try
            {
                var syncKey = SyncKey.GetBlobLiteralKey(sessionKeyBytes);

                messageContext.StartSessionTracking();

                messageContext.ExecuteNonQuery("ATTACH DATABASE ? as ? KEY ?;", stripTempBlankDatabaseFile, migrateAlias, syncKey);

                // 1. diff the databases to weed out duplicated data messages.
                // table search order is important, if both user/app schemas and a base schema share the same table
                // the table will only be checked against the user/app schema
                var tableNames = SQLCipherContext.SessionTrackingTables.Prepend(migrateAlias);
                // Each name is single-quoted as an SQL string literal, and Prepend puts the alias
                // first because session_diff takes it as its first argument.
                var tables = String.Join(",", tableNames.Select(x => $"'{x}'" + ""));
                // e.g: `select session_diff('migrate', 'entries', 'metas', 'fields', 'types'
                // 'attachments', 'binaries', 'thumbnails', 'categories', 'deleted');`
                var diffCommand = $"SELECT session_diff({tables});";

                messageContext.ExecuteStatement(diffCommand);

                // 2. Build a changeset file of the diff
                tempChangesetPath = this.fileSystem.GetTempFileName();

                // Stopping tracking with this info writes the changeset to the temp path under the
                // Conversion alias with the session key, so ApplyChangesetToLocalDatabase can
                // attach it with the same key; the detach below releases that alias.
                var syncTrackingInfo = new SessionSyncTrackingInfo(tempChangesetPath, DatabaseAlias.Conversion, sessionKeyBytes);

                messageContext.StopSessionTracking(syncTrackingInfo);

                bool detached = messageContext.DetachDatabase(DatabaseAlias.Conversion);
                logger.Trace($"Detach alias {DatabaseAlias.Conversion}: {detached}");

                detached = messageContext.DetachDatabase(migrateAlias);
                logger.Trace($"Detach alias {migrateAlias}: {detached}");

                // The message context is closed here, not in Process.
                messageContext.Close();

                return tempChangesetPath;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failure during GenerateDiff");
                this.dbContext.DetachDatabase(migrateAlias);
                throw;
            }

            return tempChangesetPath;
        }

        /// <summary>
        /// Applies the changeset inside an explicit transaction while tracking is on, so the
        /// applied rows get a local CSN. Errors are logged and not rethrown: an open transaction is
        /// rolled back, tracking is stopped, the alias is detached and the method returns Nothing.
        /// </summary>
        public virtual Maybe<long> ApplyChangesetToLocalDatabase(ISQLCipherContext dbContext, string tempChangesetPath, byte[] sessionKeyBytes)
        {
            var changesetAlias = DatabaseAlias.Changeset;
            Maybe<long> changesetCsn = Maybe<long>.Nothing();
            // Set between BEGIN and COMMIT, so the catch rolls back only a transaction that is
            // actually open.
            bool inTransaction = false;

            try
            {
                dbContext.StartSessionTracking();

                // must use dbContext to apply changesets... it must have all the same
                // extensions and tables that the message db does to avoid constraint violations

                // 3. attach the changeset file
                var attachCommand = $"ATTACH DATABASE ? as ? KEY ?;";
                // Tracking started before the attach, so it must be on the local context, which
                // has the same extensions and tables as the message database.
                dbContext.ExecuteNonQuery(attachCommand, tempChangesetPath, changesetAlias, SyncKey.GetBlobLiteralKey(sessionKeyBytes));

                // count rows in changeset for log message
                dbContext.ExecuteStatement($@"BEGIN TRANSACTION;");
                inTransaction = true;
                // Distinct csn values queued in the changeset file; used only in the log message.
                var changesetQueueCount = dbContext.QueryScalar<long>($@"SELECT COUNT(DISTINCT csn) FROM {changesetAlias}.changeset_queue;");

                var applyCommand = $"SELECT session_apply('{changesetAlias}');";

                dbContext.ExecuteStatement(applyCommand);

                dbContext.ExecuteStatement($@"COMMIT TRANSACTION;");
                inTransaction = false;

                logger.Debug(string.Format("Applied changesets from database file [changesets={0}, file={1}]", changesetQueueCount, tempChangesetPath));

                // Stopped after COMMIT, so the captured CSN covers only committed changes.
                changesetCsn = dbContext.StopSessionTracking();

                if (changesetCsn.HasValue())
                {
                    logger.Debug($"Session tracking captured CSN {changesetCsn.Value}");
                }
                else
                {
                    logger.Info("No changes were captured by session tracking");
                }

                bool detached = dbContext.DetachDatabase(changesetAlias);
                logger.Trace($"Detach alias {changesetAlias}: {detached}");
            }
            catch (Exception e)
            {
                logger.Error(e, "Failure during ApplyChangesetToLocalDatabase");
                if (inTransaction)
                {
                    dbContext.ExecuteStatement($@"ROLLBACK TRANSACTION;");
                }
                dbContext.StopSessionTracking();
                dbContext.DetachDatabase(changesetAlias);
            }

            return changesetCsn;
        }

        /// <summary>
        /// Builds the local side of the diff by copying local rows whose ids also appear in the
        /// message into the blank stage, and records each entry's pre-import category and favorite.
        /// Per table, it then removes message rows that are older than the local copy, along with
        /// the matching stage rows. Errors are logged and rethrown, and both aliases are always
        /// detached.
        /// </summary>
        public virtual void StageDataFromLocalToTempDatabase(ISQLCipherContext dbContext, string stripTempBlankDatabaseFile, DownloadMessageFile messageFile, byte[] sessionKeyBytes, IList<string> entries, IList<string> attachments, IDictionary<string, EntryInfo> entryIdToExistingLocalEntryInfo)
        {
            var transferAlias = DatabaseAlias.Transfer;
            var shareAlias = DatabaseAlias.Share;

            try
            {
                var syncKey = SyncKey.GetBlobLiteralKey(sessionKeyBytes);

                dbContext.ExecuteNonQuery($@"ATTACH DATABASE ? AS ? KEY ?;", stripTempBlankDatabaseFile, transferAlias, syncKey);
                // The message file is attached to the local connection under the share alias,
                // while messageContext still has the same file open.
                dbContext.ExecuteNonQuery($@"ATTACH DATABASE ? AS ? KEY ?;", messageFile.FilenamePath, shareAlias, syncKey);

                // Copy entries into stage
                int numEntriesInserted = 0;
                int numFieldsInserted = 0;
                int numTypesInserted = 0;
                int numAttachmentsInserted = 0;
                int numThumbnailsInserted = 0;
                int numBinariesInserted = 0;
                // Fields are staged only when the message has entries, and thumbnails and binaries
                // only when it has attachments; otherwise those stage tables stay empty.
                if (entries.Count > 0)
                {
                    // Copies the local version of each entry the message also carries; ids the
                    // receiver does not have copy nothing.
                    numEntriesInserted = dbContext.ExecuteNonQuery($@"INSERT INTO {transferAlias}.entries
                        SELECT * FROM entries e
                        WHERE e.id IN (
                          SELECT id FROM {shareAlias}.entries
                        );");

                    // collect some additional info for entries
                    foreach (var entryId in entries.ToArray())
                    {
                        // Only the first sighting in a batch is recorded, because later messages
                        // would read values that an earlier changeset already overwrote.
                        if (!entryIdToExistingLocalEntryInfo.ContainsKey(entryId))
                        {
                            // no local info recorded for this entry yet
                            var reader = dbContext.QueryReader("SELECT category_id, is_favorite FROM entries WHERE id = ?;", entryId);
                            if (reader != null)
                            {
                                if (reader.Read())
                                {
                                    var categoryId = reader.GetString(0);
                                    var isFavorite = reader.GetInt64(1);
                                    var entryInfo = new EntryInfo { CategoryId = categoryId, IsFavorite = isFavorite };
                                    entryIdToExistingLocalEntryInfo[entryId] = entryInfo;
                                }
                                reader.Close();
                            }
                            // An entry with no local row gets an empty category and favorite 0, so
                            // the final correction places it in the shared category; it still
                            // counts toward TotalEntriesReceived.
                            if (!entryIdToExistingLocalEntryInfo.ContainsKey(entryId))
                            {
                                // not in database or don't know category/favorite at this point
                                var entryInfo = new EntryInfo { CategoryId = String.Empty, IsFavorite = 0 };
                                entryIdToExistingLocalEntryInfo.Add(entryId, entryInfo);
                            }
                        }
                    }

                    // Copy fields for these entries into stage
                    numFieldsInserted = dbContext.ExecuteNonQuery($@"INSERT INTO {transferAlias}.fields
                        SELECT * FROM fields f
                        WHERE f.id IN (
                          SELECT id FROM {shareAlias}.fields
                        );");
                }

                if (attachments.Count > 0)
                {
                    // Copy any attachments into stage
                    numAttachmentsInserted = dbContext.ExecuteNonQuery($@"INSERT INTO {transferAlias}.attachments
                        SELECT * FROM attachments a
                        WHERE a.id IN (
                          SELECT id FROM {shareAlias}.attachments
                        );");


                    // Copy any corresponding thumbnails into stage
                    numThumbnailsInserted = dbContext.ExecuteNonQuery($@"INSERT INTO {transferAlias}.thumbnails
                        SELECT * FROM thumbnails t
                        WHERE t.id IN (
                          SELECT id FROM {shareAlias}.thumbnails
                        );");

                    // Copy any binaries into stage
                    numBinariesInserted = dbContext.ExecuteNonQuery($@"INSERT INTO {transferAlias}.binaries
                        SELECT * FROM binaries b
                        WHERE b.id IN (
                          SELECT id FROM {shareAlias}.binaries
                        );");
                }

                logger.Debug($"Client staged existing local data for diff: {numEntriesInserted} entries, {numFieldsInserted} fields, {numTypesInserted} types, {numAttachmentsInserted} attachments, {numThumbnailsInserted} thumbnails, {numBinariesInserted} binaries");

                // for each table, remove older copies from the share database when stage holds a newer one,
                // then remove anything from stage that is not in the share database
                foreach (var table in new[] { "fields", "attachments", "binaries", "thumbnails" })
                {
                    // When the local copy is newer, the message row is deleted here and the stage
                    // row by the next statement, so the changeset leaves the local row as it is.
                    // For example, local updated_at 200 against message 100 removes both rows;
                    // message 300 keeps both so the diff can carry the update. Entries are not in
                    // this loop, so they are never filtered by updated_at.
                    var sqlUpdateOlderDataInShareDatabase = $@"
                DELETE from {shareAlias}.{table}
                WHERE id IN (
                    SELECT stage.id
                    FROM {transferAlias}.{table} AS stage
                    INNER JOIN {shareAlias}.{table} AS s ON stage.id = s.id
                    WHERE stage.updated_at > s.updated_at
                );";

                    // Stage rows were copied only for ids present in the message, so this removes
                    // exactly those whose message row the previous statement deleted.
                    var sqlDeleteNonMatchingDataInStage = $@"
                DELETE FROM {transferAlias}.{table}
                WHERE id NOT IN (
                    SELECT id FROM {shareAlias}.{table}
                );";

                    dbContext.ExecuteNonQuery(sqlUpdateOlderDataInShareDatabase);
                    dbContext.ExecuteNonQuery(sqlDeleteNonMatchingDataInStage);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failure during download message priming process");
                // Rethrown so Process abandons this message; the finally block still detaches both
                // aliases from the local connection.
                throw;
            }
            finally
            {
                var detached = dbContext.DetachDatabase(transferAlias);
                logger.Trace($"Detach alias for staging database result: {detached}");

                detached = dbContext.DetachDatabase(DatabaseAlias.Share);
                logger.Trace($"Detach alias for share database result: {detached}");
            }
        }


        /// <summary>
        /// Used both for the downloaded message and to initialise the blank stage file; the caller
        /// owns the returned open context and must close it.
        /// </summary>
        public virtual ISQLCipherContext OpenSQLCipherContextWithApplicationSchema(string filePath, byte[] password)
        {
            var hexEncodedKey = SyncKey.GetBlobLiteralKey(password);
            var messageContext = new SQLCipherContext(filePath, hexEncodedKey);

            messageContext.Open();

            messageContext.MigrateSchemaIfNeeded(context => new ApplicationSchemaManager(this.applicationContext, context, false, false));

            return messageContext;
        }

        public virtual IList<string> GetEntryIdsFromMessageDatabase(ISQLCipherContext databaseContext)
        {
            return GetIds(databaseContext, $@"SELECT id FROM entries;");
        }

        public virtual IList<string> GetAttachmentIdsFromMessageDatabase(ISQLCipherContext databaseContext)
        {
            return GetIds(databaseContext, $@"SELECT id FROM attachments;");
        }

        /// <summary>
        /// Reads the first column of each row as a string; a null reader yields an empty list.
        /// </summary>
        private IList<string> GetIds(ISQLCipherContext databaseContext, string sql)
        {
            var list = new List<string>();

            var reader = databaseContext.QueryReader(sql);
            if (reader != null)
            {
                while (reader.Read())
                {
                    list.Add(reader.GetString(0));
                }

                reader.Close();
            }

            return list;
        }

    }
}
