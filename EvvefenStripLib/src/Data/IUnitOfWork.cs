/*
 * Two contracts. The first is a queue that accepts UnitOfWork items asynchronously, reports
 * whether it is available and shuts down with a callback. The second is a unit of work per
 * ModelBase type that registers items or deleted items and then commits them synchronously.
 */
using System.Threading.Tasks;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data
{
    public interface IUnitOfWorkQueue
    {
        bool Available { get; }

        Task<bool> Enqueue(UnitOfWork work);
        void Shutdown(System.Action action);
    }

    public interface IUnitOfWork<T> where T : ModelBase
    {
        void Register(params T[] item);
        void RegisterDeleted(params T[] item);
        bool CommitSynchronous();
        void Reset();
    }
}
