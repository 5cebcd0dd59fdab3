/*
 * Packages one entry for a receiver as a separate SQLCipher database file. The file is keyed by a
 * secret agreed through ML-KEM encapsulation to the receiver's public key. The file is first
 * created and given the application schema through its own connection, then attached to the main
 * connection so rows can be copied with INSERT ... SELECT, and finally detached. The sender signs
 * the encapsulation, and the file path, encapsulation and signature are returned together. Any
 * failed response or exception is logged and becomes Nothing, so a result comes back only when
 * every step succeeded.
 */
using System;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop
{
    public class UploadMessageFileFactory : IUploadMessageFileFactory
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private IApplicationContext applicationContext;
        private ISQLCipherContext dbContext;
        private IFileSystem fileSystem;
        private IMLCryptService cryptService;
        private ISignatureService signatureService;

        public UploadMessageFileFactory(IApplicationContext applicationContext,
            ISQLCipherContext dbContext, IFileSystem fileSystem, IMLCryptService cryptService,
            ISignatureService signatureService)
        {
            this.applicationContext = applicationContext;
            this.dbContext = dbContext;
            this.fileSystem = fileSystem;
            this.cryptService = cryptService;
            this.signatureService = signatureService;
        }

        /// <summary>
        /// The receiver's public key does two jobs here: it supplies the KEM key, and its UserId is
        /// used for the messages_log lookup below.
        /// </summary>
        public virtual Maybe<UploadMessageFile> Create(KeyPair sender, PublicKey receiver, Entry entry)
        {
            try
            {
                // Only the encapsulation leaves this method, so the receiver has to decapsulate it
                // to recover the secret that keys the file.
                var secretWithEncapsulationResp = cryptService.Encapsulate(receiver.GetMlKemPublicKey());
                if (secretWithEncapsulationResp.Status == ResponseStatus.Failure)
                {
                    logger.Error("Failure to prepare key for sharing entry: " + secretWithEncapsulationResp.Error.Message);
                    return Maybe<UploadMessageFile>.Nothing();
                }

                var secretWithEncapsulation = secretWithEncapsulationResp.Value;
                // Only the literal form of the key derived from the secret is used below, for both
                // opening and attaching the file.
                var databaseKey = new SyncKey(secretWithEncapsulation.Secret);
                var blobKey = databaseKey.RawValue;
                var blobLiteralKey = databaseKey.GetBlobLiteralKey();

                var databasePath = fileSystem.GetTempFileName();
                // Disposing this context at the end of the block closes its connection before the
                // main connection attaches the same file.
                using (var databaseContext = new SQLCipherContext(databasePath, blobLiteralKey))
                {
                    databaseContext.Open();
                    // The schema has to exist before the attach, because the inserts below write
                    // to tables by name under the share alias.
                    databaseContext.MigrateSchemaIfNeeded((context) => new ApplicationSchemaManager(applicationContext, context, false, false));
                }

                // Attaching with the same literal key lets each statement read rows from the main
                // database and write them encrypted into the share file.
                dbContext.ExecuteStatement("ATTACH DATABASE ? AS ? KEY ?;",
                    databasePath, DatabaseAlias.Share, blobLiteralKey);

                dbContext.ExecuteStatement("INSERT INTO " + DatabaseAlias.Share + ".entries " +
                    "SELECT * FROM entries e WHERE e.id = ?;", entry.id);
                dbContext.ExecuteStatement("INSERT into " + DatabaseAlias.Share + ".fields " +
                    "SELECT * FROM fields f WHERE f.entry_id = ?;", entry.id);
                // Only types referenced by the entry's fields are copied; for example, three
                // fields using two distinct type ids copy two type rows.
                dbContext.ExecuteStatement("INSERT INTO " + DatabaseAlias.Share + ".types " +
                    "SELECT * FROM types t WHERE t.id IN (SELECT type_id FROM fields WHERE entry_id = ?);",
                    entry.id);
                dbContext.ExecuteStatement("INSERT INTO " + DatabaseAlias.Share + ".attachments " +
                    "SELECT * FROM attachments a WHERE a.entry_id = ?;", entry.id);
                // Binaries, and thumbnails below, are reached through the entry's attachments
                // rather than by entry id directly.
                dbContext.ExecuteStatement("INSERT INTO " + DatabaseAlias.Share + ".binaries " +
                    "SELECT * FROM binaries b WHERE b.attachment_id IN (SELECT id FROM attachments WHERE entry_id = ?);",
                    entry.id);
                dbContext.ExecuteStatement("INSERT INTO " + DatabaseAlias.Share + ".thumbnails " +
                    "SELECT * FROM thumbnails t WHERE t.attachment_id IN (SELECT id FROM attachments WHERE entry_id = ?)",
                    entry.id);

                // copy over relevant tombstone deletes. This is the only table (outside of the shared
                // entry tables above) that we send with the entry
                var messagesLogLatestUpdateQuery =
                    "SELECT MAX(created_at) as latest_sent_date FROM messages_log WHERE user_id = ? AND entry_id = ?;";

                // A null or empty result means no message for this entry has been logged for this
                // receiver yet.
                var latestMessageDate = dbContext.QueryScalar<String>(messagesLogLatestUpdateQuery, receiver.UserId, entry.id);

                // don't send tombstones when first sharing, we have nothing to update at all.
                if (!String.IsNullOrEmpty(latestMessageDate))
                {
                    // Every tombstone updated after that time is copied, whatever entry it belongs
                    // to, except rows for the categories and types tables.
                    var insertedTombstoneCount = dbContext.ExecuteNonQuery(
                        "INSERT INTO " + DatabaseAlias.Share + ".tombstone_deletes " +
                        "SELECT * FROM tombstone_deletes t WHERE t.updated_at > ? AND t.table_name != 'categories' AND t.table_name != 'types';",
                        latestMessageDate);
                    logger.Debug($"Inserted {insertedTombstoneCount} tombstone_deletes for transfer relating to shared entry");
                }

                // Detaching here means the main connection no longer holds the file when its path
                // is handed out.
                dbContext.DetachDatabase(DatabaseAlias.Share);

                // Signing the encapsulation with the sender's key pair lets the receiver check who
                // produced the key material.
                var signatureResp = signatureService.Sign(sender, secretWithEncapsulation.Encapsulation);
                if (signatureResp.Status == ResponseStatus.Failure)
                {
                    logger.Error("Failure to sign encapsulation: " + signatureResp.Error.Message);
                    return Maybe<UploadMessageFile>.Nothing();
                }

                return Maybe<UploadMessageFile>.Just(new UploadMessageFile {
                    MessageFilePath = databasePath,
                    EncryptedSessionKey = secretWithEncapsulation.Encapsulation,
                    Signature = signatureResp.Value
                });
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including the SQL statements, end here as Nothing,
                // matching the failed-response paths above.
                logger.Error(ex, "Failure to create MessageFile");
                return Maybe<UploadMessageFile>.Nothing();
            }
        }
    }
}
