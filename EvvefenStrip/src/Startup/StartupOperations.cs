using System;
using System.Collections.Generic;
using NLog;

namespace Evvefen.Strip.Startup
{
    /// <summary>
    /// Runs the registered startup operations in registration order. A failing operation is
    /// logged and does not stop the ones after it. Each operation runs once: Run empties the list.
    /// </summary>
    public class StartupOperations
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly List<IStartupOperation> operations = new List<IStartupOperation>();

        public void Register(IStartupOperation operation)
        {
            operations.Add(operation);
        }

        public void Run()
        {
            var pending = operations.ToArray();
            operations.Clear();
            foreach (var operation in pending)
            {
                try
                {
                    operation.Run();
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Startup operation {operation.GetType().Name} failed");
                }
            }
        }
    }
}
