/*
 * Constant key names used as notification arguments.
 */
namespace Evvefen.StripLib.Model
{
    public class NotificationArguments
    {
        public const string ContactsUpdated = "ContactsUpdated";
        public const string EntryId = "EntryId";
    }
}
