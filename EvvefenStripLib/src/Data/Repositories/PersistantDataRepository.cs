/*
 * Provides a template for saving ModelBase records. Save chooses update or insert through the
 * overridable Exists. For a new record it assigns an id through AssignId and sets its audit
 * timestamp. The SQL itself is left to the subclass's Update and Insert, which must return the
 * affected row count. Save returns false only for a null item; otherwise it returns true, or
 * throws when the count is not 1.
 */
using System;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
	public abstract class PersistantDataRepository<T> : DataRepository<T>, IPersistantDataRepository<T> where T : ModelBase
	{
		protected PersistantDataRepository(ISQLiteConnection connection, Core.IClock clock)
			: base(connection, clock)
		{
		}

		public bool Save(T item)
		{
			return Save((ISQLiteTransaction)null, item);
		}

		public bool Save(ISQLiteTransaction transaction, T item)
		{
			if (item is null) return false;
			var commitCount = 0;

			if (String.IsNullOrEmpty(item.updated_at))
				item.UpdateAuditTimestamp();

			if (Exists(item))
			{
				commitCount = Update(transaction, item);
			}
			else
			{
				AssignId(item);
				item.SetAuditTimestamp();
				commitCount = Insert(transaction, item);
			}

			if (commitCount != 1)
			{
				throw new ApplicationException(string.Format("Failed to save record, changes reported: {0}", commitCount));
			}
			return true;
		}

		protected virtual bool Exists(T item)
		{
			return item.Exists();
		}

		protected virtual void AssignId(T item)
		{
			item.id = CreateUUID();
		}

		protected abstract int Update(ISQLiteTransaction transaction, T item);

		protected abstract int Insert(ISQLiteTransaction transaction, T item);
	}
}
