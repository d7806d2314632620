/*
 * Wraps an acquisition ROI row so it can be bound as an INotifyPropertyChanged item; the
 * constructor only stores the row.
 */
using static CytofShared.MCDSchema;
using System.ComponentModel;

namespace CytofShared
{
    public class ExtendedAcquisitionROI : INotifyPropertyChanged
    {
        public ExtendedAcquisitionROI(AcquisitionROIRow acquisitionROIRow)
        {
            this.AcquisitionROIRow = acquisitionROIRow;
        }

        public AcquisitionROIRow AcquisitionROIRow { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
