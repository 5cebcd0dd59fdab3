/*
 * Stores preferences in the preferences table and maps them through PreferenceMapper. Name lookups
 * are limited to Preference.DefaultScope and come back as a Maybe, so a missing name gives Nothing
 * rather than null. Save refreshes the audit timestamp on every call. It then updates an existing
 * row by id or inserts a new one with a fresh GUID, and throws unless exactly one row changed.
 */
using System;
using System.Collections.Generic;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
	public class PreferenceRepository : DataRepository<Preference>
	{
		public PreferenceRepository(ISQLiteConnection connection, IClock clock)
			: base(connection, clock)
		{
		}

		public override Preference FindById(string id)
		{
			string sql = "SELECT * FROM " + GetTableName() + " WHERE id = ?";
			return Single(ExecuteQuery(sql, id));
		}

		public Maybe<Preference> FindByName(string name)
		{
			string sql = "SELECT * FROM " + GetTableName() + " WHERE name = ? and scope = ?;";

			IList<Preference> preferences = ExecuteQuery(sql, name, Preference.DefaultScope);
			// If several rows share the name and scope, only the first match is returned.
			return preferences != null && preferences.Count > 0 ? Maybe<Preference>.Just(preferences[0])
																: Maybe<Preference>.Nothing();
		}

		public void Save(Preference item)
		{
			Save(null, item);
		}

		public void Save(ISQLiteTransaction transaction, Preference item)
		{
			if (item == null) return;

			var commitCount = 0;
			// Runs on every save, not only when updated_at is empty.
			item.UpdateAuditTimestamp();

			if (item.Exists())
			{
				string sql = "UPDATE " + GetTableName() + " SET scope = ?, name = ?, value = ?, created_at = ?, updated_at = ? WHERE id = ?;";
				commitCount = ExecuteNonQuery(transaction, sql, item.scope, (item.name), item.value, (item.created_at), (item.updated_at), item.id);
			}
			else
			{
				item.id = CreateUUID();
				// A new row starts with created_at equal to the timestamp just set, so both audit
				// columns match on insert.
				item.created_at = item.updated_at;
				string sql = "INSERT INTO " + GetTableName() + " (id, scope, name, value, created_at, updated_at) VALUES (?,?,?,?,?,?);";
				commitCount = ExecuteNonQuery(transaction, sql, item.id, item.scope, (item.name), item.value, (item.created_at), (item.updated_at));
			}

			if (commitCount != 1)
			{
				throw new ApplicationException("Failed to save preference");
			}
		}

		public override DataMapper<Preference> GetDataMapper()
		{
			return new PreferenceMapper();
		}

		public override string GetTableName()
		{
			return "preferences";
		}
	}
}
