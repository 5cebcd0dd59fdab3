/*
 * Record of a message sent or received for an entry, stored through ModelBase.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class MessageLog : ModelBase
    {
        public string entry_id { get; set; }
        public string user_id { get; set; }
        public int message_type { get; set; }
        public bool is_seen { get; set; }
        public string device_name { get; set; }

        /// <summary>
        /// Starts every log as not seen and stamps it with this machine's name from the application
        /// context.
        /// </summary>
        public static MessageLog Create(IApplicationContext applicationContext, string entryId, string userId, Sync.CodebookCloud.DeadDrop.Model.MessageType messageType)
        {
            return new MessageLog()
            {
                entry_id = entryId,
                user_id = userId,
                message_type = (int) messageType,
                is_seen = false,
                device_name = applicationContext.OperatingSystem.MachineName
            };
        }

        /// <summary>
        /// Returns null for a null entry or an empty entry id; otherwise only entry_id is set and
        /// every other field keeps its default.
        /// </summary>
        public static MessageLog PartialFrom(Entry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.id))
            {
                return null;
            }

            return new MessageLog()
            {
                entry_id = entry.id,
            };
        }
    }
}
