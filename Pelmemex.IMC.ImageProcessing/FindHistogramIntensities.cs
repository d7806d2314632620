/*
 * Runs any predecessor, then passes the whole channel to the ImageProcessing helper's
 * histogram-intensity calculation.
 */
using System.ComponentModel.Composition;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export(typeof(IPixelOperation<ROIChannel>))]
    [ExportMetadata("Operation", PixelOperationName.FindHistogramIntensities)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FindHistogramIntensities : PixelOperationBase
    {
        public override void Run(ROIChannel channel, System.Threading.CancellationToken token, IReportProgress reportProgress)
        {
            if (Predecessor != null)
                Predecessor.Run(channel, token, reportProgress);

            try
            {
                ImageProcessing.CalculateHistogramIntensities(channel);
            }
            catch
            {
                // A bare throw rethrows with the original stack trace; the catch adds no handling
                // of its own.
                throw;
            }
        }
    }
}
