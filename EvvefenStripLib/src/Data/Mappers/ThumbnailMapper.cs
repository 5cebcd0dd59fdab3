using System.Data.Common;
using Evvefen.StripLib.Attachments;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Maps a thumbnails row. With a prefix the columns are read under aliases such as tid, as in
    /// the attachment join; the timestamps are read only when the query selected them.
    /// </summary>
    public class ThumbnailMapper : DataMapper<Thumbnail> {
        private readonly string columnPrefix;

        public ThumbnailMapper() : this(string.Empty) {
        }

        public ThumbnailMapper(string columnPrefix) {
            this.columnPrefix = columnPrefix;
        }

        public override Thumbnail MapItem(DbDataReader reader) {
            var item = new Thumbnail {
                id = GetString(reader, columnPrefix + Thumbnail.Columns.id),
                attachment_id = GetString(reader, columnPrefix + Thumbnail.Columns.attachment_id),
                data = GetBytes(reader, columnPrefix + Thumbnail.Columns.data)
            };

            if (HasColumn(reader, columnPrefix + Thumbnail.Columns.created_at)) {
                item.created_at = GetString(reader, columnPrefix + Thumbnail.Columns.created_at);
                item.updated_at = GetString(reader, columnPrefix + Thumbnail.Columns.updated_at);
            }

            return item;
        }
    }
}
