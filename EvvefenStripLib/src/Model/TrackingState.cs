/*
 * Keeps, for each property name, the first value ever seen and the most recent one, and reports
 * the properties whose latest value no longer equals the first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Evvefen.StripLib.Model
{
    public class TrackingState
    {
        private readonly IDictionary<string, object> initialPropertyValues = new ConcurrentDictionary<string, object>();
        private readonly IDictionary<string, object> modifiedPropertyValues = new ConcurrentDictionary<string, object>();

        public TrackingState(string propertyName, object value)
        {
            Monitor(propertyName, value);
        }

        /// <summary>
        /// The first call for a name fixes its initial value, and every later call overwrites its
        /// latest value, so each modified entry has a matching initial entry.
        /// </summary>
        public void Monitor(string propertyName, object value)
        {
            if (initialPropertyValues.ContainsKey(propertyName))
            {
                if (modifiedPropertyValues.ContainsKey(propertyName))
                    modifiedPropertyValues[propertyName] = value;
                else
                    modifiedPropertyValues.Add(propertyName, value);
            }
            else
            {
                initialPropertyValues.Add(propertyName, value);
            }
        }

        public IList<string> GetModifiedProperties()
        {
            var result = new List<string>();

            foreach (KeyValuePair<string, object> prop in modifiedPropertyValues)
            {
                object init = initialPropertyValues[prop.Key];
                object modified = prop.Value;

                if (init != null || modified != null)
                {
                    // object.Equals uses the type's own Equals, so value types and strings compare
                    // by value: a name set from "A" to "B" and back to "A" is not reported. Types
                    // without an Equals override compare by reference.
                    if (!object.Equals(init, modified))
                        result.Add(prop.Key);
                }
            }

            return result;
        }
    }
}
