using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Maps the evvefen_sync row: the raw key blob and the name it is stored under.
    /// </summary>
    public class SyncKeyMapper : DataMapper<SyncKey> {

        public override SyncKey MapItem(DbDataReader reader) {
            return new SyncKey {
                RawValue = GetBytes(reader, "sync_key"),
                Name = GetString(reader, "sync_username")
            };
        }
    }
}
