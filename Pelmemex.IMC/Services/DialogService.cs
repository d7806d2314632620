using System.ComponentModel.Composition;
using Microsoft.Win32;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.Services
{
    /// <summary>
    /// The open and save file dialogs; each returns the chosen path, or an empty string when the
    /// user cancels.
    /// </summary>
    [Export(typeof(IDialog))]
    public class DialogService : IDialog
    {
        public string GetOpenFileDialog(string defaultExtension, string filter)
        {
            var dialog = new OpenFileDialog { DefaultExt = defaultExtension, Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }

        public string GetSaveFileDialog(string defaultExtension, string filter, string fName = "")
        {
            var dialog = new SaveFileDialog { DefaultExt = defaultExtension, Filter = filter, FileName = fName };
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }
    }
}
