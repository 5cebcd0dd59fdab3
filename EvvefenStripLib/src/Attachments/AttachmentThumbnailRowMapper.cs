/*
 * Turns one row of the attachments–thumbnails join into an Attachment. ThumbnailMapper reads the
 * thumbnail from the prefixed columns, and the attachment carries it only when the join matched a
 * row.
 */
using System;
using System.Data.Common;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;

namespace Evvefen.StripLib.Attachments
{
    public class AttachmentThumbnailRowMapper : DataMapper<Attachment>
    {
        private readonly ThumbnailMapper thumbnailMapper;

        public AttachmentThumbnailRowMapper(string thumbnailColumnPrefix)
        {
            this.thumbnailMapper = new ThumbnailMapper(thumbnailColumnPrefix);
        }

        public override Attachment MapItem(DbDataReader reader)
        {
            var thumbnail = new Thumbnail();

            // The repository stores the type as an int, which Enum.TryParse accepts as a numeric
            // string such as "0". An empty or unknown value falls back to Image.
            if (!Enum.TryParse(GetString(reader, "type"), out AttachmentType attachmentType))
            {
                attachmentType = AttachmentType.Image;
            }

            var attachment = new Attachment()
            {
                id = GetString(reader, "id"),
                entry_id = GetString(reader, "entry_id"),
                name = GetString(reader, "name"),
                idx = GetInt64(reader, "idx"),
                size = GetInt64(reader, "size"),
                attachment_type = attachmentType,
                mime_type = GetString(reader, "mime_type"),
                created_at = GetString(reader, "created_at"),
                updated_at = GetString(reader, "updated_at")
            };

            thumbnail = thumbnailMapper.MapItem(reader);

            // A row with no joined thumbnail yields a null or empty thumbnail id, so Thumbnail
            // becomes Nothing instead of an empty object.
            attachment.Thumbnail = string.IsNullOrEmpty(thumbnail.id) ? Maybe<Thumbnail>.Nothing() : Maybe<Thumbnail>.Just(thumbnail);

            return attachment;
        }
    }
}
