/*
 * Checks CommonAlgorithms on small hand-built arrays: statistics over a rectangle, scaling to 256,
 * and integrals whose start lies below zero.
 */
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

            // Rect(1, 1, 3, 2) is x 1, y 1, width 3, height 2, so the cells are 2, 6, 2, 6, 2, 6:
            // sum 24, mean 4.
            var stats = new CommonAlgorithms().CalculateImageData(source, new Rect(1, 1, 3, 2));

            Assert.Equal(2, stats.Height);
            Assert.Equal(3, stats.Width);
            Assert.Equal(2, stats.Min);
            Assert.Equal(6, stats.Max);
            Assert.Equal(24, stats.Integral);
            Assert.Equal(4, stats.Mean);
            // Population deviation: every cell is 2 from the mean, so 2 (the sample one is 2.19).
            Assert.Equal(2, stats.StdDev, 5);
            // The coefficient of variation is StdDev / Mean * 100 = 2 / 4 * 100 = 50.
            Assert.Equal(50, stats.CVPercentage, 3);
        }

        [Fact]
        public void ScaleTo256ReturnsAScaledCopyAndLeavesTheInputAlone()
        {
            var data = new float[,,] { { { 2, 4, 1 }, { 1, 2, 4 } } };

            var scaled = new CommonAlgorithms().ScaleTo256(data);

            // Each value is scaled by the largest value sharing its last index, up to 255: at last
            // index 2 the largest is 4, so 1 becomes 63.75.
            Assert.Equal(new float[,,] { { { 255, 255, 63.75f }, { 127.5f, 127.5f, 255 } } }, scaled);
            Assert.Equal(new float[,,] { { { 2, 4, 1 }, { 1, 2, 4 } } }, data);
        }

        [Fact]
        public void IntegralsClipANegativeStartToTheArray()
        {
            var source = new float[,,] { { { 1, 1, 1 }, { 2, 2, 2 } }, { { 3, 3, 3 }, { 4, 4, 4 } } };
            var algorithms = new CommonAlgorithms();

            // Each pair differs only in its start; the test expects -1 to be clipped to 0, so both
            // outputs match.
            algorithms.CalculateXIntegrals(source, out var xFromZero, 4, 0, 2);
            algorithms.CalculateXIntegrals(source, out var xFromNegative, 4, -1, 2);
            algorithms.CalculateYIntegrals(source, out var yFromZero, 4, 0, 2);
            algorithms.CalculateYIntegrals(source, out var yFromNegative, 4, -1, 2);

            Assert.Equal(xFromZero, xFromNegative);
            Assert.Equal(yFromZero, yFromNegative);
        }
    }
}
