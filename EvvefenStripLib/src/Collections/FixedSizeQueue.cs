/*
 * Keeps a concurrent queue to at most MaxSize items by dropping the oldest after each Enqueue, and
 * offers a list snapshot of its current contents.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Evvefen.StripLib.Collections
{
    public class FixedSizeQueue<T> : ConcurrentQueue<T>
    {
        private readonly object locker = new object();

        public int MaxSize { get; private set; }

        public FixedSizeQueue(int maxSize)
        {
            MaxSize = maxSize;
        }

        /// <summary>
        /// This hides the base Enqueue with new, so a call through a ConcurrentQueue&lt;T&gt;
        /// reference skips trimming. With MaxSize 3, the fourth Enqueue removes the first item. The
        /// lock stops concurrent writers from trimming at the same time.
        /// </summary>
        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            lock(locker)
            {
                while(Count > MaxSize)
                {
                    TryDequeue(out _);
                }
            }
        }

        /// <summary>
        /// Returns a copy in queue order. The lock excludes concurrent trimming, but not base
        /// enqueues.
        /// </summary>
        public List<T> PeakAll()
        {
            var items = new List<T>(MaxSize);
            lock(locker)
            {
                var enumerator = this.GetEnumerator();
                while(enumerator.MoveNext())
                {
                    items.Add(enumerator.Current);
                }
            }

            return items;
        }
    }
}
