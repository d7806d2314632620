using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.Services
{
    /// <summary>
    /// Finds the views by their type name and opens folders in Windows Explorer.
    /// </summary>
    [Export(typeof(IViewService))]
    public class ViewService : IViewService
    {
        [ImportMany]
        private IEnumerable<ExportFactory<IView, ITypedMetadata>> views;

        public void CloseMainWindow()
        {
            Application.Current.MainWindow?.Close();
        }

        /// <summary>
        /// A new view of the named type each time, since a closed window cannot be shown again; null
        /// when no view has that name.
        /// </summary>
        public IView GetView(string type)
        {
            return views.Where(x => x.Metadata.Type == type).Select(x => x.CreateExport().Value).FirstOrDefault();
        }

        public void OpenWindowsExplorer(string path)
        {
            Process.Start("explorer.exe", path);
        }
    }
}
