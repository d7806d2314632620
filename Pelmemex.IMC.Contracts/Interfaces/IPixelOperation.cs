/*
 * Pixel operation on a T with a predecessor link, run with cancellation and progress reporting.
 */
using System.Threading;

namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IPixelOperation<T>
    {
        IPixelOperation<T> Predecessor { get; set; }

        void Run(T obj, CancellationToken token, IReportProgress reportProgress);
    }
}
