/*
 * Holds summary statistics for one channel within one region. Each instance gets a new Guid as its
 * ID, and its region and channel are fixed at construction. The five statistics have private
 * setters and change only together through SetStats, which copies them from an ImageStats and
 * raises a change notification for each value that differs. Validate reports no errors for any
 * column.
 */
using Pelmemex.IMC.Contracts;
using Pelmemex.Shared.ComponentModel;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Pelmemex.IMC.Data
{
    [Serializable]
    public class ROIStats : NotifyPropertyChangedBase, IDataErrorInfo, ISerializable
    {
        private double min;

        private double max;

        private double mean;

        private double integral;

        private double cvPercentage;

        public ROIStats(Region region, ROIChannel channel)
        {
            // A new Guid is created on every construction, so two instances for the same region
            // and channel still differ by ID.
            ID = Guid.NewGuid();
            Region = region;
            Channel = channel;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        public ROIChannel Channel { get; private set; }

        public Guid ID { get; private set; }

        public double Integral
        {
            get => integral;
            private set => SetProperty(ref integral, value);
        }

        public double Max
        {
            get => max;
            private set => SetProperty(ref max, value);
        }

        public double Mean
        {
            get => mean;
            private set => SetProperty(ref mean, value);
        }

        public double Min
        {
            get => min;
            private set => SetProperty(ref min, value);
        }

        public Region Region { get; private set; }

        public double CVPercentage
        {
            get => cvPercentage;
            private set => SetProperty(ref cvPercentage, value);
        }

        /// <summary>
        /// Each assignment goes through SetProperty, so only the values that actually changed raise
        /// PropertyChanged.
        /// </summary>
        public void SetStats(ImageStats stats)
        {
            Integral = stats.Integral;
            Mean = stats.Mean;
            Min = stats.Min;
            Max = stats.Max;
            CVPercentage = stats.CVPercentage;
        }

        public string Validate(string columnName)
        {
            return string.Empty;
        }

        public string Error { get; private set; }

        /// <summary>
        /// Validation is delegated to Validate, which returns an empty string for every column.
        /// </summary>
        public string this[string columnName] => Validate(columnName);
    }
}
