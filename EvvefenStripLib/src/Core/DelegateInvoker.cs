using System;
using System.Threading.Tasks;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Raises events either on the calling thread (Synchronous) or on the thread pool
    /// (Asynchronous), where the caller does not wait for the handlers.
    /// </summary>
    public class DelegateInvoker : IDelegateInvoker
    {
        private readonly InvocationStyle style;

        public DelegateInvoker(InvocationStyle style)
        {
            this.style = style;
        }

        public void Invoke<T>(object sender, EventHandler<T> eventToRaise, T value)
        {
            if (eventToRaise == null)
            {
                return;
            }

            if (style == InvocationStyle.Synchronous)
            {
                eventToRaise(sender, value);
            }
            else
            {
                Task.Run(() => eventToRaise(sender, value));
            }
        }
    }
}
