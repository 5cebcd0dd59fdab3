using System;
using System.Threading.Tasks;
using NLog;

namespace Evvefen.StripLib.Core.Extensions
{
    public static class TaskExtensions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Lets a task run without the caller waiting. A failure goes to onError, or to the log
        /// when there is no handler, so it is never left unobserved.
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task, Action<Exception> onError = null)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                if (onError != null)
                {
                    onError(e);
                }
                else
                {
                    logger.Error(e, "Background task failed");
                }
            }
        }
    }
}
