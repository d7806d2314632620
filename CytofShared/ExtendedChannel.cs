/*
 * Wraps an acquisition channel row for binding; when constructed, it raises the row's ChannelName
 * change notice so listeners already attached to the row refresh the name.
 */
using static CytofShared.MCDSchema;
using System.ComponentModel;

namespace CytofShared
{
    public class ExtendedChannel : INotifyPropertyChanged
    {
        public ExtendedChannel(AcquisitionChannelRow acquisitionChannelRow)
        {
            this.AcquisitionChannelRow = acquisitionChannelRow;
            this.AcquisitionChannelRow.RaisePropertyChanged("ChannelName");
        }

        public AcquisitionChannelRow AcquisitionChannelRow { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

    }
}
