/*
 * Contract for requesting cancellation and asking whether it was requested.
 */
namespace Evvefen.StripLib.Core
{
    public interface ICancellationService
    {
        void Cancel();
        bool IsCancelled();
    }
}
