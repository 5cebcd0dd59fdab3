/*
 * Forward-only reader over one prepared SQLite statement, which it owns and finalizes in Close.
 * Read and NextResult both step the statement once, so each call moves to the next row of the same
 * result. Values are pulled straight from the current row by ordinal, with names resolved through
 * a map built on first use. Many DbDataReader members throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using NLog;
using SQLitePCL;
using Evvefen.StripLib.Data.Mappers;

namespace Evvefen.StripLib.Data
{
    public class SQLiteDataReader : DbDataReader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null after Close; VerifyState turns access through the members that check it into
        /// SQLiteException.
        /// </summary>
        protected sqlite3_stmt statement;
        /// <summary>
        /// Used only to read the error code and message when a step fails.
        /// </summary>
        private readonly sqlite3 database;
        /// <summary>
        /// Cached on first read of FieldCount, since a prepared statement's column count does not
        /// change as rows are stepped.
        /// </summary>
        private int? fieldCount;
        /// <summary>
        /// Built once on the first GetOrdinal call; lookups are exact and case-sensitive.
        /// </summary>
        private IDictionary<string, int> columnMap;

        public SQLiteDataReader(sqlite3 database, sqlite3_stmt statement)
        {
            this.database = database;
            this.statement = statement;
        }

        public override string GetName(int ordinal)
        {
            VerifyState();
            return raw.sqlite3_column_name(statement, ordinal).utf8_to_string();
        }

        public override int FieldCount
        {
            get
            {
                if (!fieldCount.HasValue)
                {
                    fieldCount = raw.sqlite3_column_count(statement);
                }
                return fieldCount.Value;
            }
        }

        /// <summary>
        /// Chooses the type by SQLite's storage class in the current row, not the declared column
        /// type: INTEGER gives long, FLOAT double, TEXT string, BLOB byte[], and NULL or any other
        /// code null. An integer column therefore reads as a boxed long, and unboxing it straight
        /// to int fails.
        /// </summary>
        public override object this[int ordinal]
        {
            get
            {
                VerifyState();

                var columnType = raw.sqlite3_column_type(statement, ordinal);
                switch (columnType)
                {
                    case raw.SQLITE_INTEGER:
                        return raw.sqlite3_column_int64(statement, ordinal);

                    case raw.SQLITE_FLOAT:
                        return raw.sqlite3_column_double(statement, ordinal);

                    case raw.SQLITE_TEXT:
                        return raw.sqlite3_column_text(statement, ordinal).utf8_to_string();

                    case raw.SQLITE_BLOB:
                        return raw.sqlite3_column_blob(statement, ordinal).ToArray();

                    case raw.SQLITE_NULL:
                        return null;

                    default:
                        return null;
                }
            }
        }

        public override object this[string name]
        {
            get
            {
                VerifyState();
                return this[GetOrdinal(name)];
            }
        }

        /// <summary>
        /// ROW returns true and DONE false. Any other code closes the reader, logs the connection's
        /// pending statements and throws SQLiteException with SQLite's code, so the reader cannot
        /// be used after an error.
        /// </summary>
        public override bool NextResult()
        {
            VerifyState();

            var rc = raw.sqlite3_step(statement);
            if (rc == raw.SQLITE_ROW)
                return true;
            if (rc == raw.SQLITE_DONE)
                return false;

            var errorCode = raw.sqlite3_errcode(database);
            var errorDescription = raw.sqlite3_errmsg(database).utf8_to_string();
            logger.Error($"sqlite3_step error code:{errorCode} message:{errorDescription}");
            Close();
            SQLite3Extensions.LogPendingSQLiteStatements(database, "DataReader error");
            throw new SQLiteException(errorDescription, errorCode);
        }

        public override bool Read()
        {
            return NextResult();
        }

        public override int GetOrdinal(string name)
        {
            VerifyState();
            if (columnMap == null)
            {
                columnMap = new Dictionary<string, int>();

                // Duplicate column names, such as two columns both named id from a join, make
                // Dictionary.Add throw ArgumentException on the first lookup.
                for (var i = 0; i < FieldCount; i++)
                {
                    var columnName = raw.sqlite3_column_name(statement, i).utf8_to_string();

                    columnMap.Add(columnName, i);
                }
            }

            if (columnMap.ContainsKey(name))
            {
                return columnMap[name];
            }

            // A name not in the result throws SQLiteException.
            throw new SQLiteException($"Column:{name} not found");
        }

        public override string GetString(int ordinal)
        {
            VerifyState();
            return raw.sqlite3_column_text(statement, ordinal).utf8_to_string();
        }

        public override double GetDouble(int ordinal)
        {
            VerifyState();
            // SQLite stores floats as 8-byte doubles, so the value is returned at full precision.
            return raw.sqlite3_column_double(statement, ordinal);
        }

        /// <summary>
        /// Narrows the double, so digits beyond float precision are lost.
        /// </summary>
        public override float GetFloat(int ordinal)
        {
            return (float)GetDouble(ordinal);
        }

        /// <summary>
        /// SQLite's conversion keeps only the low 32 bits of a larger integer, without an overflow
        /// check.
        /// </summary>
        public override int GetInt32(int ordinal)
        {
            return raw.sqlite3_column_int(statement, ordinal);
        }

        public override long GetInt64(int ordinal)
        {
            return raw.sqlite3_column_int64(statement, ordinal);
        }

        /// <summary>
        /// Clearing the statement makes repeated calls do nothing; DbDataReader's Dispose calls
        /// Close, so a using block also ends here.
        /// </summary>
        public override void Close()
        {
            if (statement != null)
            {
                raw.sqlite3_finalize(statement);
                statement?.Dispose();
                statement = null;
            }
        }

        /// <summary>
        /// Reads the column as text: integer text gives true unless it is 0, so "2" is true;
        /// otherwise only "true" in any letter case is true, so "yes" is false.
        /// </summary>
        public override bool GetBoolean(int ordinal)
        {
            bool result;
            var value = raw.sqlite3_column_text(statement, ordinal).utf8_to_string();

            if (int.TryParse(value, out var parsedInt))
            {
                result = Convert.ToInt32(parsedInt) != 0;
            }
            else
            {
                result = string.Equals(value, bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
            }
            return result;
        }

        #region unsupported members

        /// <summary>
        /// In this region IsDBNull and GetValue work, GetValue through the indexer; the rest throw
        /// NotSupportedException, so HasRows, IsClosed and GetDateTime cannot be used.
        /// </summary>
        public override int Depth => throw new NotSupportedException();
        public override int GetValues(object[] values) => throw new NotSupportedException();
        public override bool IsDBNull(int ordinal) => raw.sqlite3_column_type(statement, ordinal) == raw.SQLITE_NULL;
        public override bool HasRows => throw new NotSupportedException();
        public override bool IsClosed => throw new NotSupportedException();
        public override int RecordsAffected => throw new NotSupportedException();
        public override DataTable GetSchemaTable() => throw new NotSupportedException();
        public override byte GetByte(int ordinal) => throw new NotSupportedException();
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override char GetChar(int ordinal) => throw new NotSupportedException();
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override Guid GetGuid(int ordinal) => throw new NotSupportedException();
        public override short GetInt16(int ordinal) => throw new NotSupportedException();
        public override DateTime GetDateTime(int ordinal) => throw new NotSupportedException();
        public override decimal GetDecimal(int ordinal) => throw new NotSupportedException();
        public override string GetDataTypeName(int ordinal) => throw new NotSupportedException();
        public override Type GetFieldType(int ordinal) => throw new NotSupportedException();
        public override object GetValue(int ordinal) => this[ordinal];
        public override IEnumerator GetEnumerator() => throw new NotSupportedException();

        #endregion unsupported members

        /// <summary>
        /// Guards the members that call it; GetInt32, GetInt64, GetBoolean and IsDBNull read the
        /// statement without this check.
        /// </summary>
        private void VerifyState()
        {
            if (statement == null) throw new SQLiteException("Statement is null");
        }
    }
}
