/*
 * Reads and writes rows of the fields table, which tie an entry to a field type and a value.
 * Column names given for ordering or grouping are checked by SafeColumn before being spliced into
 * SQL, while values go through ? parameters. FindByEntryId joins each field to its type for
 * FieldAndFieldTypeMapper; most other reads pass no mapper. Saving picks update or insert per
 * field and stamps created_at and updated_at itself only when the repository was built with
 * manageAuditFields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories {
    public class FieldRepository : DataRepository<Field>, IFieldRepository {

        /// <summary>
        /// When false, Save writes whatever timestamps the Field already carries; when true, it
        /// overwrites them with the value from GetCurrentUTCTimestamp.
        /// </summary>
        private bool manageAuditFields = false;

        public FieldRepository(ISQLiteConnection connection, bool manageAuditFields) : base(connection, new SystemClock())
            { this.manageAuditFields = manageAuditFields; }

        /// <summary>
        /// Accepts only an identifier starting with a letter or underscore and continuing with
        /// letters, digits, underscores or dots. Example: created_at and fields.idx are returned
        /// unchanged, while idx desc, a quoted name, an empty string or null throw
        /// ArgumentException.
        /// </summary>
        private static string SafeColumn(string column) {
            if (column == null || !Regex.IsMatch(column, @"^[A-Za-z_][A-Za-z0-9_\.]*$")) {
                throw new ArgumentException("Invalid column name.", nameof(column));
            }
            return column;
        }

        public IList<Field> GetAll(string orderByColumn) {
            // Always sorts descending; the column is validated because it is spliced into the SQL
            // text rather than bound.
            var SQL = $"SELECT * FROM fields ORDER BY {SafeColumn(orderByColumn)} DESC;";
            return ExecuteQuery(SQL);
        }

        public IList<Field> GetAll(string groupByColumn, string orderByColumn, ListSortDirection direction) {
            // Any direction other than Ascending yields DESC; both column names pass through
            // SafeColumn.
            var SQL = $"SELECT * FROM fields GROUP BY {SafeColumn(groupByColumn)} ORDER BY {SafeColumn(orderByColumn)} {(direction == ListSortDirection.Ascending ? "ASC" : "DESC")};";
            return ExecuteQuery(SQL);
        }

        public override Field FindById(string id) {
            return Single(ExecuteQuery("SELECT * FROM fields where id = ?", id));
        }

        public IList<Field> FindByEntryId(string entryId) {

            // Type columns get a types_ prefix so they do not clash with the field's own id, idx
            // and timestamp columns. idx is cast to integer so ordering is numeric, 2, 9, 10
            // rather than the text order 10, 2, 9; equal idx values fall back to created_at.
            var SQL = $@"SELECT fields.id, fields.idx, fields.value, fields.created_at,
                        fields.updated_at, fields.entry_id, fields.type_id,
                        types.id as types_id, types.mode as types_mode, types.name as types_name,
                        types.created_at as types_created_at, types.is_masked as types_is_masked,
                        types.updated_at as types_updated_at, types.idx as types_idx
                        FROM fields
                        LEFT OUTER JOIN types ON fields.type_id = types.id
                        WHERE fields.entry_id = ?
                        ORDER BY cast(fields.{nameof(Field.idx)} as integer), fields.{nameof(Model.Field.created_at)} ASC;";

            return ExecuteQuery(new FieldAndFieldTypeMapper(), SQL, entryId);
        }

        public IEnumerable<string> FindFieldValuesByFieldTypeId(string fieldTypeId) {
            var valueResults = new List<string>();

            // Groups identical values and counts their uses, so each distinct value appears once,
            // the most used first.
            var SQL = @"select f.value, count(id) AS count
                        from fields f
                        where f.type_id = ?
                        group by f.value
                        order by count desc;";

            // NULL and empty values are dropped, so the list can be shorter than the number of
            // groups.
            var reader = ExecuteRawQuery(SQL, fieldTypeId);
            if (reader != null) {
                while (reader.Read()) {
                    var fieldValue = reader.IsDBNull(0) ? null : reader.GetString(0);
                    if (!string.IsNullOrEmpty(fieldValue)) {
                        valueResults.Add(fieldValue);
                    }
                }
                reader.Close();
            }
            return valueResults;
        }

        public void MergeFieldTypes(ISQLiteTransaction transaction, FieldType sourceFieldType, FieldType selectedDestinationFieldType) {
            // Moves every field of the source type onto the destination type; only the fields
            // table changes here.
            var SQL = @"UPDATE fields SET type_id = ? WHERE type_id = ?;";
            ExecuteNonQuery(transaction, SQL, selectedDestinationFieldType.id, sourceFieldType.id);
        }

        public void DeleteByFieldType(ISQLiteTransaction transaction, FieldType fieldType) {
            // Removes all fields of the type; the types row is not touched here.
            var SQL = @"DELETE FROM fields WHERE type_id = ?;";
            ExecuteNonQuery(transaction, SQL, fieldType.id);
        }

        public int GetFieldCountByFieldType(FieldType fieldType) {
            var SQL = @"SELECT count(*) FROM fields WHERE type_id = ?;";
            // Convert.ToInt32 turns the scalar count into an int.
            return Convert.ToInt32(ExecuteScalar(SQL, fieldType.id));
        }

        public void Save(ISQLiteTransaction transaction, IList<Field> fields) {
            // Each field goes through the private Save in list order, so existing fields with no
            // changes issue no UPDATE.
            fields.EachWithIndex((f, i) => {
                Save(transaction, f);
            });
        }

        public void SaveIndices(IList<Field> fields) {
            // Runs in its own transaction and gives every rewritten field the same timestamp;
            // fields whose idx is not flagged modified cost no statement.
            this.PerformInTransaction(t => {
                var currentTimestamp = GetCurrentUTCTimestamp();
                string updateSql = $"UPDATE fields SET {nameof(Field.idx)} = ?, {nameof(Field.updated_at)} = ? WHERE {nameof(Evvefen.StripLib.Model.Field.id)} = ?;";

                foreach (Field f in fields) {
                    if (f.PropertyModified(nameof(Field.idx))) {
                        f.UpdateAuditTimestamp(currentTimestamp);
                        ExecuteNonQuery(t, updateSql, f.idx, f.updated_at, f.id);
                    }
                }
            });
        }

        public override DataMapper<Field> GetDataMapper() {
            return new FieldMapper();
        }

        public override string GetTableName() {
            return "fields";
        }

        public IList<Field> FindByFieldTypeId(string fieldTypeId) {
            var SQL = $"SELECT * FROM fields WHERE {nameof(Field.type_id)} = ?;";
            return ExecuteQuery(SQL, fieldTypeId);
        }

        public void Delete(ISQLiteTransaction transaction, IList<Field> fields) {
            // A null or empty list returns without running a statement.
            if (fields == null || fields.Count == 0) {
                return;
            }

            // Placeholders and ids are built from the same Exists filter, so their counts match;
            // e.g. three fields of which two exist give ?,? and two ids.
            var questionMarks = string.Join(",", fields.Where(f => f.Exists()).Select(f => "?"));
            var fieldIds = fields.Where(f => f.Exists()).Select(f => f.id).ToArray();

            var delete = $"DELETE FROM fields WHERE id in ({questionMarks});";
            ExecuteNonQuery(transaction, delete, fieldIds);
        }

        public void Delete(Field field) {
            var delete = "DELETE FROM fields WHERE id = ?;";
            // Runs without a transaction, unlike the list overload.
            ExecuteNonQuery(delete, field.id);
        }

        private void Save(ISQLiteTransaction transaction, Field field) {
            if (field == null) {
                return;
            }

            // One timestamp is taken per field, so fields saved through the list overload can
            // carry slightly different times.
            string currentTimestamp = GetCurrentUTCTimestamp();

            if (field.Exists()) {
                // Existing fields without property changes are skipped entirely.
                if (field.HasPropertyChanges()) {
                    if (this.manageAuditFields) {
                        field.updated_at = currentTimestamp;
                    }
                    // type_id is taken from the FieldType object, not field.type_id; a null
                    // FieldType writes NULL.
                    var typeId = field.FieldType == null ? (string)null : field.FieldType.id;

                    //Update field:
                    var format = $"UPDATE fields SET {nameof(Field.entry_id)} = ?, {nameof(Field.idx)} = ?, {nameof(Field.type_id)} = ?, {nameof(Field.value)} = ?, {nameof(Field.created_at)} = ?, {nameof(Field.updated_at)} = ? WHERE {nameof(Evvefen.StripLib.Model.Field.id)} = ?;";
                    ExecuteNonQuery(transaction, format, field.entry_id, field.idx, typeId, field.value, field.created_at, field.updated_at, field.id);
                }
            }
            else {
                // The new id is set on the object itself, so the caller's Field holds it after the
                // insert.
                field.id = CreateUUID();
                if (this.manageAuditFields) {
                    field.created_at = currentTimestamp;
                    field.updated_at = currentTimestamp;
                }

                var typeId = field.FieldType == null ? (string)null : field.FieldType.id;

                var format = $"INSERT INTO fields ({nameof(Field.id)}, {nameof(Field.entry_id)}, {nameof(Field.idx)}, {nameof(Field.type_id)}, {nameof(Field.value)}, {nameof(Field.created_at)}, {nameof(Field.updated_at)}) VALUES (?, ?, ?, ?, ?, ?, ?);";
                ExecuteNonQuery(transaction, format, field.id, field.entry_id, field.idx, typeId, field.value, field.created_at, field.updated_at);
            }
        }
    }
}
