using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Maps a categories row. The prefix form reads the same columns under aliases such as
    /// _category_id, which the entry queries use for the joined category.
    /// </summary>
    public class CategoryMapper : DataMapper<Category> {
        private readonly string columnPrefix;

        public CategoryMapper() : this(string.Empty) {
        }

        public CategoryMapper(string columnPrefix) {
            this.columnPrefix = columnPrefix;
        }

        public override Category MapItem(DbDataReader reader) {
            return new Category {
                id = GetString(reader, columnPrefix + Category.Columns.id),
                name = GetString(reader, columnPrefix + Category.Columns.name),
                image = GetString(reader, columnPrefix + Category.Columns.image),
                idx = GetNullableInt64(reader, columnPrefix + Category.Columns.idx),
                created_at = GetString(reader, columnPrefix + Category.Columns.created_at),
                updated_at = GetString(reader, columnPrefix + Category.Columns.updated_at)
            };
        }
    }
}
