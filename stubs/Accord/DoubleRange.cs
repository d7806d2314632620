// Stand-in for Accord.NET's Accord.DoubleRange (Accord.Statistics is served by no registry here),
// written from its callers in this repository: only the members they use.
namespace Accord
{
    /// <summary>
    /// A closed range of doubles, from Min to Max.
    /// </summary>
    public struct DoubleRange
    {
        public DoubleRange(double min, double max)
        {
            this.Min = min;
            this.Max = max;
        }

        public double Min { get; }

        public double Max { get; }
    }
}
