/*
 * Turns one row read through a DbDataReader into a KeyPair, copying each column by name into the
 * field of the same name.
 */
using System.Data.Common;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data
{
    public class KeyPairMapper : DataMapper<KeyPair>
    {
        public override KeyPair MapItem(DbDataReader reader)
        {
            // Every column is read as text except registered_at, which is read as a 64-bit
            // integer.
            return new KeyPair
            {
                id = GetString(reader, "id"),
                user_id = GetString(reader, "user_id"),
                public_key = GetString(reader, "public_key"),
                private_key = GetString(reader, "private_key"),
                key_type = GetString(reader, "key_type"),
                registered_id = GetString(reader, "registered_id"),
                registered_at = GetInt64(reader, "registered_at"),
                created_at = GetString(reader, "created_at"),
                updated_at = GetString(reader, "updated_at"),
            };
        }
    }
}
