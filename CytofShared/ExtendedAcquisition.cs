/*
 * Wraps an acquisition row and, when constructed, fills in its derived fields from the row's own
 * offsets, then raises change notices for Status and DataEndOffset so any bound views refresh.
 */
using Pelmemex.Shared.ComponentModel;
using static CytofShared.MCDSchema;


namespace CytofShared
{
    using System;

    public class ExtendedAcquisition : NotifyPropertyChangedBase
    {
        public ExtendedAcquisition(AcquisitionRow acquisitionRow)
        {
            this.AcquisitionRow = acquisitionRow;

            AcquisitionRow.PlumeWidth = AcquisitionRow.PlumeEnd - AcquisitionRow.PlumeStart;
            // Progress and Maximum both get the data byte span, so the acquisition reads as
            // complete; for example, offsets 100 and 600 give 500 for both.
            AcquisitionRow.Progress = (int)(AcquisitionRow.DataEndOffset - AcquisitionRow.DataStartOffset);
            AcquisitionRow.Maximum = (int)(AcquisitionRow.DataEndOffset - AcquisitionRow.DataStartOffset);
            AcquisitionRow.RaisePropertyChanged("Status");
            AcquisitionRow.RaisePropertyChanged("DataEndOffset");
        }

        public AcquisitionRow AcquisitionRow { get; set; }

    }
}
