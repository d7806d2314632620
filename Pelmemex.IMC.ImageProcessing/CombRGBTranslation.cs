/*
 * Adds the page's current BGR planes into the ROI's merged image, element by element, after any
 * predecessor has run on the same channel. The merged array is created on first use with the BGR
 * dimensions, so each channel passed through this step adds into the same image. The page's BGR
 * data is then cleared, on success and on failure alike.
 */
using System.ComponentModel.Composition;
using System.Threading;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export(typeof(IPixelOperation<ROIChannel>))]
    [ExportMetadata("Operation", PixelOperationName.CombRGBTranslation)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CombRGBTranslation : PixelOperationBase
    {
        public override void Run(ROIChannel channel, CancellationToken token, IReportProgress reportProgress)
        {
            if (Predecessor != null)
                Predecessor.Run(channel, token, reportProgress);

            // With no BGR there is nothing to add; returning here also skips the finally block, so
            // nothing is cleared.
            if (channel.Page.BGR == null)
            {
                return;
            }

            if (channel.ROI.MergedData == null)
            {
                // The first channel to arrive sets the merged size; later channels reuse the
                // array, so their BGR must be at least this large in every dimension.
                channel.ROI.MergedData = new float[channel.Page.BGR.GetLength(0), channel.Page.BGR.GetLength(1), channel.Page.BGR.GetLength(2)];
            }

            try
            {
                int y = 0;
                int x = 0;
                // Loop bounds come from the merged array, so the page's BGR must cover at least
                // this height and width.
                int height = channel.ROI.MergedData.GetLength(0);
                int width = channel.ROI.MergedData.GetLength(1);

                y = 0;
                while (y < height)
                {
                    x = 0;
                    while (x < width)
                    {
                        // Checked for every pixel; a cancellation throws into the catch below,
                        // which drops the partial sum.
                        token.ThrowIfCancellationRequested();
                        channel.ROI.MergedData[y, x, 0] += channel.Page.BGR[y, x, 0];
                        channel.ROI.MergedData[y, x, 1] += channel.Page.BGR[y, x, 1];
                        channel.ROI.MergedData[y, x, 2] += channel.Page.BGR[y, x, 2];
                        x++;
                    }
                    y++;
                }
            }
            catch
            {
                // Any failure, including cancellation, discards the whole merged result and
                // reaches the caller.
                channel.ROI.MergedData = null;
                throw;
            }
            finally
            {
                channel.Page.ClearBGRData();
            }
        }
    }
}
