/*
 * Contract for one export format: it reports its description, extension and rescaling support,
 * carries output folder, name, suffix and page options, and exports either one object or a
 * sequence with cancellation and progress reporting.
 */
using System.Collections.Generic;
using System.Threading;

namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IFileExportStrategy
    {
        bool CanRescale { get; }
        string Description { get; }
        string Extension { get; }
        string Filename { get; set; }
        string Folder { get; set; }
        bool IsRescaled { get; set; }
        bool IsMultiPage { get; set; }
        bool IsSinglePage { get; set; }
        bool IsRunning { get; set; }
        string Suffix { get; set; }

        bool CanExport();

        void Export(IEnumerable<object> exportable, CancellationToken cancelToken, IReportProgress progressReport);

        void Export(object exportable);
    }
}
