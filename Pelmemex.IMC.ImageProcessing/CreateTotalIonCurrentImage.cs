/*
 * Runs any earlier chained steps, renders the page's colour data as a 96 dpi bitmap with the final
 * flag set, freezes it and stores it on the region, clearing the page data afterwards whether or
 * not this succeeds.
 */
using System.ComponentModel.Composition;
using System.Windows.Media.Imaging;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    /// <summary>
    /// A pipeline step that renders Page.BGR as the total ion current image, with the last argument
    /// set to true.
    /// </summary>
    [Export(typeof(IPixelOperation<ROIChannel>))]
    [ExportMetadata("Operation", PixelOperationName.CreateTotalIonCurrentImage)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CreateTotalIonCurrentImage : PixelOperationBase
    {
        public override void Run(ROIChannel channel, System.Threading.CancellationToken token, IReportProgress reportProgress)
        {
            if (Predecessor != null)
                Predecessor.Run(channel, token, reportProgress);

            try
            {
                WriteableBitmap totalIonCurrentImage = ImageProcessing.CreateRgb48WriteableBitmap(channel.Page.BGR, 96.0, 96.0, true);
                // Cancellation is checked only after rendering finishes; if it is requested, no
                // image is stored.
                token.ThrowIfCancellationRequested();

                totalIonCurrentImage.Freeze();

                channel.ROI.TotalIonCurrentImage = totalIonCurrentImage;
            }
            finally
            {
                // With no catch, a failure leaves TotalIonCurrentImage unchanged and the exception
                // reaches the caller once the page data is cleared.
                channel.Page.ClearData();
            }
        }
    }
}
