/*
 * Writes two rows through CsvFileWriter into a temporary file and reads them back with
 * CsvFileReader, checking that quotes, commas and empty fields survive the round trip and that the
 * header keeps the order given in Columns.
 */
using System.Collections.Generic;
using Evvefen.StripLib.Export;
using Xunit;

namespace Evvefen.StripLib.Tests
{
    public class ExportTests
    {
        [Fact]
        public void CsvWrittenIsReadBackWithQuotesCommasAndEmptyFields()
        {
            using var folder = new TempFolder();
            var file = folder.File("entries.csv");
            using (var writer = new CsvFileWriter(file))
            {
                writer.Columns = new List<string> { "Entry", "Category", "Password" };
                writer.Write(new Dictionary<string, string> { ["Entry"] = "Bank, \"main\"", ["Category"] = "Money", ["Password"] = "p\"w,1" });
                writer.Write(new Dictionary<string, string> { ["Entry"] = "Mail", ["Password"] = "" });
            }

            using var reader = new CsvFileReader(file);
            Assert.Equal(new[] { "Entry", "Category", "Password" }, reader.Columns);
            Assert.True(reader.Read());
            // The key is looked up in lower case, so this passes only if Record matches column
            // names without regard to case.
            Assert.Equal("Bank, \"main\"", reader.Record["entry"]);
            Assert.Equal("p\"w,1", reader.Record["Password"]);
            Assert.True(reader.Read());
            Assert.Equal("Mail", reader.Record["Entry"]);
            // A column left out of the written dictionary comes back absent, not as an empty
            // string.
            Assert.False(reader.Record.ContainsKey("Category"));
            Assert.False(reader.Read());
        }
    }
}
