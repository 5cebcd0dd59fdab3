using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Maps a types row, or with a prefix the same columns under aliases such as types_id. A NULL
    /// is_masked stays null; old rows holding 'True' or 'False' read as booleans too.
    /// </summary>
    public class FieldTypeMapper : DataMapper<FieldType> {
        private readonly string columnPrefix;

        public FieldTypeMapper() : this(string.Empty) {
        }

        public FieldTypeMapper(string columnPrefix) {
            this.columnPrefix = columnPrefix;
        }

        public override FieldType MapItem(DbDataReader reader) {
            var isMaskedOrdinal = reader.GetOrdinal(columnPrefix + FieldType.Columns.is_masked);

            return new FieldType {
                id = GetString(reader, columnPrefix + FieldType.Columns.id),
                mode = GetString(reader, columnPrefix + FieldType.Columns.mode),
                name = GetString(reader, columnPrefix + FieldType.Columns.name),
                is_masked = reader[isMaskedOrdinal] == null ? (bool?)null : reader.GetBoolean(isMaskedOrdinal),
                idx = GetNullableInt64(reader, columnPrefix + FieldType.Columns.idx),
                created_at = GetString(reader, columnPrefix + FieldType.Columns.created_at),
                updated_at = GetString(reader, columnPrefix + FieldType.Columns.updated_at)
            };
        }
    }
}
