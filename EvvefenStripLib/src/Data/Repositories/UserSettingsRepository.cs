/*
 * Reads and writes name/value pairs in the UserSettings table. Writes go through SetValue's
 * insert-or-replace. FindByNameInitializeWithDefault uses it to store the default the first time a
 * name is asked for, so later calls read the stored row.
 */
using System;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
	public class UserSettingsRepository : DataRepository<UserSetting>
	{
		public UserSettingsRepository(ISQLiteConnection connection, IClock clock)
			: base(connection, clock)
		{
		}

		public UserSetting FindByNameInitializeWithDefault(string name, string value)
		{
			var found = Single(ExecuteQuery("SELECT * FROM UserSettings WHERE name = ?", name));

			UserSetting setting;
			if (found == null)
			{
				// The returned setting is built in memory from the arguments rather than read back
				// after the insert.
				setting = new UserSetting { name = name, value = value };

				SetValue(null, name, value);
			}
			else
			{
				setting = found;
			}

			return setting;
		}

		public void SetValue(ISQLiteTransaction transaction, string key, string value)
		{
			// nameof keeps the column names tied to UserSetting's properties. With insert or
			// replace, SQLite replaces a row that violates a uniqueness constraint instead of
			// failing.
			var sqlSetString = $"insert or replace into UserSettings ({nameof(UserSetting.name)}, {nameof(UserSetting.value)}) values (?, ?);";

			ExecuteNonQuery(transaction, sqlSetString, key, value);
		}

		public int DeleteByNameWildcard(string name)
		{
			// Matches by prefix: "sync" becomes "sync%", which deletes "sync" and "syncTime"
			// alike. The return value is the number of rows removed.
			var matchString = name + "%";
			var sql = "DELETE FROM UserSettings WHERE name LIKE ?;";
			return ExecuteNonQuery(sql, matchString);
		}

		public void DeleteSetting(string name)
		{
			var sql = "DELETE FROM UserSettings WHERE name = ?;";
			ExecuteNonQuery(sql, name);
		}

		public bool SettingExists(string name)
		{
			var sql = "SELECT count(*) FROM UserSettings WHERE name = ?;";

			return (long)ExecuteScalar(sql, name) > 0;
		}

		public override DataMapper<UserSetting> GetDataMapper()
		{
			return new UserSettingMapper();
		}

		public override string GetTableName()
		{
			return "UserSettings";
		}
	}
}
