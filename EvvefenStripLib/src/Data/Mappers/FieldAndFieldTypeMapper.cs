using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Maps a fields row joined with its type, whose columns carry the types_ prefix. A field
    /// whose type row is missing (types_id NULL) keeps FieldType unset.
    /// </summary>
    public class FieldAndFieldTypeMapper : FieldMapper {
        private const string TypePrefix = "types_";
        private readonly FieldTypeMapper fieldTypeMapper = new FieldTypeMapper(TypePrefix);

        public override Field MapItem(DbDataReader reader) {
            var item = base.MapItem(reader);

            if (GetString(reader, TypePrefix + FieldType.Columns.id) != null) {
                item.FieldType = fieldTypeMapper.MapItem(reader);
            }

            return item;
        }
    }
}
