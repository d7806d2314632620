/*
 * After any predecessor, clamps plane 0 of the page's BGR to the channel's I_MinQ..I_MaxQ window
 * and writes the result into all three planes of a new array, which replaces BGR once the pass
 * completes.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export(typeof(IPixelOperation<ROIChannel>))]
    [ExportMetadata("Operation", PixelOperationName.IntensityFiltering)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ImageIntensityFilter : PixelOperationBase
    {
        public override void Run(ROIChannel channel, System.Threading.CancellationToken token, IReportProgress reportProgress)
        {
            if (Predecessor != null)
                Predecessor.Run(channel, token, reportProgress);

            try
            {
                int i = 0;
                int j = 0;
                int w = channel.ROI.Width;
                int h = channel.ROI.Height;
                float result = 0.0f;
                float newMin = float.MaxValue;
                float newMax = float.MinValue;
                // The page's BGR must already hold at least ROI height by width pixels, since only
                // plane 0 of it is read.
                float[,,] bgr = new float[h, w, 3];

                i = 0;
                while (i < h)
                {
                    j = 0;
                    while (j < w)
                    {
                        token.ThrowIfCancellationRequested();
                        // Example: with the window 10..100, a value of 5 becomes 10, 50 stays 50
                        // and 250 becomes 100. If I_MinQ exceeds I_MaxQ, every pixel becomes
                        // I_MinQ.
                        result = Math.Max(channel.I_MinQ, Math.Min(channel.Page.BGR[i, j, 0], channel.I_MaxQ));
                        bgr[i, j, 0] = result;
                        bgr[i, j, 1] = result;
                        bgr[i, j, 2] = result;
                        if (result < newMin)
                            newMin = result;
                        if (result > newMax)
                            newMax = result;
                        j++;
                    }
                    i++;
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
