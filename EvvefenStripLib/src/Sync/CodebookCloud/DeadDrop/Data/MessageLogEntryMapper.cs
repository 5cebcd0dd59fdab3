/*
 * Builds a display-ready MessageLogEntry from a row of the joined message-log queries, combining
 * the user's name and email into one recipient label.
 */
using System.Data.Common;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data
{
    public class MessageLogEntryMapper : DataMapper<MessageLogEntry>
    {
        public override MessageLogEntry MapItem(DbDataReader reader)
        {
            var item = new MessageLogEntry();
            item.MessageLogId = GetString(reader, "id");
            item.EntryName = GetString(reader, "entry");
            item.Image = GetString(reader, "image");
            item.FirstName = GetString(reader, "first_name");
            item.LastName = GetString(reader, "last_name");
            item.Email = GetString(reader, "email");
            // The email alone decides the label. An empty or null email gives "Unknown recipient";
            // otherwise first name A, last name B and email x give "A B (x)".
            item.Recipient = string.IsNullOrEmpty(item.Email) ? "Unknown recipient" : item.FirstName + " " + item.LastName + " (" + item.Email + ")";
            // The stored integer is cast straight to MessageType, without a range check.
            item.MessageType = (MessageType)GetInt32(reader, "message_type");
            item.IsSeen = GetBoolean(reader, "is_seen");
            item.CreatedAt = GetString(reader, "created_at");
            return item;
        }
    }
}
