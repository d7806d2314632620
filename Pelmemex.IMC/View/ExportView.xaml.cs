/*
 * Exported under the name "ExportView", which ViewService.GetView matches. NonShared gives a fresh
 * window for each request.
 */
using System.ComponentModel.Composition;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.View
{
    [Export(typeof(IView))]
    [ExportMetadata("Type", "ExportView")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class ExportView : ViewWindow
    {
        public ExportView()
        {
            InitializeComponent();
        }
    }
}
