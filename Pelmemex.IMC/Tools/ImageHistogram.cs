/*
 * Holds the state one histogram view binds to: the axis range in MinValue and MaxValue, and a
 * separate point collection for each of the red, green and blue channels. It is exported
 * NonShared, so each importer gets its own instance and two histograms never share points.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Pelmemex.Shared.ComponentModel;

namespace Pelmemex.IMC.Tools
{
    /// <summary>
    /// A histogram as drawn: its axis range and one polygon per colour channel.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ImageHistogram : NotifyPropertyChangedBase
    {
        private PointCollection blueChannelHistogramPoints;
        private PointCollection greenChannelHistogramPoints;
        private double maxValue;
        private double minValue;
        private PointCollection redChannelHistogramPoints;

        public PointCollection BlueChannelHistogramPoints { get { return blueChannelHistogramPoints; } set { SetProperty(ref blueChannelHistogramPoints, value); } }

        public PointCollection GreenChannelHistogramPoints { get { return greenChannelHistogramPoints; } set { SetProperty(ref greenChannelHistogramPoints, value); } }

        /// <summary>
        /// MinValue and MaxValue are stored as given; nothing here keeps MinValue below MaxValue.
        /// </summary>
        public double MaxValue { get { return maxValue; } set { SetProperty(ref maxValue, value); } }

        public double MinValue { get { return minValue; } set { SetProperty(ref minValue, value); } }

        public PointCollection RedChannelHistogramPoints { get { return redChannelHistogramPoints; } set { SetProperty(ref redChannelHistogramPoints, value); } }
    }
}
