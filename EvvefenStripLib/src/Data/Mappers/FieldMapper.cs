/*
 * Reads one fields row into a Field by column name; FieldAndFieldTypeMapper calls this MapItem as
 * its base and then adds the joined type.
 */
using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Maps a fields row without its type.
    /// </summary>
    public class FieldMapper : DataMapper<Field> {

        public override Field MapItem(DbDataReader reader) {
            // idx goes through GetNullableInt64, so a field stored without a position keeps a null
            // idx.
            return new Field {
                id = GetString(reader, Field.Columns.id),
                entry_id = GetString(reader, Field.Columns.entry_id),
                idx = GetNullableInt64(reader, Field.Columns.idx),
                type_id = GetString(reader, Field.Columns.type_id),
                value = GetString(reader, Field.Columns.value),
                created_at = GetString(reader, Field.Columns.created_at),
                updated_at = GetString(reader, Field.Columns.updated_at)
            };
        }
    }
}
