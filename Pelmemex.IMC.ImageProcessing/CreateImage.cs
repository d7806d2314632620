/*
 * After any predecessor, builds a 48-bit RGB bitmap at 96 dpi from the page's BGR planes, scales
 * it to a thumbnail, freezes it and stores it on the channel. Raw data is cleared only when the
 * thumbnail is stored, while ClearData runs whether or not the steps succeed.
 */
using System.ComponentModel.Composition;
using System.Windows.Media.Imaging;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export(typeof(IPixelOperation<ROIChannel>))]
    [ExportMetadata("Operation", PixelOperationName.CreateImage)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CreateImage : PixelOperationBase
    {
        public override void Run(ROIChannel channel, System.Threading.CancellationToken token, IReportProgress reportProgress)
        {
            if (Predecessor != null)
                Predecessor.Run(channel, token, reportProgress);

            try
            {
                WriteableBitmap bitmap = ImageProcessing.CreateRgb48WriteableBitmap(channel.Page.BGR, 96.0, 96.0, false);

                // Checked once, between building the bitmap and scaling it; a cancellation skips
                // the thumbnail and the raw-data clearing, but not ClearData.
                token.ThrowIfCancellationRequested();

                BitmapSource thumbnail = ImageProcessing.ScaleBitmapSource(bitmap, 200.0);

                // A frozen WPF bitmap cannot be changed and can be read from threads other than
                // the one that built it.
                thumbnail.Freeze();

                channel.Thumbnail = thumbnail;

                // Once the data has been used, go ahead and release it. The memory footprint is too high to keep it around.
                channel.Page.ClearRawData();
            }
            finally
            {
                channel.Page.ClearData();
            }
        }
    }
}
