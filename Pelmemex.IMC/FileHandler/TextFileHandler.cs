/*
 * Converts a tab-separated text export into a one-panorama, one-ROI .mcd file in the temp
 * directory and loads that file into the imported ImageDAL. The export's header starts with
 * Start_push, End_push, Pushes_duration, X, Y and Z, followed by channel columns. Load picks the
 * temp path, and ReadData does the rest in order: it checks the header, builds the channel list,
 * creates the schema rows in CreateMCD and appends the row values as floats. It then registers the
 * panorama, ROI and channels with the DAL and saves the schemas. mcdAccess keeps those schemas for
 * Save, and Dispose clears up the temp file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CytofShared;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;
using Pelmemex.Shared.DataExtensions;
using MCDSchema = CytofShared.MCDSchema;

namespace Pelmemex.IMC.FileHandler
{
    [Export(typeof(IFileHandlerStrategy))]
    [ExportMetadata("Type", ".txt")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class TextFileHandler : CytofShared.MCDFileHandler, IFileHandlerStrategy
    {
        /// <summary>
        /// MEF fills this field after construction.
        /// </summary>
        [Import]
        private ImageDAL dataAccess;
        /// <summary>
        /// Holds the schemas built by CreateMCD. It stays null until a load gets past the header
        /// check, and Save reads its Schemas.
        /// </summary>
        private MCDAccess mcdAccess;

        /// <summary>
        /// Path of the source text; ReadData enumerates this file several times.
        /// </summary>
        private string txtFilename;
        /// <summary>
        /// Temp .mcd path chosen by Load and moved by Save. It hides the base class's Filename,
        /// which Dispose reads instead.
        /// </summary>
        public string Filename { get; private set; }

        /// <summary>
        /// Deletes the generated .mcd file in the temp directory, which the base class still names
        /// after a save. A copy saved elsewhere is kept.
        /// </summary>
        public void Dispose()
        {
            if (File.Exists(base.Filename) && Path.GetDirectoryName(Path.GetTempPath()) == Path.GetDirectoryName(base.Filename))
            {
                File.Delete(base.Filename);
            }
        }

        public object GetDataAccess()
        {
            return this.dataAccess;
        }

        public bool HasChanges()
        {
            return this.dataAccess.HasChanges();
        }

        /// <summary>
        /// Converts the text export into a temp .mcd file named "&lt;name&gt;_&lt;guid&gt;.mcd", so
        /// each load gets a file of its own.
        /// </summary>
        public void Load(string filename)
        {
            if (!File.Exists(filename))
            {
                return;
            }

            this.txtFilename = filename;
            // The "N" format writes the Guid as 32 hex digits without hyphens, so
            // "C:\data\run1.txt" becomes "run1_" plus those digits plus ".mcd" under the temp
            // path.
            this.Filename = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(this.txtFilename) + "_" + Guid.NewGuid().ToString("N") + ".mcd");
            this.ReadData();
        }

        /// <summary>
        /// Text exports carry no images, so every offset gives null, including the panorama image
        /// offset 0 set in ReadData.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource ReadImage(long offset)
        {
            return null;
        }

        public void Save(string filename = "")
        {
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            // Writes the schemas built at load, then copies the temp file the same way
            // MCDFileHandler.Save does. A target equal to the temp path makes no copy.
            this.Save(this.mcdAccess.Schemas);

            var originalFilename = this.Filename;
            string targetFilename;

            // The check is case-sensitive: "out.MCD" becomes "out.mcd", and "out.txt" and "out"
            // also become "out.mcd".
            if (Path.GetExtension(filename) != ".mcd")
            {
                targetFilename = Path.ChangeExtension(filename, ".mcd");
            }
            else
            {
                targetFilename = filename;
            }

            // The save dialog has already asked before an existing file is replaced; the current
            // file itself needs no copy. Filename moves to the target only once it holds the copy.
            if (!string.Equals(Path.GetFullPath(originalFilename), Path.GetFullPath(targetFilename), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(originalFilename, targetFilename, true);
            }

            this.Filename = targetFilename;
        }

        /// <summary>
        /// Appends each float as 4 little-endian bytes after what the file already holds.
        /// Enumerating floats here is what actually reads and parses the data rows. For example, 2
        /// rows of 6 values from X on give 12 floats, or 48 bytes.
        /// </summary>
        private void AppendData(IEnumerable<float> floats)
        {
            using (var stream = new FileStream(this.Filename, FileMode.Append))
            {
                using (var writer = new BinaryWriter(stream))
                {
                    foreach (var f in floats)
                    {
                        writer.Write(f);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a header such as "CD45(Y89Di)" into "Y(89)": the symbol is the non-digits after
        /// "(" and the mass is the digits before "Di". A header that does not match, such as "X",
        /// comes back unchanged, as does the input when any exception is raised.
        /// </summary>
        private string ConvertToChannelName(string str)
        {
            var channelName = str;

            try
            {
                var r = Regex.Match(str, @"\((?<symbol>\D+)(?<mass>\d+)Di");
                if (r.Success)
                {
                    var symbol = r.Groups["symbol"].Value;
                    var mass = r.Groups["mass"].Value;
                    channelName = string.Format("{0}({1})", symbol, mass);
                }
            }
            catch (Exception)
            {
            }

            return channelName;
        }

        /// <summary>
        /// Builds in mcdAccess one chain of rows: a slide, panorama "Panorama0", an acquisition
        /// ROI, an acquisition and its channels, with each row added under its parent. MaxX and
        /// MaxY receive the pixel width and height.
        /// </summary>
        private void CreateMCD(int maxXValue, int maxYValue, IEnumerable<ChannelIndex> extractedChannels)
        {
            this.mcdAccess = new MCDAccess();
            var mcdSchema = new MCDSchemas();
            this.mcdAccess.Initialize(mcdSchema);
            
            MCDSchema.SlideRow slideRow = this.mcdAccess.GetSlideRow();

            var panoramaRow = this.mcdAccess.Schemas.NewPanoramaRow;
            panoramaRow.Description = "Panorama0";

            this.mcdAccess.AddNewRow(slideRow, panoramaRow);

            var acqROIRow = this.mcdAccess.Schemas.NewAcquisitionROIRow;

            this.mcdAccess.AddNewRow(panoramaRow, acqROIRow);

            var acqRow = this.mcdAccess.Schemas.NewAcquisitionRow;
            acqRow.DataStartOffset = this.WriteOffset;
            acqRow.MaxY = maxYValue;
            acqRow.MaxX = maxXValue;

            this.mcdAccess.AddNewRow(acqROIRow, acqRow);

            var acqCh = this.mcdAccess.Schemas.NewAcquisitionChannelRow;
            // X, Y and Z take order numbers 1 to 3, so the data channels follow from 4 in header
            // column order; two channels get 4 and 5.
            acqCh.ChannelName = "X";
            acqCh.ChannelLabel = "X";
            acqCh.OrderNumber = 1;

            this.mcdAccess.AddNewRow(acqRow, acqCh);

            acqCh = this.mcdAccess.Schemas.NewAcquisitionChannelRow;
            acqCh.ChannelName = "Y";
            acqCh.ChannelLabel = "Y";
            acqCh.OrderNumber = 2;

            this.mcdAccess.AddNewRow(acqRow, acqCh);

            acqCh = this.mcdAccess.Schemas.NewAcquisitionChannelRow;
            acqCh.ChannelName = "Z";
            acqCh.ChannelLabel = "Z";
            acqCh.OrderNumber = 3;
            this.mcdAccess.AddNewRow(acqRow, acqCh);

            var orderNumber = 4;
            extractedChannels.ToList().ForEach(x =>
            {
                acqCh = this.mcdAccess.Schemas.NewAcquisitionChannelRow;
                acqCh.ChannelName = x.Channel;
                acqCh.OrderNumber = orderNumber++;
                acqCh.ChannelLabel = x.Label;
              
                this.mcdAccess.AddNewRow(acqRow, acqCh);

            });
        }

        /// <summary>
        /// Returns the text before the first "(": "CD45(Y89Di)" gives "CD45", "(Y89Di)" gives "",
        /// and a header without "(" gives "". Null or empty input is returned as it is.
        /// </summary>
        private string GetChannelLabel(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            var array = str.Split('(');

            if (array.Length <= 1)
            {
                return string.Empty;
            }

            return array[0];
        }

        /// <summary>
        /// Finds the X, Y and Z columns by name and returns every column to the right of Z. For a
        /// header ending "X\tY\tZ\tCD45(Y89Di)\tCD3(Sm152Di)", X, Y and Z are 3, 4 and 5, and the
        /// two channels keep indexes 6 and 7.
        /// </summary>
        private List<ChannelIndex> GetHeaders(string headerLine, out int xIndex, out int yIndex, out int zIndex)
        {
            var columns = this.SplitValues(headerLine);

            xIndex = columns.Where(x => x.Channel == "X").Select(x => x.Index).FirstOrDefault();
            yIndex = columns.Where(x => x.Channel == "Y").Select(x => x.Index).FirstOrDefault();
            zIndex = columns.Where(x => x.Channel == "Z").Select(x => x.Index).FirstOrDefault();

            // An out parameter cannot be used inside a lambda, so zIndex is copied to a local
            // first.
            var index = zIndex;

            return columns.Where(x => x.Index > index).ToList();
        }

        private void ReadData()
        {
            var xColumnIndex = -1;
            var yColumnIndex = -1;
            var zColumnIndex = -1;
            var width = 0;
            var height = 0;

            try
            {
                // Only the header is read here. File.ReadLines is lazy, and First throws on an
                // empty file.
                var headerString = File.ReadLines(this.txtFilename).First();

                if (!this.VerifyFileFormat(headerString))
                {
                    throw new Exception("The content of this text file is not supported. File cannot be opened.");

                }

                // The DAL is cleared only after the header passes, so a rejected file leaves the
                // data already loaded intact.
                this.dataAccess.Clear();

                // This sequence is lazy: each query below opens and reads the file again.
                var lines = File.ReadLines(this.txtFilename);

                var channels = this.GetHeaders(headerString, out xColumnIndex, out yColumnIndex, out zColumnIndex);

                if (xColumnIndex == -1 || yColumnIndex == -1 || zColumnIndex == -1)
                {
                    return;
                }

                // For each non-empty row after the header, yields the values from the X column
                // onward in column order, so each row gives X, Y and Z and then the channels.
                // "0\t1\t2\t5\t7\t0\t3.5" with X at 3 gives 5, 7, 0, 3.5. Nothing is parsed until
                // AppendData enumerates the sequence, and a cell Convert.ToSingle cannot parse
                // throws at that point.
                var floats = lines.Skip(1).Where(l => !string.IsNullOrEmpty(l)).Select(x => x.Split('\t').Select((y, i) => new { Value = Convert.ToSingle(y), Index = i }).Where(y => y.Index >= xColumnIndex).Select(y => y.Value)).SelectMany(x => x);

                // Width and height are the pixel counts: the largest X and Y values in the file plus
                // one, as X and Y start at 0. Each of these lines re-reads the whole file.
                width = lines.Skip(1).Where(l => !string.IsNullOrEmpty(l)).Select(x => Convert.ToInt32(x.Split('\t')[xColumnIndex])).Max() + 1;
                height = lines.Skip(1).Where(l => !string.IsNullOrEmpty(l)).Select(x => Convert.ToInt32(x.Split('\t')[yColumnIndex])).Max() + 1;

                // Create and Truncate run before CreateMCD, which reads WriteOffset for the
                // acquisition's DataStartOffset.
                this.Create(this.Filename);
                this.Truncate();
                this.CreateMCD(width, height, channels);

                this.dataAccess.Filename = this.Filename;
                // The DAL reads from the temp .mcd but shows the text file's name.
                this.dataAccess.DisplayFilename = this.txtFilename;

                var panorama = this.mcdAccess.Schemas.InternalSchema.Panorama.FirstOrDefault();
                var acquisition = this.mcdAccess.Schemas.InternalSchema.Acquisition.FirstOrDefault();

                if (acquisition == null)
                {
                    return;
                }

                // The offsets read just before and after the append bracket the float data and are
                // passed to CreateNewROI below.
                acquisition.DataStartOffset = this.WriteOffset;
                this.AppendData(floats);
                acquisition.DataEndOffset = this.WriteOffset;

                // The panorama image offset is 0; ReadImage returns null for it anyway.
                this.dataAccess.CreateNewPanorama(panorama.ID, panorama.Description, 0);
                this.dataAccess.CreateNewROI(acquisition.ID, acquisition.Description, acquisition.DataStartOffset, acquisition.DataEndOffset, acquisition.AfterAblationImageStartOffset, acquisition.BeforeAblationImageStartOffset, acquisition.MaxX, acquisition.MaxY, acquisition.AblationDistanceBetweenShotsX, acquisition.AblationDistanceBetweenShotsY, acquisition.StartTimeStamp);

                // A channel's number is its position within each row of floats. With X at column
                // 3, a channel in column 6 gets 3 and one in column 7 gets 4, after X, Y and Z at
                // 0 to 2.
                channels.DoForEach(x => this.dataAccess.CreateNewROIChannel(x.Index - xColumnIndex, x.Channel, x.Label));
             
                this.dataAccess.SelectedPanorama = null;
                this.dataAccess.SelectedROI = null;

                // Writes the schemas, with the offsets set above, into the temp file so it can be
                // reopened as an .mcd.
                this.Save(this.mcdAccess.Schemas);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private IEnumerable<ChannelIndex> SplitValues(string line)
        {
            // Lazy: each column becomes its converted name, its label and its zero-based position,
            // and every enumeration repeats the conversion.
            return line.Split('\t').Select((x, index) => new ChannelIndex { Channel = this.ConvertToChannelName(x), Index = index, Label = this.GetChannelLabel(x) });
        }

        private bool VerifyFileFormat(string headerStr)
        {
            // The header must begin with these six names, tab-separated and in this exact case. It
            // must also have at least seven fields, which means at least one channel column.
            return headerStr.StartsWith("Start_push\tEnd_push\tPushes_duration\tX\tY\tZ") && headerStr.Split('\t').Length > 6;
        }
    }
}
