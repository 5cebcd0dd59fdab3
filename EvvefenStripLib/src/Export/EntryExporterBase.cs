using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Evvefen.StripLib.Data;

namespace Evvefen.StripLib.Export
{
  /// <summary>
  /// Turns the rows of the export query (category_*, entry_*, type_name and field_value columns,
  /// one row per field, rows of one entry together) into one record per entry, in the columns
  /// EntryImporter reads back: the special columns, one column per field type named after it, and
  /// Note Entry for untyped fields such as a note's text. Several fields of one type are joined
  /// with "|", and a "|" inside a value is written as "\|".
  /// </summary>
  public abstract class EntryExporterBase
  {
    public const string CategoryColumn = "Category";
    public const string CategoryIdColumn = "CategoryID";
    public const string CategoryIconColumn = "Category Icon";
    public const string EntryColumn = "Entry";
    public const string EntryIdColumn = "EntryID";
    public const string EntryIconColumn = "Entry Icon";
    public const string FavoriteEntryColumn = "Favorite";
    public const string NoteEntryColumn = "Note Entry";

    /// <summary>
    /// In header order; Note Entry is written after the field type columns.
    /// </summary>
    public static readonly ICollection<string> SpecialColumns = new[]
    {
      CategoryColumn, CategoryIdColumn, CategoryIconColumn, EntryColumn, EntryIdColumn, EntryIconColumn, FavoriteEntryColumn, NoteEntryColumn
    };

    protected readonly ISQLiteConnection Connection;
    private readonly IDataReader reader;

    protected EntryExporterBase(ISQLiteConnection connection, IDataReader reader)
    {
      Connection = connection;
      this.reader = reader;
    }

    /// <summary>Receives every column once, before the first entry.</summary>
    public abstract void WriteHeader(List<string> headers);

    /// <summary>Receives one entry; fields the entry lacks are absent from the record.</summary>
    public abstract void WriteEntry(Dictionary<string, string> record);

    /// <summary>
    /// Reads all rows first, since the header needs every field type, then writes the header and
    /// the entries in the order they came. The reader is disposed.
    /// </summary>
    public void Export()
    {
      var records = new List<Dictionary<string, string>>();
      var recordsByEntryId = new Dictionary<string, Dictionary<string, string>>();
      var fieldColumns = new List<string>();

      using (reader)
      {
        while (reader.Read())
        {
          var entryId = Get("entry_id");
          if (!recordsByEntryId.TryGetValue(entryId, out var record))
          {
            record = new Dictionary<string, string>
            {
              [CategoryColumn] = Get("category_name") ?? string.Empty,
              [CategoryIdColumn] = Get("category_id"),
              [CategoryIconColumn] = Get("category_image"),
              [EntryColumn] = Get("entry_name") ?? string.Empty,
              [EntryIdColumn] = entryId,
              [EntryIconColumn] = Get("entry_image"),
              [FavoriteEntryColumn] = (Get("entry_is_favorite") == "1").ToString()
            };
            recordsByEntryId[entryId] = record;
            records.Add(record);
          }

          var typeName = Get("type_name");
          var column = string.IsNullOrEmpty(typeName) ? NoteEntryColumn : typeName;
          if (column != NoteEntryColumn && !fieldColumns.Contains(column)) fieldColumns.Add(column);

          var value = (Get("field_value") ?? string.Empty).Replace("|", "\\|");
          record[column] = record.TryGetValue(column, out var earlier) ? earlier + "|" + value : value;
        }
      }

      WriteHeader(SpecialColumns.Where(c => c != NoteEntryColumn).Concat(fieldColumns).Append(NoteEntryColumn).ToList());
      records.ForEach(WriteEntry);
    }

    private string Get(string column)
    {
      var value = reader[column];
      return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
  }
}
