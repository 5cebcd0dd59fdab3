using System.Runtime.CompilerServices;
using System.Threading;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// Gives objects a stable id for log messages, such as "MainWindowViewModel#3", without
    /// keeping them alive.
    /// </summary>
    public class DebugObjectTracker
    {
        private readonly ConditionalWeakTable<object, string> ids = new ConditionalWeakTable<object, string>();
        private int lastId;

        public string GetObjectId(object value)
        {
            if (value == null)
            {
                return "null";
            }

            return ids.GetValue(value, o => $"{o.GetType().Name}#{Interlocked.Increment(ref lastId)}");
        }
    }
}
