/*
 * Persists tracked model changes to the SQLCipher database as one unit of work. Commit snapshots
 * the new, existing and deleted objects into a cloned unit of work, clears this instance's
 * tracking and enqueues the clone on the application's queue. PerformCommit wraps the base commit
 * in a tracked session, and the InsertNew, UpdateExisting and DeleteRemoved overrides write
 * categories, entries, fields, field types, attachments and message logs through their
 * repositories inside the transaction they are given. A fresh CommitStats is created when a commit
 * starts, filled by those three steps, and passed to subscribers and the application context when
 * the commit completes.
 */
using NLog;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evvefen.StripLib.Data
{
	/// <summary>
	/// Unit of work over the category, entry, field, field type, attachment and message log
	/// repositories, which also relays commit events to the application context.
	/// </summary>
	public class DefaultUnitOfWork : UnitOfWork
	{
		public readonly IDataRepository<Category> categoryRepository;
		public readonly IEntryRepository entryRepository;
		private readonly IFieldRepository fieldRepository;
		private readonly IDataRepository<FieldType> fieldTypeRepository;
		private readonly IDataMultipleRepository<Attachment> attachmentRepository;
		private readonly IMessageLogRepository messageLogRepository;
		private readonly IApplicationContext applicationContext;
		private readonly IClock clock;
		/// <summary>
		/// Null until the first CommitStarted fires, so the insert, update and delete steps depend
		/// on that event having fired before they write their counts.
		/// </summary>
		private CommitStats stats;
		/// <summary>
		/// Hides the base class event of the same name; it is raised from the handler on the base
		/// event, carrying the filled stats.
		/// </summary>
		public event EventHandler<CommitStats> CommitCompleted;

		public static DefaultUnitOfWork Instance { get; set; }

		/// <summary>
		/// Builds every repository on the same sqlCipherContext.DatabaseConnection, so all of them
		/// share one connection.
		/// </summary>
		public DefaultUnitOfWork(IApplicationContext applicationContext, ISQLCipherContext sqlCipherContext, IClock clock)
			: this(applicationContext, sqlCipherContext,
				new CategoryRepository(sqlCipherContext.DatabaseConnection),
				new EntryRepository(sqlCipherContext.DatabaseConnection),
				new FieldRepository(sqlCipherContext.DatabaseConnection, true),
				new FieldTypeRepository(sqlCipherContext.DatabaseConnection),
				new AttachmentRepository(sqlCipherContext.DatabaseConnection),
				new MessageLogRepository(sqlCipherContext.DatabaseConnection, clock), clock)
		{
		}
		/// <summary>
		/// Takes the repositories directly; Commit uses this overload to give its clone the same
		/// repository instances.
		/// </summary>
		public DefaultUnitOfWork(IApplicationContext applicationContext, ISQLCipherContext sqlCipherContext,
			IDataRepository<Category> categoryRepository, IEntryRepository entryRepository,
			IFieldRepository fieldRepository, IDataRepository<FieldType> fieldTypeRepository,
			IDataMultipleRepository<Attachment> attachmentRepository, IMessageLogRepository messageLogRepository, IClock clock)
			: base(sqlCipherContext)
		{
			this.applicationContext = applicationContext;
			this.clock = clock;
			this.categoryRepository = categoryRepository;
			this.entryRepository = entryRepository;
			this.fieldRepository = fieldRepository;
			this.fieldTypeRepository = fieldTypeRepository;
			this.attachmentRepository = attachmentRepository;
			this.messageLogRepository = messageLogRepository;
			// Gives each commit its own counters.
			CommitStarted += (s, e) => stats = new CommitStats();
			// After a reset the application context is told the commit process is ending; the
			// sender is passed as a UnitOfWork, or null if it is some other type.
			AfterReset += (s, e) =>
			{
				var uow = s as UnitOfWork;

				applicationContext.RaiseCommitProcessEnding(this, uow);

			};
			base.CommitCompleted += (s, e) =>
			{
				// The method group is passed so NLog builds the text only when Info logging is
				// enabled.
				logger.Info(stats.ToString);

				// Subscribers of this class's event are notified before the application context
				// hears that the save completed.
				this.CommitCompleted?.Invoke(this, stats);
				applicationContext.ApplicationSaveCompleted(this, stats);
			};
		}
	
		/// <summary>
		/// No database write happens here; the returned task is whatever the queue's Enqueue gives
		/// for the clone.
		/// </summary>
		public virtual Task<bool> Commit()
		{
			lock (locker)
			{
				// New objects that already Exist() are left out of the snapshot; for example, with
				// three new objects of which one already exists, the clone gets two.
				var persistableNewObjects = newObjects.Where(p => !p.Value.Exists()).ToDictionary(x => x.Key, x => x.Value);
				var copyExistingObjects = existingObjects;
				var copyDeletedObjects = deletedObjects;
				// Each ConcurrentDictionary built from a collection copies its entries, so
				// clearing this instance's tracking below leaves the clone's sets intact.
				var clonedUow = new DefaultUnitOfWork(applicationContext, sqlCipherContext, categoryRepository, entryRepository, fieldRepository, fieldTypeRepository, attachmentRepository, messageLogRepository, clock)
				{
					newObjects = new ConcurrentDictionary<string, ModelBase>(persistableNewObjects),
					existingObjects = new ConcurrentDictionary<string, ModelBase>(copyExistingObjects),
					deletedObjects = new ConcurrentDictionary<string, ModelBase>(copyDeletedObjects)
				};

				logger.Trace($"Cloned uow id:{Id}, new uow id:{clonedUow.Id} with {persistableNewObjects.Count} new, {copyExistingObjects.Count} existing, {copyDeletedObjects.Count} deleted objects");

				// Clearing inside the lock makes the snapshot and the clear one step for any other
				// code that takes locker.
				ClearTrackingState();
				applicationContext.RaiseCommitProcessStarting(this, clonedUow);
				return applicationContext.UnitOfWorkQueue.Enqueue(clonedUow);
			}
		}

		public override bool PerformCommit(Action<ISQLiteTransaction> action)
		{
			logger.Trace("Entered PerformCommit");
			// The base commit runs with the sync trigger monitor disabled and the sync lock
			// requested; true is returned only when a result comes back with Success status, so a
			// null result counts as failure.
			var result = sqlCipherContext.PerformWithSessionTracking(() => base.PerformCommit(action), new SessionTrackingOptions
			{
				DisableSyncTriggerMonitor = true,
				RequestSyncLock = true
			});
			return result != null && result.Status == Sync.CodebookCloud.ResponseStatus.Success;
		}

		/// <summary>
		/// Answers whether a Category or Entry is among the deleted objects. A deleted item that
		/// Exists() is matched by id, and one that does not is matched by TrackingId, both
		/// case-insensitively.
		/// </summary>
		public override bool IsTrackingForDeletion(ModelBase item)
		{
			var entriesFromDeleted = this.GetItems<Entry>(deletedObjects) ?? new List<Entry>();
			var categoriesFromDeleted = this.GetItems<Category>(deletedObjects) ?? new List<Category>();
			if (item == null) return false;
			// Exact type checks are used, so subclasses of Category or Entry are also rejected
			// with ArgumentException.
			if (item.GetType() != typeof(Category) && item.GetType() != typeof(Entry)) throw new ArgumentException($"Checking for deletion of the {item.GetType()} type is currently unsupported");
			if (item.GetType() == typeof(Category) && categoriesFromDeleted.Exists(x => x.Exists() ? string.Compare(x.id, item.id, StringComparison.OrdinalIgnoreCase) == 0 : string.Compare(x.TrackingId, item.TrackingId, StringComparison.OrdinalIgnoreCase) == 0))
			{
				return true;
			}
			else if (item.GetType() == typeof(Entry))
			{
				var entry = (Entry)item;
				// The entry's Category object is compared against the deleted categories too, so
				// an entry under a category being deleted counts as deleted.
				var itemCategory = entry.Category;
				if (entriesFromDeleted.Exists(x => x.Exists() ? string.Compare(x.id, item.id, StringComparison.OrdinalIgnoreCase) == 0 : string.Compare(x.TrackingId, item.TrackingId, StringComparison.OrdinalIgnoreCase) == 0))
				{
					return true;
				}
				else if (itemCategory != null && categoriesFromDeleted.Exists(x => x.Exists() ? string.Compare(itemCategory.id, x.id, StringComparison.OrdinalIgnoreCase) == 0 : string.Compare(itemCategory.TrackingId, x.TrackingId, StringComparison.OrdinalIgnoreCase) == 0))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Inserts in dependency order: categories first, then entries, then the fields and
		/// attachments that point at them, then field types. Message logs are not inserted but
		/// marked as seen.
		/// </summary>
		protected override void InsertNew(ISQLiteTransaction transaction)
		{
			if (newObjects.Count == 0) return;
			// One timestamp is shared by every row written in this step, so created_at and
			// updated_at are equal on new rows.
			var timestamp = clock.GetCurrentUtcDateTimestamp();
			var entries = this.GetItems<Entry>(newObjects);
			var categories = this.GetItems<Category>(newObjects);
			var fields = this.GetItems<Field>(newObjects);
			var fieldTypes = this.GetItems<FieldType>(newObjects);
			var attachments = this.GetItems<Attachment>(newObjects);
			var messageLogs = this.GetItems<MessageLog>(newObjects);
			categories.ForEach(category =>
			{
				category.created_at = timestamp;
				category.updated_at = timestamp;
				categoryRepository.Save(transaction, category);
			});
			// An existing entry moved into one of these new categories takes its id the same way.
			this.GetItems<Entry>(existingObjects).Where(entry => string.IsNullOrEmpty(entry.category_id) && entry.Category != null && !string.IsNullOrEmpty(entry.Category.id)).ToList().ForEach(entry =>
			{
				entry.category_id = entry.Category.id;
				entryRepository.Save(transaction, entry);
			});
			entries.ForEach(entry =>
			{
				// A new entry with an empty category_id takes the id of its Category object, which
				// may be a category saved just above.
				if(string.IsNullOrEmpty(entry.category_id) && entry.Category!=null && !string.IsNullOrEmpty(entry.Category.id))
				{
					entry.category_id = entry.Category.id;
				}
				entry.created_at = timestamp;
				entry.updated_at = timestamp;
				entry.touched_at = timestamp;
				entryRepository.Save(transaction, entry);
				// Fields and attachments are linked by TrackingId and given entry.id after the
				// entry is saved, so they copy the id the save leaves on the entry. They are
				// written in bulk after the loop.
				fields.Where(field => string.CompareOrdinal(field.EntryTrackingId, entry.TrackingId) == 0).ToList().ForEach(field =>
				{
					field.entry_id = entry.id;
					field.created_at = timestamp;
					field.updated_at = timestamp;
				});
				attachments.Where(attachment => string.CompareOrdinal(attachment.EntryTrackingId, entry.TrackingId) == 0).ToList().ForEach(attachment =>
				{
					attachment.entry_id = entry.id;
				});
			});
			// Every new field and attachment is saved here, including any not matched to a new
			// entry; those keep the entry_id they already had.
			fieldRepository.Save(transaction, fields);
			attachmentRepository.Save(transaction, attachments, timestamp, timestamp);
			fieldTypes.ForEach(fieldType =>
			{
				fieldType.created_at = timestamp;
				fieldType.updated_at = timestamp;
				fieldTypeRepository.Save(transaction, fieldType);
			});
			// MarkAsSeen returns a count, which becomes MessageLogsUpdated; the other counters are
			// list sizes.
			var messageLogUpdateCount = messageLogRepository.MarkAsSeen(transaction, messageLogs);
			stats.MessageLogsUpdated = messageLogUpdateCount;
			stats.CategoriesInserted = categories.Count;
			stats.EntriesInserted = entries.Count;
			stats.AttachmentsInserted = attachments.Count;
			stats.FieldsInserted = fields.Count;
			stats.FieldTypesInserted = fieldTypes.Count;
		}
		/// <summary>
		/// For each existing entry it gathers that entry's changed fields, changed attachments, new
		/// fields and deleted fields by entry_id. It then decides whether updated_at moves and
		/// chooses a full save, a touched_at-only save or no save.
		/// </summary>
		protected override void UpdateExisting(ISQLiteTransaction transaction)
		{
			if (existingObjects.Count == 0) return;
			var entries = this.GetItems<Entry>(existingObjects);
			var categories = this.GetItems<Category>(existingObjects);
			var existingFields = this.GetItems<Field>(existingObjects);
			var newFields = this.GetItems<Field>(newObjects);
			var newAttachments = this.GetItems<Attachment>(newObjects);
			var existingAttachments = this.GetItems<Attachment>(existingObjects);
			var deletedFields = this.GetItems<Field>(deletedObjects);
			var deletedAttachments = this.GetItems<Attachment>(deletedObjects);
			var fieldTypes = this.GetItems<FieldType>(existingObjects);
			var timestamp = clock.GetCurrentUtcDateTimestamp();
			entryRepository.GetLastTouched();
			entries.ForEach(entry =>
			{
				var entryFieldsWithChanges = existingFields.Where(field => string.CompareOrdinal(field.entry_id, entry.id) == 0 && field.HasPropertyChanges()).ToList();
				var entryExistingAttachments = existingAttachments.Where(attachment => string.CompareOrdinal(attachment.entry_id, entry.id) == 0 && attachment.HasPropertyChanges()).ToList();
				var entryNewFields = newFields.Where(field => string.CompareOrdinal(field.entry_id, entry.id) == 0).ToList();
				var entryDeletedFields = deletedFields.Where(field => string.CompareOrdinal(field.entry_id, entry.id) == 0).ToList();
				var nextUpdateFields = entryFieldsWithChanges.Any(field => field.HasPropertyChanges());
				var nextAddNewFields = entryNewFields.Count > 0;
				var nextRemovedFields = entryDeletedFields.Count > 0;
				// These two look at all new and deleted attachments in the unit, not just this
				// entry's, so any such attachment sets updated_at on every existing entry here.
				var newAttachmentExists = newAttachments.Count > 0;
				var deletedAttachmentExists = deletedAttachments.Count > 0;
				var hasExistingAttachmentChanges = entryExistingAttachments.Any(attachment => attachment.HasPropertyChanges());
				var hasEntryChanges = entry.HasPropertyChanges();
				// True only when touched_at is the single changed property.
				var onlyTouchedAtWasUpdated = entry.PropertiesChanged(changes => changes.Contains("touched_at") && changes.Count == 1);
				logger.Trace("Properties changed for entry id:" + entry.id + " " + string.Join(",", entry.GetPropertiesChanged()));
				// A change to touched_at alone does not move updated_at.
				if (hasEntryChanges && !onlyTouchedAtWasUpdated)
				{
					logger.Trace("Updating updated_at for entry id:" + entry.id + " to " + timestamp);
					entry.updated_at = timestamp;
				}
				if ((hasExistingAttachmentChanges || newAttachmentExists || deletedAttachmentExists))
				{
					logger.Trace("Updating updated_at for entry id:" + entry.id + " to " + timestamp);
					entry.updated_at = timestamp;
					attachmentRepository.Save(transaction, entryExistingAttachments, timestamp, timestamp);
				}
				stats.AttachmentsUpdated += entryExistingAttachments.Count;
				if (nextUpdateFields || nextAddNewFields || nextRemovedFields && !onlyTouchedAtWasUpdated)
				{
					entry.updated_at = timestamp;
					entryFieldsWithChanges.ForEach(field =>
					{
						logger.Trace("Updating updated_at for field id:" + field.id + " to " + timestamp);
						field.updated_at = timestamp;
					});
				}
				if ((entryNewFields.Count > 0 || entryFieldsWithChanges.Count > 0 || entryDeletedFields.Count > 0 
					|| newAttachments.Count > 0 || entryExistingAttachments.Count > 0 || deletedAttachments.Count > 0) || hasEntryChanges || onlyTouchedAtWasUpdated)
				{
					// Worked case: if an entry's only change is touched_at and there are no field
					// or attachment changes anywhere in the unit, only touched_at is written. Any
					// other change takes the full Save, which counts toward both EntriesUpdated
					// and EntriesTouchedAtUpdated.
					if (entryNewFields.Count == 0 && entryFieldsWithChanges.Count == 0 && entryDeletedFields.Count == 0 
						&& newAttachments.Count == 0 && entryExistingAttachments.Count == 0 && deletedAttachments.Count == 0 && hasEntryChanges && onlyTouchedAtWasUpdated)
					{
						logger.Trace("Saving touched_at of entry id:" + entry.id);
						entryRepository.SaveEntryTouchedAt(transaction, entry);
						stats.EntriesTouchedAtUpdated += 1;
					}
					else
					{
						logger.Trace("Saving entry id:" + entry.id);
						entryRepository.Save(transaction, entry);
						stats.EntriesUpdated += 1;
						stats.EntriesTouchedAtUpdated += 1;
					}
				}
				else
				{
					logger.Trace("Skipping save of entry id:" + entry.id);
				}
				// Changed fields are saved after the entry whichever branch was taken; an empty
				// list is passed when there are none.
				fieldRepository.Save(transaction, entryFieldsWithChanges);
				stats.FieldsUpdated += entryFieldsWithChanges.Count;
			});
			// Every existing category and field type is saved with a new updated_at, with no check
			// for property changes.
			categories.ForEach(category =>
			{
				category.updated_at = timestamp;
				categoryRepository.Save(transaction, category);
			});
			fieldTypes.ForEach(fieldtype =>
			{
				fieldtype.updated_at = timestamp;
				fieldTypeRepository.Save(transaction, fieldtype);
			});
			stats.CategoriesUpdated = categories.Count;
			stats.FieldTypesUpdated = fieldTypes.Count;
		}
		/// <summary>
		/// Deletes categories before entries, and entries before fields, field types and
		/// attachments. Entries are deleted one at a time with stats passed to the repository.
		/// </summary>
		protected override void DeleteRemoved(ISQLiteTransaction transaction)
		{
			if (deletedObjects.Count == 0) return;
			var entries = this.GetItems<Entry>(deletedObjects);
			var fields = this.GetItems<Field>(deletedObjects);
			var fieldTypes = this.GetItems<FieldType>(deletedObjects);
			var categories = this.GetItems<Category>(deletedObjects);
			var attachments = this.GetItems<Attachment>(deletedObjects);
			categories.ForEach(category =>
			{
				categoryRepository.Delete(transaction, category);
			});
			entries.ForEach(entry =>
			{
				entryRepository.Delete(transaction, entry, stats);
			});
			fieldRepository.Delete(transaction, fields);
			fieldTypes.ForEach(fieldType =>
			{
				fieldTypeRepository.Delete(transaction, fieldType);
			});
			attachmentRepository.Delete(transaction, attachments);
			stats.CategoriesDeleted = categories.Count;
			stats.EntriesDeleted = entries.Count;
			stats.FieldsDeleted = fields.Count;
			stats.FieldTypesDeleted = fieldTypes.Count;
			// Unlike the other counters this one is added to, so any count already in stats is
			// kept.
			stats.AttachmentsDeleted += attachments.Count;
		}
		/// <summary>
		/// Asks the application context's connection to vacuum if it judges that necessary.
		/// </summary>
		protected override void Cleanup()
		{
			applicationContext.Connection.VacuumIfNecessary();
		}
	}
}
