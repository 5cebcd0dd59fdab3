/*
 * Persists message-log records in the messages_log table and serves two read views that join each
 * record to its entry and its user. The joined views are read through MessageLogEntryMapper, while
 * plain rows use MessageLogMapper from GetDataMapper. Insert writes every column inside the
 * caller's transaction, and Update refuses. MarkAsSeen is the only change this class makes after a
 * record is inserted: it sets is_seen on received messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data
{
    public class MessageLogRepository : PersistantDataRepository<MessageLog>, IMessageLogRepository
    {
        public MessageLogRepository(ISQLiteConnection connection, IClock clock) : base(connection, clock)
        {
        }

        public override DataMapper<MessageLog> GetDataMapper()
        {
            return new MessageLogMapper();
        }

        public override String GetTableName()
        {
            return "messages_log";
        }

        /// <summary>
        /// Picks the newest received message for one entry by sorting on created_at in descending
        /// order with LIMIT 1. The LEFT JOINs keep the row even when no matching entry or user
        /// exists. A null or empty result becomes Nothing.
        /// </summary>
        public virtual Maybe<MessageLogEntry> GetMostRecentReceivedMessageLog(string entryId)
        {
            MessageType messageType = MessageType.Received;
            string sql = @"SELECT m.id,
            e.name AS entry,
            e.image,
            u.first_name,
            u.last_name,
            u.email,
            m.message_type,
            m.is_seen,
            m.created_at
            FROM messages_log m
            LEFT JOIN entries e ON m.entry_id = e.id
            LEFT JOIN user_keys u ON m.user_id = u.user_id
            WHERE m.entry_id = ?
            AND m.message_type = ?
            ORDER BY m.created_at DESC
            LIMIT 1;";
            IList<MessageLogEntry> lst = ExecuteQuery(new MessageLogEntryMapper(), sql, entryId, ((int)messageType));
            if ((lst != null && (lst.Count > 0)))
            {
                return Maybe<MessageLogEntry>.Just(lst[0]);
            }

            return Maybe<MessageLogEntry>.Nothing();
        }

        /// <summary>
        /// Lists every unseen record, newest first, for all message types and entries.
        /// </summary>
        public virtual IList<MessageLogEntry> GetRecentMessagesLog()
        {
            string sql = @"SELECT m.id,
            e.name AS entry,
            e.image,
            u.first_name,
            u.last_name,
            u.email,
            m.message_type,
            m.is_seen,
            m.created_at
            FROM messages_log m
            LEFT JOIN entries e ON m.entry_id = e.id
            LEFT JOIN user_keys u ON m.user_id = u.user_id
            WHERE m.is_seen = 0
            ORDER BY m.created_at DESC;";
            return ExecuteQuery(new MessageLogEntryMapper(), sql);
        }

        public virtual Int32 MarkAsSeen(ISQLiteTransaction transaction, IList<MessageLog> messageLogs)
        {
            var timestamp = GetCurrentUTCTimestamp();
            // Matching is by entry_id, not by record id, so passing one record marks every unseen
            // received record of its entry. A null list is handled like an empty one.
            var toMark = messageLogs?.Select(m => m.entry_id).ToArray() ?? new string[]{};
            // Builds one placeholder per entry id; for example, three ids give "?,?,?". An empty
            // list still gets a single placeholder, so the IN clause stays valid SQL.
            var placeholders = toMark.Length > 0 ? String.Join(",", toMark.Select(m => "?")) : "?";
            var sql = @"UPDATE messages_log
                    SET is_seen = ?,
                        updated_at = ?
                    WHERE message_type = ?
                      AND is_seen = ?
                      AND entry_id in (" + placeholders + ");";

            // The values follow placeholder order: the new is_seen value, updated_at, the
            // message-type filter and the old is_seen filter, then the entry ids.
            var parameters = new List<Object>{true, timestamp, (int)MessageType.Received, false};
            // With no ids, the single placeholder is bound to an empty string, so only records
            // whose entry_id equals that value would change.
            parameters.AddRange(toMark.Length > 0 ? toMark : new string[]{String.Empty});
            return ExecuteNonQuery(transaction, sql, parameters.ToArray());
        }

        /// <summary>
        /// Always throws NotSupportedException, so any path that reaches Update on this repository
        /// fails.
        /// </summary>
        protected override Int32 Update(ISQLiteTransaction transaction, MessageLog item)
        {
            throw new NotSupportedException("Updating the " + this.GetTableName() + " is not currently supported.");
        }

        protected override Int32 Insert(ISQLiteTransaction transaction, MessageLog item)
        {
            var sql = @"INSERT INTO " + this.GetTableName() + @"
                    (id, entry_id, user_id, message_type, is_seen, device_name, created_at, updated_at) 
                    VALUES (?, ?, ?, ?, ?, ?, ?, ?)";
            // Runs within the passed transaction, so the insert belongs to the caller's
            // transaction.
            return ExecuteNonQuery(transaction, sql, new Object[]{item.id, item.entry_id, item.user_id, item.message_type, item.is_seen, item.device_name, item.created_at, item.updated_at});
        }
    }
}
