/*
 * Stores KeyPair records in the private_keys SQLite table and reads them back through
 * KeyPairMapper. The lookups by id or user id each build a SELECT on the table name and pass the
 * query result to Single. Writes take a transaction from the caller, so KeyStore can wrap them in
 * PerformInTransaction. Save chooses between UPDATE and INSERT based on whether the key pair
 * already exists, so one call covers both first storage and later changes.
 */
using System;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data
{
    public class KeyPairRepository : DataRepository<KeyPair>
    {
        public KeyPairRepository(ISQLiteConnection connection, IClock clock) : base(connection, clock)
        {
        }

        public override KeyPair FindById(string id)
        {
            var sql = "SELECT * FROM " + this.GetTableName() + " WHERE Id = ?;";
            return Single(ExecuteQuery(sql, id));
        }

        /// <summary>
        /// Passes the rows matching the user id to Single; KeyStore treats a null result from this
        /// method as no key pair stored.
        /// </summary>
        public virtual KeyPair FindByUserId(string userId)
        {
            var sql = "SELECT * FROM " + this.GetTableName() + " WHERE user_id = ?;";
            return Single(ExecuteQuery(sql, userId));
        }

        /// <summary>
        /// Removes every row whose user_id matches, inside the caller's transaction, so the delete
        /// commits or fails together with the rest of that transaction.
        /// </summary>
        public virtual void DeleteByUserId(ISQLiteTransaction transaction, string userId)
        {
            var sql = "DELETE FROM " + this.GetTableName() + " WHERE user_id = ?;";

            ExecuteNonQuery(transaction, sql, new[] { userId });
        }

        public void Save(ISQLiteTransaction transaction, KeyPair keyPair)
        {
            if (keyPair.Exists())
            {
                var sql = @"UPDATE " + this.GetTableName() + @" 
                        SET user_id = ?,
                            public_key = ?,
                            private_key = ?,
                            key_type = ?,
                            registered_id = ?,
                            registered_at = ?,
                            created_at = ?,
                            updated_at = ?
                        WHERE id = ?;";

                // The timestamp is refreshed before the parameter array is built, so the new
                // updated_at value is the one written.
                keyPair.UpdateAuditTimestamp();

                // The order must match the placeholders: the eight SET columns first, then id last
                // for the WHERE clause.
                var parameters = new Object[] {
                    keyPair.user_id,
                    keyPair.public_key,
                    keyPair.private_key,
                    keyPair.key_type,
                    keyPair.registered_id,
                    keyPair.registered_at,
                    keyPair.created_at,
                    keyPair.updated_at,
                    keyPair.id
                };

                ExecuteNonQuery(transaction, sql, parameters);
            }
            else
            {
                // A new record gets a fresh UUID here, replacing any id the caller set. The id
                // stays on the passed object, so the caller can read it after the insert.
                keyPair.id = CreateUUID();

                var sql = @"INSERT INTO " + this.GetTableName() + @" 
                        (id, user_id, public_key, private_key, key_type, registered_id, registered_at, created_at, updated_at)
                        VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?)";

                // Called before the parameters are built, so the created_at and updated_at values
                // written are the ones set here.
                keyPair.SetAuditTimestamp();

                var parameters = new Object[] {
                    keyPair.id,
                    keyPair.user_id,
                    keyPair.public_key,
                    keyPair.private_key,
                    keyPair.key_type,
                    keyPair.registered_id,
                    keyPair.registered_at,
                    keyPair.created_at,
                    keyPair.updated_at,
                };

                ExecuteNonQuery(transaction, sql, parameters);
            }
        }

        public override DataMapper<KeyPair> GetDataMapper()
        {
            return new KeyPairMapper();
        }

        /// <summary>
        /// Every query in this class builds its SQL from this name.
        /// </summary>
        public override String GetTableName()
        {
            return "private_keys";
        }
    }
}
