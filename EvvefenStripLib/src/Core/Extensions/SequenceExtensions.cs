using System;
using System.Collections.Generic;

namespace Evvefen.StripLib.Core.Extensions
{
    public static class SequenceExtensions
    {
        /// <summary>
        /// Calls the action for each item in order with its zero-based position.
        /// </summary>
        public static void EachWithIndex<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in items)
            {
                action(item, index++);
            }
        }
    }
}
