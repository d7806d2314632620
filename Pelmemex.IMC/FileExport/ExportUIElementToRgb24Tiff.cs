/*
 * Saves a rendered WPF UIElement as a TIFF at Filename and is registered for the TiffRgb24 file
 * type. Only the single-object Export is supported. It renders the element to a bitmap, scales the
 * bitmap to the element's RenderSize and writes it through the imported ImageProcessing service.
 */
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.ImageProcessing;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;

namespace Pelmemex.IMC.FileExport
{
    [Export(typeof(IFileExportStrategy))]
    [ExportMetadata("FileType", FileType.TiffRgb24)]
    [ExportMetadata("DataType", ExportDataType.UIElement)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportUIElementToRgb24Tiff : ExportBase
    {
        public override string Extension => ".tiff";

        public override string Description => "Exports UIElement to Tiff";

        public override bool CanRescale => false;

        public override void Export(IEnumerable<object> exportable, System.Threading.CancellationToken cancelToken, IReportProgress progressReport)
        {
            throw new NotSupportedException();
        }

        public override void Export(object exportable)
        {
            try
            {
                // An exportable that is not a UIElement throws InvalidCastException here, which
                // the catch below rewraps.
                UIElement uiElement = (UIElement)exportable;

                if (string.IsNullOrWhiteSpace(Filename))
                {
                    return;
                }

                // 96 dpi matches WPF's device-independent unit of 1/96 inch.
                int dpi = 96;
                var bitmap = ImageProcessing.ConvertUIElementToBitmap(uiElement, dpi);
                var resizedBitmap = ImageProcessing.ScaleBitmapSource(bitmap, uiElement.RenderSize);
                ImageProcessing.SaveToFile(Filename, resizedBitmap);
            }
            catch(Exception ex)
            {
                // Rewraps the exception with the same message and keeps the original as
                // InnerException, so callers receive a plain Exception type.
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
