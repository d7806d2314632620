using System.Windows;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.View
{
    /// <summary>
    /// A window that IViewService hands out: its data context is the object it is initialized
    /// with, and it is shown over the main window.
    /// </summary>
    public class ViewWindow : Window, IView
    {
        public ViewWindow()
        {
            Closed += (sender, e) => IsDisposed = true;
        }

        public bool IsDisposed { get; private set; }

        public void CloseWindow()
        {
            Close();
        }

        public IView Initialize(object obj)
        {
            DataContext = obj;
            return this;
        }

        public void ShowAsDialog()
        {
            Owner = Application.Current.MainWindow;
            ShowDialog();
        }

        public IView ShowWindow()
        {
            Show();
            return this;
        }
    }
}
