/*
 * Stateless numeric helpers for images held either as jagged float rows or as [row, column, plane]
 * float arrays, with planes 0, 1 and 2 read as B, G and R. They cover rectangle statistics,
 * min/max and 0..1 normalization, row and column sums, bar-plot profiles built from those sums,
 * sub-array copies, gray-to-three-plane expansion, scalar add/multiply and per-plane scaling to
 * 0..255. Methods that return a new array leave their input untouched. Normalize is the exception
 * and rewrites the caller's array in place. No values are kept between calls.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Data;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CommonAlgorithms
    {
        /// <summary>
        /// Truncates the rect to int bounds and reads source[row][column] in two passes: the first
        /// finds the sum, min and max, and the second the squared deviations from the mean.
        /// Example: pixels 1, 2, 3, 4 in a 2x2 rect give integral 10, mean 2.5, squared deviations
        /// 5, StdDev sqrt(5/4) ≈ 1.118 and CVPercentage ≈ 44.7.
        /// </summary>
        public ImageStats CalculateImageData(float[][] source, Rect rect)
        {
            ImageStats stats = new ImageStats();

            float v;

            float integral = 0.0f;
            float max = float.MinValue;
            float min = float.MaxValue;

            for (var i = (int)rect.Y; i < (int)rect.Bottom; i++)
            {
                for (var j = (int)rect.X; j < (int)rect.Right; j++)
                {
                    v = source[i][j];

                    integral += v;

                    if (max < v)
                        max = v;

                    if (min > v)
                        min = v;
                }
            }

            float count = (float)(rect.Width * rect.Height);
            // For an empty rect the count is 0, so the mean is NaN, and min and max keep their
            // float.MaxValue and float.MinValue starting values.
            float mean = integral / count;
            float variance = 0.0f;

            for (var i = (int)rect.Y; i < (int)rect.Bottom; i++)
            {
                for (var j = (int)rect.X; j < (int)rect.Right; j++)
                {
                    v = source[i][j];

                    // This needs the mean from the first pass, which is why the pixels are read
                    // twice.
                    variance += (v - mean) * (v - mean);
                }
            }

            stats.Height = (int)rect.Height;
            stats.Width = (int)rect.Width;
            stats.Min = min;
            stats.Max = max;
            stats.Integral = integral;
            stats.Mean = mean;
            // Divides by the pixel count, not count minus one, so this is the population standard
            // deviation.
            stats.StdDev = (float)Math.Sqrt(variance / count);
            // A zero mean makes this infinite or NaN.
            stats.CVPercentage = 100.0 * stats.StdDev / mean;

            return stats;
        }

        /// <summary>
        /// Looks only at plane 0, walking rows and columns from last to first; the order does not
        /// change the result. An empty array leaves min at float.MaxValue and max at
        /// float.MinValue.
        /// </summary>
        public void CalculateMinMax(float[,,] source, out float min, out float max)
        {
            int row = source.GetLength(0) - 1;
            int col = 0;

            float val = 0.0f;

            min = float.MaxValue;
            max = float.MinValue;

            while (row >= 0)
            {
                col = source.GetLength(1) - 1;
                while (col >= 0)
                {
                    val = source[row, col, 0];
                    if (val > max)
                        max = val;
                    if (val < min)
                        min = val;
                    col--;
                }

                row--;
            }
        }

        /// <summary>
        /// Sums plane 0 across every column of row y, in double precision.
        /// </summary>
        public double CalculateXIntegral(float[,,] source, int y)
        {
            double sum = 0.0;

            int x = 0;
            int width = source.GetLength(1);

            while (x < width)
            {
                sum += source[y, x, 0];

                x++;
            }

            return sum;
        }

        /// <summary>
        /// Sums row y separately for each plane, putting plane 0 into B, plane 1 into G and plane 2
        /// into R.
        /// </summary>
        public BGR CalculateXIntegralBGR(float[,,] source, int y)
        {
            BGR bgr = new BGR(0, 0, 0);

            int x = 0;
            int width = source.GetLength(1);

            while (x < width)
            {
                bgr.B += source[y, x, 0];
                bgr.G += source[y, x, 1];
                bgr.R += source[y, x, 2];

                x++;
            }

            return bgr;
        }

        /// <summary>
        /// Builds a column profile plot. Each column in the clipped range is summed down all rows
        /// for each of the three planes. Each plane's sum is scaled against that plane's largest
        /// column sum to 0..size, the planes are mixed into one bar height, and the bar is drawn
        /// into a size-rows by count-columns image: 0 from the bottom up to the height, 255 above
        /// it.
        /// </summary>
        public void CalculateXIntegrals(float[,,] source, out float[,,] dest, int size, int r1, int r2, int pointer = -1)
        {
            int i = 0;
            int x = 0;
            int c = 0;
            int ic = 0;
            int sizeY = source.GetLength(0);

            // The column range is clipped to the array width, and reads start at the clipped
            // first column.
            int count = Math.Min(r2, source.GetLength(1)) - Math.Max(r1, 0);
            int rc = 3;
            float sum = 0.0f;
            float[] max = new float[3];
            float[] val = new float[3];

            // A negative count, where r1 lies at or beyond the clipped r2, makes these allocations
            // throw.
            float[,] integral = new float[count, 3];
            dest = new float[size, count, 1];

            for (i = 0; i < count; i++)
            {
                ic = 0;

                while (ic < rc)
                {
                    sum = 0.0f;

                    x = 0;
                    while (x < sizeY)
                    {
                        sum += source[x, i + Math.Max(r1, 0), ic];
                        x++;
                    }

                    // The maxima start at 0, so a plane whose sums are never positive keeps max 0
                    // and is mapped to 0 below.
                    if (sum > max[ic])
                        max[ic] = sum;

                    integral[i, ic] = sum;
                    ic++;
                }
            }

            i = 0;
            while (i < count)
            {
                x = 0;
                while (x < size)
                {
                    ic = 0;

                    while (ic < rc)
                    {
                        if (max[ic] == 0)
                            c = 0;
                        else
                            c = Convert.ToInt32(integral[i, ic] * size / max[ic]);
                        val[ic] = c;
                        ic++;
                    }

                    // Weights R by 0.3, G by 0.59 and B by 0.11, then truncates. Example: size 100
                    // and a column whose R sum equals the largest R sum, with G and B zero, gives
                    // val R = 100 and a value of 30.
                    int value = (int)(val[2] * 0.3 + val[1] * 0.59 + val[0] * 0.11);

                    // Row size - 1 is the bottom, so the lowest `value` rows of the column become
                    // 0 and the rest 255; in the example above that is 30 black cells under 70
                    // white ones.
                    dest[size - x - 1, i, 0] = (x < value) ? 0.0f : 255.0f;
                    x++;
                }

                i++;
            }
        }

        /// <summary>
        /// Sums plane 0 down every row of column x, in double precision.
        /// </summary>
        public double CalculateYIntegral(float[,,] source, int x)
        {
            double sum = 0.0;

            int y = 0;
            int height = source.GetLength(0);

            while (y < height)
            {
                sum += source[y, x, 0];

                y++;
            }

            return sum;
        }

        /// <summary>
        /// Sums column x separately for each plane, putting plane 0 into B, plane 1 into G and
        /// plane 2 into R.
        /// </summary>
        public BGR CalculateYIntegralBGR(float[,,] source, int x)
        {
            BGR bgr = new BGR(0, 0, 0);

            int y = 0;
            int height = source.GetLength(0);

            while (y < height)
            {
                bgr.B += source[y, x, 0];
                bgr.G += source[y, x, 1];
                bgr.R += source[y, x, 2];

                y++;
            }

            return bgr;
        }

        /// <summary>
        /// Works like CalculateXIntegrals turned sideways. Each row in the clipped range is summed
        /// across all columns for each plane and scaled against the largest row sum. dest has count
        /// rows by size columns, and each bar of 0s grows leftward from the rightmost column, with
        /// 255 in the rest.
        /// </summary>
        public void CalculateYIntegrals(float[,,] source, out float[,,] dest, int size, int r1, int r2, int pointer = -1)
        {
            int i = 0;
            int y = 0;
            int c = 0;
            int ic = 0;
            int sizeX = 0;

            // The row range is clipped to the array height, and reads start at the clipped first
            // row.
            int count = Math.Min(r2, source.GetLength(0)) - Math.Max(r1, 0);
            sizeX = source.GetLength(1);
            int rc = 3;
            float sum = 0.0f;

            float[] max = new float[3];


            float[] val = new float[3];

            float[,] integral = new float[count, rc];
            dest = new float[count, size, 1];

            i = 0;
            while (i < count)
            {
                ic = 0;
                while (ic < rc)
                {
                    sum = 0.0f;

                    y = 0;
                    while (y < sizeX)
                    {
                        // Despite its name, y indexes columns here; the row is offset by the
                        // clipped start r1.
                        sum += source[i + Math.Max(r1, 0), y, ic];
                        y++;
                    }

                    if (sum > max[ic])
                        max[ic] = sum;

                    integral[i, ic] = sum;
                    ic++;
                }

                i++;
            }

            i = 0;
            while (i < count)
            {
                y = 0;
                while (y < size)
                {
                    ic = 0;

                    while (ic < rc)
                    {
                        if (max[ic] == 0)
                            c = 0;
                        else
                            c = Convert.ToInt32(integral[i, ic] * size / max[ic]);
                        val[ic] = c;
                        ic++;
                    }

                    int value = (int)(val[2] * 0.3 + val[1] * 0.59 + val[0] * 0.11);

                    // Column size - 1 is the right edge, so the rightmost `value` cells of the row
                    // become 0.
                    dest[i, size - y - 1, 0] = (y < value) ? 0.0f : 255.0f;
                    y++;
                }

                i++;
            }
        }

        /// <summary>
        /// Reads source as row-major, width values per row, and copies each value into all three
        /// planes. Example: width 3 puts source[5] at row 1, column 2. source needs at least height
        /// * width values.
        /// </summary>
        public float[,,] ConvertToGrayBgr(float[] source, int height, int width)
        {
            int index = 0;
            float val = 0;

            float[,,] bmp = new float[height, width, 3];

            for (var i = 0; i < height; i++)
            {
                for (var j = 0; j < width; j++)
                {
                    val = source[index++];

                    bmp[i, j, 0] = val;
                    bmp[i, j, 1] = val;
                    bmp[i, j, 2] = val;
                }
            }

            return bmp;
        }

        /// <summary>
        /// Copies a height by width window whose top-left corner is column x, row y, taking the
        /// first three planes only. The window must lie inside source.
        /// </summary>
        public float[,,] GetSubArray(float[,,] source, int x, int y, int height, int width)
        {
            float[,,] matrix = new float[height, width, 3];

            for (var j = 0; j < height; j++)
            {
                for (var i = 0; i < width; i++)
                {
                    matrix[j, i, 0] = source[j + y, i + x, 0];
                    matrix[j, i, 1] = source[j + y, i + x, 1];
                    matrix[j, i, 2] = source[j + y, i + x, 2];
                }
            }

            return matrix;
        }

        public float[,,] GetSubArray(float[,,] source, Rect rect)
        {
            // Rect values are truncated to int; note that the argument order is x, y, height,
            // width.
            return GetSubArray(source, (int)rect.X, (int)rect.Y, (int)rect.Height, (int)rect.Width);
        }

        /// <summary>
        /// Adds bias to every element of every plane in a clone of the input.
        /// </summary>
        public float[,,] MatrixAddScalar(float[,,] matrix, int bias)
        {
            int x = 0;
            int y = 0;
            int z = 0;
            int ix = matrix.GetLength(0);
            int iy = matrix.GetLength(1);
            int iz = matrix.GetLength(2);
            float[,,] clone = matrix.Clone() as float[,,];

            x = 0;
            while (x < ix)
            {
                y = 0;
                while (y < iy)
                {
                    z = 0;

                    while (z < iz)
                    {
                        clone[x, y, z] += bias;
                        z++;
                    }
                    y++;
                }
                x++;
            }

            return clone;
        }

        /// <summary>
        /// Multiplies every element of every plane in a clone of the input by gain.
        /// </summary>
        public float[,,] MatrixMultiplyScalar(float[,,] matrix, int gain)
        {
            int x = 0;
            int y = 0;
            int z = 0;

            int ix = matrix.GetLength(0);
            int iy = matrix.GetLength(1);
            int iz = matrix.GetLength(2);
            float[,,] clone = matrix.Clone() as float[,,];

            x = 0;
            while (x < ix)
            {
                y = 0;
                while (y < iy)
                {
                    z = 0;

                    while (z < iz)
                    {
                        clone[x, y, z] *= gain;
                        z++;
                    }
                    y++;
                }

                x++;
            }

            return clone;
        }

        /// <summary>
        /// Rescales the caller's array in place using min and max from CalculateMinMax. Those come
        /// from plane 0 only, so other planes can fall outside 0..1. Example: min 10, max 30 maps
        /// 20 to 0.5. If min equals max, the data is left as it was.
        /// </summary>
        public void Normalize(ref float[,,] data)
        {
            int x = 0;
            int y = 0;
            int z = 0;
            int dataX = data.GetLength(0);
            int dataY = data.GetLength(1);
            int dataZ = data.GetLength(2);
            float min;
            float max;

            CalculateMinMax(data, out min, out max);

            if (max == min)
                return;

            x = 0;
            while (x < dataX)
            {
                y = 0;
                while (y < dataY)
                {
                    z = 0;
                    while (z < dataZ)
                    {
                        data[x, y, z] = (data[x, y, z] - min) / (max - min);
                        z++;
                    }

                    y++;
                }

                x++;
            }
        }

        /// <summary>
        /// Same rescaling, but with caller-supplied bounds, so values outside them map outside
        /// 0..1. Cancellation is checked per element, and a cancellation leaves the array partly
        /// rescaled.
        /// </summary>
        public void Normalize(ref float[,,] data, float min, float max, System.Threading.CancellationToken token)
        {
            int x = 0;
            int y = 0;
            int z = 0;
            int dataX = data.GetLength(0);
            int dataY = data.GetLength(1);
            int dataZ = data.GetLength(2);

            if (max == min)
                return;

            x = 0;
            while (x < dataX)
            {
                y = 0;
                while (y < dataY)
                {
                    z = 0;
                    while (z < dataZ)
                    {
                        token.ThrowIfCancellationRequested();
                        data[x, y, z] = (data[x, y, z] - min) / (max - min);
                        z++;
                    }

                    y++;
                }

                x++;
            }
        }

        /// <summary>
        /// Finds the per-plane maximum, starting from 0, and returns a copy with each plane scaled
        /// to 0..255 by it; data is left unchanged. If any of the first three planes has no
        /// positive value, it returns null.
        /// </summary>
        public float[,,] ScaleTo256(float[,,] data)
        {
            int y = 0;
            int z = 0;
            int r = 0;

            int dataRows = data.GetLength(0);
            int dataColumns = data.GetLength(1);
            int planeCount = data.GetLength(2);

            float[] maxRC = new float[3];

            float[,,] clone = data.Clone() as float[,,];

            y = 0;
            while (y < dataRows)
            {
                z = 0;

                while (z < dataColumns)
                {
                    r = 0;

                    while (r < planeCount)
                    {
                        if (maxRC[r] < data[y, z, r])
                        {
                            maxRC[r] = data[y, z, r];
                        }
                        r++;
                    }

                    z++;
                }

                y++;
            }

            if (maxRC.Any(x => x == 0))
                return null;

            y = 0;
            while (y < dataRows)
            {
                z = 0;

                while (z < dataColumns)
                {
                    r = 0;
                    while (r < planeCount)
                    {
                        // Example: a plane maximum of 510 maps a value of 255 to 127.5.
                        clone[y, z, r] = (data[y, z, r] / maxRC[r]) * 255;
                        r++;
                    }
                    z++;
                }

                y++;
            }
            return clone;
        }
    }
}
