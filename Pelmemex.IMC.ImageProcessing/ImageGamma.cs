/*
 * After any predecessor, raises each raw pixel of the ROI to the channel's gamma and writes the
 * result into all three planes of a new array. That array becomes the page's BGR only when the
 * whole pass completes.
 */
using System;
using System.ComponentModel.Composition;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export(typeof(IPixelOperation<ROIChannel>))]
    [ExportMetadata("Operation", PixelOperationName.Gamma)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ImageGamma : PixelOperationBase
    {
        public override void Run(ROIChannel channel, System.Threading.CancellationToken token, IReportProgress reportProgress)
        {
            if (Predecessor != null)
                Predecessor.Run(channel, token, reportProgress);

            try
            {
                int y = 0;
                int x = 0;
                int width = channel.ROI.Width;
                int height = channel.ROI.Height;
                float result = 0.0f;
                float newMin = float.MaxValue;
                float newMax = float.MinValue;

                // The old BGR is dropped before the pass, so it is gone even if the pass later
                // fails.
                channel.Page.BGR = null;
                float[,,] bgr = new float[height, width, 3];

                y = 0;
                while (y < height)
                {
                    x = 0;
                    while (x < width)
                    {
                        token.ThrowIfCancellationRequested();
                        // RawData is read as [row][column] and must cover the ROI's height and
                        // width. Example: 4 with gamma 0.5 gives 2; Math.Pow gives NaN for a
                        // negative pixel with a fractional gamma.
                        result = (float)Math.Pow(channel.Page.RawData[y][x], channel.Gamma);
                        bgr[y, x, 0] = result;
                        bgr[y, x, 1] = result;
                        bgr[y, x, 2] = result;
                        if (result < newMin)
                            newMin = result;
                        if (result > newMax)
                            newMax = result;
                        x++;
                    }
                    y++;
                }

                channel.Page.BGR = bgr;
            }
            catch
            {
                // Any failure, including cancellation, leaves BGR null and reaches the caller.
                channel.Page.BGR = null;
                throw;
            }
        }
    }
}
