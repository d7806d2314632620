// Stand-in for Accord.NET's Accord.Statistics.Visualizations.Histogram (Accord.Statistics is
// served by no registry here), written from its callers in this repository: only the members
// they use. MathNet.Numerics does the bucket counting.
using System;
using System.Collections.ObjectModel;

namespace Accord.Statistics.Visualizations
{
    /// <summary>
    /// How NumberOfBins turns the bin count the data call for into a whole number.
    /// </summary>
    public enum BinAdjustmentRule
    {
        Truncate
    }

    /// <summary>
    /// One bin: its count, or the running total when the histogram is cumulative, and its edges.
    /// </summary>
    public class HistogramBin
    {
        public HistogramBin(int value, DoubleRange range)
        {
            this.Value = value;
            this.Range = range;
        }

        public int Value { get; }

        public DoubleRange Range { get; }

        public double Width => this.Range.Max - this.Range.Min;
    }

    /// <summary>
    /// Equal-width bins over the data's own minimum to maximum.
    /// </summary>
    public class Histogram
    {
        public bool Cumulative { get; set; }

        public ReadOnlyCollection<HistogramBin> Bins { get; private set; }

        /// <summary>
        /// The index of the tallest bin, the first one on a tie.
        /// </summary>
        public int Max { get; private set; }

        /// <summary>
        /// Counts data into numberOfBins equal bins from its minimum to its maximum. MathNet counts
        /// each bin as (lower, upper], and the first bin also takes the minimum.
        /// </summary>
        public void Compute(double[] data, int numberOfBins)
        {
            var counted = new MathNet.Numerics.Statistics.Histogram(data, numberOfBins);
            var bins = new HistogramBin[counted.BucketCount];
            var total = 0;
            this.Max = 0;

            for (var i = 0; i < bins.Length; i++)
            {
                var bucket = counted[i];
                var count = (int)bucket.Count;
                total += count;
                bins[i] = new HistogramBin(this.Cumulative ? total : count, new DoubleRange(bucket.LowerBound, bucket.UpperBound));
                if (bins[i].Value > bins[this.Max].Value)
                    this.Max = i;
            }

            this.Bins = new ReadOnlyCollection<HistogramBin>(bins);
        }

        /// <summary>
        /// The bin count over range by Scott's rule: bin width 3.49 * standard deviation * n^(-1/3),
        /// truncated. Where that gives no count an int holds (fewer than two values, or no spread),
        /// -1 is returned.
        /// </summary>
        public static int NumberOfBins(double[] data, DoubleRange range, BinAdjustmentRule rule)
        {
            var width = 3.49 * MathNet.Numerics.Statistics.Statistics.StandardDeviation(data) * Math.Pow(data.Length, -1.0 / 3.0);
            var count = (range.Max - range.Min) / width;

            if (!(count <= int.MaxValue))
                return -1;

            return (int)Math.Truncate(count);
        }
    }
}
