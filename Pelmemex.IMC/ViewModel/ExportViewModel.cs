/*
 * Lets the user pick which regions of interest to export, a target file name and folder, and a
 * file format, then runs the chosen export strategy with a token that can cancel it. Initialize
 * fills the name and folder from the open data file, sets the default format, selects the first
 * panorama and marks every panorama as selected, so it should run before the commands are used.
 * All commands read and write the shared Export settings and DataAccess. Starting and cancelling
 * an export share exportCancelTokenSource, which each start replaces.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Data;
using Pelmemex.Shared;
using Pelmemex.Shared.DataExtensions;

namespace Pelmemex.IMC.ViewModel
{
	/// <summary>
	/// ExportViewModel. Used to export ROI data as TIFF, OME or CSV files.
	/// </summary>
	[Export]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class ExportViewModel : ViewModelBase
	{
		private PanoramaData currentPanorama;
		private bool disposed;
		private List<ROI> selectedRois;
		/// <summary>
		/// Each export start creates a new source and passes its token to the strategy; cancelling
		/// signals this source and then disposes it.
		/// </summary>
		private CancellationTokenSource exportCancelTokenSource;
		private bool selectAllRois;
		private bool selectAllChannels;

		/// <summary>
		/// Construct ExportViewModel
		/// </summary>
		public ExportViewModel()
		{
			OpenFolderCommand = new RelayCommand(o => OpenFolder(), o => CanOpenFolder());
			ExportSelectedROIsCommand = new RelayCommand(o => ExportStart(), o => CanStartExport());
			ExportCancelCommand = new RelayCommand(o => ExportCancel(), o => CanCancelExport());
			SelectAllPanoramasForExportCommand = new RelayCommand(o => SelectAllPanoramasForExport(), o => CanSelectAllPanoramas());
			DeselectAllPanoramasForExportCommand = new RelayCommand(o => DeselectAllPanoramasForExport(), o => CanDeselectAllPanoramas());
		}

		public ICommand OpenFolderCommand { get; private set; }
		public ICommand ExportCancelCommand { get; private set; }
		public ICommand ExportSelectedROIsCommand { get; private set; }
		public ICommand DeselectAllPanoramasForExportCommand { get; private set; }
		public ICommand SelectAllPanoramasForExportCommand { get; private set; }
		public ICollectionView AvailableStrategies { get; set; }

		/// <summary>
		/// The currently selected Panorama.
		/// </summary>
		public PanoramaData CurrentPanorama
		{
			get { return currentPanorama; }
			set
			{
				// SelectedROI is reset to the new panorama's first ROI only when SetProperty
				// reports a real change; a panorama with no ROIs gives null.
				if (SetProperty(ref currentPanorama, value, nameof(CurrentPanorama)))
					SelectedROI = CurrentPanorama.ROIList.FirstOrDefault();
			}
		}

		/// <summary>
		/// Initialize the datatype, strategies and the panorama.
		/// </summary>
		public void Initialize()
		{
			Export.Filename = Path.GetFileNameWithoutExtension(DataAccess.DisplayFilename);
			Export.Folder = Path.GetDirectoryName(DataAccess.DisplayFilename);
			Export.SelectedDataType = ExportDataType.ROI;
			Export.SelectedFileType = FileType.OmeTiffGray32;
			CurrentPanorama = DataAccess.Panoramas.FirstOrDefault();
			// Only the 32-bit and 16-bit OME-TIFF and the text strategies are offered, each listed once.
			AvailableStrategies = CollectionViewSource.GetDefaultView(Export.Strategies.Distinct().Where(x => x == FileType.OmeTiffGray32 || x == FileType.OmeTiffGray16 || x == FileType.Text));
			SelectAllPanoramasForExport();
		}

		/// <see cref="ViewModelBase.Dispose(bool)"/>
		protected override void Dispose(bool disposing)
		{
			if (!disposed)
				disposed = true;
		}

		#region Command methods
		private bool CanStartExport()
		{
			// An ROI whose IsSelected is anything but false counts as chosen, the same test
			// ExportStart uses to pick ROIs; starting also needs a strategy and no run in
			// progress.
			return Export.Strategy != null
					&& (DataAccess.AllROIs?.Any(x => x.IsSelected != false) ?? false)
					&& (!Export.Strategy?.IsRunning ?? false);
		}

		private bool CanCancelExport()
		{
			// After Cancel has been requested, IsCancellationRequested is true, so the command
			// turns itself off for the rest of that run.
			return exportCancelTokenSource != null && !exportCancelTokenSource.IsCancellationRequested && Export.Strategy.IsRunning;
		}

		private bool CanOpenFolder()
		{
			return true;
		}

		private bool CanSelectAllPanoramas()
		{
			// Whether these buttons are enabled depends on ROI channel selection, while the
			// buttons themselves set panorama selection: select-all is enabled while any channel
			// is unselected, deselect-all while any is selected.
			return DataAccess.AllROIChannels.Any(x => !x.IsSelected);
		}

		private bool CanDeselectAllPanoramas()
		{
			return DataAccess.AllROIChannels.Any(x => x.IsSelected);
		}

		private void SelectAllPanoramasForExport()
		{
			DataAccess.Panoramas.DoForEach(p => p.IsSelected = true);
		}

		private void DeselectAllPanoramasForExport()
		{
			DataAccess.Panoramas.DoForEach(p => p.IsSelected = false);
		}

		private void ExportStart()
		{
			// Name and folder are copied onto the strategy at start, so the strategy works with
			// the values current at that moment.
			Export.Strategy.Filename = Export.Filename;
			Export.Strategy.Folder = Export.Folder;
			exportCancelTokenSource = new CancellationTokenSource();
			// ReportProgress is passed to the strategy as its progress callback along with the
			// filtered ROIs.
			Export.Strategy.Export(DataAccess.AllROIs.Where(x => x.IsSelected != false), exportCancelTokenSource.Token, ReportProgress);
		}

		private void ExportCancel()
		{
			if (exportCancelTokenSource == null) return;

			// The source is signalled first, then the calling thread blocks for one second before
			// the source is disposed.
			exportCancelTokenSource.Cancel();
			Thread.Sleep(1000);
			exportCancelTokenSource.Dispose();
		}

		private void OpenFolder()
		{
			try
			{
				// Substring(1) drops the extension's leading dot, so ".txt" builds the filter "txt
				// (.txt) | *.txt".
				var path = DialogService.GetSaveFileDialog(Export.Strategy.Extension, $"{Export.Strategy.Extension.Substring(1)} (.{Export.Strategy.Extension.Substring(1)}) | *.{Export.Strategy.Extension.Substring(1)}", Export.Filename);
				// A null or empty path leaves the folder and file name unchanged.
				if (string.IsNullOrEmpty(path)) return;

				Export.Folder = Path.GetDirectoryName(path);
				// The strategy's whole extension is stripped, so "scan.ome.tiff" becomes "scan" and
				// "scan.v2.txt" keeps "scan.v2"; a name without it loses its last suffix only.
				var name = Path.GetFileName(path);
				Export.Filename = name.EndsWith(Export.Strategy.Extension, StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - Export.Strategy.Extension.Length) : Path.GetFileNameWithoutExtension(path);
			}
			catch (Exception) { }
		}
		#endregion 
	}
}
