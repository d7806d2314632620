/*
 * Fills two histogram models for display: a log-scaled one for each colour channel of a bitmap and
 * a linear one for raw float data. Each method converts pixels to doubles plus their maximum
 * through ImageProcessing, then sets the histogram's range and point series.
 */
using System.ComponentModel.Composition;
using System.Windows.Media.Imaging;
using Pelmemex.IMC.ImageProcessing;
using Pelmemex.Shared.ComponentModel;

namespace Pelmemex.IMC.Tools
{
    [Export]
    [PartCreationPolicy( CreationPolicy.NonShared )]
    public class ProcessingTools : NotifyPropertyChangedBase
    {
        [Import] public ImageHistogram ColorHistogram { get; private set;}

        [Import] protected Pelmemex.IMC.ImageProcessing.ImageProcessing ImageProcessing { get; private set;}

        [Import] public ImageHistogram RawDataHistogram { get; private set;}

        public void CalculateColorHistogram( WriteableBitmap bitmap, int colorDepth )
        {
            double maxBlue, maxGreen, maxRed;
            // The merged bitmap is Rgb48, whose samples run red, green, blue, so sample 0 is fed
            // to the red histogram and sample 2 to the blue.
            var    pBlue = ImageProcessing.ConvertToDoubles( bitmap, 2, out maxBlue );
            var    pGrn  = ImageProcessing.ConvertToDoubles( bitmap, 1, out maxGreen );
            var    pRed  = ImageProcessing.ConvertToDoubles( bitmap, 0, out maxRed );

            ColorHistogram.MinValue                = 0.0;
            // The colour range spans 0 to colorDepth, while each channel's own measured maximum
            // goes only into its point calculation.
            ColorHistogram.MaxValue                = colorDepth;
            ColorHistogram.BlueChannelHistogramPoints  = ImageProcessing.GetLogHistogramPoints( pBlue, maxBlue, false, colorDepth );
            ColorHistogram.GreenChannelHistogramPoints = ImageProcessing.GetLogHistogramPoints( pGrn, maxGreen, false, colorDepth );
            ColorHistogram.RedChannelHistogramPoints   = ImageProcessing.GetLogHistogramPoints( pRed, maxRed, false, colorDepth );
        }

        public void CalculateRawDataHistogram( float[][] data, bool cumulative )
        {
            double maxData;
            var    histPoints = ImageProcessing.ConvertToDoubles( data, out maxData );

            RawDataHistogram.MinValue = 0.0;
            // Unlike the colour case, the raw range ends at the largest data value found during
            // conversion.
            RawDataHistogram.MaxValue = maxData;
            // Raw data has a single series, carried in the blue channel's points, and cumulative
            // is passed straight through.
            RawDataHistogram.BlueChannelHistogramPoints =
                ImageProcessing.GetLinearHistogramPoints( histPoints, maxData, cumulative );
        }
    }
}
