/*
 * Persists ChangesetRemote records in the changeset_remotes table, each holding a name, an
 * identifier and local and remote CSN values. Rows can be looked up by identifier, uuid or name,
 * and each lookup is reduced to one item with Single. Save runs without an explicit transaction
 * and is keyed on uuid. The injected IClock is passed to the base class, and both Save paths stamp
 * updated_at from GetCurrentUTCTimestamp.
 */
using System;
using System.Collections.Generic;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
    public class ChangesetRemoteRepository : DataRepository<ChangesetRemote>, IChangesetRemoteRepository
    {
        public ChangesetRemoteRepository(ISQLiteConnection connection, IClock clock) : base(connection, clock) { }

        /// <summary>
        /// Despite the method's name, this lookup matches the identifier column, not uuid;
        /// FindByUUID matches the key that Save updates by.
        /// </summary>
        public override ChangesetRemote FindById(String id)
        {
            string query = "SELECT * FROM " + GetTableName() + " WHERE identifier = ?;";
            IList<ChangesetRemote> result = ExecuteQuery(query, id);
            return Single(result);
        }

        public ChangesetRemote FindByUUID(String uuid)
        {
            string query = "SELECT * FROM " + GetTableName() + " WHERE uuid = ?;";
            IList<ChangesetRemote> result = ExecuteQuery(query, uuid);
            return Single(result);
        }

        public void DeleteByUUID(string uuid)
        {
            string query = "DELETE FROM " + GetTableName() + " WHERE uuid = ?;";
            ExecuteQuery(query, uuid);
        }

        /// <summary>
        /// Runs with no WHERE clause, so every row in the table is removed.
        /// </summary>
        public void DeleteAll()
        {
            string sql = "DELETE FROM " + GetTableName() + ";";
            ExecuteQuery(sql);
        }

        public override DataMapper<ChangesetRemote> GetDataMapper()
        {
            return new ChangesetRemoteMapper();
        }

        public override String GetTableName()
        {
            return "changeset_remotes";
        }

        public ChangesetRemote FindByName(string name)
        {
            string query = "SELECT * FROM " + GetTableName() + " WHERE name = ?;";
            IList<ChangesetRemote> result = ExecuteQuery(query, name);
            return Single(result);
        }

        /// <summary>
        /// Unlike BinaryRepository, this Save takes no transaction. Neither of its statements
        /// writes a created_at column, so only updated_at records when a row was last written.
        /// </summary>
        public void Save(ChangesetRemote item)
        {
            if (item.Exists())
            {
                // The UPDATE matches on uuid, so an item that reports Exists() must already carry
                // the uuid it was stored under, or no row changes.
                item.UpdatedAt = GetCurrentUTCTimestamp();

                string query = @"UPDATE " + GetTableName() + @" SET 
                                name = ?
                                ,identifier = ?
                                ,local_csn = ?
                                ,remote_csn = ?
                                ,updated_at = ?
                                WHERE uuid = ?;";
                ExecuteNonQuery(query, item.Name, item.Identifier, item.LocalCSN, item.RemoteCSN, item.UpdatedAt, item.UUID);
            }
            else
            {
                // The uuid comes from the item's own CreateUUID and is set before the insert, so
                // the item keeps it afterwards.
                item.UUID = item.CreateUUID();
                item.UpdatedAt = GetCurrentUTCTimestamp();

                string query = @"INSERT into " + GetTableName() + @"
                                 (name
                                 ,identifier
                                 ,local_csn
                                 ,remote_csn
                                 ,updated_at
                                 ,uuid) 
                                 VALUES(?,?,?,?,?,?);";
                ExecuteNonQuery(query, item.Name, item.Identifier, item.LocalCSN, item.RemoteCSN, item.UpdatedAt, item.UUID);
            }
        }

    }
}
