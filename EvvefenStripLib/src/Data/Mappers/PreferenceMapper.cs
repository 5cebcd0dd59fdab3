/*
 * Maps each preferences row into a Preference from the six columns named in Preference.Columns.
 */
using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    public class PreferenceMapper : DataMapper<Preference> {

        public override Preference MapItem(DbDataReader reader) {
            // Every value, timestamps included, is read as a string; a column the query left out
            // makes GetOrdinal throw.
            return new Preference {
                id = GetString(reader, Preference.Columns.Id),
                scope = GetString(reader, Preference.Columns.Scope),
                name = GetString(reader, Preference.Columns.Name),
                value = GetString(reader, Preference.Columns.Value),
                created_at = GetString(reader, Preference.Columns.CreatedAt),
                updated_at = GetString(reader, Preference.Columns.UpdatedAt)
            };
        }
    }
}
