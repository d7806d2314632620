/*
 * Supplies the shared machinery for the export strategies registered through MEF, plus one of
 * them, a region-to-text writer. ExportBase holds the user's Filename, the target Folder and the
 * single-page, multi-page and rescale choices as change-notifying properties, and gets its image,
 * text, message, validation and view services by MEF import. Derived ROI exporters call
 * ExportROIToTiff once per ROI. It creates an ROI subfolder under Folder, writes the selected
 * channels either as one TIFF per channel or as one multi-channel TIFF, and then writes a summary
 * text file. Folder must already name the export root before that call, because both the subfolder
 * and the per-channel paths are built from it.
 */
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Enums;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;
using Pelmemex.IMC.ImageProcessing;
using Pelmemex.Shared.DataExtensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;

namespace Pelmemex.IMC.FileExport
{
    /// <summary>
    /// Registered for text export of Region data. With NonShared, each import gets its own
    /// instance, so a Filename set on one instance is not seen by another.
    /// </summary>
    [Export(typeof(IFileExportStrategy))]
    [ExportMetadata("FileType", FileType.Text)]
    [ExportMetadata("DataType", ExportDataType.Region)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportRegionToText : ExportBase
    {
        public override string Extension => ".txt";
        public override string Description => "Exports Region to Text";

        public override bool CanRescale => false;

        /// <summary>
        /// Writes every region into one file at Filename: a metadata table, then a blank line, then
        /// a statistics table. It runs synchronously on the caller's thread and does not read
        /// cancelToken.
        /// </summary>
        public override void Export(IEnumerable<object> exportables, CancellationToken cancelToken, IReportProgress progressReport)
        {
            // Cast is lazy, so an element that is not a Region throws InvalidCastException only
            // when the sequence is first enumerated, at Count below.
            IEnumerable<Region> regions = exportables.Cast<Region>();

            // An empty or whitespace Filename returns before the progress display is shown, so
            // there is nothing to hide.
            if (string.IsNullOrWhiteSpace(Filename))
            {
                return;
            }

            progressReport.Show(regions.Count(), "Exporting...");

            StringBuilder sb = new StringBuilder();
            var regionMetaDataColumnNames = new List<string> { "Region ID", "Description", "X", "Y", "Width", "Height" };
            var channelStatsColumnNames = new List<string> { "Region ID", "Channel", "Min", "Max", "Integral", "Mean", "CV(%)", "Color" };            
            // Each region becomes one tab-joined row; e.g. ID 3, description "Lesion" and
            // rectangle 10,20,30,40 give "3\tLesion\t10\t20\t30\t40". Rows are joined with "\n".
            // Aggregate without a seed throws InvalidOperationException on an empty region list.
            string regionMetaDataTable = regions.Select(x =>
                new List<object> { x.RegionID, x.Description, x.RegionRect.X, x.RegionRect.Y, x.RegionRect.Width, x.RegionRect.Height }.Aggregate((object first, object next) => $"{first}\t{next}")
            ).Aggregate((object firstL, object nextL) => $"{firstL}\n{nextL}").ToString();

            // Builds one block per region with one row per ROIStats entry, rounding numbers to two
            // places (12.3456 becomes 12.35), and separates the blocks with a blank line. A region
            // whose ROIStatsList is empty makes the inner Aggregate throw.
            string roiStatsDataTable = regions.Select(x =>
                x.ROIStatsList.Select(s =>
                    new List<object> { s.Region.RegionID, s.Channel.Label, Math.Round(s.Min, 2), Math.Round(s.Max, 2), Math.Round(s.Integral, 2), Math.Round(s.Mean, 2), Math.Round(s.CVPercentage, 2), s.Channel.ColorCode }.Aggregate((object first, object next) => $"{first}\t{next}")
                ).Aggregate((object firstL, object nextL) => $"{firstL}\n{nextL}")
            ).Aggregate((object fTbl, object nTbl) => $"{fTbl}\n\n{nTbl}").ToString();

            sb.AppendLine(string.Join("\t", regionMetaDataColumnNames));
            sb.AppendLine(regionMetaDataTable);
            // Adds the blank line between the two tables. Rows inside a table are split by "\n",
            // while the lines added here use Environment.NewLine.
            sb.Append(Environment.NewLine);
            sb.AppendLine(string.Join("\t", channelStatsColumnNames));
            sb.AppendLine(roiStatsDataTable);
            // Overwrites any existing file at Filename.
            File.WriteAllText(Filename, sb.ToString());

            progressReport.Hide();                       
        }

        public override void Export(object exportable)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Base for every export strategy. Derived classes supply Extension, Description, CanRescale
    /// and both Export overloads. The imported services are filled by MEF composition and are null
    /// on an instance that was not composed.
    /// </summary>
    public abstract class ExportBase : Pelmemex.Shared.ComponentModel.NotifyPropertyChangedBase, IFileExportStrategy
    {
        private string filename = string.Empty;

        /// <summary>
        /// Starts true while isMultiPage starts false; the two property setters keep the flags
        /// opposite.
        /// </summary>
        private bool isSinglePage = true;

        [Import] protected ImageProcessing.ImageProcessing ImageProcessing;
        [Import] protected IMessageService MessageService;
        [Import] protected TextDataProcessing TextProcessing;
        [Import] protected Shared.Validation Validation;
        [Import] protected IViewService ViewService;

        private bool isRescaled;

        private bool isRunning;

        private bool isMultiPage;
        
        public abstract bool CanRescale { get; }
        public abstract string Description { get; }
        public abstract string Extension { get; }
        public abstract void Export(IEnumerable<object> exportable, CancellationToken cancelToken, IReportProgress progressReport);
        public abstract void Export(object exportable);

        /// <summary>
        /// Example: "C:\out\report.txt" gives "report" and is valid, while "C:\out\" or an empty
        /// Filename gives "" and is not.
        /// </summary>
        private bool IsValid()
        {
            return !string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(Filename));
        }

        /// <summary>
        /// Example: ID 7, description "Tumor" under "C:\out" gives "C:\out\ROI007_Tumor"; the
        /// name is passed through ValidateFileName, as for the file name, so it stays one folder.
        /// </summary>
        private string GetExportSubFolderName(ROI roi, string folder)
        {
            // PadLeft only pads and never truncates, so ID 1234 stays "1234".
            return $"{folder}\\{Validation.ValidateFileName($"ROI{roi.ID.ToString().PadLeft(3, '0')}_{roi.Description}")}";
        }

        /// <summary>
        /// Builds the same validated ROI name as the subfolder, so the file stem repeats it:
        /// "C:\out\ROI007_Tumor\ROI007_Tumor". ExportROIToTiff then appends either the extension or
        /// "_summary.txt".
        /// </summary>
        private string GetExportfilePathWithoutExtension(ROI roi, string subFolder)
        {
            string filenameNoSpecialChar = Validation.ValidateFileName($"ROI{roi.ID.ToString().PadLeft(3, '0')}_{roi.Description}");
            return $"{subFolder}\\{filenameNoSpecialChar}";
        }

        /// <summary>
        /// Puts the first run of digits in front of the label part before '('; e.g.
        /// "Ir191(Ir191Di)" gives "191" + "Ir191" = "191Ir191". With no '(' the whole string is the
        /// label, and with no digit the number part is empty.
        /// </summary>
        private string GetChannelIDforExport(string channelId)
        {
            Regex r = new Regex(@"\d+");
            string subResult = r.Match(channelId, 0).Value;  // grab the number
            string subResultLabel = channelId.Split('(')[0]; // grab the full label up to the '('
            return subResult + subResultLabel;
        }

        /// <summary>
        /// Writes one file per selected channel into the ROI subfolder, which ExportROIToTiff
        /// creates first; the subfolder name is recomputed here from Folder. Cancellation is
        /// checked before each channel, so a cancel stops between files and the exception
        /// propagates to the caller.
        /// </summary>
        private void InternalSinglePageExport(CancellationToken cancellationToken, IReportProgress progressReport, FileType cfileType, ROI roi)
        {
            foreach (var channel in roi.ChannelsList.Where(x => x.IsSelected))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    progressReport.SetMessage(@"Canceling. This may take a few minutes.");
                    throw new OperationCanceledException(cancellationToken);
                }

                // The name is "<derived ID>_<channel label>" plus Extension. When the channel has
                // no label the derived ID is used twice, e.g. "191Ir191_191Ir191.ome.tiff".
                string filename = $@"{GetExportSubFolderName(roi, Folder)}\{Validation.ValidateFileName($"{GetChannelIDforExport(channel.Channel)}_{(string.IsNullOrEmpty(channel.Label) ? GetChannelIDforExport(channel.Channel) : channel.Label)}")}{Extension}";

                // File types other than OmeTiffGray16 and OmeTiffGray32 write nothing.
                switch (cfileType)
                {
                    case FileType.OmeTiffGray16:
                        ImageProcessing.CreateTiff16(filename, channel.AsEnumerable(), IsRescaled, false, cancellationToken, progressReport); 
                        break;
                    case FileType.OmeTiffGray32:
                        ImageProcessing.CreateTiff32(filename, channel.AsEnumerable(), IsRescaled, false, cancellationToken, progressReport); 
                        break;
                }
            }            
        }

        /// <summary>
        /// Writes all selected channels into the single file multiFname; as in the single-page
        /// path, only the two OME-TIFF types produce output. The 32-bit call passes true as the
        /// fourth argument, where the 16-bit call and the single-page path pass false.
        /// </summary>
        private void InternalMultiPageExport(CancellationToken cancellationToken, IReportProgress progressReport, FileType cfileType, IEnumerable<ROIChannel> channels, string multiFname)
        {
            switch (cfileType)
            {
                case FileType.OmeTiffGray16:
                    ImageProcessing.CreateTiff16(multiFname, channels, IsRescaled, false, cancellationToken, progressReport);
                    break;
                case FileType.OmeTiffGray32:
                    ImageProcessing.CreateTiff32(multiFname, channels, IsRescaled, true, cancellationToken, progressReport);
                    break;
            }
        }

        /// <summary>
        /// Raises change notification through SetProperty. CanExport reads this value through
        /// IsValid.
        /// </summary>
        public string Filename
        {
            get
            {
                return filename;
            }

            set
            {
                SetProperty(ref filename, value);
            }
        }

        /// <summary>
        /// Export root. The derived ROI exporters overwrite it with the root folder they create,
        /// and ExportComplete opens it.
        /// </summary>
        public string Folder
        {
            get; set;
        }

        /// <summary>
        /// Setting a new value flips isSinglePage to the opposite and notifies both properties,
        /// while setting the same value changes nothing. Writing the other backing field directly
        /// keeps the IsSinglePage setter from being re-entered.
        /// </summary>
        public virtual bool IsMultiPage
        {
            get
            {
                return isMultiPage;
            }

            set
            {

                if (SetProperty(ref isMultiPage, value))
                {
                    isSinglePage = !isMultiPage;
                    RaisePropertyChanged(nameof(IsSinglePage));
                }
            }
        }

        /// <summary>
        /// Mirror of IsMultiPage: a change flips isMultiPage and notifies it.
        /// </summary>
        public virtual bool IsSinglePage
        {
            get
            {
                return isSinglePage;
            }

            set
            {
                if (SetProperty(ref isSinglePage, value))
                {
                    isMultiPage = !isSinglePage;
                    RaisePropertyChanged(nameof(IsMultiPage));
                }
            }
        }

        /// <summary>
        /// Passed to every CreateTiff16 and CreateTiff32 call. ExportROIToText overrides it so that
        /// it stays false.
        /// </summary>
        public virtual bool IsRescaled
        {
            get
            {
                return isRescaled;
            }
            set
            {

                SetProperty(ref isRescaled, value);
            }
        }

        /// <summary>
        /// The ROI exporters set this to true before their background task starts and back to false
        /// in their finally block.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return isRunning;
            }

            set
            {
                SetProperty(ref isRunning, value);
            }
        }

        public string Suffix { get; set; }

        /// <summary>
        /// Checks only that Filename has a non-empty name part; Folder is not checked.
        /// </summary>
        public bool CanExport()
        {
            return IsValid();
        }

        protected void ExportCanceled()
        {
            MessageService.ShowMessage(@"Export canceled by user.", @"Export Canceled", MessageButtons.OK, MessageIcon.Warning);
        }

        protected void ExportComplete()
        {
            // Opens the export root, which by then is the folder that the derived Export created.
            ViewService.OpenWindowsExplorer(Folder);
        }

        protected void ExportError(Exception exception)
        {
            MessageService.ShowMessage("Export cannot proceed due to the following error:\n" + exception.Message, @"Export Error", MessageButtons.OK, MessageIcon.Error);
        }

        // This method is used by derived classes
        public bool ExportROIToTiff(ROI roi, CancellationToken cancellationToken, IReportProgress progressReport, FileType fileType)
        {
            // Checked once per ROI on entry. The exception propagates out of the derived Export's
            // background task and ends in ExportCanceled.
            if (cancellationToken.IsCancellationRequested)
            {
                progressReport.SetMessage(@"Canceling. This may take a few minutes.");
                throw new OperationCanceledException(cancellationToken);
            }

            // A null ROI, or one with no selected channel, returns false without creating any
            // folder, so it does not count towards the derived export's success.
            if (roi is null)
            {
                return false;
            }

            // The query is lazy, so Any, the multi-page write and the summary each re-read
            // IsSelected when they enumerate it.
            var channels = roi.ChannelsList.Where(x => x.IsSelected);
            if (!channels.Any())
            {
                return false;
            }
            string exportSubDirectory = GetExportSubFolderName(roi, Folder);
            // The folder must exist before any file is written. CreateDirectory does nothing if it
            // already exists.
            Directory.CreateDirectory(exportSubDirectory);
            var fnameNoExt = GetExportfilePathWithoutExtension(roi, exportSubDirectory);

            string multiFname = $@"{fnameNoExt}{Extension}";

            string sumFname = $@"{fnameNoExt}_summary.txt";

            // The setters keep the two flags opposite, so one of these branches runs per ROI
            // unless a derived class overrides them.
            if (IsSinglePage)
            {
                InternalSinglePageExport(cancellationToken, progressReport, fileType, roi);
            }

            if (IsMultiPage)
            {
                InternalMultiPageExport(cancellationToken, progressReport, fileType, channels, multiFname);
            }

            // The summary file is written in either mode, e.g.
            // "...\ROI007_Tumor\ROI007_Tumor_summary.txt".
            TextProcessing.CreateMultiPageSumData(channels, sumFname);

            // ROIs that returned false above do not increment the progress.
            progressReport.IncrementProgress();
            return true;
        }
    }
}
