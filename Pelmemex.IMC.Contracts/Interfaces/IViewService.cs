/*
 * Gets views by type name, closes the main window, and opens Windows Explorer at a path.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IViewService
    {
        void CloseMainWindow();

        IView GetView(string type);

        void OpenWindowsExplorer(string path);
    }
}
