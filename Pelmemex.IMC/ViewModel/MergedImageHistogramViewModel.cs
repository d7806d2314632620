/*
 * Keeps the color histogram of one ROI's merged bitmap current. Initialize takes the ROI selected
 * in DataAccess, computes the histogram once and subscribes to the ROI's PropertyChanged, so each
 * later MergedBitmap change recomputes it. Dispose removes that subscription, so Initialize has to
 * run first.
 */
using System.ComponentModel.Composition;
using CytofShared;
using Pelmemex.IMC.Contracts.Enums;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ViewModel
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MergedImageHistogramViewModel : ViewModelBase
    {
        #region Public Methods

        public void Initialize()
        {
            // Captured once: a later change of DataAccess.SelectedROI does not move the
            // subscription.
            this.SelectedROI = this.DataAccess.SelectedROI;
            ProcessingTools.CalculateColorHistogram(this.SelectedROI.MergedBitmap, this.SelectedROI.ColorDepth);
            this.SelectedROI.PropertyChanged += SelectedROI_PropertyChanged;
        }

        #endregion Public Methods

        #region Protected Methods

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Without this, the ROI's event keeps a reference to this view model, which
                    // goes on recomputing after disposal.
                    this.SelectedROI.PropertyChanged -= SelectedROI_PropertyChanged;
                }

                disposed = true;
            }
        }

        #endregion Protected Methods

        #region Private Methods

        private void SelectedROI_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Only a MergedBitmap change triggers a recount; ColorDepth is read as it stands
                // at that moment.
                case "MergedBitmap":
                    ProcessingTools.CalculateColorHistogram(this.SelectedROI.MergedBitmap, this.SelectedROI.ColorDepth);
                    break;
            }
        }

        #endregion Private Methods

        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposed = false;
    }
}
