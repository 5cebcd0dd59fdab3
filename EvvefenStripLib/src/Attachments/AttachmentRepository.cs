/*
 * Stores attachments in SQLite across three tables: an attachments row, plus optional thumbnails
 * and binaries rows keyed by the attachment id. Reads join in thumbnails under "t"-prefixed
 * aliases, so AttachmentThumbnailRowMapper builds each attachment and its thumbnail from one
 * query. Writes run inside a transaction supplied by the caller. New items receive fresh UUIDs on
 * insert; existing items update only the attachments row.
 */
using System.Collections.Generic;
using System.Linq;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public class AttachmentRepository : DataRepository<Attachment>, IDataMultipleRepository<Attachment>
    {
        /// <summary>
        /// Writes binary data in the same transaction as the attachment row.
        /// </summary>
        private BinaryRepository binaryRepository;

        public AttachmentRepository(ISQLiteConnection connection) : base(connection, new SystemClock())
        {
            binaryRepository = new BinaryRepository(connection);
        }

        public IList<Attachment> FindByEntryId(string entry_id)
        {
            // The left outer join keeps attachments that have no thumbnail. The "t" aliases must
            // match the prefix the mapper is given. Casting idx to integer makes "10" sort after
            // "2", and created_at breaks ties.
            var sql = $"select a.*, t.id as tid, t.attachment_id as tattachment_id, t.data as tdata from {GetTableName()} as a left outer join thumbnails as t on a.id = t.attachment_id where a.entry_id = ? order by cast(a.idx as integer), created_at ASC;";
            return ExecuteQuery(sql, entry_id);
        }

        public override DataMapper<Attachment> GetDataMapper()
        {
            // This prefix must match the t-aliased columns in FindByEntryId.
            return new AttachmentThumbnailRowMapper("t");
        }

        public override string GetTableName()
        {
            return "attachments";
        }

        /// <summary>
        /// Hands the attachment to the application's unit of work; it is written on the next commit.
        /// </summary>
        public void Register(Attachment item)
        {
            DefaultUnitOfWork.Instance.Register(item);
        }

        public void Save(ISQLiteTransaction transaction, Attachment item)
        {
            Save(transaction, item, null, null);
        }

        /// <summary>
        /// The overloads without timestamps pass null for createdAt and updatedAt.
        /// </summary>
        public void Save(ISQLiteTransaction transaction, Attachment item, string createdAt, string updatedAt)
        {
            // On insert the attachment row goes first, then the thumbnail and binary, which both
            // reference the new attachment id.
            if (!item.Exists())
            {
                var attachmentSql = $"insert into {GetTableName()}(id,entry_id,name,created_at,updated_at,idx,size,mime_type,type) values(?,?,?,?,?,?,?,?,?);";
                var thumbNailSql = "insert into thumbnails(id,attachment_id,data,created_at,updated_at) values(?,?,?,?,?);";

                // The id is assigned to the caller's object before the insert so child rows can
                // point at it. The item is changed in place.
                item.id = CreateUUID();
                item.created_at = createdAt;
                item.updated_at = updatedAt;

                ExecuteNonQuery(transaction, attachmentSql, item.id, item.entry_id, item.name, item.created_at, item.updated_at, item.idx, item.size, item.mime_type, (int)item.attachment_type);

                if (item.Thumbnail.HasValue())
                {
                    var thumbnail = item.Thumbnail.Value;
                    thumbnail.id = CreateUUID();
                    thumbnail.attachment_id = item.id;
                    thumbnail.created_at = createdAt;
                    thumbnail.updated_at = updatedAt;
                    ExecuteNonQuery(transaction, thumbNailSql, thumbnail.id, thumbnail.attachment_id, thumbnail.data, thumbnail.created_at, thumbnail.updated_at);
                }

                var binary = item.Binary;
                // Without a binary, or with an empty one, the attachment is saved with no file data.
                if (binary?.data == null) return;
                binary.attachment_id = item.id;
                this.binaryRepository.Save(transaction, binary, createdAt, updatedAt);
            }
            else
            {
                // The update path rewrites only the attachments row; thumbnail and binary rows are
                // left as they were.
                item.UpdateAuditTimestamp(updatedAt);
                var sql = "update attachments set entry_id = ?, name = ?, created_at = ?, updated_at = ?, idx = ?, size = ?, mime_type = ?, type = ? where id = ?;";
                ExecuteNonQuery(transaction, sql, item.entry_id, item.name, item.created_at, item.updated_at, item.idx, item.size, item.mime_type, (int)item.attachment_type, item.id);
            }
        }

        public void Delete(ISQLiteTransaction transaction, Attachment item)
        {
            // Child rows are deleted before the attachment row they reference.
            var binarySql = "delete from binaries where attachment_id = ?;";
            var thumbNailSql = "delete from thumbnails where attachment_id = ?;";
            var attachmentSql = $"delete from {GetTableName()} where id = ?;";
            ExecuteNonQuery(transaction, binarySql, item.id);
            ExecuteNonQuery(transaction, thumbNailSql, item.id);
            ExecuteNonQuery(transaction, attachmentSql, item.id);
        }

        public void Save(ISQLiteTransaction transaction, IList<Attachment> items)
        {
            Save(transaction, items, null, null);
        }

        public void Save(ISQLiteTransaction transaction, IList<Attachment> items, string createdAt, string updatedAt)
        {
            // Items are saved one by one in the same transaction with the same timestamps; an
            // exception stops the loop partway.
            foreach(var attachment in items)
            {
                Save(transaction, attachment, createdAt, updatedAt);
            }
        }

        public void Delete(ISQLiteTransaction transaction, IList<Attachment> items)
        {
            foreach(var attachment in items)
            {
                Delete(transaction, attachment);
            }
        }
    }
}
