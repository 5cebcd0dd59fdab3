using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Maps a changeset_remotes row; the CSN columns are NOT NULL, so they read directly as longs.
    /// </summary>
    public class ChangesetRemoteMapper : DataMapper<ChangesetRemote> {

        public override ChangesetRemote MapItem(DbDataReader reader) {
            return new ChangesetRemote {
                Id = GetInt64(reader, "id"),
                Name = GetString(reader, ChangesetRemote.Columns.name),
                Identifier = GetString(reader, ChangesetRemote.Columns.identifier),
                UUID = GetString(reader, ChangesetRemote.Columns.uuid),
                LocalCSN = GetInt64(reader, ChangesetRemote.Columns.local_csn),
                RemoteCSN = GetInt64(reader, ChangesetRemote.Columns.remote_csn),
                UpdatedAt = GetString(reader, ChangesetRemote.Columns.updated_at)
            };
        }
    }
}
