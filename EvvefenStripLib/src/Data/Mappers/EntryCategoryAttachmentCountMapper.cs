/*
 * Extends the entry-and-category mapping with HasAttachments, set true when the row's
 * attachment_count is above zero, so every query using this mapper must select that column.
 */
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    public class EntryCategoryAttachmentCountMapper : EntryCategoryMapper {

        public override Entry MapItem(System.Data.Common.DbDataReader reader) {
            var item = base.MapItem(reader);
            item.HasAttachments = reader.GetInt64(reader.GetOrdinal("attachment_count")) > 0;
            return item;
        }
    }
}
