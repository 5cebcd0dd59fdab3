/*
 * Reads and writes public-key rows in the SQLite table user_keys, plugging its own SQL, mapper,
 * table name and existence check into the persistent repository base, which supplies ExecuteQuery,
 * ExecuteNonQuery and Single. Nearly every lookup keeps only rows whose status is Status.Active,
 * and most also filter on the verified column. List queries sort case-insensitively by first name,
 * then last name, then email. Enum values are cast to int before binding, so the table holds them
 * as integers. FindAllRefreshItems alone maps rows through RefreshItemRowMapper into
 * id-and-timestamp pairs rather than full PublicKey objects.
 */
using System.Collections.Generic;
using System.Data.Common;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data
{
    public class PublicKeyRepository : PersistantDataRepository<PublicKey>, IPublicKeyRepository
    {
        public PublicKeyRepository(ISQLiteConnection connection, IClock clock)
            : base(connection, clock)
        {
        }

        /// <summary>
        /// Looks up by primary key with no status filter, so inactive rows are found too;
        /// PublicKeyExists relies on this lookup.
        /// </summary>
        public override PublicKey FindById(string id)
        {
            string sql = $@"SELECT * FROM {GetTableName()} 
                     WHERE Id = ?;";

            return Single(ExecuteQuery(sql, id));
        }

        /// <summary>
        /// Matches only while the user's key is Active; the verified column is not checked here,
        /// unlike FindActiveTrustedPublicKeyByUserId.
        /// </summary>
        public virtual PublicKey FindByUserId(string userId)
        {
            string sql = $@"SELECT * FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.user_id} = ? AND {PublicKey.Columns.status} = ?;";

            return Single(ExecuteQuery(sql, userId, (int) Status.Active));
        }

        /// <summary>
        /// Adds verified = Verified to the active-user filter, so an active key that is still
        /// Unverified, or in any other verification state, yields no match.
        /// </summary>
        public virtual PublicKey FindActiveTrustedPublicKeyByUserId(string userId)
        {
            string sql = $@"SELECT * FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.user_id} = ? AND {PublicKey.Columns.status} = ? AND {PublicKey.Columns.verified} = ?;";

            return Single(ExecuteQuery(sql, userId, (int) Status.Active, (int) VerifiedStatus.Verified));
        }

        /// <summary>
        /// Exact email match among Active rows only.
        /// </summary>
        public virtual PublicKey FindByEmailAddress(string emailAddress)
        {
            string sql = $@"SELECT * FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.email} = ? AND {PublicKey.Columns.status} = ?;";

            return Single(ExecuteQuery(sql, emailAddress, (int) Status.Active));
        }

        public IList<PublicKey> SearchByEmailAddress(string emailAddress)
        {
            // Wrapping the input in % lets LIKE match anywhere in the address, so "ann" becomes
            // "%ann%" and matches any email containing ann; a % or _ passed in by the caller also
            // acts as a wildcard.
            string emailAddressWildCard = $"%{emailAddress}%";
            // LOWER on the name columns makes the sort ignore letter case.
            string sql = $@"SELECT * FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.email} LIKE ? AND {PublicKey.Columns.status} = ? 
                     ORDER BY LOWER({PublicKey.Columns.first_name}) ASC, LOWER({PublicKey.Columns.last_name}) ASC;";

            return ExecuteQuery(sql, emailAddressWildCard, (int) Status.Active);
        }

        /// <summary>
        /// Returns every Active key whatever its verified value, with email as the last tie-breaker
        /// after both names.
        /// </summary>
        public IList<PublicKey> GetAllPublicKeys()
        {
            string sql = $@"SELECT * FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.status} = ?
                     ORDER BY LOWER({PublicKey.Columns.first_name}) ASC, LOWER({PublicKey.Columns.last_name}) ASC, {PublicKey.Columns.email} ASC;";

            return ExecuteQuery(sql, (int) Status.Active);
        }

        /// <summary>
        /// Keeps Active rows whose verified value is Unverified or Verified, so any other
        /// verification state, such as UserApproved, is left out.
        /// </summary>
        public IList<PublicKey> GetAllActivePendingAndTrustedPublicKeys()
        {
            string sql = $@"SELECT * FROM {GetTableName()}
                     WHERE {PublicKey.Columns.status} = ? AND ({PublicKey.Columns.verified} = ? OR {PublicKey.Columns.verified} = ?)
                     ORDER BY LOWER({PublicKey.Columns.first_name}) ASC, LOWER({PublicKey.Columns.last_name}) ASC, {PublicKey.Columns.email} ASC;";

            return ExecuteQuery(sql, (int) Status.Active, (int) VerifiedStatus.Unverified, (int) VerifiedStatus.Verified);
        }

        /// <summary>
        /// Only Active rows whose verified value is exactly Verified.
        /// </summary>
        public IList<PublicKey> GetAllVerifiedPublicKeys()
        {
            string sql = $@"SELECT * FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.status} = ? AND  {PublicKey.Columns.verified} = ?
                     ORDER BY LOWER({PublicKey.Columns.first_name}) ASC, LOWER({PublicKey.Columns.last_name}) ASC, {PublicKey.Columns.email} ASC;";

            return ExecuteQuery(sql, (int) Status.Active, (int) VerifiedStatus.Verified);
        }

        public bool HasPendingPublicKeys()
        {
            string sql = $@"SELECT COUNT(*) FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.status} = ? AND  {PublicKey.Columns.verified} = ?
                     ORDER BY LOWER({PublicKey.Columns.first_name}) ASC, LOWER({PublicKey.Columns.last_name}) ASC, {PublicKey.Columns.email} ASC;";

            // The scalar is converted to a long through its string form, so a count of 3 becomes
            // "3", then 3, and the method returns true; no Active Unverified rows give 0 and
            // false.
            var unverifiedCount = long.Parse(connection.ExecuteScalar(sql, (int) Status.Active, (int) VerifiedStatus.Unverified).ToString());

            return unverifiedCount > 0;
        }

        /// <summary>
        /// There is no ORDER BY, so the row order is whatever SQLite returns.
        /// </summary>
        public IList<PublicKey> GetPublicKeysByTrustType(TrustType trustType)
        {
            string sql = $@"SELECT * FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.trust_type} = ? AND {PublicKey.Columns.status} = ?";

            return ExecuteQuery(sql, (int) trustType, (int) Status.Active);
        }

        /// <summary>
        /// Selects only id and refreshed_at for Active keys whose verified value is anything other
        /// than UserApproved, giving the key and timestamp pairs used for a refresh.
        /// </summary>
        public IList<PublicKeyRefreshItem> FindAllRefreshItems()
        {
            string sql = $@"SELECT {PublicKey.Columns.id}, {PublicKey.Columns.refreshed_at} 
                     FROM {GetTableName()} 
                     WHERE {PublicKey.Columns.status} = ? AND {PublicKey.Columns.verified} != ?;";

            // GetDataMapper() is expecting PublicKey, not RefreshItem
            return ExecuteQuery(new RefreshItemRowMapper(), sql, (int) Status.Active, (int) VerifiedStatus.UserApproved);
        }

        /// <summary>
        /// Removes every row of the user, whatever its status, inside the caller's transaction.
        /// </summary>
        public virtual void DeleteByUserId(ISQLiteTransaction transaction, string userId)
        {
            string sql = $@"DELETE FROM {GetTableName()} 
                     WHERE user_id = ?;";

            ExecuteNonQuery(transaction, sql, userId);
        }

        /// <summary>
        /// Runs without a transaction, since null is passed. Returns true only when exactly one row
        /// was removed, so an id that is not stored gives false.
        /// </summary>
        public virtual bool Delete(PublicKey publicKey)
        {
            string sql = $@"DELETE FROM {GetTableName()} 
                     WHERE id = ?;";

            return ExecuteNonQuery(null, sql, publicKey.id) == 1;
        }

        /// <summary>
        /// Same single-row delete as above, but joined to the caller's transaction.
        /// </summary>
        public virtual bool Delete(ISQLiteTransaction transaction, PublicKey publicKey)
        {
            string sql = $@"DELETE FROM {GetTableName()} 
                     WHERE id = ?;";

            return ExecuteNonQuery(transaction, sql, publicKey.id) == 1;
        }

        protected override int Update(ISQLiteTransaction transaction, PublicKey item)
        {
            // Stamped before the parameters are read, so the updated_at bound below carries the
            // new value rather than the one the row already had.
            item.UpdateAuditTimestamp();

            string sql = $@"UPDATE {GetTableName()} 
                         SET {PublicKey.Columns.user_id} = ?,
                             {PublicKey.Columns.email} = ?,
                             {PublicKey.Columns.first_name} = ?,
                             {PublicKey.Columns.last_name} = ?,
                             {PublicKey.Columns.public_key} = ?,
                             {PublicKey.Columns.key_type} = ?,
                             {PublicKey.Columns.trust_type} = ?,
                             {PublicKey.Columns.status} = ?,
                             {PublicKey.Columns.updated_at} = ?,
                             {PublicKey.Columns.refreshed_at} = ?,
                             {PublicKey.Columns.registered_at} = ?,
                             {PublicKey.Columns.verified} = ?,
                             {PublicKey.Columns.contact_id} = ?,
                             {PublicKey.Columns.contact_approval} = ?
                         WHERE {PublicKey.Columns.id} = ?;";

            // Arguments are positional and must follow the SET order exactly, with id last for the
            // WHERE clause; refreshed_at comes before registered_at here, the reverse of Insert.
            return ExecuteNonQuery(transaction, sql,
                                   item.UserId, item.Email, item.FirstName, item.LastName,
                                   item.PublicKeyText, item.KeyType, (int) item.TrustType, (int) item.Status,
                                   item.updated_at, item.RefreshedAt, item.RegisteredAt, (int) item.Verified, item.ContactId, (int) item.ContactApproval,
                                   item.id);
        }

        protected override int Insert(ISQLiteTransaction transaction, PublicKey item)
        {
            string sql = $@"INSERT INTO {GetTableName()} 
                        ({PublicKey.Columns.id},
                         {PublicKey.Columns.user_id},
                         {PublicKey.Columns.email},
                         {PublicKey.Columns.first_name},
                         {PublicKey.Columns.last_name},
                         {PublicKey.Columns.public_key},
                         {PublicKey.Columns.key_type},
                         {PublicKey.Columns.trust_type},
                         {PublicKey.Columns.status},
                         {PublicKey.Columns.registered_at},
                         {PublicKey.Columns.refreshed_at},
                         {PublicKey.Columns.created_at},
                         {PublicKey.Columns.updated_at},
                         {PublicKey.Columns.verified},
                         {PublicKey.Columns.contact_id},
                         {PublicKey.Columns.contact_approval})
                        VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

            // Called after the SQL is built but before binding, so the created_at and updated_at
            // values read below reflect whatever this sets on the item.
            item.SetAuditTimestamp();

            // Sixteen values for sixteen placeholders, in column-list order; the item's own id is
            // bound because AssignId generates none.
            return ExecuteNonQuery(transaction, sql,
                                   item.id, item.UserId, item.Email, item.FirstName, item.LastName, item.PublicKeyText, item.KeyType,
                                   (int) item.TrustType, (int) item.Status, item.RegisteredAt, item.RefreshedAt,
                                   item.created_at, item.updated_at, (int) item.Verified, item.ContactId, (int) item.ContactApproval);
        }

        /// <summary>
        /// Maps full rows for the base query helpers; FindAllRefreshItems passes its own mapper
        /// because it selects only two columns.
        /// </summary>
        public override DataMapper<PublicKey> GetDataMapper()
        {
            return new PublicKeyMapper();
        }

        /// <summary>
        /// Table name interpolated into every statement in this class.
        /// </summary>
        public override string GetTableName()
        {
            return "user_keys";
        }

        protected override void AssignId(PublicKey item)
        {
            // do nothing... we get the key id from the server.
        }

        /// <summary>
        /// Delegates to PublicKeyExists.
        /// </summary>
        protected override bool Exists(PublicKey item)
        {
            return PublicKeyExists(item);
        }

        private bool PublicKeyExists(PublicKey publicKey)
        {
            // A null key or an empty id counts as not stored without touching the database.
            if (publicKey == null || string.IsNullOrEmpty(publicKey.id))
            {
                return false;
            }

            // Otherwise one FindById lookup decides, so a stored row of any status counts as
            // existing.
            return FindById(publicKey.id) != null;
        }
    }

    /// <summary>
    /// Builds a PublicKeyRefreshItem from a row holding just the id and refreshed_at columns,
    /// reading each by column name and refreshed_at as a 64-bit integer.
    /// </summary>
    public class RefreshItemRowMapper : DataMapper<PublicKeyRefreshItem>
    {
        public override PublicKeyRefreshItem MapItem(DbDataReader reader)
        {
            var refreshItem = new PublicKeyRefreshItem
            {
                KeyId = reader.GetString(reader.GetOrdinal(PublicKey.Columns.id)),
                RefreshedAtMs = reader.GetInt64(reader.GetOrdinal(PublicKey.Columns.refreshed_at)),
            };

            return refreshItem;
        }
    }
}
