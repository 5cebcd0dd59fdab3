using System;
using System.Threading.Tasks;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Runs work on the thread pool (Asynchronous) or at once on the calling thread
    /// (Synchronous), which returns an already completed task.
    /// </summary>
    public class TaskRunner
    {
        private readonly InvocationStyle style;

        public TaskRunner(InvocationStyle style)
        {
            this.style = style;
        }

        public Task Run(Action action)
        {
            return Run(() =>
            {
                action();
                return Unit.Default;
            });
        }

        public Task<T> Run<T>(Func<T> function)
        {
            return style == InvocationStyle.Synchronous ? Task.FromResult(function()) : Task.Run(function);
        }
    }
}
