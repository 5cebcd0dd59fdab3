using NLog;
using SQLitePCL;

namespace Evvefen.StripLib.Data
{
    public static class SQLite3Extensions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Logs the SQL of every statement still prepared on the handle, without finalizing any.
        /// Needs the statement tracking that SQLiteConnection.Open turns on.
        /// </summary>
        public static void LogPendingSQLiteStatements(sqlite3 db, string context)
        {
            if (db == null)
            {
                return;
            }

            var pending = 0;
            sqlite3_stmt stmt = null;
            while ((stmt = raw.sqlite3_next_stmt(db, stmt)) != null)
            {
                pending++;
                logger.Warn($"{context}: pending statement {pending}: {raw.sqlite3_sql(stmt).utf8_to_string()}");
            }

            logger.Debug($"{context}: {pending} pending statement(s)");
        }
    }
}
