/*
 * After any predecessor, turns the ROI's merged data into a 48-bit RGB bitmap at 96 dpi, freezes
 * it and stores it on the ROI.
 */
using System.ComponentModel.Composition;
using System.Windows.Media.Imaging;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export(typeof(IPixelOperation<ROIChannel>))]
    [ExportMetadata("Operation", PixelOperationName.CreateMergedImage)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CreateMergedImage : PixelOperationBase
    {
        public override void Run(ROIChannel channel, System.Threading.CancellationToken token, IReportProgress reportProgress)
        {
            if (Predecessor != null)
                Predecessor.Run(channel, token, reportProgress);

            try
            {
                WriteableBitmap merged_bitmap = ImageProcessing.CreateRgb48WriteableBitmap(channel.ROI.MergedData, 96.0, 96.0, false);

                // Checked only after the bitmap is built; a cancellation here discards both the
                // bitmap and, through the catch, the merged data.
                token.ThrowIfCancellationRequested();

                // Freezing makes the bitmap unchangeable and readable from other threads.
                merged_bitmap.Freeze();

                channel.ROI.MergedBitmap = merged_bitmap;
            }
            catch
            {
                // On failure the merged data is dropped, no bitmap is set, and the exception
                // reaches the caller.
                channel.ROI.MergedData = null;
                throw;
            }
        }
    }
}
