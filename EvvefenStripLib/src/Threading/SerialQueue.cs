/*
 * Runs queued operations one after another by chaining each one onto the last task, or starting it
 * with Task.Run when none is held. The last task is held weakly, so once it has been collected,
 * the next operation starts on its own.
 */
using System;
using System.Threading.Tasks;

namespace Evvefen.StripLib.Threading
{
    public class SerialQueue
    {
        private readonly WeakReference<Task> lastTask = new WeakReference<Task>(null);

        private readonly object locker = new object();

        public Task Enqueue(Action action)
        {
            return Enqueue<bool>(() =>
            {
                action();
                return true;
            });
        }

        public Task<T> Enqueue<T>(Func<T> operation)
        {
            lock (locker)
            {
                Task<T> process;
                Task task;

                if (lastTask.TryGetTarget(out task))
                    process = task.ContinueWith(t => operation(), TaskContinuationOptions.ExecuteSynchronously);
                else
                    process = Task.Run(operation);

                lastTask.SetTarget(process);

                return process;
            }
        }
    }
}
