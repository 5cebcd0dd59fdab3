using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evvefen.Strip
{
    /// <summary>
    /// A thread-pool timer behind the ITimer interface. The callback runs on a pool thread after
    /// dueTime milliseconds and then every period milliseconds until disposed.
    /// </summary>
    public class SystemTimer : ITimer
    {
        private readonly Timer timer;

        public SystemTimer(TimerCallback callback, int dueTime, int period)
        {
            timer = new Timer(callback, null, dueTime, period);
        }

        public bool Change(TimeSpan dueTime, TimeSpan period) => timer.Change(dueTime, period);

        public void Dispose() => timer.Dispose();

        public ValueTask DisposeAsync() => timer.DisposeAsync();
    }
}
