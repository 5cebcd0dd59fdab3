using System;
using System.Windows.Threading;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Delays or thins out repeated calls. The timer runs on the dispatcher of the thread that
    /// created the instance, so the actions run on that (UI) thread.
    /// </summary>
    public class DebounceDispatcher
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private DispatcherTimer timer;
        private DateTime lastThrottleRun = DateTime.MinValue;

        /// <summary>
        /// Runs the action once no further call has come for interval milliseconds: every call
        /// restarts the delay and replaces the pending action.
        /// </summary>
        public void Debounce(int interval, Action<object> action, object param = null)
        {
            Reset();
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(interval), DispatcherPriority.ApplicationIdle, (s, e) =>
            {
                Reset();
                action(param);
            }, dispatcher);
            timer.Start();
        }

        /// <summary>
        /// Runs the action at once unless the last throttled run was less than interval
        /// milliseconds ago, in which case the call is dropped.
        /// </summary>
        public void Throttle(int interval, Action<object> action, object param = null)
        {
            var now = DateTime.UtcNow;
            if ((now - lastThrottleRun).TotalMilliseconds < interval)
            {
                return;
            }

            lastThrottleRun = now;
            action(param);
        }

        /// <summary>
        /// Cancels a pending debounced action.
        /// </summary>
        public void Reset()
        {
            timer?.Stop();
            timer = null;
        }
    }
}
