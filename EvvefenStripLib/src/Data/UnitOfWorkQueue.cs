using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using NLog;

namespace Evvefen.StripLib.Data
{
    /// <summary>
    /// Commits queued units of work one at a time, in the order they were queued, on a single
    /// background thread. Shutdown stops new work, lets the queued work finish and then runs the
    /// given action; after that the queue stays unavailable.
    /// </summary>
    public class UnitOfWorkQueue : IUnitOfWorkQueue
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly BlockingCollection<Tuple<UnitOfWork, TaskCompletionSource<bool>>> queue = new BlockingCollection<Tuple<UnitOfWork, TaskCompletionSource<bool>>>();
        private readonly Task worker;

        public UnitOfWorkQueue()
        {
            worker = Task.Factory.StartNew(ProcessQueue, TaskCreationOptions.LongRunning);
        }

        public bool Available => !queue.IsAddingCompleted;

        /// <summary>
        /// The task ends with the result of CommitSynchronous: false when there was nothing to
        /// commit, the commit failed or threw, or the queue was already shut down.
        /// </summary>
        public Task<bool> Enqueue(UnitOfWork work)
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                queue.Add(Tuple.Create(work, completion));
                logger.Trace($"Queued uow id:{work.Id}");
            }
            catch (InvalidOperationException)
            {
                logger.Info($"Queue shut down, uow id:{work.Id} not committed");
                completion.SetResult(false);
            }

            return completion.Task;
        }

        /// <summary>
        /// Blocks until every queued unit of work is committed, then runs the action on the
        /// calling thread.
        /// </summary>
        public void Shutdown(Action action)
        {
            logger.Info("Shutting down unit of work queue");
            queue.CompleteAdding();
            worker.Wait();
            action?.Invoke();
        }

        private void ProcessQueue()
        {
            foreach (var item in queue.GetConsumingEnumerable())
            {
                try
                {
                    item.Item2.SetResult(item.Item1.CommitSynchronous());
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Commit of uow id:{item.Item1.Id} failed");
                    item.Item2.SetResult(false);
                }
            }
        }
    }
}
