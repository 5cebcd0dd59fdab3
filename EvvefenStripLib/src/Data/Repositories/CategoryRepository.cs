/*
 * Persists categories in the categories table on top of the generic repository helpers, and maps
 * rows through CategoryMapper. Save stamps the audit time first when updated_at is empty. It then
 * chooses UPDATE or INSERT from the item's Exists check and throws unless exactly one row changed.
 * Delete removes a category together with everything stored under its entries. It works from the
 * deepest dependent tables up to the category row, so each nested subquery still finds the rows it
 * joins through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
	public class CategoryRepository : DataRepository<Category>, ICategoryRepository
	{
		public CategoryRepository(ISQLiteConnection connection)
			: base(connection, new SystemClock())
		{
		}

		/// <summary>
		/// Sorts by the name column ascending, so the base class builds "SELECT * FROM categories
		/// ORDER BY name ASC".
		/// </summary>
		public IList<Category> GetAllOrderByName()
		{
			return GetAll(new OrderByOption("name", ListSortDirection.Ascending));
		}

		public override Category FindById(string id)
		{
			string sql = "SELECT * FROM categories WHERE id = ?";
			return Single(ExecuteQuery(sql, id));
		}

		public Category FindByName(string name)
		{
			var sql = string.Format("SELECT * FROM categories WHERE {0} = ?;", "name");
			return Single(ExecuteQuery(sql, name));
		}

		public void Save(Category item)
		{
			Save(null, item);
		}

		public void Save(ISQLiteTransaction transaction, Category item)
		{
			Save(transaction, item, null, null);
		}

		/// <summary>
		/// The shorter overloads arrive here with a null transaction and null timestamps, and a
		/// null transaction is passed straight on to ExecuteNonQuery.
		/// </summary>
		public void Save(ISQLiteTransaction transaction, Category item, string createdAt, string updatedAt)
		{
			if (item == null) return;

			var commitCount = 0;
			if (String.IsNullOrEmpty(item.updated_at))
				item.UpdateAuditTimestamp();

			if (item.Exists())
			{
				string sql = "UPDATE categories SET name = ?, image = ?, created_at = ?, updated_at = ?, idx = ? WHERE id = ?;";
				commitCount = ExecuteNonQuery(transaction, sql, (item.name), (item.image), (item.created_at), (item.updated_at), item.idx, item.id);
			}
			else
			{
				// A new record always gets a fresh GUID string here, replacing whatever id the
				// item held, and the caller sees that id on the same object.
				item.id = CreateUUID();
				string sql = "INSERT INTO categories (id, name, image, created_at, updated_at, idx) VALUES (?,?,?,?,?,?);";

				commitCount = ExecuteNonQuery(transaction,
											  sql,
											  item.id,
											  (item.name),
											  (item.image),
											  (item.created_at),
											  (item.updated_at),
											  item.idx);
			}

			// ExecuteNonQuery returns the affected row count, so a count of 0 raises, for example
			// an UPDATE whose id no longer matches any row.
			if (commitCount != 1)
			{
				throw new ApplicationException("Failed to save category");
			}
		}

		public void Delete(Category category)
		{
			if (category == null)
				return;

			// Runs all six deletes inside one transaction from the connection; a null category
			// does nothing.
			connection.PerformInTransaction(t => Delete(t, category));
		}

		public void Delete(ISQLiteTransaction transaction, Category category)
		{
			var deleteThumbnailsSQL =
				"delete from thumbnails where attachment_id in (select id from attachments where entry_id in (select id from entries where category_id = ?))";

			var deleteBinariesSQL =
				"delete from binaries where attachment_id in (select id from attachments where entry_id in (select id from entries where category_id = ?))";

			var deleteAttachmentsSql =
				"delete from attachments where entry_id in (select id from entries where category_id = ?);";
			var deleteFieldsSql = "DELETE FROM fields WHERE fields.id in (SELECT f.id FROM fields f INNER JOIN entries e on f.entry_id = e.id INNER JOIN categories c on c.id = e.category_id WHERE c.id = ?);";

			// Binaries and thumbnails go before attachments, and attachments go before entries,
			// because their subqueries find rows through attachments.entry_id and
			// entries.category_id. Reversing the order would leave those rows unmatched and still
			// in place.
			ExecuteNonQuery(transaction, deleteBinariesSQL, category.id);
			ExecuteNonQuery(transaction, deleteThumbnailsSQL, category.id);
			ExecuteNonQuery(transaction, deleteAttachmentsSql, category.id);
			ExecuteNonQuery(transaction, deleteFieldsSql, category.id);

			string sqlEntries = "DELETE FROM entries WHERE category_id = ?";
			ExecuteNonQuery(transaction, sqlEntries, category.id);

			var sql = "DELETE FROM categories WHERE id = ?";
			ExecuteNonQuery(transaction, sql, category.id);
		}

		public override DataMapper<Category> GetDataMapper()
		{
			return new CategoryMapper();
		}

		public override string GetTableName()
		{
			return "categories";
		}
	}
}
