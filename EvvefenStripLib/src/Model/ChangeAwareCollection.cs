/*
 * Extends an observable collection so that, while tracking is on, each item added or removed is
 * also kept in one of two lists, which callers read back as the pending changes. Tracking must be
 * started before the edits it should catch, because the collection changes whether or not tracking
 * is on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Evvefen.StripLib.Model
{
    public class ChangeAwareCollection<T> : ObservableCollection<T>, IChangeAware<T>
    {
        private readonly IList<T> removedItems = new List<T>();
        private readonly IList<T> addedItems = new List<T>();
        private bool tracking = false;

        #region IChangeAware<T> Members

        public virtual void BeginTracking()
        {
            tracking = true;
        }

        public virtual void EndTracking()
        {
            tracking = false;
        }

        /// <summary>
        /// Only Add and Remove events are recorded, so Replace, Move and Reset (which Clear raises)
        /// leave the lists untouched.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    {
                        if (tracking)
                        {
                            foreach (object item in e.OldItems)
                                removedItems.Add((T)item);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Add:
                    {
                        if (tracking)
                        {
                            foreach (object item in e.NewItems)
                                addedItems.Add((T)item);
                        }
                    }
                    break;
            }

            base.OnCollectionChanged(e);
        }

        /// <summary>
        /// Nothing ever clears the lists, not even EndTracking, so an item that is added and then
        /// removed sits in both lists and still counts as a change.
        /// </summary>
        public bool HasChanges()
        {
            return removedItems.Count > 0 || addedItems.Count > 0;
        }

        /// <summary>
        /// Returns the live internal list, not a copy.
        /// </summary>
        public IList<T> GetAdditions()
        {
            return addedItems;
        }

        public IList<T> GetRemovals()
        {
            return removedItems;
        }

        #endregion
    }
}
