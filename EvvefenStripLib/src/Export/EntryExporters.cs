/*
 * Two exporters that write the records supplied through EntryExporterBase. The text exporter
 * ignores headers and writes each record as a dashed separator line followed by "name: value"
 * lines, with entry and category first. The CSV exporter passes headers and records to a
 * CsvFileWriter. That writer must be assigned to Writer before WriteHeader is called, because
 * assigning its Columns writes the header row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NLog;
using Evvefen.StripLib.Data;

namespace Evvefen.StripLib.Export
{
  public class TextEntryExporter : EntryExporterBase, IDisposable
  {
    private StreamWriter _writer;

    public TextEntryExporter(ISQLiteConnection connection, IDataReader reader, string file) : base(connection, reader)
    {
      _writer = new StreamWriter(File.Open(file, FileMode.Create, FileAccess.Write));
    }

    public override void WriteHeader(List<string> headers)
    {
    }

    public override void WriteEntry(Dictionary<string, string> record)
    {
      _writer.WriteLine("----------------------------------------");
      _writer.WriteLine($"{EntryColumn}: {record[EntryColumn]}");
      _writer.WriteLine($"{CategoryColumn}: {record[CategoryColumn]}");

      foreach (string key in record.Keys)
      {
        // Entry and category were already printed above. Other special columns are skipped, except
        // the note entry column, which is listed with the ordinary fields in the dictionary's key
        // enumeration order.
        if (key == NoteEntryColumn || !EntryExporterBase.SpecialColumns.Contains(key))
        {
          _writer.WriteLine($"{key}: {record[key]}");
        }
      }
    }

    public virtual void Dispose()
    {
      if (_writer != null)
      {
        _writer.Dispose();
      }
      _writer = null;
    }
  }

  public class CsvEntryExporter : EntryExporterBase
  {
    public CsvFileWriter Writer;

    public CsvEntryExporter(ISQLiteConnection connection, IDataReader reader) : base(connection, reader)
    {
    }

    public override void WriteHeader(List<string> fields)
    {
      Writer.Columns = fields;
    }

    public override void WriteEntry(Dictionary<string, string> record)
    {
      Writer.Write(record);
    }
  }
}
