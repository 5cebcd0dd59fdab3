// Stands in for LumenWorks.Framework.IO.Csv.CsvReader (LumenWorksCsvReader package): reads comma
// separated records from a TextReader. Fields may be quoted with '"' (a doubled quote inside is one quote,
// and commas and line breaks inside quotes belong to the field); unquoted fields are trimmed; empty lines are
// skipped. A record shorter than the header row reads the missing fields as empty strings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        private readonly TextReader reader;
        private readonly bool hasHeaders;
        private string[] headers;
        private string[] record = Array.Empty<string>();

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.hasHeaders = hasHeaders;
        }

        /// <summary>
        /// The first record when the reader was built with hasHeaders, otherwise an empty array.
        /// </summary>
        public string[] GetFieldHeaders()
        {
            if (headers == null)
            {
                headers = hasHeaders ? ReadRecord() ?? Array.Empty<string>() : Array.Empty<string>();
            }
            return headers;
        }

        public bool ReadNextRecord()
        {
            GetFieldHeaders();
            var next = ReadRecord();
            record = next ?? Array.Empty<string>();
            return next != null;
        }

        public string this[int field]
        {
            get
            {
                if (field < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(field));
                }
                return field < record.Length ? record[field] : string.Empty;
            }
        }

        /// <summary>
        /// Null at the end of the input.
        /// </summary>
        private string[] ReadRecord()
        {
            int c;
            // skip empty lines
            while ((c = reader.Peek()) == '\r' || c == '\n')
            {
                reader.Read();
            }
            if (c < 0)
            {
                return null;
            }

            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false, inQuotes = false;
            while (true)
            {
                c = reader.Read();
                if (inQuotes)
                {
                    if (c < 0 || (c == '"' && reader.Peek() != '"'))
                    {
                        inQuotes = false;
                    }
                    else
                    {
                        if (c == '"')
                        {
                            reader.Read();
                        }
                        field.Append((char)c);
                    }
                }
                else if (c == '"' && field.ToString().Trim().Length == 0 && !quoted)
                {
                    field.Clear();
                    quoted = inQuotes = true;
                }
                else if (c == ',' || c == '\r' || c == '\n' || c < 0)
                {
                    fields.Add(quoted ? field.ToString() : field.ToString().Trim());
                    field.Clear();
                    quoted = false;
                    if (c == '\r' && reader.Peek() == '\n')
                    {
                        reader.Read();
                    }
                    if (c != ',')
                    {
                        return fields.ToArray();
                    }
                }
                else if (!quoted)
                {
                    // text after a closing quote is dropped
                    field.Append((char)c);
                }
            }
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
