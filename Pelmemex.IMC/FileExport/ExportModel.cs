using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.Shared.ComponentModel;

namespace Pelmemex.IMC.FileExport
{
    /// <summary>
    /// What an export is about to do: the file name and folder, the kind of data and the file type,
    /// and the strategy that writes that data to that type.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportModel : NotifyPropertyChangedBase
    {
        private string filename;
        private string folder;
        private ExportDataType selectedDataType;
        private FileType selectedFileType;

        [ImportMany]
        private IEnumerable<Lazy<IFileExportStrategy, IFileTypesMetadata>> strategies;

        public string Filename { get { return filename; } set { SetProperty(ref filename, value); } }

        public string Folder { get { return folder; } set { SetProperty(ref folder, value); } }

        public ExportDataType SelectedDataType
        {
            get { return selectedDataType; }
            set
            {
                if (SetProperty(ref selectedDataType, value))
                {
                    RaisePropertyChanged(nameof(Strategies));
                    RaisePropertyChanged(nameof(Strategy));
                }
            }
        }

        public FileType SelectedFileType
        {
            get { return selectedFileType; }
            set
            {
                if (SetProperty(ref selectedFileType, value))
                {
                    RaisePropertyChanged(nameof(Strategy));
                }
            }
        }

        /// <summary>
        /// The file types offered for the selected data type.
        /// </summary>
        public IEnumerable<FileType> Strategies => strategies.Where(x => x.Metadata.DataType == SelectedDataType).Select(x => x.Metadata.FileType);

        /// <summary>
        /// The strategy for the selected data type and file type, or null when none writes them. Each
        /// strategy is created once, so the same instance comes back while the selection stays.
        /// </summary>
        public IFileExportStrategy Strategy => strategies.Where(x => x.Metadata.DataType == SelectedDataType && x.Metadata.FileType == SelectedFileType).Select(x => x.Value).FirstOrDefault();
    }
}
