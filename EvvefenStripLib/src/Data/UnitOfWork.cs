/*
 * Tracks model objects in three maps, new, existing and deleted, and writes them in one database
 * transaction. Register puts each item into the new or existing map by Exists, and RegisterDeleted
 * moves it into the deleted map. CommitSynchronous then runs updates, inserts and deletes, in that
 * order, through the subclass's abstract methods inside PerformInTransaction. A successful commit
 * resets property tracking and clears all three maps, while a failed one keeps them so the same
 * work can be committed again. One lock object serialises registration and commits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data
{
    public abstract class UnitOfWork: IUnitOfWork<ModelBase>
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected readonly ISQLCipherContext sqlCipherContext;

        /// <summary>
        /// New items are keyed by TrackingId, existing ones by id and deleted ones by TrackingId,
        /// so the same object can sit under different keys in different maps.
        /// </summary>
        protected IDictionary<string, ModelBase> newObjects = new ConcurrentDictionary<string, ModelBase>();
        protected IDictionary<string, ModelBase> existingObjects = new ConcurrentDictionary<string, ModelBase>();
        protected IDictionary<string, ModelBase> deletedObjects = new ConcurrentDictionary<string, ModelBase>();

        protected readonly object locker = new object();

        /// <summary>
        /// Event that is fired when transaction has started.
        /// </summary>
        protected event EventHandler CommitStarted;

        /// <summary>
        /// Event that is fired when the transaction is complete.
        /// </summary>
        protected event EventHandler CommitCompleted;

        /// <summary>
        /// Each instance gets a fresh Id, used to tell units of work apart in log lines.
        /// </summary>
        protected UnitOfWork(ISQLCipherContext sqlCipherContext)
        {
            this.sqlCipherContext = sqlCipherContext;
            Id = Guid.NewGuid();
        }

        protected abstract void Cleanup();
        protected abstract void InsertNew(ISQLiteTransaction transaction);
        protected abstract void UpdateExisting(ISQLiteTransaction transaction);
        protected abstract void DeleteRemoved(ISQLiteTransaction transaction);

        public abstract bool IsTrackingForDeletion(ModelBase item);

        /// <summary>
        /// Items that Exist go into existingObjects under id, others into newObjects under
        /// TrackingId; registering again replaces the entry under the same key. A null item or one
        /// with DisableTracking ends the call, so items after it in the array are not registered.
        /// </summary>
        public virtual void Register(params ModelBase[] items)
        {
            if (items == null)
            {
                return;
            }

            lock (locker)
            {
                foreach (var item in items)
                {
                    if (item == null) return;

                    if (item.DisableTracking)
                    {
                        return;
                    }

                    logger.Trace($"UOW registering {item} with tracking id:{item.TrackingId}");

                    if (item.Exists())
                    {
                        existingObjects[item.id] = item;
                    }
                    else
                    {
                        newObjects[item.TrackingId] = item;
                    }

                    item.TrackPublicProperties();
                }
            }
        }

        /// <summary>
        /// Removes the item from the other two maps and adds it to deletedObjects once; registering
        /// the same item again keeps the first entry. A null item throws ArgumentException, while a
        /// DisableTracking item ends the call and skips the items after it.
        /// </summary>
        public virtual void RegisterDeleted(params ModelBase[] items)
        {
            if (items == null)
            {
                return;
            }

            lock (locker)
            {
                foreach (var item in items)
                {
                    if (item == null)
                        throw new ArgumentException("null object cannot be registered deleted");

                    if (item.DisableTracking)
                    {
                        return;
                    }

                    if (item.Exists() && existingObjects.ContainsKey(item.id))
                    {
                        existingObjects.Remove(item.id);
                    }

                    if (newObjects.ContainsKey(item.TrackingId))
                    {
                        newObjects.Remove(item.TrackingId);
                    }

                    if (!deletedObjects.ContainsKey(item.TrackingId))
                    {
                        deletedObjects.Add(item.TrackingId, item);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without raising events when nothing is tracked. Otherwise Started fires,
        /// the commit runs, and Cleanup and Completed run whether or not it succeeded; tracking
        /// state is cleared only on success.
        /// </summary>
        public virtual bool CommitSynchronous()
        {
            lock (locker)
            {
                logger.Debug($"Entered uow id:{Id} CommitSynchronous");
                if (newObjects.Count == 0 && existingObjects.Count == 0 && deletedObjects.Count == 0 ) return false;

                Started();
                // PerformInTransaction turns any exception from the commit steps into a
                // rolled-back transaction and a false result.
                var result = PerformCommit(BuildCommitAction());

                if (result)
                {
                    Reset();
                }

                Cleanup();
                Completed();
                return result;
            }
        }

        /// <summary>
        /// Runs the action through the context's connection in a DEFERRED transaction.
        /// </summary>
        public virtual bool PerformCommit(Action<ISQLiteTransaction> action)
        {
            return sqlCipherContext.DatabaseConnection.PerformInTransaction(action);
        }

        public void RemoveNewItem<T>(T item) where T: ModelBase
        {
            newObjects.Remove(item.Exists() ? item.id : item.TrackingId);
        }

        public virtual void Started()
        {
            logger.Debug("Commit started");
            CommitStarted?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Completed()
        {
            logger.Debug("Commit completed");
            CommitCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only new and existing items have their property change state reset; deleted items are
        /// just dropped. AfterReset is raised after all three maps are cleared.
        /// </summary>
        public virtual void Reset()
        {
            ResetPropertyTrackingState();
            ClearTrackingState();
            AfterReset?.Invoke(this, EventArgs.Empty);
            logger.Trace("Unit of work reset");
        }

        public virtual List<T> GetNewItems<T>()
        {
            return GetItems<T>(newObjects);
        }

        public virtual List<T> GetExistingItems<T>()
        {
            return GetItems<T>(existingObjects);
        }

        public virtual List<T> GetDeletedItems<T>()
        {
            return GetItems<T>(deletedObjects);
        }

        /// <summary>
        /// True only when an existing item of type T has the same id, compared ordinally, and that
        /// tracked instance reports property changes.
        /// </summary>
        public virtual bool IsExistingItemModified<T>(T item) where T: ModelBase
        {
            if (GetExistingItems<T>().Exists(x => string.CompareOrdinal(x.id, item.id) == 0))
            {
                var modified = GetModifiedItem(item);
                return modified != null && modified.HasPropertyChanges();
            }

            return false;
        }

        /// <summary>
        /// Returns the tracked instance with the same id, which may be a different object from
        /// item, or null when none is tracked.
        /// </summary>
        public virtual T GetModifiedItem<T>(T item) where T: ModelBase
        {
            var result = GetExistingItems<T>().Where(x => string.CompareOrdinal(x.id, item.id) == 0).ToArray();
            return result.Length == 0 ? default(T) : result[0];
        }

        /// <summary>
        /// Updates run before inserts and deletes, each followed by its hook; all share one
        /// transaction, so an exception in any step rolls back the earlier steps too.
        /// </summary>
        protected virtual Action<ISQLiteTransaction> BuildCommitAction()
        {
            return t =>
                   {
                       UpdateExisting(t);
                       AfterUpdate();
                       InsertNew(t);
                       AfterInsert();
                       DeleteRemoved(t);
                       AfterDelete();
                   };
        }

        /// <summary>
        /// Filters by runtime type, so asking for a base type also returns its subclasses; each
        /// call builds a new list.
        /// </summary>
        protected List<T> GetItems<T>(IDictionary<string, ModelBase> source)
        {
            return source.Where(item => item.Value is T).Select(item => item.Value).Cast<T>().ToList();
        }

        public Guid Id { get; }

        public event EventHandler AfterReset;

        /// <summary>
        /// These hooks are empty here and run inside the transaction after each step.
        /// </summary>
        protected virtual void AfterInsert()
        {
        }

        protected virtual void AfterUpdate()
        {
        }

        protected virtual void AfterDelete()
        {
        }

        private void ResetPropertyTrackingState()
        {
            foreach (var kv in newObjects)
            {
                kv.Value.ResetPropertyChangeState();
            }

            foreach (var kv in existingObjects)
            {
                kv.Value.ResetPropertyChangeState();
            }
        }

        protected void ClearTrackingState()
        {
            newObjects.Clear();
            existingObjects.Clear();
            deletedObjects.Clear();
        }
    }
}
