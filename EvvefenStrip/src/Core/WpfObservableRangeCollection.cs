using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// An observable collection that can swap many items at once. WPF views do not accept range
    /// change notifications, so a range change is announced as a single Reset instead of one
    /// event per item.
    /// </summary>
    public class WpfObservableRangeCollection<T> : ObservableCollection<T>
    {
        public WpfObservableRangeCollection()
        {
        }

        public WpfObservableRangeCollection(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>
        /// Removes count items starting at index and inserts the new items there.
        /// </summary>
        public void ReplaceRange(int index, int count, IEnumerable<T> items)
        {
            CheckReentrancy();
            for (var i = 0; i < count; i++)
            {
                Items.RemoveAt(index);
            }

            foreach (var item in items)
            {
                Items.Insert(index++, item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
