/*
 * Stores binary blobs in the binaries table, each optionally linked to an attachment row through
 * attachment_id. Lookups run parameterized SELECTs through the base repository and reduce the rows
 * with Single. Writes go through a transaction the caller supplies. Save chooses between UPDATE
 * and INSERT depending on whether the item already exists.
 */
using System;
using System.Collections.Generic;

using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Attachments;

using System.Linq;

namespace Evvefen.StripLib.Data.Repositories
{
    public class BinaryRepository : DataRepository<Binary>, IDataRepository<Binary>
    {

        /// <summary>
        /// The clock is fixed to a new SystemClock here, so callers cannot inject one the way
        /// ChangesetRemoteRepository allows.
        /// </summary>
        public BinaryRepository(ISQLiteConnection connection) : base(connection, new SystemClock()) { }

        public override Binary FindById(string id)
        {
            return this.Single(this.ExecuteQuery("SELECT * FROM binaries WHERE id = ?;", id));
        }

        public Binary FindByAttachmentId(string attachmentId)
        {
            return this.Single(this.ExecuteQuery("SELECT * FROM binaries WHERE attachment_id = ?;", attachmentId));
        }      

        public IList<Binary> FindOrphanedBinaries()
        {
            // The explicit null test is needed because NOT IN evaluates to NULL rather than true
            // when attachment_id is null, so those rows would otherwise be skipped.
            string sql = "SELECT * FROM binaries WHERE attachment_id NOT IN (SELECT id FROM attachments) or attachment_id is null;";
            return this.ExecuteQuery(sql);
        }

        public override DataMapper<Binary> GetDataMapper()
        {
            return new BinaryMapper();
        }

        public override string GetTableName()
        {
            return "binaries";
        }

        /// <summary>
        /// Declared with new, this hides the base Save, so a call through a
        /// DataRepository&lt;Binary&gt; reference reaches the base method instead. It passes null
        /// timestamps, so an inserted row gets null created_at and updated_at, and an update clears
        /// updated_at.
        /// </summary>
        new public void Save(ISQLiteTransaction transaction, Binary item)
        {
            this.Save(transaction, item, null, null);
        }

        public void Save(ISQLiteTransaction transaction, Binary item, string createdAt, string updatedAt)
        {
            if (item == null)
            {
                return;
            }

            // On update, created_at is left untouched, while updated_at is overwritten with
            // whatever was passed, including null.
            if (item.Exists())
            {
                item.updated_at = updatedAt;
                string updateQuery = "UPDATE binaries SET attachment_id = ?, data = ?, updated_at = ? WHERE id = ?";
                ExecuteNonQuery(transaction, updateQuery, item.attachment_id, item.data, item.updated_at, item.id);
            }
            else
            {
                // Generate a new Id for this entry.
                item.id = CreateUUID();
                item.created_at = createdAt;
                item.updated_at = updatedAt;

                String sql = "INSERT INTO binaries(id, attachment_id, data, created_at, updated_at) VALUES(?, ?, ?, ?, ?);";
                // The new id is written onto the item before the insert, so the caller can read it
                // afterwards even though nothing is returned.
                ExecuteNonQuery(transaction, sql, item.id, item.attachment_id, item.data, item.created_at, item.updated_at);

            }
        }

        /// <summary>
        /// Only the item's id selects the row to remove; its other fields play no part.
        /// </summary>
        public new void Delete(ISQLiteTransaction transaction, Binary item)
        {
            String sql = "DELETE FROM binaries WHERE id = ?;";
            ExecuteNonQuery(transaction, sql, item.id);
        }

    }
}
