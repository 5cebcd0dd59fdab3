/*
 * Stores field types in the types table and reports how many fields use each one. Lookups by id
 * and name return single rows, and FindByNameLowerCase matches names regardless of ASCII case.
 * Save chooses insert or update from Exists and stores is_masked as 0 or 1; the overload without a
 * transaction opens its own. SaveIndices rewrites only the idx values flagged as modified, sharing
 * one timestamp.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories {
    public class FieldTypeRepository : DataRepository<FieldType>, IDataRepository<FieldType> {
        //Logger
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public FieldTypeRepository(ISQLiteConnection connection) : base(connection, new SystemClock()) {
        }

        public override FieldType FindById(string id) {
            var SQL = $"SELECT * FROM types WHERE {nameof(Evvefen.StripLib.Model.FieldType.id)} = ?;";

            return Single(ExecuteQuery(SQL, id));
        }

        public FieldType FindByName(string name) {

            // LIMIT 1 leaves a single row even when a name occurs more than once.
            var SQL = $"SELECT * FROM types WHERE {nameof(FieldType.name)} = ? LIMIT 1;";

            return Single(ExecuteQuery(SQL, name));
        }

        public FieldType FindByNameLowerCase(string name) {

            var SQL = $"SELECT * FROM types WHERE {nameof(FieldType.name)} = ? COLLATE NOCASE LIMIT 1;";

            // ASCII A to Z are lowered by setting bit 0x20, e.g. Email becomes email, and other
            // characters pass unchanged; COLLATE NOCASE also makes the comparison ignore ASCII
            // case, so a stored Email still matches. A null name throws from Select.
            return Single(ExecuteQuery(SQL, new string(name.Select(c => c >= 'A' && c <= 'Z' ? (char)(c | 0x20) : c).ToArray())));
        }

        /// <summary>
        /// Gets a result with a list of idType / Count key value pairs.
        /// </summary>
        public List<KeyValuePair<string, int>> GetFieldTypeFrequencyIndex() {
            var results = new List<KeyValuePair<string, int>>();

            // The CTE counts fields per type_id; the LEFT JOIN keeps types with no fields, whose
            // NULL count the CASE turns into 0, and NULLS LAST puts them after every used type.
            // Example: a type used by five fields gives (id, 5) ahead of an unused type's (id, 0).
            var SQL = @"WITH type_count AS (
                        SELECT type_id, count(*) AS cnt FROM fields
                        GROUP BY type_id
                        )
                        SELECT t.*, CASE WHEN tc.cnt IS NULL THEN 0 ELSE tc.cnt END AS cnt
                        FROM types t LEFT OUTER JOIN type_count tc ON t.id = tc.type_id
                        ORDER BY tc.cnt DESC NULLS LAST;";

            // Pairs are added in the query's order, so the list comes back already sorted by
            // count.
            var rider = ExecuteRawQuery(SQL);
            while (rider.Read()) {
                results.Add(new KeyValuePair<string, int>(rider.GetString(rider.GetOrdinal("id")), rider.GetInt32(rider.GetOrdinal("cnt"))));
            }
            rider.Close();
            return results;
        }

        public void Delete(ISQLiteTransaction transaction, FieldType fieldType) {
            // Removes only the types row; FieldRepository.MergeFieldTypes and DeleteByFieldType
            // act on the fields that point at a type.
            var SQL = $@"DELETE from types WHERE {nameof(FieldType.id)} = ?;";

            ExecuteNonQuery(transaction, SQL, fieldType.id);
        }

        public void Save(FieldType fieldType) {
            // Opens a transaction just for this single save.
            this.PerformInTransaction(transaction => {
                this.Save(transaction, fieldType);
            });
        }

        public void Save(ISQLiteTransaction transaction, FieldType fieldType) {
            this.Save(transaction, fieldType, null, null);
        }

        public void Save(ISQLiteTransaction transaction, FieldType fieldType, string createdAt, string updatedAt) {

            // An existing type is written only if it has property changes, and its audit timestamp
            // is refreshed before the update.
            if (fieldType.Exists()) {
                if (fieldType.HasPropertyChanges()) {
                    fieldType.UpdateAuditTimestamp();
                    string updateSql = $@"UPDATE types SET {nameof(FieldType.mode)} = ?, {nameof(FieldType.name)} = ?, {nameof(FieldType.created_at)} = ?, {nameof(FieldType.is_masked)} = ?, {nameof(FieldType.updated_at)} = ?, {nameof(FieldType.idx)} = ? WHERE {nameof(FieldType.id)} = ?;";
                    // is_masked is nullable: only true stores 1, while false and null both store
                    // 0.
                    this.ExecuteNonQuery(transaction, updateSql, fieldType.mode, fieldType.name, fieldType.created_at, fieldType.is_masked.HasValue && fieldType.is_masked.Value ? 1 : 0, fieldType.updated_at, fieldType.idx, fieldType.id);
                }
            }
            else {

                // The id and audit timestamps are set before the insert so the statement writes
                // them.
                fieldType.id = this.CreateUUID();
                fieldType.SetAuditTimestamp();
                string insertSql = $@"INSERT INTO types ({nameof(FieldType.id)},{nameof(FieldType.mode)},{nameof(FieldType.name)},{nameof(FieldType.created_at)},{nameof(FieldType.is_masked)},{nameof(FieldType.updated_at)},{nameof(FieldType.idx)}) VALUES(?,?,?,?,?,?,?);";
                //Insert
                this.ExecuteNonQuery(transaction, insertSql, fieldType.id, fieldType.mode, fieldType.name, fieldType.created_at, fieldType.is_masked.HasValue && fieldType.is_masked.Value ? 1 : 0, fieldType.updated_at, fieldType.idx);
            }
        }

        public void SaveIndices(IList<FieldType> fieldTypes) {
            this.PerformInTransaction(t => {
                var currentTimestamp = GetCurrentUTCTimestamp();
                string updateSql = $"UPDATE types SET {nameof(FieldType.idx)} = ?, {nameof(FieldType.updated_at)} = ? WHERE {nameof(FieldType.id)} = ?;";

                foreach (var ft in fieldTypes) {
                    // Only types whose idx is flagged modified are rewritten, all with the one
                    // timestamp taken above.
                    if (ft.PropertyModified(nameof(FieldType.idx))) {
                        ft.UpdateAuditTimestamp(currentTimestamp);
                        ExecuteNonQuery(t, updateSql, ft.idx, ft.updated_at, ft.id);
                    }
                }
            });
        }

        public override DataMapper<FieldType> GetDataMapper() {
            // The default mapper for rows of the types table.
            return new FieldTypeMapper();
        }

        public override string GetTableName() {
            return "types";
        }
    }
}
