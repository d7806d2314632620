/*
 * Startup composes everything from one container, then hands the main window the view model taken
 * from it. The container is kept in a field so that exit can dispose it along with the parts it
 * created.
 */
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using CytofShared;
using Pelmemex.IMC.Data;
using Pelmemex.IMC.View;
using Pelmemex.IMC.ViewModel;
using Pelmemex.Shared;

namespace Pelmemex.IMC
{
    /// <summary>
    /// Composes the program's parts in one container, shows the main window and opens the file
    /// named on the command line.
    /// </summary>
    public partial class App : Application
    {
        private CompositionContainer container;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(App).Assembly),
                new AssemblyCatalog(typeof(ImageDAL).Assembly),
                new AssemblyCatalog(typeof(ImageProcessing.ImageProcessing).Assembly),
                new AssemblyCatalog(typeof(MCDSchemas).Assembly),
                new AssemblyCatalog(typeof(Validation).Assembly));
            this.container = new CompositionContainer(catalog);

            // Taking the view model from the container fills its imports and runs
            // OnImportsSatisfied before the window is shown.
            var viewModel = this.container.GetExportedValue<MainWindowViewModel>();
            new MainWindow { DataContext = viewModel }.Show();

            if (e.Args.Length > 0)
            {
                // Only the first argument is opened. LoadFile reports its own failures and returns
                // false, so startup goes on.
                viewModel.LoadFile(e.Args[0]);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            this.container?.Dispose();
            base.OnExit(e);
        }
    }
}
