/*
 * Exports each ROI's per-pixel data as a tab-separated text file and is registered through MEF for
 * ROI data. Export follows the same root-folder and background-task flow as the OME-TIFF
 * exporters, but calls its own InternalExport for each ROI instead of ExportROIToTiff. Files go
 * straight into the root folder, one per ROI, with no per-ROI subfolder and no summary file.
 */
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelmemex.Shared;

namespace Pelmemex.IMC.FileExport
{
    [Export(typeof(IFileExportStrategy))]
    [ExportMetadata("FileType", FileType.Text)]
    [ExportMetadata("DataType", ExportDataType.ROI)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportROIToText : ExportBase
    {
        public override string Extension => ".txt";
        public override string Description => "Exports to Text";

        public override bool CanRescale => false;

        /// <summary>
        /// Text output has no rescaling, so the getter is fixed at false and assignments are
        /// ignored.
        /// </summary>
        public override bool IsRescaled { get => false; set { } }

        public override async void Export(IEnumerable<object> exportables, CancellationToken cancelToken, IReportProgress progressReport)
        {
            IEnumerable<ROI> rois = exportables as IEnumerable<ROI>;

            bool finalResult = false;

            if (rois is null)
            {
                return;
            }

            var rootFolderName = DirectoryExt.NextAvailableDirectoryName($@"{Folder}\{Filename}");
            Directory.CreateDirectory(rootFolderName);
            Folder = rootFolderName;
            IsRunning = true;
            progressReport.Show(rois.Count(), "Exporting...");

            Task<bool> task = Task.Factory.StartNew(() =>
            {
                bool any = false;

                foreach (var roi in rois)
                {
                    // Any ROI that reaches the end of InternalExport returns true, so this becomes
                    // true once a single file is written.
                    any |= InternalExport(roi, cancelToken, progressReport);
                }
                return any;
            }, cancelToken);

            try
            {
                finalResult = await task;
            }
            catch (OperationCanceledException)
            {
                ExportCanceled();
            }
            catch (Exception ex)
            {
                ExportError(ex);
            }
            finally
            {
                IsRunning = false;
                progressReport.Hide();
                if (finalResult)
                {
                    ExportComplete();
                }
            }
        }

        public override void Export(object exportable)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Cancellation is checked on entry and throws there. Inside the row loop a cancel only
        /// changes the message, so a file that has started is written to the end, and the next
        /// ROI's entry check stops the export.
        /// </summary>
        private bool InternalExport(ROI roi, CancellationToken cancellationToken, IReportProgress progressReport)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                progressReport.SetMessage(@"Canceling. This may take a few minutes.");
                throw new OperationCanceledException(cancellationToken);
            }

            var channels = roi.ChannelsList.Where(x => x.IsSelected);

            //Start_push End_push Pushes_duration X   Y   Z   Cu63Di

            string fixedHeader = "Start_push\tEnd_push\tPushes_duration\tX\tY\tZ\t";
            // Column order follows the order of the selected channels in ChannelsList. An ROI with
            // no selected channel still gets a file with only the fixed columns.
            string channelHeader = string.Join("\t", channels.Select(x => x.ChannelID));
            string header = fixedHeader + channelHeader;

            // The name joins date, description and ID; e.g. description "Tumor" and ID 7 give
            // "<yyyyMMdd>_Tumor_7.txt". InvariantCulture keeps the date digits independent of the
            // current culture.
            string filenameNoSpecialChars = Validation.ValidateFileName(string.Format("{0}_{1}_{2}", roi.AcqStartTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture), roi.Description, roi.ID));

            string filename = $@"{Folder}\{filenameNoSpecialChars}{Extension}";

            // Rows are read lazily while the file is being written. For each row, Join keeps the
            // ChannelIndex entries whose Index matches a selected channel's ChannelOrder, in the
            // row's own order. Two selected channels with the same ChannelOrder would repeat an
            // entry.
            IEnumerable<string> rows = roi.ReadEnumerableData().Select(r => new ImageRow
            {
                ChannelIndex = r.ChannelIndex.Join(channels, x => x.Index, y => y.ChannelOrder, (x, y) => x).ToList(),
                X = r.X,
                Y = r.Y,
                Z = r.Z
            })
                .Select(x => x.ToTsv());

            // CreateText replaces any existing file, and the using block closes the file even if
            // reading the rows throws.
            using (StreamWriter outputFile = File.CreateText(filename))
            {
                outputFile.WriteLine(header);
                foreach (string line in rows)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        progressReport.SetMessage(@"Canceling. This may take a few minutes.");
                    }

                    outputFile.WriteLine(line);
                }
            }

            progressReport.IncrementProgress();
            return true;
        }
    }   
}
