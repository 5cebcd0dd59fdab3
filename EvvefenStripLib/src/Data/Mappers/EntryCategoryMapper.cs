/*
 * Builds an Entry from each row by column name and, for queries that join categories, a nested
 * Category from the same row; the base Map calls MapItem once per row.
 */
using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Maps an entries row and, when the query joined it, the entry's category from the
    /// _category_ columns. A NULL _category_id (no such category) leaves Category unset.
    /// </summary>
    public class EntryCategoryMapper : DataMapper<Entry> {
        private const string CategoryPrefix = "_category_";
        /// <summary>
        /// One shared instance reads the category columns under this prefix, so categories.name is
        /// expected as _category_name on the same row.
        /// </summary>
        private readonly CategoryMapper categoryMapper = new CategoryMapper(CategoryPrefix);

        public override Entry MapItem(DbDataReader reader) {
            var item = new Entry {
                id = GetString(reader, Entry.Columns.id),
                category_id = GetString(reader, Entry.Columns.category_id),
                name = GetString(reader, Entry.Columns.name),
                image = GetString(reader, Entry.Columns.image),
                touched_at = GetString(reader, Entry.Columns.touched_at),
                updated_at = GetString(reader, Entry.Columns.updated_at),
                created_at = GetString(reader, Entry.Columns.created_at),
                idx = GetNullableInt64(reader, Entry.Columns.idx),
                type = GetNullableInt64(reader, Entry.Columns.type),
                is_favorite = GetNullableInt64(reader, Entry.Columns.is_favorite),
                is_template = GetNullableInt64(reader, Entry.Columns.is_template)
            };

            // HasColumn runs first because GetString finds the column with GetOrdinal, which
            // throws when the query selected no category columns; only joined rows reach the id
            // check.
            if (HasColumn(reader, CategoryPrefix + Category.Columns.id) && GetString(reader, CategoryPrefix + Category.Columns.id) != null) {
                item.Category = categoryMapper.MapItem(reader);
            }

            return item;
        }
    }
}
