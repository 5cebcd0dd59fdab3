namespace Evvefen.StripLib.Data
{
    /// <summary>
    /// SQL text with the values for its ? placeholders, bound in order when it is run.
    /// </summary>
    public class SQLiteStatement
    {
        public SQLiteStatement(string sql, params object[] args)
        {
            SQL = sql;
            Args = args;
        }

        public string SQL { get; }

        public object[] Args { get; }
    }
}
