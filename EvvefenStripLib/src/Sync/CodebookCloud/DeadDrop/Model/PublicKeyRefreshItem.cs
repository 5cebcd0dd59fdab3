/*
 * An Active key's id paired with its refreshed_at value, as read by RefreshItemRowMapper.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class PublicKeyRefreshItem
    {
        public string KeyId
        {
            get; set;
        }

        public long RefreshedAtMs
        {
            get; set;
        }
    }
}
