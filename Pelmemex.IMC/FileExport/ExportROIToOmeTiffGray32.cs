/*
 * Exports the selected ROI channels as 32-bit OME-TIFF files, following the same flow as the
 * 16-bit exporter. It creates a new root folder under Folder, makes one ExportROIToTiff call per
 * ROI on a background task, and then reports a cancel, an error or completion. Passing
 * OmeTiffGray32 to ExportROIToTiff selects CreateTiff32 for both page modes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;
using Pelmemex.Shared;

namespace Pelmemex.IMC.FileExport
{
    [Export(typeof(IFileExportStrategy))]
    [ExportMetadata("FileType", FileType.OmeTiffGray32)]
    [ExportMetadata("DataType", ExportDataType.ROI)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportROIToOmeTiffGray32 : ExportBase
    {        
        public override string Extension => @".ome.tiff";
        
        public override string Description => "Export to 32-bit Ome Tiff file.";

        public override bool CanRescale => true;
        
        public override async void Export(IEnumerable<object> exportables, CancellationToken cancelToken, IReportProgress progressReport)
        {
            IEnumerable<ROI> rois = exportables as IEnumerable<ROI>;

            bool finalResult = false;

            if (rois is null)
            {
                return;
            }

            // The returned name becomes Folder, so every ROI subfolder and the final Explorer
            // window use the new root.
            string rootFolderName = DirectoryExt.NextAvailableDirectoryName($@"{Folder}\{Filename}");
            Directory.CreateDirectory(rootFolderName);
            Folder = rootFolderName;
            IsRunning = true;
            progressReport.Show(rois.Count(), "Exporting...");

            Task<bool> task = Task.Factory.StartNew(() =>
            {
                bool any = false;

                foreach (var roi in rois)
                {
                    // A false result (a null ROI or one with no selected channel) leaves earlier
                    // successes in place.
                    any |= ExportROIToTiff(roi, cancelToken, progressReport, FileType.OmeTiffGray32);
                }
                return any;
            }, cancelToken);

            try
            {
                // Exceptions from the background task surface here, including the
                // OperationCanceledException thrown between ROIs or between channels.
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
    }
}
