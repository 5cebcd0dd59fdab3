using System.Collections.Generic;
using System.Data.Common;

namespace Evvefen.StripLib.Data.Mappers {
    /// <summary>
    /// Turns the rows of a reader into model objects, one MapItem call per row. The column helpers
    /// look a column up by name, so a missing column throws; a NULL column reads as null, 0 or
    /// false.
    /// </summary>
    public abstract class DataMapper<T> {

        public abstract T MapItem(DbDataReader reader);

        /// <summary>
        /// Reads the reader to its end. The caller still owns and closes the reader.
        /// </summary>
        public virtual IList<T> Map(DbDataReader reader) {
            var items = new List<T>();

            while (reader.Read()) {
                items.Add(MapItem(reader));
            }

            return items;
        }

        protected static string GetString(DbDataReader reader, string column) {
            return reader.GetString(reader.GetOrdinal(column));
        }

        protected static long GetInt64(DbDataReader reader, string column) {
            return reader.GetInt64(reader.GetOrdinal(column));
        }

        protected static int GetInt32(DbDataReader reader, string column) {
            return reader.GetInt32(reader.GetOrdinal(column));
        }

        protected static bool GetBoolean(DbDataReader reader, string column) {
            return reader.GetBoolean(reader.GetOrdinal(column));
        }

        /// <summary>
        /// Null when the column holds NULL, for the nullable model properties such as idx.
        /// </summary>
        protected static long? GetNullableInt64(DbDataReader reader, string column) {
            var ordinal = reader.GetOrdinal(column);
            return reader[ordinal] == null ? (long?)null : reader.GetInt64(ordinal);
        }

        /// <summary>
        /// For mappers shared by queries that select different column sets.
        /// </summary>
        protected static bool HasColumn(DbDataReader reader, string column) {
            for (var i = 0; i < reader.FieldCount; i++) {
                if (reader.GetName(i) == column) {
                    return true;
                }
            }

            return false;
        }

        protected static byte[] GetBytes(DbDataReader reader, string column) {
            return reader[reader.GetOrdinal(column)] as byte[];
        }
    }
}
