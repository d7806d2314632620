/*
 * Commands from the main window go through here to the file handler, the data access object and
 * three pixel pipelines. Changes to DataAccess drive the rest: selecting a panorama reads its
 * image once, selecting an ROI resets the region rectangle to the whole ROI and renders it with
 * thumbnails, and selecting a channel computes its histogram in the background. OnImportsSatisfied
 * has to run before any rendering, since it builds the three pipelines and subscribes to
 * DataAccess. Dispose removes that subscription and releases the file handler. Loading, saving,
 * the export itself, adding a region and rendering catch their errors and show them in a message
 * box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Enums;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;
using Pelmemex.IMC.FileHandler;
using Pelmemex.IMC.ImageProcessing;
using Pelmemex.IMC.Tools;
using Pelmemex.Shared;

namespace Pelmemex.IMC.ViewModel
{
    /// <summary>
    /// The main window: opens and saves files, lists panoramas, ROIs and channels, renders the
    /// selected ROI, adds regions with their statistics, and starts the exports and the other
    /// windows.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MainWindowViewModel : ViewModelBase, IViewModel, IChildFormLoad, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Settings.xml sits beside the executable rather than in the working directory, so loading
        /// and saving find it wherever the program is started from.
        /// </summary>
        private static readonly string SettingsFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");

        [Import] private CommonAlgorithms commonAlgorithms;
        [Import] private ExportFactory<ExportViewModel> exportViewModels;
        [Import] private FileHandlerFactory fileHandlerFactory;
        [Import] private ExportFactory<MergedImageHistogramViewModel> histogramViewModels;
        /// <summary>
        /// mergedImageOperations, thumbnailOperations and totalIonCurrentOperations are imported
        /// alike. OnImportsSatisfied gives each its own operation list, and Render and
        /// CancelRendering address them by field.
        /// </summary>
        [Import] private PixelOperations mergedImageOperations;
        [Import] private IMessageService messageService;
        [Import] private SettingsDAL settingsDAL;
        [Import] private PixelOperations thumbnailOperations;
        [Import] private PixelOperations totalIonCurrentOperations;
        [Import] private IViewService viewService;

        /// <summary>
        /// The handler of the open file. LoadFile replaces and disposes it, and it reads panorama
        /// images and saves.
        /// </summary>
        private IFileHandlerStrategy fileHandler;
        /// <summary>
        /// These four fields hold the region rectangle in ROI pixel coordinates. It is reset to the
        /// whole ROI whenever the ROI selection changes, and AddRegion reads it.
        /// </summary>
        private int regionHeight;
        private int regionWidth;
        private int regionX;
        private int regionY;
        /// <summary>
        /// This is volatile because the UI thread sets it in CancelRendering while the render task
        /// reads it between steps.
        /// </summary>
        private volatile bool renderCanceled;

        public MainWindowViewModel()
        {
            OpenCommand = new RelayCommand(o => Open());
            SaveAsCommand = new RelayCommand(o => SaveAs(), o => FileHandler != null);
            RenderCommand = new RelayCommand(o => Render(false), o => DataAccess.SelectedROI != null);
            CancelCommand = new RelayCommand(o => CancelRendering());
            ExportCommand = new RelayCommand(o => ShowExport(), o => DataAccess.AllROIs.Any());
            HistogramCommand = new RelayCommand(o => ShowHistogram(), o => DataAccess.SelectedROI?.MergedBitmap != null);
            AddRegionCommand = new RelayCommand(o => AddRegion(), o => DataAccess.SelectedROI != null);
            // Regions are exported with no cancellation token, and progress goes to
            // ReportProgress.
            ExportRegionsCommand = new RelayCommand(o => ExportTo(ExportDataType.Region, FileType.Text, "Regions", s => s.Export(DataAccess.Regions, CancellationToken.None, ReportProgress)), o => DataAccess.Regions.Any());
            // The selected channel's raw page data is exported as an array, with the channel ID as
            // the suggested file name.
            ExportChannelDataCommand = new RelayCommand(o => ExportTo(ExportDataType.Array, FileType.Text, DataAccess.SelectedChannel.ChannelID, s => s.Export(DataAccess.SelectedChannel.Page.RawData)), o => DataAccess.SelectedChannel != null);
            // The parameter must be the UI element to capture, and a merged bitmap must exist. The
            // suggested file name is the merged channels' name.
            SaveImageCommand = new RelayCommand(o => ExportTo(ExportDataType.UIElement, FileType.TiffRgb24, DataAccess.SelectedROI.GetMergedChannelsName(), s => s.Export(o)), o => o is UIElement && DataAccess.SelectedROI?.MergedBitmap != null);
            // The settings window gets this view model as its data context, so its bindings
            // resolve against Settings and SaveSettingsCommand here.
            SettingsCommand = new RelayCommand(o => viewService.GetView("SettingsView").Initialize(this).ShowAsDialog());
            SaveSettingsCommand = new RelayCommand(o => settingsDAL.SaveXml(SettingsFilename));
        }

        public ICommand AddRegionCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ExportChannelDataCommand { get; private set; }
        public ICommand ExportCommand { get; private set; }
        public ICommand ExportRegionsCommand { get; private set; }
        public ICommand HistogramCommand { get; private set; }
        public ICommand OpenCommand { get; private set; }
        public ICommand RenderCommand { get; private set; }
        public ICommand SaveAsCommand { get; private set; }
        public ICommand SaveImageCommand { get; private set; }
        public ICommand SaveSettingsCommand { get; private set; }
        public ICommand SettingsCommand { get; private set; }

        /// <summary>
        /// Every IMCColor value, computed anew on each read.
        /// </summary>
        public IEnumerable<IMCColor> Colors => Enum.GetValues(typeof(IMCColor)).Cast<IMCColor>();

        public IFileHandlerStrategy FileHandler { get { return fileHandler; } private set { SetProperty(ref fileHandler, value); } }

        public int RegionHeight { get { return regionHeight; } set { SetProperty(ref regionHeight, value); } }

        public int RegionWidth { get { return regionWidth; } set { SetProperty(ref regionWidth, value); } }

        public int RegionX { get { return regionX; } set { SetProperty(ref regionX, value); } }

        public int RegionY { get { return regionY; } set { SetProperty(ref regionY, value); } }

        /// <summary>
        /// The first settings record, or null when settingsDAL holds none.
        /// </summary>
        public SettingsData Settings => settingsDAL.GetSettings().FirstOrDefault();

        /// <summary>
        /// Opens a file through the handler its extension calls for; the previous handler is
        /// disposed first. Failures are reported, and false is returned.
        /// </summary>
        public bool LoadFile(string filename)
        {
            try
            {
                var handler = fileHandlerFactory.GetFileHandler(filename);
                // When the factory returns no handler, the open file stays as it is and no message
                // is shown.
                if (handler == null)
                {
                    return false;
                }

                // The old handler is disposed and replaced before Load runs, so if Load throws,
                // FileHandler holds the new handler and the old file is already closed.
                FileHandler?.Dispose();
                FileHandler = handler;
                handler.Load(filename);
                return true;
            }
            catch (Exception ex)
            {
                ShowError(ex, "Error opening file");
                return false;
            }
        }

        public void OnImportsSatisfied()
        {
            // Each pipeline is built from its own list of operations and reports to
            // ReportProgress. Render later runs them by operation name.
            thumbnailOperations.Build(new List<PixelOperationName> { PixelOperationName.FindHistogramIntensities, PixelOperationName.RGBTranslation, PixelOperationName.CreateImage }, ReportProgress);
            mergedImageOperations.Build(new List<PixelOperationName> { PixelOperationName.RGBTranslation, PixelOperationName.CombRGBTranslation }, ReportProgress);
            totalIonCurrentOperations.Build(new List<PixelOperationName> { PixelOperationName.Gamma, PixelOperationName.IntensityFiltering, PixelOperationName.CreateTotalIonCurrentImage }, ReportProgress);
            // Subscribing only after the pipelines are built means a selection change cannot start
            // a render before they exist.
            DataAccess.PropertyChanged += DataAccess_PropertyChanged;

            // Without the file, settingsDAL is left as it is.
            if (File.Exists(SettingsFilename))
            {
                settingsDAL.LoadXml(SettingsFilename);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing stops DataAccess from keeping this view model alive or calling it
                // after disposal.
                DataAccess.PropertyChanged -= DataAccess_PropertyChanged;
                FileHandler?.Dispose();
            }
        }

        /// <summary>
        /// Adds a region over the selected ROI's ion channels and computes each channel's
        /// statistics inside it.
        /// </summary>
        private void AddRegion()
        {
            try
            {
                // Rect takes x, y, width and height. After an ROI of 100 by 80 is selected, the
                // fields give (0, 0, 100, 80), the whole ROI.
                var rect = new Rect(RegionX, RegionY, RegionWidth, RegionHeight);
                // The statistics are computed first, so that a rectangle past the ROI's edge throws
                // before the region is listed.
                var stats = DataAccess.SelectedROI.ChannelsList.ToDictionary(x => x, x => commonAlgorithms.CalculateImageData(x.Page.RawData, rect));
                var region = DataAccess.AddRegion(DataAccess.SelectedROI.ChannelsList, rect);
                // Each stats entry of the new region is filled from the dictionary by its channel,
                // so the region's channels must be among those just measured.
                region.ROIStatsList.ForEach(x => x.SetStats(stats[x.Channel]));
                DataAccess.SelectedRegion = region;
            }
            catch (Exception ex)
            {
                ShowError(ex, "Error adding region");
            }
        }

        private void CancelRendering()
        {
            // The flag makes Render skip its remaining steps, while CancelProcess asks each
            // pipeline to stop the work it is doing.
            renderCanceled = true;
            thumbnailOperations.CancelProcess();
            mergedImageOperations.CancelProcess();
            totalIonCurrentOperations.CancelProcess();
        }

        private void DataAccess_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ImageDAL.SelectedPanorama):
                    var panorama = DataAccess.SelectedPanorama;
                    // The image is read only on the first selection and kept on the panorama, so
                    // later selections reuse it. Reading it needs an open FileHandler.
                    if (panorama != null && panorama.PanoramaImage == null)
                    {
                        panorama.PanoramaImage = FileHandler.ReadImage(panorama.PanoramaImageOffset);
                    }
                    break;

                case nameof(ImageDAL.SelectedROI):
                    SelectedROI = DataAccess.SelectedROI;
                    // A null ROI gives a 0 by 0 rectangle, and Render(true) then returns at once.
                    RegionX = 0;
                    RegionY = 0;
                    RegionWidth = SelectedROI?.Width ?? 0;
                    RegionHeight = SelectedROI?.Height ?? 0;
                    Render(true);
                    break;

                case nameof(ImageDAL.SelectedChannel):
                    var channel = DataAccess.SelectedChannel;
                    if (channel != null)
                    {
                        // The histogram is computed on a pool thread so the UI is not blocked. The
                        // captured channel is used even if the selection changes meanwhile.
                        Task.Run(() => ProcessingTools.CalculateRawDataHistogram(channel.Page.RawData, false));
                    }
                    break;
            }
        }

        /// <summary>
        /// Exports through the export model's strategy for this data and file type, into a file
        /// chosen in the save dialog.
        /// </summary>
        private void ExportTo(ExportDataType dataType, FileType fileType, string defaultName, Action<IFileExportStrategy> export)
        {
            // Setting both selections makes Export.Strategy resolve to the strategy for this data
            // and file type.
            Export.SelectedDataType = dataType;
            Export.SelectedFileType = fileType;
            var strategy = Export.Strategy;
            // The filter is built from the strategy: a Description of Text with Extension .txt
            // gives "Text (*.txt)|*.txt". When no strategy matches, strategy is null and this
            // throws outside the try.
            var filename = DialogService.GetSaveFileDialog(strategy.Extension, $"{strategy.Description} (*{strategy.Extension})|*{strategy.Extension}", defaultName);
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            try
            {
                // The file name is set on the strategy itself, because the export actions pass it
                // only the data.
                strategy.Filename = filename;
                export(strategy);
            }
            catch (Exception ex)
            {
                ShowError(ex, "Error exporting");
            }
        }

        private void Open()
        {
            // OpenFileDialog adds .mcd to a name typed without an extension. The first filter
            // entry accepts both .mcd and .txt files.
            var filename = DialogService.GetOpenFileDialog(".mcd", "IMC files (*.mcd;*.txt)|*.mcd;*.txt|MCD files (*.mcd)|*.mcd|Text exports (*.txt)|*.txt");
            if (!string.IsNullOrEmpty(filename))
            {
                LoadFile(filename);
            }
        }

        /// <summary>
        /// Renders the selected ROI off the UI thread: with thumbnails, every ion channel first
        /// gets its automatic thresholds and thumbnail; then the merged image of the merged
        /// channels and the total ion current image.
        /// </summary>
        private void Render(bool withThumbnails)
        {
            var roi = DataAccess.SelectedROI;
            if (roi == null)
            {
                return;
            }

            // The flag is reset before starting, so a cancel from an earlier render does not stop
            // this one.
            renderCanceled = false;
            Task.Run(() =>
            {
                try
                {
                    if (withThumbnails)
                    {
                        // Thumbnails are made only when the ROI selection changed. RenderCommand
                        // passes false and keeps the existing thumbnails.
                        thumbnailOperations.Run(PixelOperationName.CreateImage, roi.ChannelsList);
                    }

                    // MergedData is cleared before the merged step, so after a cancel it stays
                    // null rather than holding an earlier merge.
                    roi.MergedData = null;
                    if (!renderCanceled)
                    {
                        mergedImageOperations.Run(PixelOperationName.CombRGBTranslation, roi.MergedChannels);
                        // The combined translation runs over all merged channels, then image
                        // creation runs on the first one only. With no merged channels, an empty
                        // sequence is passed.
                        mergedImageOperations.Run(PixelOperationName.CreateMergedImage, roi.MergedChannels.Take(1));
                    }

                    if (!renderCanceled)
                    {
                        totalIonCurrentOperations.Run(PixelOperationName.CreateTotalIonCurrentImage, new[] { roi.TotalIonCurrentChannel });
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // A canceled run ends quietly. Any other error is shown through the
                    // dispatcher, since the message box must open on the UI thread.
                    Application.Current.Dispatcher.Invoke(() => ShowError(ex, "Error rendering ROI"));
                }
            });
        }

        private void SaveAs()
        {
            // The suggested name is the open file's display name without its extension. Only .mcd
            // is offered, even when a .txt file was opened.
            var filename = DialogService.GetSaveFileDialog(".mcd", "MCD files (*.mcd)|*.mcd", Path.GetFileNameWithoutExtension(DataAccess.DisplayFilename));
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }

            try
            {
                FileHandler.Save(filename);
            }
            catch (Exception ex)
            {
                ShowError(ex, "Error saving file");
            }
        }

        private void ShowError(Exception ex, string caption)
        {
            // Only the exception's message is shown, not its type or stack trace.
            messageService.ShowMessage(ex.Message, caption, MessageButtons.OK, MessageIcon.Error);
        }

        private void ShowExport()
        {
            // The export view model lives only as long as the modal dialog. ShowAsDialog blocks
            // until the window closes, and the using block then releases the export.
            using (var export = exportViewModels.CreateExport())
            {
                // Initialize runs before the view is created, so the window binds to a prepared
                // view model.
                export.Value.Initialize();
                viewService.GetView("ExportView").Initialize(export.Value).ShowAsDialog();
            }
        }

        private void ShowHistogram()
        {
            // As in ShowExport, the histogram view model is released once its modal window closes.
            using (var histogram = histogramViewModels.CreateExport())
            {
                histogram.Value.Initialize();
                viewService.GetView("MergedImageHistogramView").Initialize(histogram.Value).ShowAsDialog();
            }
        }
    }
}
