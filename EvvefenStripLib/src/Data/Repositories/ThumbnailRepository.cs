/*
 * Reads thumbnail rows from the thumbnails table through ThumbnailMapper, either by their own id
 * or by the attachment they belong to. FindByAttachmentId wraps the result in a Maybe and turns
 * any exception from the query into Nothing, so a failed read and a missing thumbnail look the
 * same to the caller.
 */
using System;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;

namespace Evvefen.StripLib.Data.Repositories
{
    public class ThumbnailRepository : DataRepository<Thumbnail>
    {

        public ThumbnailRepository(ISQLiteConnection connection)
            : base(connection, new SystemClock())
        {
        }

        public override Thumbnail FindById(string id)
        {
			string sql = "SELECT * FROM thumbnails WHERE id = ?;";
			return Single(ExecuteQuery(sql, id));
		}

        public override DataMapper<Thumbnail> GetDataMapper()
        {
            return new ThumbnailMapper();
        }

        public override string GetTableName()
        {
            return "thumbnails";
        }
		public Maybe<Thumbnail> FindByAttachmentId(string attachmentId)
		{
			try
			{
				var sql = "SELECT * FROM thumbnails WHERE attachment_id = ?;";
				// If several thumbnails reference the attachment, only the first returned row is
				// used.
				var item = Single(ExecuteQuery(sql, attachmentId));
                return item != null ? Maybe<Thumbnail>.Just(item) : Maybe<Thumbnail>.Nothing();
            }
			catch (Exception)
			{
				return Maybe<Thumbnail>.Nothing();
			}
		}
	}
}
