/*
 * Asks for an open or save file path; the save file name is optional.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IDialog
    {
        string GetOpenFileDialog(string defaultExtension, string filter);
        string GetSaveFileDialog(string defaultExtension, string filter, string fName = "");
    }
}
