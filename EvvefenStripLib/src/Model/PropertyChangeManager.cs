/*
 * Watches model objects for property changes through weak event subscriptions and records, per
 * TrackingId, the first and latest value of each property in a TrackingState. Register subscribes,
 * TrackPublicProperties snapshots every public property as the baseline, each later change event
 * stores the new value, and GetModifiedPropertiesFor asks the state which properties now differ.
 * Reset drops all recorded states, and Unregister drops one item's state and its subscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using NLog;

namespace Evvefen.StripLib.Model
{
    public class PropertyChangeManager : IWeakEventListener
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IDictionary<string, TrackingState> changes;

        public PropertyChangeManager()
        {
            changes = new ConcurrentDictionary<string, TrackingState>();
        }

        public void Reset()
        {
            changes.Clear();
            logger.Trace("PropertyChangeManager has been reset");
        }

        public void Register(ModelBase item)
        {
            // An empty property name subscribes to changes of every property, and the weak
            // subscription does not keep the item alive.
            PropertyChangedEventManager.AddListener(item, this, string.Empty);
        }

        public void Unregister(ModelBase item)
        {
            PropertyChangedEventManager.RemoveListener(item, this, string.Empty);

            if (changes.ContainsKey(item.TrackingId))
                changes.Remove(item.TrackingId);
        }

        #region IWeakEventListener Members

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (e == null)
                return true;

            TrackState(sender, e);

            return true;
        }

        #endregion

        /// <summary>
        /// Call this before any edits: the snapshot is skipped once any state exists for the item,
        /// so if a change event arrived first, that change's new value has already become the
        /// baseline.
        /// </summary>
        public void TrackPublicProperties(ModelBase item)
        {
            if (item == null)
                return;

            PropertyInfo[] props = item.GetType().GetProperties();

            if (!changes.ContainsKey(item.TrackingId))
            {
                foreach (PropertyInfo prop in props)
                    TrackState(item, new PropertyChangedEventArgs(prop.Name));
            }
        }

        private void TrackState(object sender, EventArgs e)
        {
            if (e is PropertyChangedEventArgs ev)
            {
                var model = (ModelBase)sender;

                logger.Trace("Received property changed event on {0} for {1}", sender, ev.PropertyName);

                object value = GetValueFor(sender, ev.PropertyName);

                if (changes.ContainsKey(model.TrackingId))
                {
                    TrackingState state = changes[model.TrackingId];
                    state?.Monitor(ev.PropertyName, value);
                }
                else
                {
                    // The first event for an item creates its state, storing the post-change value
                    // read above as that property's initial value.
                    var state = new TrackingState(ev.PropertyName, value);
                    changes.Add(model.TrackingId, state);
                }
            }
        }

        private object GetValueFor(object sender, string propertyName)
        {
            if (sender == null)
                return null;

            PropertyInfo property = sender.GetType().GetProperty(propertyName);
            // A name with no matching public property yields null.
            return property != null ? property.GetValue(sender, null) : null;
        }

        public IList<string> GetModifiedPropertiesFor(object sender)
        {
            var result = new List<string>();
            var model = sender as ModelBase;

            // Objects that are not models, and items with no recorded state, give an empty list.
            if (model == null || !changes.ContainsKey(model.TrackingId))
                return result;

            TrackingState state = changes[model.TrackingId];
            return state?.GetModifiedProperties() ?? result;
        }
    }
}
