/*
 * Converts images between System.Drawing GDI+ images, WPF bitmap sources and raw pixel arrays,
 * edits multi-page TIFF files, builds display bitmaps from float[rows, cols, channels] data,
 * computes Accord histograms for intensity limits, and writes channel stacks as 16-bit or 32-bit
 * TIFF files through LibTiff. Page edits follow one read-modify-write path: GetPagesInTiff loads
 * every frame into memory, the list is changed, and SavePagesToTiff overwrites the whole file. The
 * histogram helpers share the private CalculateHistogram, whose null result on failure makes its
 * callers return null or leave values unchanged. The class holds no instance fields, so calls
 * share no state, and MEF creates a separate instance for each import.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.ImageProcessing.OmeTiff;
using BitMiracle.LibTiff.Classic;
using Accord.Statistics.Visualizations;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;
using Pelmemex.Shared.DataExtensions;
using System.Threading;
using static Pelmemex.IMC.ImageProcessing.OmeTiff.OmeProcessor;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ImageProcessing
    {
        #region Misc

        /// <summary>
        /// Frees a GDI object handle; Bitmap.GetHbitmap creates a new GDI bitmap that the caller
        /// must release.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Copies a GDI+ bitmap into a WPF BitmapSource through a temporary HBITMAP; a null bitmap
        /// gives null.
        /// </summary>
        public BitmapSource ConvertBitmapToImageSource(Bitmap img)
        {
            if (img == null)
                return null;

            BitmapSource source = null;
            var hBitmap = img.GetHbitmap();
            try
            {
                // IntPtr.Zero means no palette, and Int32Rect.Empty converts the whole bitmap
                // rather than a sub-rectangle.
                source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // Runs even when the conversion throws, so one GDI handle is not leaked per call.
                DeleteObject(hBitmap);
            }

            return source;
        }

        #endregion

        #region Image Processing Methods

        /// <summary>
        /// Returns 0 for a missing path instead of throwing; otherwise the image is loaded only to
        /// count frames and is disposed afterwards.
        /// </summary>
        public int GetNumberOfPages(String fileName)
        {
            if (!File.Exists(fileName))
                return 0;

            using (var image = Image.FromFile(fileName))
            {
                return GetNumberOfPages(image);
            }
        }

        public int GetNumberOfPages(Image image)
        {
            // Only the first frame dimension is counted; for a TIFF that dimension holds the
            // pages.
            var frameDimension = new FrameDimension(image.FrameDimensionsList[0]);
            return image.GetFrameCount(frameDimension);
        }

        public List<BitmapFrame> GetPagesInTiff(string filename)
        {
            var pages = new List<BitmapFrame>();
            try
            {
                using (var tiffStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // OnLoad decodes every frame before the stream closes, so the frames stay
                    // usable after the using block. A missing file results in an empty list; any
                    // other read failure reaches the caller.
                    var decoder = new TiffBitmapDecoder(tiffStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                    foreach (var page in decoder.Frames)
                    {
                        pages.Add(page);
                    }
                }
            }
            catch (FileNotFoundException)
            {
            }

            return pages;
        }

        /// <summary>
        /// Copies the frame's pixels into a buffer of PixelHeight rows of GetStride bytes. For
        /// example, a Gray16 frame 10 pixels wide and 5 high gets a stride of 20 and a 100-byte
        /// buffer.
        /// </summary>
        public byte[] GetBytes(BitmapFrame page)
        {
            int stride = GetStride(page.PixelWidth, page.Format);

            int bufferSize = page.PixelHeight * stride;
            byte[] bytes = new byte[bufferSize];

            page.CopyPixels(bytes, stride, 0);

            return bytes;
        }

        /// <summary>
        /// Replaces one page by reloading every page and rewriting the entire file, so the cost
        /// grows with the page count and not with the page size.
        /// </summary>
        public void UpdatePage(string filename, int pageNum, BitmapFrame page)
        {
            var pages = GetPagesInTiff(filename);
            // pageNum must be below the current page count, or the list throws. A missing file
            // gives an empty list, so only AddPageToTiff and InsertPageAt at 0 can succeed on it.
            pages[pageNum] = page;

            SavePagesToTiff(filename, pages);
        }

        public void InsertPageAt(string filename, int index, BitmapFrame page)
        {
            var pages = GetPagesInTiff(filename);
            // index may range from 0 to the current page count; List.Insert throws outside that
            // range.
            pages.Insert(index, page);

            SavePagesToTiff(filename, pages);
        }

        /// <summary>
        /// Appends a page; on a missing file the empty list plus FileMode.Create produce a new
        /// single-page TIFF.
        /// </summary>
        public void AddPageToTiff(string filename, BitmapFrame page)
        {
            var pages = GetPagesInTiff(filename);
            pages.Add(page);

            SavePagesToTiff(filename, pages);
        }

        /// <summary>
        /// Writes the frames as an uncompressed TIFF. FileMode.Create truncates an existing file,
        /// so rewriting the same file depends on the frames having been fully decoded beforehand,
        /// which the OnLoad cache in GetPagesInTiff provides.
        /// </summary>
        public void SavePagesToTiff(string filename, List<BitmapFrame> pages)
        {
            var encoder = new TiffBitmapEncoder
            {
                Compression = TiffCompressOption.None
            };
            foreach (var page in pages)
            {
                encoder.Frames.Add(page);
            }

            using (var fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(fileStream);
            }
        }

        /// <summary>
        /// Opens the file and selects the requested page. On failure the image is disposed and null
        /// is returned. On success the caller owns the returned image and must dispose it, because
        /// Image.FromFile keeps the file open until then.
        /// </summary>
        public Image GetSpecificPage(String fileName, int pageNumber)
        {
            var image = Image.FromFile(fileName);
            var page = GetSpecificPage(image, pageNumber);
            if (page == null)
                image.Dispose();
            return page;
        }

        /// <summary>
        /// Returns the same Image instance with its active frame changed, not a copy, so the
        /// caller's image is altered. Any exception, such as a page number out of range, gives
        /// null.
        /// </summary>
        public Image GetSpecificPage(Image image, int pageNumber)
        {
            try
            {
                var frameDimension = new FrameDimension(image.FrameDimensionsList[0]);
                image.SelectActiveFrame(frameDimension, pageNumber);
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rounds the pixel size up to whole bytes, then rounds the row length up to a multiple of
        /// 4. For example, Bgr24 at width 5 gives 3 bytes per pixel and 15 bytes per row, which
        /// becomes 16.
        /// </summary>
        public int GetStride(int width, PixelFormat format)
        {
            var bpp = (format.BitsPerPixel + 7) / 8;
            return 4 * ((width * bpp + 3) / 4);
        }


        /// <summary>
        /// Infers the height by dividing the byte count by the stride and rounding up, then copies
        /// into a new buffer of exactly height * stride bytes so a short last row is zero-padded.
        /// For example, Gray8 at width 5 has a stride of 8, and 37 bytes give a height of 5 in a
        /// 40-byte buffer.
        /// </summary>
        public BitmapFrame CreatePage(byte[] source, int width, PixelFormat pixelFormat)
        {
            var stride = GetStride(width, pixelFormat);
            var height = (int)Math.Ceiling((float)source.Length / stride);

            var buffer = new byte[height * stride];
            Buffer.BlockCopy(source, 0, buffer, 0, source.Length);

            return BitmapFrame.Create(BitmapSource.Create(width, height, 96, 96, pixelFormat, null, buffer, stride));
        }

        /// <summary>
        /// Unlike the byte[] overload, this passes the array on without padding. The height comes
        /// from source.Length, an element count, divided by the stride in bytes and rounded up. For
        /// example, a 16-element byte array with Gray8 at width 4 gives height 4.
        /// </summary>
        public BitmapFrame CreatePage(Array source, int width, PixelFormat pixelFormat)
        {
            var stride = GetStride(width, pixelFormat);
            var height = (int)Math.Ceiling((float)source.Length / stride);

            return BitmapFrame.Create(BitmapSource.Create(width, height, 96, 96, pixelFormat, null, source, stride));
        }

        /// <summary>
        /// Round-trips through an uncompressed in-memory TIFF. The MemoryStream is left open
        /// because a GDI+ Image created from a stream needs that stream for its whole lifetime.
        /// </summary>
        public Image BitmapSourceToBitmap(BitmapSource source)
        {
            var stream = new MemoryStream();
            var encoder = new TiffBitmapEncoder
            {
                Compression = TiffCompressOption.None
            };

            var frame = BitmapFrame.Create(source);
            encoder.Frames.Add(frame);
            encoder.Save(stream);

            return Image.FromStream(stream);
        }

        /// <summary>
        /// Encodes the image as TIFF into memory, then decodes it with OnLoad so the pixels are
        /// read before this method returns.
        /// </summary>
        public BitmapFrame ImageToBitmapFrame(Image image)
        {
            var stream = new MemoryStream();
            image.Save(stream, ImageFormat.Tiff);

            return BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }


        /// <summary>
        /// Builds a cumulative histogram of the channel's raw data over the range 0 to MaxValue and
        /// derives display limits from it. Each limit becomes the lower edge of the last bin whose
        /// count lies below the given percentile of the span between the first and last bin counts.
        /// If the histogram can't be built, I_MinQ and I_MaxQ are left unchanged.
        /// </summary>
        public void CalculateHistogramIntensities(ROIChannel channel)
        {
            var data = ConvertToDoubles(channel.Page.RawData);
            var minIntensity = (double)channel.MinValue;
            var maxIntensity = (double)channel.MaxValue;
            var histogram = CalculateHistogram(data, channel.MaxValue, true);
            if (histogram == null) return;
            var histMin = histogram.Bins[0].Value;
            var histMax = histogram.Bins[histogram.Bins.Count - 1].Value;
            // Cumulative counts never decrease, so the last bin that passes each test is the
            // highest bin still under its threshold. For example, with first and last counts of 0
            // and 1000 and LowSignalPercentile 1, the threshold is 10. If no bin is below a
            // threshold, that limit keeps its MinValue or MaxValue default.
            foreach (var bin in histogram.Bins)
            {
                if (bin.Value < ((channel.LowSignalPercentile * .01) * (histMax - histMin)) + histMin)
                {
                    minIntensity = bin.Range.Min;
                }
                if (bin.Value < ((channel.HighSignalPercentile * .01) * (histMax - histMin)) + histMin)
                {
                    maxIntensity = bin.Range.Min;
                }
            }
            channel.I_MinQ = (float)minIntensity;
            channel.I_MaxQ = (float)maxIntensity;
        }

        /// <summary>
        /// Builds the outline of a filled log-scale histogram. It starts at the origin, drops to
        /// the baseline at the first bin, adds one point per bin, returns to the baseline at the
        /// last bin, and runs along the baseline out to range. Any failure returns null.
        /// </summary>
        public PointCollection GetLogHistogramPoints(double[] data, double max, bool cumulative, int range)
        {
            if (data == null)
                return null;

            try
            {
                var points = new PointCollection();
                var histogram = CalculateHistogram(data, max, cumulative);
                if (histogram == null) return null;
                // X values are divided by this bin's width, which rescales them from data units
                // into bin-width units.
                var width = histogram.Bins[histogram.Max].Width;

                points.Add(new Point(0, 0));
                points.Add(new Point(histogram.Bins.First().Range.Min / width, 0));

                foreach (var bin in histogram.Bins)
                {
                    // The +1 maps empty bins to 0 and keeps Math.Log away from zero.
                    points.Add(new Point(bin.Range.Min / width, Math.Log(bin.Value + 1)));
                }

                points.Add(new Point(histogram.Bins.Last().Range.Min / width, 0));

                points.Add(new Point(range / width, 0));

                // Freezing makes the collection immutable, so it can be handed to another thread
                // such as the UI thread.
                points.Freeze();

                return points;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Plots raw bin counts against bin index. The shape is closed back to the baseline only
        /// when there are at least two bins.
        /// </summary>
        public PointCollection GetLinearHistogramPoints(double[] data, double max, bool cumulative)
        {
            if (data == null)
                return null;

            try
            {
                var points = new PointCollection();
                var histogram = CalculateHistogram(data, max, cumulative);
                if (histogram == null) return null;
                var x = 0;

                points.Add(new Point(0, 0));

                foreach (var bin in histogram.Bins)
                {
                    points.Add(new Point(x++, bin.Value));
                }

                if (x > 1)
                {
                    points.Add(new Point((x - 1), 0));
                }

                points.Freeze();

                return points;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Asks Accord for a bin count suited to the data over the range 0 to max using the
        /// Truncate rule, and treats a negative count as failure. Cumulative is set before Compute
        /// fills the bins. Any exception returns null.
        /// </summary>
        private Histogram CalculateHistogram(double[] data, double max, bool cumulative)
        {
            try
            {
                var histogram = new Histogram();
                int bins = Histogram.NumberOfBins(data, new Accord.DoubleRange(0, max), BinAdjustmentRule.Truncate);
                if (bins < 0)
                {
                    return null;
                }

                histogram.Cumulative = cumulative;

                histogram.Compute(data, bins);
                return histogram;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Flattens the jagged rows row-major into one array, so element [1][2] of a 3-column array
        /// lands at index 5. The column count comes from row 0, so every row must be at least that
        /// long.
        /// </summary>
        private double[] ConvertToDoubles(float[][] array)
        {
            if (array == null)
                return null;

            int rowCount = array.GetLength(0);
            int columnCount = array[0].GetLength(0);

            double[] doubles = new double[rowCount * columnCount];
            double pixelValue;

            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 0; col < columnCount; col++)
                {
                    pixelValue = array[row][col];
                    doubles[(row * columnCount) + col] = pixelValue;
                }
            }

            return doubles;
        }

        /// <summary>
        /// Like the private overload, but it also reports the largest value seen. Because the
        /// search starts at 0, all-negative data reports a max of 0.
        /// </summary>
        public double[] ConvertToDoubles(float[][] array, out double max)
        {
            max = 0;
            if (array == null)
                return null;

            int rowCount = array.GetLength(0);
            int columnCount = array[0].GetLength(0);

            double[] doubles = new double[rowCount * columnCount];
            float pixelValue;
            double maxValue = 0;

            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 0; col < columnCount; col++)
                {
                    pixelValue = array[row][col];
                    if (pixelValue > maxValue)
                    {
                        maxValue = pixelValue;
                    }
                    doubles[(row * columnCount) + col] = pixelValue;
                }
            }
            max = maxValue;

            return doubles;
        }

        /// <summary>
        /// Reads one 16-bit sample per pixel, selected by index 0 to 2, from a buffer holding three
        /// ushorts per pixel. For example, x = 2 with index 1 is read at (2 * 3 + 1) * 2 = 14 bytes
        /// into the row. A null bitmap gives null and a max of 0.
        /// </summary>
        public unsafe double[] ConvertToDoubles(WriteableBitmap bitmap, int index, out double max)
        {
            max = 0;

            if (bitmap == null)
                return null;

            var pixelArray = new double[bitmap.PixelHeight * bitmap.PixelWidth];

            var pbackBuffer = (long)bitmap.BackBuffer;
            var stride = bitmap.BackBufferStride;
            double maxValue = 0;

            for (int y = 0; y < bitmap.PixelHeight; ++y)
            {
                for (int x = 0; x < bitmap.PixelWidth; ++x)
                {
                    var pPixel = pbackBuffer + (y * stride) + (x * 3 + index) * 2;
                    var pixelValue = *(ushort*)pPixel;
                    if (pixelValue > maxValue)
                    {
                        maxValue = pixelValue;
                    }
                    pixelArray[(y * bitmap.PixelWidth) + x] = pixelValue;
                }
            }
            max = maxValue;

            return pixelArray;
        }

        /// <summary>
        /// Normalizes each of the first three channels of MergedData in place to the range 0 to
        /// 65535. The results are truncated to whole numbers but stay float values in the same
        /// array.
        /// </summary>
        public void ConvertFloatsToUshort(ROI roi)
        {
            var x = 0;
            var y = 0;
            var height = roi.MergedData.GetLength(0);  //Rows
            var width = roi.MergedData.GetLength(1);  //Cols
            // The per-channel maxima start at 1, so a channel whose values never exceed 1 is
            // divided by 1 and is not stretched.
            var localMax = new float[] { 1, 1, 1 };

            for (x = 0; x < height; x++)
            {
                for (y = 0; y < width; y++)
                {
                    var pixH = roi.MergedData[x, y, 0];
                    if (localMax[0] < pixH)
                        localMax[0] = pixH;

                    pixH = roi.MergedData[x, y, 1];
                    if (localMax[1] < pixH)
                        localMax[1] = pixH;

                    pixH = roi.MergedData[x, y, 2];
                    if (localMax[2] < pixH)
                        localMax[2] = pixH;
                }
            }

            for (x = 0; x < height; x++)
            {
                for (y = 0; y < width; y++)
                {
                    // For example, with a channel max of 200, the value 50 becomes 65535 * 0.25 =
                    // 16383.75, which truncates to 16383.
                    roi.MergedData[x, y, 0] = (ushort)(ushort.MaxValue * (roi.MergedData[x, y, 0] / localMax[0]));
                    roi.MergedData[x, y, 1] = (ushort)(ushort.MaxValue * (roi.MergedData[x, y, 1] / localMax[1]));
                    roi.MergedData[x, y, 2] = (ushort)(ushort.MaxValue * (roi.MergedData[x, y, 2] / localMax[2]));
                }
            }
        }

        /// <summary>
        /// Measures the element with unlimited space to get its natural size, arranges it at the
        /// origin, and renders it at the requested DPI. The pixel size is the layout size times
        /// resolution / 96, so 100 units at 300 DPI gives 312 pixels. Arrange also re-lays out the
        /// element itself.
        /// </summary>
        public BitmapSource ConvertUIElementToBitmap(UIElement uiElement, int resolution)
        {
            var scale = resolution / 96.0;

            uiElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desiredSize = uiElement.DesiredSize;
            var rect = new Rect(desiredSize);

            uiElement.Arrange(rect);

            var bitmap = new RenderTargetBitmap((int)(scale * rect.Width), (int)(scale * rect.Height), scale * 96.0, scale * 96.0, PixelFormats.Default);
            bitmap.Render(uiElement);

            return bitmap;
        }

        /// <summary>
        /// Writes only channel 0 as Gray32Float, scaled by 1 / max when max is positive and
        /// unscaled otherwise. For example, with max 500 the value 250 becomes 0.5. One row buffer
        /// is reused, and each row is written with a stride of width * 4 bytes.
        /// </summary>
        public WriteableBitmap CreateGray32FloatWriteableBitmap(float[,,] data, float min, float max, double dpiX, double dpiY)
        {
            var width = 0;
            var height = 0;
            var x = 0;
            var y = 0;

            height = data.GetLength(0);  //Rows
            width = data.GetLength(1);  //Cols
            float mkFactor = 1f;
            if (max > 0)
            {
                mkFactor = 1f / max;
            }

            var bitmap = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Gray32Float, null);
            var pixelArray = new float[width];

            for (x = 0; x < height; x++)
            {
                for (y = 0; y < width; y++)
                {
                    pixelArray[y] = data[x, y, 0] * mkFactor;
                }

                bitmap.WritePixels(new Int32Rect(0, x, width, 1), pixelArray, width * 4, 0);
            }

            return bitmap;
        }

        /// <summary>
        /// Same row-by-row Gray32Float output as the overload above, but the scale comes from the
        /// largest channel-0 value in the data itself, so that value maps to 1.0.
        /// </summary>
        public WriteableBitmap CreateGray32FloatWriteableBitmap(float[,,] data, double dpiX, double dpiY)
        {
            var width = 0;
            var height = 0;
            int x = 0, y = 0;
            var pixelValue = 0f;
            var reScale = 1f;
            var localMax = float.MinValue;
            var localMin = float.MaxValue;
            height = data.GetLength(0);  //Rows
            width = data.GetLength(1);  //Cols
            var chanCount = data.GetLength(2);  //Chans

            for (x = 0; x < height; x++)
            {
                for (y = 0; y < width; y++)
                {
                    pixelValue = data[x, y, 0];
                    if (localMax < pixelValue) localMax = pixelValue;
                    if (localMin > pixelValue) localMin = pixelValue;
                }
            }
            if (localMax > 0)
            {
                reScale = 1f / localMax;
            }
            var bitmap = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Gray32Float, null);
            var pixelArray = new float[width];

            for (x = 0; x < height; x++)
            {
                for (y = 0; y < width; y++)
                {
                    pixelArray[y] = data[x, y, 0] * reScale;
                }

                bitmap.WritePixels(new Int32Rect(0, x, width, 1), pixelArray, width * 4, 0);
            }

            return bitmap;
        }

        /// <summary>
        /// Writes premultiplied RGBA floats, taking red from channel 2, green from 1 and blue from
        /// 0, with alpha fixed at 1 so premultiplication leaves the colours unchanged. The data
        /// must therefore have at least three channels.
        /// </summary>
        public WriteableBitmap CreatePrgba128FloatWriteableBitmap(float[,,] data, double dpiX, double dpiY)
        {
            var width = 0;
            var height = 0;
            var x = 0; var y = 0;
            var pixelIndex = 0U;

            height = data.GetLength(0);  //Rows
            width = data.GetLength(1);  //Cols

            var bitmap = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Prgba128Float, null);
            var pixelArray = new float[width * 4];

            for (x = 0; x < height; x++)
            {
                for (y = 0; y < width; y++)
                {
                    pixelArray[pixelIndex++] = data[x, y, 2];
                    pixelArray[pixelIndex++] = data[x, y, 1];
                    pixelArray[pixelIndex++] = data[x, y, 0];
                    pixelArray[pixelIndex++] = 1f;
                }

                // pixelIndex is width * 4 floats at this point, so this stride is width * 64
                // bytes. The row data itself is 16 bytes per pixel.
                bitmap.WritePixels(new Int32Rect(0, x, width, 1), pixelArray, (int)pixelIndex * 16, 0);
                // The index is reset so the same row buffer is refilled from the start for the
                // next row.
                pixelIndex = 0;
            }

            return bitmap;
        }

        /// <summary>
        /// Builds a 16-bit-per-channel RGB bitmap with red from channel 2 and blue from channel 0.
        /// Rescaling reads every channel into a three-slot max array, so it needs exactly three
        /// channels. Without rescaling, the values are used as they are and clamped at 65535.
        /// </summary>
        public WriteableBitmap CreateRgb48WriteableBitmap(float[,,] data, double dpiX, double dpiY, bool rescaled)
        {
            if (data == null)
                return null;

            var width = 0;
            var height = 0;
            var x = 0; var y = 0; var z = 0;
            var pixelIndex = 0U;

            height = data.GetLength(0);  //Rows
            width = data.GetLength(1);  //Cols
            var chanCount = data.GetLength(2);  //Chans

            var localMax = new float[3];
            var reScale = new float[] { 1, 1, 1 };

            if (rescaled)
            {
                for (x = 0; x < height; x++)
                {
                    for (y = 0; y < width; y++)
                    {
                        for (z = 0; z < chanCount; z++)
                        {
                            var pixH = data[x, y, z];

                            if (localMax[z] < pixH)
                                localMax[z] = pixH;
                        }
                    }
                }

                for (z = 0; z < chanCount; z++)
                {
                    if (localMax[z] > 0)
                    {
                        // The shift gives 65535, so each channel's max maps to full scale. For
                        // example, with a max of 1000, the value 250 becomes 16383. A channel
                        // whose max is 0 or less gets a scale of 0 and comes out black.
                        reScale[z] = (uint.MaxValue >> (sizeof(ushort) * 8)) / localMax[z];
                    }
                    else
                    {
                        reScale[z] = 0;
                    }
                }
            }

            var bitmap = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Rgb48, null);
            var pixelArray = new ushort[width * 3];

            for (x = 0; x < height; x++)
            {
                for (y = 0; y < width; y++)
                {
                    var pixelR = data[x, y, 2] * reScale[2];
                    var pixelG = data[x, y, 1] * reScale[1];
                    var pixelB = data[x, y, 0] * reScale[0];

                    if (pixelR > ushort.MaxValue) pixelR = ushort.MaxValue;
                    if (pixelG > ushort.MaxValue) pixelG = ushort.MaxValue;
                    if (pixelB > ushort.MaxValue) pixelB = ushort.MaxValue;

                    pixelArray[pixelIndex++] = (ushort)pixelR;
                    pixelArray[pixelIndex++] = (ushort)pixelG;
                    pixelArray[pixelIndex++] = (ushort)pixelB;
                }

                // After the row loop pixelIndex equals width * 3, so this stride is width * 18
                // bytes. That is larger than the 6 * width bytes that one Rgb48 row needs.
                bitmap.WritePixels(new Int32Rect(0, x, width, 1), pixelArray, (int)pixelIndex * 2 * 3, 0);
                pixelIndex = 0;
            }

            return bitmap;
        }

        /// <summary>
        /// Only Rgb24 and Rgb48 are examined; any other format returns 0.
        /// </summary>
        public double GetMaxValue(WriteableBitmap bitmap)
        {
            double maxValue = 0;

            if (bitmap.Format == PixelFormats.Rgb24)
            {
                maxValue = GetMaxPixelValue_RGB24(bitmap);
            }
            else if (bitmap.Format == PixelFormats.Rgb48)
            {
                maxValue = GetMaxPixelValue_RGB48(bitmap);
            }

            return maxValue;
        }

        /// <summary>
        /// Locks the back buffer, scans every sample for the largest one, and returns 0 if anything
        /// throws.
        /// </summary>
        private unsafe double GetMaxPixelValue_RGB48(WriteableBitmap bitmap)
        {
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;

            var length = width * height * 3;
            ushort maxValue = 0;

            try
            {
                bitmap.Lock();

                var pointer = (ushort*)(void*)bitmap.BackBuffer;

                // The width * height * 3 samples are counted flat, but each one is read from its
                // own row, because Rgb48 rows of 6 * width bytes are padded to a 4-byte stride
                // when the width is odd.
                for (int i = 0; i < length; i++)
                {
                    // The pointer counts ushorts, so the stride in bytes is halved. For example,
                    // at width 3 each row holds 9 samples, and i = 10 reads row 1, sample 1.
                    var pixelV = pointer[(i / (width * 3)) * (bitmap.BackBufferStride / 2) + i % (width * 3)];
                    if (pixelV > maxValue)
                    {
                        maxValue = pixelV;
                    }
                }

                bitmap.Unlock();
            }
            catch (Exception ex)
            {
                maxValue = 0;
            }

            return maxValue;
        }

        /// <summary>
        /// The byte-sample counterpart of the Rgb48 scan; with a byte pointer, the stride in bytes
        /// is used directly.
        /// </summary>
        private unsafe double GetMaxPixelValue_RGB24(WriteableBitmap bitmap)
        {
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;

            var length = width * height * 3;
            byte maxValue = 0;

            try
            {
                bitmap.Lock();

                var pointer = (byte*)(void*)bitmap.BackBuffer;

                // Rgb24 rows are 3 * width bytes, so a width not divisible by 4 gives padded
                // rows. Each of the width * height * 3 samples is read from its own row.
                for (int i = 0; i < length; i++)
                {
                    var pixelV = pointer[(i / (width * 3)) * bitmap.BackBufferStride + i % (width * 3)];
                    if (pixelV > maxValue)
                    {
                        maxValue = pixelV;
                    }
                }

                bitmap.Unlock();
            }
            catch (Exception ex)
            {
                maxValue = 0;
            }

            return maxValue;
        }

        /// <summary>
        /// Builds an 8-bit RGB bitmap with red from channel 2. Without rescaling, values are
        /// divided by 256, so 51200 becomes 200. With rescaling, each channel's max maps to 255,
        /// and a channel whose max is 0 or less becomes black. Results above 255 are clamped.
        /// </summary>
        public WriteableBitmap CreateRgb24WriteableBitmap(float[,,] data, double dpiX, double dpiY, bool rescaled)
        {
            var width = 0;
            var height = 0;
            var x = 0; var y = 0; var z = 0;
            uint pixelIndex = 0;

            height = data.GetLength(0);  //Rows
            width = data.GetLength(1);  //Cols
            var chanCount = data.GetLength(2);  //Chans

            var localMax = new float[3];
            var reScale = new float[] { 1 / 256f, 1 / 256f, 1 / 256f };

            if (rescaled)
            {
                for (x = 0; x < height; x++)
                {
                    for (y = 0; y < width; y++)
                    {
                        for (z = 0; z < chanCount; z++)
                        {
                            var pixH = data[x, y, z];
                            if (localMax[z] < pixH)
                                localMax[z] = pixH;
                        }
                    }
                }

                for (z = 0; z < chanCount; z++)
                {
                    if (localMax[z] > 0)
                    {
                        reScale[z] = 255 / localMax[z];
                    }
                    else
                    {
                        reScale[z] = 0;
                    }
                }
            }

            var bitmap = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Rgb24, null);
            var pixelArray = new byte[width * 3];

            for (x = 0; x < height; x++)
            {
                for (y = 0; y < width; y++)
                {
                    var pixelR = data[x, y, 2] * reScale[2];
                    var pixelG = data[x, y, 1] * reScale[1];
                    var pixelB = data[x, y, 0] * reScale[0];

                    if (pixelR > byte.MaxValue) pixelR = byte.MaxValue;
                    if (pixelG > byte.MaxValue) pixelG = byte.MaxValue;
                    if (pixelB > byte.MaxValue) pixelB = byte.MaxValue;

                    pixelArray[pixelIndex++] = (byte)pixelR;
                    pixelArray[pixelIndex++] = (byte)pixelG;
                    pixelArray[pixelIndex++] = (byte)pixelB;
                }

                // As in the Rgb48 path, pixelIndex here is width * 3, giving a stride of width * 9
                // bytes rather than one row's 3 * width.
                bitmap.WritePixels(new Int32Rect(0, x, width, 1), pixelArray, (int)pixelIndex * 3, 0);
                pixelIndex = 0;
            }

            return bitmap;
        }

        public void SaveToFile(String filename, WriteableBitmap writeableBitmap)
        {
            SaveToFile(filename, (BitmapSource)writeableBitmap);
        }

        /// <summary>
        /// Returns silently for a blank filename or a null source. Unlike SavePagesToTiff, it uses
        /// the encoder's default compression, and FileMode.Create overwrites an existing file.
        /// </summary>
        public void SaveToFile(String filename, BitmapSource bitmapSource)
        {
            if (string.IsNullOrWhiteSpace(filename) || bitmapSource == null)
                return;

            using (var fileStream = new FileStream(filename, FileMode.Create))
            {
                var encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                encoder.Save(fileStream);
            }
        }

        /// <summary>
        /// Writes each channel as its own TIFF directory (page) of 16-bit unsigned samples in one
        /// file, row by row, and clears each page's data once it is written. Blank input returns
        /// false without creating a file. Exceptions propagate, and true is returned only after the
        /// Tiff is disposed.
        /// </summary>
        public bool CreateTiff16(string filename, IEnumerable<ROIChannel> channels, bool isRescaled, bool isOME, CancellationToken cancellationToken, IReportProgress progressReport)
        {
            if (String.IsNullOrEmpty(filename))
                return false;

            if (channels == null || !channels.Any())
                return false;

            float maxInv;
            var result = false;

            try
            {
                using (var mTif = Tiff.Open(filename, "w"))
                {
                    channels.DoForEach(x =>
                    {
                        // A cancellation request only posts a message through progressReport; the
                        // channel is still written.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            progressReport.SetMessage("Canceling. This may take a few minutes.");
                        }

                        maxInv = 1f;
                        var pix = new byte[x.ROI.Width * sizeof(ushort)];
                        if ((x.Page.RawData != null) && x.MaxValue > 0f)
                        {
                            // Rescaling maps the channel's MaxValue to 65535. For example, with
                            // MaxValue 4000, the value 1000 becomes 16383.75 and is stored as
                            // 16383. Without rescaling, raw values are truncated to ushort.
                            if (isRescaled)
                                maxInv = (UInt16.MaxValue) / x.MaxValue;
                        }

                        mTif.SetField(TiffTag.IMAGEWIDTH, x.ROI.Width);
                        mTif.SetField(TiffTag.IMAGELENGTH, x.ROI.Height);
                        mTif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                        mTif.SetField(TiffTag.BITSPERSAMPLE, 16);
                        mTif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                        // One strip holds the whole image, so each page is a single block of rows.
                        mTif.SetField(TiffTag.ROWSPERSTRIP, x.ROI.Height);
                        mTif.SetField(TiffTag.XRESOLUTION, x.ROI.XResolution);
                        mTif.SetField(TiffTag.YRESOLUTION, x.ROI.YResolution);
                        mTif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                        mTif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);  // single image plane 
                        mTif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);       // min value is black
                        mTif.SetField(TiffTag.COMPRESSION, Compression.NONE);
                        mTif.SetField(TiffTag.SAMPLEFORMAT, SampleFormat.UINT);
                        mTif.SetField(TiffTag.SMAXSAMPLEVALUE, x.MaxValue);
                        mTif.SetField(TiffTag.SMINSAMPLEVALUE, x.MinValue);
                        mTif.SetField(TiffTag.PAGENAME, x.ChannelID);
                        mTif.SetField(TiffTag.DATETIME, DateTime.Now);
                        mTif.SetField(TiffTag.SOFTWARE, "Pelmemex MCD Viewer");
                        if (isOME)
                            mTif.SetField(TiffTag.IMAGEDESCRIPTION, OmeProcessor.GenerateOmeHeader(x, PixelType.uint16));

                        for (int i = 0; i < x.ROI.Height; i++)
                        {
                            for (int j = 0; j < x.ROI.Width; j++)
                            {
                                var mV = (x.Page.RawData[i][j] * maxInv);
                                // Each sample takes 2 bytes at offset 2 * j. The row buffer is
                                // reused across rows because every position is overwritten.
                                BitConverter.GetBytes((ushort)(mV)).CopyTo(pix, (2 * j));
                            }

                            mTif.WriteScanline(pix, i);
                        }

                        // Closes the current directory so the next channel's tags start a new
                        // page.
                        mTif.WriteDirectory();
                        
                        pix = null;
                        // The pixel data is released after writing, so a channel must be reloaded
                        // before it is used again.
                        x.Page.ClearData();

                    });
                }
                result = true;
            }
            catch (Exception ex)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Same page-per-channel layout as CreateTiff16, but with 32-bit IEEE float samples.
        /// </summary>
        public bool CreateTiff32(string filename, IEnumerable<ROIChannel> channels, bool isRescaled, bool isOME, CancellationToken cancellationToken, IReportProgress progressReport)
        {
            if (String.IsNullOrEmpty(filename))
                return false;

            if (channels == null || !channels.Any())
                return false;

            float maxInv;
            var result = false;

            try
            {
                using (var mTif = Tiff.Open(filename, "w"))
                {
                    channels.DoForEach(x =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            progressReport.SetMessage("Canceling. This may take a few minutes.");
                        }

                        maxInv = 1f;
                        var pix = new byte[x.ROI.Width * sizeof(float)];
                        if ((x.Page.RawData != null) && x.MaxValue > 0f)
                        {
                            // Rescaling maps MaxValue to 1.0. For example, with MaxValue 4000, the
                            // value 1000 is stored as 0.25. Without rescaling, the raw floats are
                            // written unchanged.
                            if (isRescaled)
                                maxInv = (1f) / x.MaxValue;
                        }

                        mTif.SetField(TiffTag.IMAGEWIDTH, x.ROI.Width);
                        mTif.SetField(TiffTag.IMAGELENGTH, x.ROI.Height);
                        mTif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                        mTif.SetField(TiffTag.BITSPERSAMPLE, 32);
                        mTif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                        mTif.SetField(TiffTag.ROWSPERSTRIP, x.ROI.Height);
                        mTif.SetField(TiffTag.XRESOLUTION, x.ROI.XResolution);
                        mTif.SetField(TiffTag.YRESOLUTION, x.ROI.YResolution);
                        mTif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                        mTif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);  // single image plane 
                        mTif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);       // min value is black
                        mTif.SetField(TiffTag.COMPRESSION, Compression.NONE);
                        mTif.SetField(TiffTag.SAMPLEFORMAT, SampleFormat.IEEEFP);
                        mTif.SetField(TiffTag.SMAXSAMPLEVALUE, x.MaxValue);
                        mTif.SetField(TiffTag.SMINSAMPLEVALUE, x.MinValue);
                        mTif.SetField(TiffTag.PAGENAME, x.ChannelID);
                        mTif.SetField(TiffTag.DATETIME, DateTime.Now);
                        mTif.SetField(TiffTag.SOFTWARE, "Pelmemex MCD Viewer");
                        if (isOME)
                            mTif.SetField(TiffTag.IMAGEDESCRIPTION, OmeProcessor.GenerateOmeHeader(x, PixelType.@float));


                        for (int i = 0; i < x.ROI.Height; i++)
                        {
                            for (int j = 0; j < x.ROI.Width; j++)
                            {
                                var mV = (x.Page.RawData[i][j] * maxInv);
                                BitConverter.GetBytes(mV).CopyTo(pix, (4 * j));
                            }

                            mTif.WriteScanline(pix, i);
                        }

                        mTif.WriteDirectory();

                        pix = null;
                        x.Page.ClearData();

                    });
                }
                result = true;
            }
            catch (Exception ex)
            {
                throw;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Scales uniformly so the longer side becomes size pixels; for example, 800×400 with size
        /// 200 gives a scale of 0.25 and 200×100. TransformedBitmap keeps the source and applies
        /// the transform to it.
        /// </summary>
        public BitmapSource ScaleBitmapSource(BitmapSource image, double size)
        {
            if (image == null)
                return null;

            var xScale = size / Math.Max(image.PixelWidth, image.PixelHeight);

            return new TransformedBitmap(image, new ScaleTransform(xScale, xScale));
        }

        /// <summary>
        /// Scales each axis independently to the target size, so the aspect ratio is not kept.
        /// </summary>
        public BitmapSource ScaleBitmapSource(BitmapSource image, Size size)
        {
            if (image == null)
                return null;

            return new TransformedBitmap(image, new ScaleTransform(size.Width / image.PixelWidth, size.Height / image.PixelHeight));
        }

        /// <summary>
        /// Counts pixel bytes without row padding. Integer division gives 0 for formats below 8
        /// bits per pixel; for example, 100×50 Bgr32 gives 20000.
        /// </summary>
        public int GetBitmapSize(BitmapSource source)
        {
            return source.PixelWidth * source.PixelHeight * (source.Format.BitsPerPixel / 8);
        }

        public BGR GetImageValue(WriteableBitmap bitmap, int x, int y)
        {
            var color = new BGR();
            // A point outside the bitmap, including x equal to PixelWidth or y equal to
            // PixelHeight, gives an empty value.
            if (bitmap == null || x >= bitmap.PixelWidth || y >= bitmap.PixelHeight || x < 0 || y < 0)
                return color;

            unsafe
            {
                var pbackBuffer = (long)bitmap.BackBuffer;
                var stride = bitmap.BackBufferStride;

                try
                {
                    // Reads three consecutive ushorts per pixel, so x = 4 starts 24 bytes into its
                    // row. An exception during the reads leaves any channels not yet read at their
                    // default value.
                    color.R = *(UInt16*)(pbackBuffer + (y * stride) + x * 3 * 2);
                    color.G = *(UInt16*)(pbackBuffer + (y * stride) + (x * 3 + 1) * 2);
                    color.B = *(UInt16*)(pbackBuffer + (y * stride) + (x * 3 + 2) * 2);
                }
                catch (Exception ex)
                { }
            }

            return color;
        }
    }
}
