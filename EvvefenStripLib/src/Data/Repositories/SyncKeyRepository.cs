/*
 * Keeps the sync key in the evvefen_sync table, which Save treats as holding a single row under
 * the username "DefaultSyncKey". Reads look for a row whose sync_key has length 32, the same test
 * GetSyncKeyExists counts against.
 */
using System;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
	public class SyncKeyRepository : DataRepository<SyncKey>
	{
		public SyncKeyRepository(ISQLiteConnection connection)
			: base(connection, new SystemClock())
		{
		}

		public override SyncKey FindById(string id)
		{
			string sql = "SELECT * FROM " + GetTableName()
						 + " WHERE length(sync_key) = ?"
						 + " LIMIT 1;";
			return Single(ExecuteQuery(sql, 32));
		}

		public bool GetSyncKeyExists()
		{
			var sql = "SELECT count(*) FROM evvefen_sync WHERE length(sync_key) = ? LIMIT 1;";

			// count(*) comes back from SQLite as a 64-bit integer, hence the cast to long.
			return (long)ExecuteScalar(sql, 32) > 0;
		}

		public SyncKey GetSyncKey()
		{
			return FindById("DefaultSyncKey");
		}
		
		public bool DeleteAll()
		{
			return connection.ExecuteNonQuery("DELETE FROM evvefen_sync;") > 0;
		}

		public void Save(byte[] syncKey)
		{
			const string sql_check = "SELECT count(*) FROM evvefen_sync;";
			var rows = (long)connection.ExecuteScalar(sql_check);

			// check for bad state
			if (rows > 1)
			{
				connection.ExecuteNonQuery("DELETE FROM evvefen_sync;");
			}

			// The row count taken first decides the statement. With 1 row, the UPDATE changes that
			// row. With 0 rows, an INSERT runs with local_queue_csn 0. With 3 rows, all are
			// deleted above, and since rows is still 3 the INSERT runs, leaving one row.
			var sql = (rows == 1) ? "UPDATE evvefen_sync SET sync_key = ? WHERE sync_username = ?;"
								  : "INSERT INTO evvefen_sync(sync_key, sync_username, local_queue_csn) VALUES(?, ?, 0);";

			var args = new object[] { syncKey, "DefaultSyncKey" };

			// The chosen write runs inside a transaction from the connection.
			connection.PerformInTransaction(t => connection.ExecuteNonQuery(t, sql, args));
		}

		public override DataMapper<SyncKey> GetDataMapper()
		{
			return new SyncKeyMapper();
		}

		public override string GetTableName()
		{
			return "evvefen_sync";
		}
	}
}
