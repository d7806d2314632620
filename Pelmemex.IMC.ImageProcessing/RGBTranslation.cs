/*
 * After any predecessor, colors each raw ROI pixel. It clamps the pixel to the channel's intensity
 * window, applies gamma, rescales it to 0..1 within the gamma-adjusted window, then spreads it
 * over per-plane ranges built from the ROI color depth and the channel's blue, green and red
 * percentages. The finished array replaces the page's BGR.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export(typeof(IPixelOperation<ROIChannel>))]
    [ExportMetadata("Operation", PixelOperationName.RGBTranslation)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RGBTranslation : PixelOperationBase
    {
        public override void Run(ROIChannel channel, CancellationToken token, IReportProgress reportProgress)
        {
            if (Predecessor != null)
                Predecessor.Run(channel, token, reportProgress);

            try
            {
                int x = 0;
                int y = 0;

                int height = channel.ROI.Height;
                int width = channel.ROI.Width;
                int depthC = 3;

                float gamma = (float)channel.Gamma;
                float minG = channel.I_MinQ;
                float maxG = channel.I_MaxQ;
                // The window bounds get the same gamma as the pixels, so normalization happens in
                // gamma space. Example: I_MinQ 4, I_MaxQ 16 and gamma 0.5 give min 2 and max 4.
                float min = (float)Math.Pow(minG, gamma);
                float max = (float)Math.Pow(maxG, gamma);

                int depth = channel.ROI.ColorDepth;

                // Integer division truncates. Example: depth 65535 with BchPercent 50 gives bch
                // 32767.
                int bch = ((depth * channel.BchPercent) / 100);
                int gch = ((depth * channel.GchPercent) / 100);
                int rch = ((depth * channel.RchPercent) / 100);


                // Cch_Min and Cch_Max are percentages of each plane's level. Example: bch 32767
                // with Cch_Min 10 and Cch_Max 90 gives min_bch 3276 and max_bch 29490.
                int min_bch = ((bch * channel.Cch_Min) / 100);
                int min_gch = ((gch * channel.Cch_Min) / 100);
                int min_rch = ((rch * channel.Cch_Min) / 100);

                int max_bch = ((bch * channel.Cch_Max) / 100);
                int max_gch = ((gch * channel.Cch_Max) / 100);
                int max_rch = ((rch * channel.Cch_Max) / 100);

                float v = 0.0f;

                float[,,] pval = new float[height, width, depthC];

                // The loops run backward, but each pixel is independent, so the order does not
                // change the result.
                for (y = height - 1; y > -1; y--)
                {
                    for (x = width - 1; x > -1; x--)
                    {
                        token.ThrowIfCancellationRequested();
                        v = channel.Page.RawData[y][x];
                        v = Math.Max(minG, Math.Min(v, maxG));
                        v = (float)Math.Pow(v, gamma);
                        // If I_MinQ is not below I_MaxQ, the range is empty and the pixel becomes
                        // black rather than NaN.
                        v = (max > min) ? (v - min) / (max - min) : 0.0f;

                        // Values within 1e-6 of 0 become black instead of min_*, and values within
                        // 1e-6 of 1 take the full bch/gch/rch levels instead of max_*.
                        if (v < 0.000001f)
                        {
                            pval[y, x, 0] = 0.0f;
                            pval[y, x, 1] = 0.0f;
                            pval[y, x, 2] = 0.0f;
                        }
                        else if (v > 0.999999f)
                        {
                            pval[y, x, 0] = bch;
                            pval[y, x, 1] = gch;
                            pval[y, x, 2] = rch;
                        }
                        else
                        {
                            // Example: a raw 9 in the window 4..16 with gamma 0.5 gives 3, then
                            // 0.5 after normalization, and blue becomes 0.5 * (29490 - 3276) +
                            // 3276 = 16383.
                            pval[y, x, 0] = v * (max_bch - min_bch) + min_bch;
                            pval[y, x, 1] = v * (max_gch - min_gch) + min_gch;
                            pval[y, x, 2] = v * (max_rch - min_rch) + min_rch;
                        }
                    }
                }

                channel.Page.BGR = pval;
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
