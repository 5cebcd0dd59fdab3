/*
 * Builds a Binary from one data-reader row, looking each column up by name, so the query's column
 * order does not matter.
 */
using System;
using Evvefen.StripLib.Attachments;

namespace Evvefen.StripLib.Data.Mappers {
    public class BinaryMapper : DataMapper<Binary> {

        public override Binary MapItem(System.Data.Common.DbDataReader reader) {
            var item = new Binary {
                id = reader.GetString(reader.GetOrdinal("id")),
                attachment_id = reader.GetString(reader.GetOrdinal("attachment_id")),
                data = (Byte[])reader.GetValue(reader.GetOrdinal("data")),
                created_at = reader.GetString(reader.GetOrdinal("created_at")),
                updated_at = reader.GetString(reader.GetOrdinal("updated_at"))
            };

            return item;
        }
    }
}
