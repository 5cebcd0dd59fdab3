/*
 * Lets callers begin and end tracking, check for changes, and list added and removed items.
 */
using System.Collections.Generic;

namespace Evvefen.StripLib.Model
{
    public interface IChangeAware<T>
    {
        void BeginTracking();
        void EndTracking();
        bool HasChanges();
        IList<T> GetAdditions();
        IList<T> GetRemovals();
    }
}
