using System.Windows;
using Pelmemex.IMC.ImageProcessing;
using Xunit;

namespace Pelmemex.IMC.Tests
{
    public class CommonAlgorithmsTests
    {
        [Fact]
        public void CalculateImageDataSummarisesOnlyTheCellsInsideTheRect()
        {
            // Rows 1..2 and columns 1..3 hold 2, 6, 2 / 6, 2, 6; the 9s and 0s outside must not
            // count.
            var source = new[]
            {
                new[] { 9f, 9f, 9f, 9f },
                new[] { 0f, 2f, 6f, 2f },
                new[] { 0f, 6f, 2f, 6f },
            };

            var stats = new CommonAlgorithms().CalculateImageData(source, new Rect(1, 1, 3, 2));

            Assert.Equal(2, stats.Height);
            Assert.Equal(3, stats.Width);
            Assert.Equal(2, stats.Min);
            Assert.Equal(6, stats.Max);
            Assert.Equal(24, stats.Integral);
            Assert.Equal(4, stats.Mean);
            // Population deviation: every cell is 2 from the mean, so 2 (the sample one is 2.19).
            Assert.Equal(2, stats.StdDev, 5);
            Assert.Equal(50, stats.CVPercentage, 3);
        }
    }
}
