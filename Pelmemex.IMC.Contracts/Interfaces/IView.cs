/*
 * Window contract: initialize with an object, then show as a window or dialog, or close it.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IView
    {
        bool IsDisposed { get; }
        void CloseWindow();

        IView Initialize(object obj);

        void ShowAsDialog();

        IView ShowWindow();
    }
}
