/*
 * Exports the selected ROI channels as 16-bit OME-TIFF files and is registered through MEF for ROI
 * data. Export creates a fresh root folder named after Filename under Folder, makes it the new
 * Folder, and then runs ExportROIToTiff for each ROI on a background task. Because the method is
 * async void, it returns to the caller at the first await. The outcome is reported through
 * progress, IsRunning and the final message or Explorer window.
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
using Pelmemex.IMC.ImageProcessing;
using Pelmemex.Shared;

namespace Pelmemex.IMC.FileExport
{
    [Export(typeof(IFileExportStrategy))]
    [ExportMetadata("FileType", FileType.OmeTiffGray16)]
    [ExportMetadata("DataType", ExportDataType.ROI)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportROIToOmeTiffGray16 : ExportBase
    {        
        public override string Extension => ".ome.tiff";
        
        public override bool CanRescale => true;

        public override string Description => @"Export to 16-bit OME-TIFF for processing with miCAT and other third-party applications that only support 16-bit OME-TIFF.";


        public override async void Export(IEnumerable<object> exportables, CancellationToken cancelToken, IReportProgress progressReport)
        {
            // The `as` cast succeeds only when the runtime sequence is an IEnumerable<ROI>, such
            // as a List<ROI> or ROI[]. A List<object> holding ROIs gives null, and the method
            // returns without any message.
            IEnumerable<ROI> rois = exportables as IEnumerable<ROI>;

            bool finalResult = false;

            if (rois is null)
            {
                return;
            }

            string rootFolderName = DirectoryExt.NextAvailableDirectoryName($"{Folder}\\{ Filename}");
            Directory.CreateDirectory(rootFolderName);
            Folder = rootFolderName;
            IsRunning = true;
            progressReport.Show(rois.Count(), "Exporting...");

            // If cancelToken is already cancelled before the task starts, the task never runs and
            // the await throws OperationCanceledException.
            Task<bool> task = Task.Factory.StartNew(() =>
            {
                bool any = false;
                foreach (var roi in rois)
                {
                    // True if at least one ROI wrote files; every ROI is still attempted.
                    any |= ExportROIToTiff(roi, cancelToken, progressReport, FileType.OmeTiffGray16);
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
                // Stays false after a cancel or error, so Explorer opens only when at least one
                // ROI was exported.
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
