/*
 * Created directly by App at startup, not through the container.
 */
using System.Windows;

namespace Pelmemex.IMC.View
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
