using System;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Raises an event in the invocation style given at construction; see DelegateInvoker.
    /// </summary>
    public class EventRaiser : DelegateInvoker
    {
        public EventRaiser(InvocationStyle style) : base(style)
        {
        }

        public void RaiseEvent<T>(EventHandler<T> handler, object sender, T args)
        {
            Invoke(sender, handler, args);
        }
    }
}
