using System;
using System.Collections.Generic;
using System.Linq;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Removes every item that IsDuplicateOf an earlier kept item and reports each pair to the
        /// handler as (original, duplicate). The first item of a group is the original, so the
        /// list order decides which one is kept.
        /// </summary>
        public static void RemoveDuplicates<T>(this IList<T> items, DuplicateHandler<T> onDuplicate) where T : ModelBase
        {
            var index = 0;
            while (index < items.Count)
            {
                var item = items[index];
                var original = items.Take(index).FirstOrDefault(k => k.IsDuplicateOf(item));
                if (original == null)
                {
                    index++;
                }
                else
                {
                    items.RemoveAt(index);
                    onDuplicate(original, item);
                }
            }
        }

        /// <summary>
        /// A new array with the item first; unlike Enumerable.Prepend the result is an array.
        /// </summary>
        public static string[] Prepend(this string[] items, string item)
        {
            return new[] { item }.Concat(items).ToArray();
        }
    }
}
