/*
 * Maps a raw messages_log row to a MessageLog, one field per column. The message_type column is
 * kept as a plain integer and is_seen as a boolean, with no conversion to enums or display text.
 */
using System.Data.Common;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data
{
    public class MessageLogMapper : DataMapper<MessageLog>
    {
        public override MessageLog MapItem(DbDataReader reader)
        {
            return new MessageLog
            {
                id = GetString(reader, "id"),
                entry_id = GetString(reader, "entry_id"),
                user_id = GetString(reader, "user_id"),
                message_type = GetInt32(reader, "message_type"),
                is_seen = GetBoolean(reader, "is_seen"),
                device_name = GetString(reader, "device_name"),
                created_at = GetString(reader, "created_at"),
                updated_at = GetString(reader, "updated_at"),
            };
        }
    }
}
