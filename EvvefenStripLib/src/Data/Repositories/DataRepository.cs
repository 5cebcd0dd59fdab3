/*
 * Holds the SQL plumbing shared by the table repositories: a subclass names its table and supplies
 * a DataMapper, and the generic finders build SELECT text from that table name and hand it to the
 * connection. Each execute helper calls VerifyConnectionState first, so a repository built with a
 * null connection throws SQLiteException on use instead of a null reference. Lookups that expect
 * one row pass their result list through Single, which yields default(T) when nothing matched. The
 * clock is read only by GetCurrentUTCTimestamp.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;

namespace Evvefen.StripLib.Data.Repositories
{
	/// <summary>A repository that can be used for objects that do not inherit from <see cref="ModelBase"/>.</summary>
	public abstract class DataRepository<T>
	{
		protected readonly ISQLiteConnection connection;
		readonly IClock clock;
		public abstract DataMapper<T> GetDataMapper();
		public abstract string GetTableName();

		protected DataRepository(ISQLiteConnection connection, IClock clock)
		{
			this.connection = connection;
			this.clock = clock;
		}

		public virtual T FindById(string id)
		{
			string sql = "SELECT * FROM " + GetTableName() + " WHERE id = ?;";
			return Single(ExecuteQuery(sql, id));
		}

		public virtual IList<T> GetAll()
		{
			string sql = "SELECT * FROM " + GetTableName() + ";";
			return ExecuteQuery(sql);
		}

		public IList<T> GetAll(OrderByOption orderOption)
		{
			return GetAll(new[] { orderOption });
		}

		/// <summary>
		/// Each option becomes "column ASC" or "column DESC", and the options are joined by commas.
		/// For name ascending then idx descending, the query ends "ORDER BY name ASC, idx DESC". A
		/// null or empty array leaves both parts empty and returns all rows unordered.
		/// </summary>
		public IList<T> GetAll(OrderByOption[] orderOptions)
		{
			var orderDirections = string.Empty;
			var orderBy = string.Empty;

			if (orderOptions != null && orderOptions.Length > 0)
			{
				orderBy = "ORDER BY";
				orderDirections = string.Join(", ", orderOptions.Select(t => t.Column + " " + (t.Direction == System.ComponentModel.ListSortDirection.Ascending ? "ASC" : "DESC")));
			}

			string sql = "SELECT * FROM " + GetTableName() + " " + (orderBy) + " " + (orderDirections);
			return ExecuteQuery(sql);
		}

		public Int64 GetCount()
		{
			string sql = "SELECT count(*) FROM " + GetTableName() + ";";
			// Convert.ToInt64 accepts whatever numeric type the provider returns for count(*).
			return Convert.ToInt64(ExecuteScalar(sql));
		}

		/// <summary>
		/// The orderBy text is placed after ORDER BY verbatim, so it must already be valid SQL such
		/// as "name DESC".
		/// </summary>
		public IList<T> GetAllOrderBy(string orderBy)
		{
			string sql = "SELECT * FROM " + GetTableName() + " ORDER BY " + orderBy;
			return ExecuteQuery(sql);
		}

		protected virtual string GetCurrentUTCTimestamp()
		{
			// Returns null when no clock was supplied.
			return clock?.GetCurrentUtcDateTimestamp();
		}
		protected virtual T Single(IList<T> items)
		{
			return items != null && items.Count > 0 ? items[0] : default(T);
		}

		public virtual IList<T> ExecuteQuery(string sql, params object[] args)
		{
			return ExecuteQuery(GetDataMapper(), sql, args);
		}

		/// <summary>
		/// A mapper for another type can be passed, which lets a repository read rows of a type
		/// other than T.
		/// </summary>
		public virtual IList<TType> ExecuteQuery<TType>(DataMapper<TType> mapper, string sql, params object[] args)
		{
			VerifyConnectionState();
			return connection.ExecuteQuery(mapper, sql, args);
		}

		protected virtual DbDataReader ExecuteRawQuery(string sql, params object[] args)
		{
			VerifyConnectionState();
			return connection.ExecuteQuery(sql, args);
		}

		public virtual int ExecuteNonQuery(string sql, params object[] args)
		{
			return ExecuteNonQuery(null, sql, args);
		}

		/// <summary>
		/// A null transaction is passed through to the connection unchanged.
		/// </summary>
		public virtual int ExecuteNonQuery(ISQLiteTransaction transaction, string sql, params object[] args)
		{
			VerifyConnectionState();
			return connection.ExecuteNonQuery(transaction, sql, args);
		}

		protected virtual object ExecuteScalar(string sql, params object[] args)
		{
			VerifyConnectionState();
			return connection.ExecuteScalar(sql, args);
		}

		public virtual bool PerformInTransaction(Action<ISQLiteTransaction> action)
		{
			VerifyConnectionState();
			return connection.PerformInTransaction(action);
		}

		public virtual bool PerformInTransaction(Func<ISQLiteTransaction, bool> action)
		{
			VerifyConnectionState();
			return connection.PerformInTransaction(action);
		}

		protected virtual string CreateUUID()
		{
			return Guid.NewGuid().ToString();
		}

		protected void VerifyConnectionState()
		{
			if (connection == null)
				throw new SQLiteException("Connection is not open");
		}

		/// <summary>
		/// Returns the first column of the first row as an int and closes the reader; a null reader
		/// yields 0.
		/// </summary>
		protected int GetInt32(DbDataReader reader)
		{
			var value = 0;
			if (reader != null)
			{
				reader.Read();
				value = reader.GetInt32(0);
				reader.Close();
			}
			return value;
		}
	}
}
