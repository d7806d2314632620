/*
 * Opens an .mcd acquisition file with the inherited reader and fills the imported ImageDAL with
 * the slide image, each panorama, the finished ROIs and their channels. Load stores the path in
 * Filename and runs ReadData, which keeps the parsed schemas in mcdSchemas. ReadImage decodes a
 * picture stored at a byte offset of that same file, and Save writes mcdSchemas back before
 * copying the file to a new name. Save and ReadImage therefore depend on an earlier successful
 * Load. MEF fills dataAccess and imageProcessing only after construction.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using CytofShared;
using CytofShared.Formatters;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;
using Pelmemex.IMC.Data.Serialization.Formatters;
using Pelmemex.IMC.ImageProcessing;
using Pelmemex.Shared.ComponentModel;
using Pelmemex.Shared.DataExtensions;
using MCDSchema = CytofShared.MCDSchema;

namespace Pelmemex.IMC.FileHandler
{
    [Export(typeof(IFileHandlerStrategy))]
    [ExportMetadata("Type", ".mcd")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MCDFileHandler : CytofShared.MCDFileHandler, IFileHandlerStrategy
    {
        /// <summary>
        /// Reused by every ReadImage call: its ReadOffset is overwritten on each call and stays at
        /// the last offset read.
        /// </summary>
        private readonly BaseSerializer<MCDImageFormatter> mcdImageSerializer;
        /// <summary>
        /// Schemas parsed by the last ReadData. Save writes this same object back, so any edits
        /// made to it after loading are what gets saved.
        /// </summary>
        private MCDSchemas mcdSchemas;

        /// <summary>
        /// MEF imports fill these fields after the constructor has run, so the constructor must not
        /// use them.
        /// </summary>
        [Import]
        private ImageDAL dataAccess;

        [Import]
        private ImageProcessing.ImageProcessing imageProcessing;

        /// <summary>
        /// Path of the file currently open. Load sets it and Save moves it to the save target, and
        /// ReadImage always reads from it. It hides the base class's own Filename.
        /// </summary>
        public string Filename { get; private set; }

        public MCDFileHandler()
        {
            this.mcdImageSerializer = new BaseSerializer<MCDImageFormatter>();
        }

        public void Dispose() { }

        public object GetDataAccess()
        {
            return this.dataAccess;
        }

        public bool HasChanges()
        {
            return this.dataAccess.HasChanges();
        }

        public void Load(string filename)
        {
            // A missing file returns without an error and keeps the previous Filename and loaded
            // data.
            if (!File.Exists(filename))
            {
                return;
            }

            this.Filename = filename;

            this.ReadData();
        }

        public BitmapSource ReadImage(long offset)
        {
            BitmapSource source = null;

            // The offset must be set before Deserialize, which reads from that position of the
            // current file.
            this.mcdImageSerializer.ReadOffset = offset;
            // A result that is not a Bitmap becomes null through "as", and the method then returns
            // null. The Bitmap is disposed once it has been converted and scaled.
            using (var sourceImage = this.mcdImageSerializer.Deserialize(this.Filename) as System.Drawing.Bitmap)
            {
                if(sourceImage != null)
                {
                    var image = this.imageProcessing.ConvertBitmapToImageSource(sourceImage);

                    // Every image read here, the slide image included, is scaled with the same
                    // argument 200.
                    source = this.imageProcessing.ScaleBitmapSource(image, 200);
                }
            }

            return source;
        }

        /// <summary>
        /// Writes the schemas to the current file, then copies that file to the target name with
        /// the extension forced to ".mcd", replacing a file already there. An empty target does
        /// nothing.
        /// </summary>
        public void Save(string filename = "")
        {
            if(string.IsNullOrEmpty(filename))
            {
                return;
            }

            this.Save(this.mcdSchemas);

            var originalFilename = this.Filename;
            string targetFilename;

            // The check is case-sensitive, so "scan.MCD" is renamed to "scan.mcd". "scan.txt"
            // becomes "scan.mcd", and "scan" simply gains the extension.
            if (Path.GetExtension(filename) != ".mcd")
            {
                targetFilename = Path.ChangeExtension(filename, ".mcd");
            }
            else
            {
                targetFilename = filename;
            }

            // The save dialog has already asked before an existing file is replaced; the current
            // file itself needs no copy. Filename points at the target only once it holds the copy,
            // so later saves and reads use it.
            if (!string.Equals(Path.GetFullPath(originalFilename), Path.GetFullPath(targetFilename), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(originalFilename, targetFilename, true);
            }

            // Set even when no copy was made, because source and target are then the same file.
            this.Filename = targetFilename;
        }

        private long GetFileLength()
        {
            var info = new FileInfo(this.Filename);
            return info.Length;
        }

        private void ReadData()
        {
            // Cleared before reading, so a corrupted file that throws below leaves the DAL empty
            // rather than still holding the previous file.
            this.dataAccess.Clear();

            this.mcdSchemas = this.Read(this.Filename);

            if(this.mcdSchemas == null)
            {
                throw new Exception("MCD file is corrupted and cannot be opened.");
            }

            this.dataAccess.Filename = this.Filename;

            // First throws when the file has no slide row. Only that one slide's image is loaded.
            MCDSchema.SlideRow slide = this.mcdSchemas.InternalSchema.Slide.First();
            this.dataAccess.Schema.SlideImage = this.ReadImage(slide.ImageStartOffset);

            foreach (var panorama in this.mcdSchemas.InternalSchema.Panorama)
            {
                var acquisitionROIs = this.mcdSchemas.InternalSchema.AcquisitionROI.Where(x => x.PanoramaID == panorama.ID);

                // The panorama is created even when none of its ROIs end up usable.
                this.dataAccess.CreateNewPanorama(panorama.ID, panorama.Description, panorama.ImageStartOffset);
                                
                foreach (var acquisitionROI in acquisitionROIs)
                {
                    // Only the first acquisition of each ROI is used. Missing ones and
                    // acquisitions without data are skipped.
                    var acquisition = this.mcdSchemas.InternalSchema.Acquisition.FirstOrDefault(x => x.AcquisitionROIID == acquisitionROI.ID);

                    if(acquisition != null && acquisition.Status == AcquisitionStatus.Done)
                    {
                        // X, Y and Z are kept out of the channel list. An acquisition with no
                        // other channel gets no ROI at all.
                        var channels = this.mcdSchemas.InternalSchema.AcquisitionChannel.Where(x => x.AcquisitionID == acquisition.ID && x.ChannelName != "X" && x.ChannelName != "Y" && x.ChannelName != "Z");

                        if(channels.Any())
                        {
                            this.dataAccess.CreateNewROI(acquisition.ID, acquisition.Description, acquisition.DataStartOffset, acquisition.DataEndOffset, 
                                acquisition.AfterAblationImageStartOffset, acquisition.BeforeAblationImageStartOffset, acquisition.MaxX, acquisition.MaxY, 
                                acquisition.AblationDistanceBetweenShotsX, acquisition.AblationDistanceBetweenShotsY, acquisition.StartTimeStamp);

                            // Channel numbers start at 3, after the excluded X, Y and Z, which is
                            // the same numbering TextFileHandler gives. Sorting by Mass then
                            // Symbol, masses 89, 141, 141 with symbols Y, Pr, Ce number Y as 3, Ce
                            // as 4 and Pr as 5.
                            var index = 3;
                            channels.OrderBy(x => x.Mass).ThenBy(x => x.Symbol).DoForEach(x =>
                                this.dataAccess.CreateNewROIChannel(index++, x.ChannelName, x.ChannelLabel));

                        }
                    }
                }
            }
        
            // Leaves nothing selected once a file has been loaded.
            this.dataAccess.SelectedPanorama = null;
            this.dataAccess.SelectedROI = null;
        }
    }
}
