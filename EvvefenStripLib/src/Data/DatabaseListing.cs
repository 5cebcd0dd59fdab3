namespace Evvefen.StripLib.Data
{
    /// <summary>
    /// One row of PRAGMA database_list: the alias a database is known by on the connection and
    /// the file behind it (empty for in-memory and temp databases).
    /// </summary>
    public class DatabaseListing
    {
        public DatabaseListing(string alias, string filename)
        {
            Alias = alias;
            Filename = filename;
        }

        public string Alias { get; }

        public string Filename { get; }
    }
}
