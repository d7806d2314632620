/*
 * Tests the export and progress-report parts by composing them through MEF with test doubles in
 * place of the WPF services. Each export test builds an ExportModel, selects array data written as
 * text, and drives the strategy it exposes. It then checks either the written lines or the
 * messages the message double recorded. The progress test composes ReportProgress alone and checks
 * its counters, message and flags after each form of Show and after Hide.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.FileExport;
using Pelmemex.IMC.ImageProcessing;
using Pelmemex.IMC.Tools;
using Pelmemex.Shared;
using Xunit;

namespace Pelmemex.IMC.Tests
{
    public class ProgramPartsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own empty temporary
        /// folder, and Dispose removes it with all its contents.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly MessageServiceDouble messages = new MessageServiceDouble();

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// The returned strategy is whatever ExportModel exposes once both the array data type and
        /// the text file type are selected.
        /// </summary>
        private IFileExportStrategy ArrayToTextStrategy()
        {
            var container = new CompositionContainer(new TypeCatalog(typeof(ExportModel), typeof(ExportArrayToText), typeof(TextDataProcessing), typeof(Validation)));
            // ImageProcessing's WPF signatures keep MEF from reading it under Mono; the array export
            // does not use it.
            container.ComposeExportedValue<ImageProcessing.ImageProcessing>(null);
            // The same message double is kept in a field so that tests can read what the export
            // reported.
            container.ComposeExportedValue<IMessageService>(this.messages);
            container.ComposeExportedValue<IViewService>(new ViewServiceDouble());
            var export = container.GetExportedValue<ExportModel>();
            export.SelectedDataType = ExportDataType.Array;
            export.SelectedFileType = FileType.Text;
            return export.Strategy;
        }

        [Fact]
        public void ArrayExportWritesOneLinePerCellColumnByRow()
        {
            var strategy = ArrayToTextStrategy();
            strategy.Filename = Path.Combine(this.folder, "channel.txt");

            // The outer array holds rows and the inner arrays hold columns, so the value 6 sits at
            // column 2 of row 1.
            strategy.Export(new[] { new[] { 1f, 2f, 3f }, new[] { 4f, 5f, 6f } });

            // The header comes first, then one line per cell, with the column as X and the row as
            // Y, row by row, so 6 appears as "2\t1\t6".
            Assert.Equal(new[] { "X\tY\tValue", "0\t0\t1", "1\t0\t2", "2\t0\t3", "0\t1\t4", "1\t1\t5", "2\t1\t6" }, File.ReadAllLines(strategy.Filename));
            Assert.Empty(this.messages.Messages);
        }

        [Fact]
        public void ArrayExportReportsAFailedWriteInsteadOfThrowing()
        {
            var strategy = ArrayToTextStrategy();
            // The "missing" subfolder is never created, so the write fails; the test expects
            // exactly one recorded message and no file.
            strategy.Filename = Path.Combine(this.folder, "missing", "channel.txt");

            strategy.Export(new[] { new[] { 1f } });

            Assert.Single(this.messages.Messages);
            Assert.False(File.Exists(strategy.Filename));
        }

        [Fact]
        public void ReportProgressShowsCountsAndHides()
        {
            var progress = new CompositionContainer(new TypeCatalog(typeof(ReportProgress))).GetExportedValue<IReportProgress>();
            progress.IsIndeterminate = true;

            progress.Show(5, "Rendering");
            progress.IncrementProgress();
            progress.IncrementProgress();
            Assert.Equal(new object[] { 5, 2, "Rendering", true, true }, new object[] { progress.Maximum, progress.Progress, progress.Message, progress.IsVisible, progress.IsIndeterminate });

            // Show with only a message resets Maximum and Progress to 0 and clears
            // IsIndeterminate.
            progress.Show("Waiting");
            Assert.Equal(new object[] { 0, 0, "Waiting", false }, new object[] { progress.Maximum, progress.Progress, progress.Message, progress.IsIndeterminate });

            // Show with only a count leaves Message as an empty string.
            progress.Show(3);
            Assert.Equal(string.Empty, progress.Message);
            progress.Hide();
            Assert.False(progress.IsVisible);
        }
    }
}
