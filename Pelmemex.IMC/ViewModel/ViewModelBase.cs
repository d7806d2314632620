using System;
using System.ComponentModel.Composition;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;
using Pelmemex.IMC.FileExport;
using Pelmemex.IMC.Tools;
using Pelmemex.Shared.ComponentModel;

namespace Pelmemex.IMC.ViewModel
{
    /// <summary>
    /// Base of the view models: the shared data access, an own export model, progress report and
    /// processing tools, the file dialogs, and the ROI the view model works on.
    /// </summary>
    public abstract class ViewModelBase : NotifyPropertyChangedBase, IDisposable
    {
        private ROI selectedROI;

        [Import]
        public ImageDAL DataAccess { get; private set; }

        [Import]
        public IDialog DialogService { get; private set; }

        [Import]
        public ExportModel Export { get; private set; }

        [Import]
        public ProcessingTools ProcessingTools { get; private set; }

        [Import]
        public IReportProgress ReportProgress { get; private set; }

        public ROI SelectedROI
        {
            get { return selectedROI; }
            set { SetProperty(ref selectedROI, value); }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
