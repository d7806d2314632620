/*
 * Histogram window found by ViewService under "MergedImageHistogramView". It is NonShared, so each
 * request creates a new window.
 */
using System.ComponentModel.Composition;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.View
{
    [Export(typeof(IView))]
    [ExportMetadata("Type", "MergedImageHistogramView")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class MergedImageHistogramView : ViewWindow
    {
        public MergedImageHistogramView()
        {
            InitializeComponent();
        }
    }
}
