/*
 * Found by ViewService under "SettingsView". MainWindowViewModel shows it as a dialog with itself
 * as the data context.
 */
using System.ComponentModel.Composition;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.View
{
    [Export(typeof(IView))]
    [ExportMetadata("Type", "SettingsView")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class SettingsView : ViewWindow
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
