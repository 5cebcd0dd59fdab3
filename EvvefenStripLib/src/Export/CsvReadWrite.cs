using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LumenWorks.Framework.IO.Csv;
using NLog;

namespace Evvefen.StripLib.Export
{
  /// <summary>
  /// Shared path handling for CSV reading and writing; the three path fields are fixed once in the
  /// constructor.
  /// </summary>
  public class CsvBase
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    #region Variables
    protected List<string> _columns;
    #endregion

    #region Properties
    public virtual List<string> Columns { get => _columns; set => _columns = value; }

    public string FilePath;
    public string DirectoryPath;
    public string FileName;

    #endregion

    protected CsvBase(string file)
    {
      DirectoryPath = Path.GetDirectoryName(file);
      FileName = Path.GetFileName(file);
      FilePath = Path.GetFullPath(file);
    }
  }

  public class CsvFileWriter : CsvBase, IDisposable
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    #region Variables
    private StreamWriter _writer;
    #endregion

    #region Constructors
    public CsvFileWriter(string file) : base(file)
    {
      // We are writing to a file
      _writer = new StreamWriter(File.Open(FilePath, FileMode.Create, FileAccess.Write));
    }
    #endregion

    #region Properties
    /// <summary>
    /// Assigning Columns on the writer also writes the header row, so set it exactly once and
    /// before any Write call.
    /// </summary>
    public override List<string> Columns
    {
      get { return _columns; }
      set
      {
        _columns = value;
        WriteLine(_columns);
      }
    }
    #endregion

    /// <summary>
    /// Private method to take a list of strings and write them to the file
    /// </summary>
    /// <param name="columns">IEnumberable of string of columns headers</param>
    private void WriteLine(IEnumerable<string> columns)
    {
      // Null or empty values are written as an empty field without quotes; every other value is
      // quoted and embedded quotes are doubled, e.g. a"b becomes "a""b".
      _writer.WriteLine(String.Join(",", columns.Select(c => String.IsNullOrEmpty(c) ? "" : "\"" + c.Replace("\"", "\"\"") + "\"").ToArray()));
    }

    /// <summary>
    /// Writes a single dictionary of key/value pairs to the file
    /// </summary>
    /// <param name="record">A dictionary of string/string</param>
    public void Write(IDictionary<string, string> record)
    {
      // Output follows the column order; keys in the record that are not columns are dropped and
      // missing ones become empty fields.
      WriteLine(_columns.Select(c => record.ContainsKey(c) ? record[c] : ""));
    }

    #region IDisposable Support
    // Dispose
    public virtual void Dispose()
    {
      if (_writer != null)
      {
        _writer.Dispose();
      }
      _writer = null;
    }
    #endregion
  }

  public class CsvFileReader : CsvBase, IDisposable
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    #region IDisposable Support
    private CsvReader _reader;

    private Dictionary<string, string> _record;
    #endregion

    #region Properties
    public Dictionary<string, string> Record => _record;
    #endregion

    #region Constructors
    public CsvFileReader(string file) : base(file)
    {
      // The second argument tells the reader the first row holds headers, which become the column
      // names.
      _reader = new CsvReader(new StreamReader(file), true);
      Columns = new List<string>(_reader.GetFieldHeaders());
    }
    #endregion

    #region Methods
    /// <summary>
    /// Reads a record into a dictionary to iterate over or pass back to the import method
    /// </summary>
    /// <returns>True if a record was read and false when there are no more records</returns>
    public bool Read()
    {
      if (_reader.ReadNextRecord())
      {
        // Keys match case-insensitively, so callers can look up a column by any casing.
        _record = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        for (var n = 0; n < Columns.Count; n++)
        {
          var value = _reader[n];

          // Empty fields are left out of the dictionary, so callers must treat a missing key as an
          // empty value.
          if (!string.IsNullOrEmpty(value))
          {
            _record[Columns[n]] = value;
          }
        }

        return true;
      }

      return false;
    }
    #endregion

    // Dispose
    #region IDisposable Support

    public virtual void Dispose()
    {
      if (_reader != null)
      {
        _reader.Dispose();
      }
      _reader = null;
    }
    #endregion
  }
}
