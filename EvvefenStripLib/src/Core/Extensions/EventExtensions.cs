using System;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Core.Extensions
{
    /// <summary>
    /// Raise an event on the calling thread; an event without subscribers is null and does
    /// nothing.
    /// </summary>
    public static class EventExtensions
    {
        public static void RaiseEvent(this EventHandler handler, object sender, EventArgs args)
        {
            handler?.Invoke(sender, args);
        }

        public static void RaiseEvent<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }

        public static void RaiseEvent<T>(this Action<T> handler, T args)
        {
            handler?.Invoke(args);
        }

        public static void RaiseEvent<T>(this ModelBaseHandler<T> handler, T item, EventArgs args) where T : ModelBase
        {
            handler?.Invoke(item, args);
        }
    }
}
