/*
 * Holds the display settings of one ROI channel and keeps linked values in step. Colour is kept
 * both as a Color and as red, green and blue percentages, and each form rewrites the other.
 * Intensity thresholds exist in a linear form (I_Min, I_Max) and a quadratic form (I_MinQ,
 * I_MaxQ), converted by a square-root mapping that leaves MinValue and MaxValue fixed at both
 * ends. The setters for Color, Cch_Min, Cch_Max, Gamma, IsMerged, I_MinQ and I_MaxQ set Page.BGR
 * to null, selection changes roll up into ROI.IsSelected, and MinValue and MaxValue widen the
 * ROI's range.
 */
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Enums;
using Pelmemex.Shared.ComponentModel;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Xml.Serialization;

namespace Pelmemex.IMC.Data
{
    [Serializable]
    public class ROIChannel : NotifyPropertyChangedBase, IDataErrorInfo, ISerializable
    {
        private string channelID = string.Empty;
        private string label;
        private string channel;

        private IMCColor colorCode;
        private Color color = Colors.White;
        /// <summary>
        /// Percentages of 100 match the white default colour, since 100 * 255 / 100 is 255.
        /// </summary>
        private int rchPercent = 100;
        private int gchPercent = 100;
        private int bchPercent = 100;

        private float iMin;
        private float iMinQ;

        /// <summary>
        /// The linear and quadratic maxima start equal at 65535; they only stay linked once
        /// MinValue and MaxValue are set.
        /// </summary>
        private float iMax = 65535;
        private float iMaxQ = 65535;
        /// <summary>
        /// Cch_Min and Cch_Max default to 5 and 100, and Validate keeps both within 0 to 100.
        /// </summary>
        private int cchMin = 5;
        private int cchMax = 100;
        private double gamma = 1.00;

        /// <summary>
        /// The data range starts at 0 to 0. I_Min and I_Max clamp into it, and
        /// GetQuadraticIntensity throws while its width is under 0.001.
        /// </summary>
        private float max;
        private float min;

        private bool isMerged;

        private bool isSelected;

        private bool isSelectedForThumbnails;

        private double lowSignalPercentile;

        /// <summary>
        /// The percentiles are only stored and raised here, with defaults of 0 and 98.
        /// </summary>
        private double highSignalPercentile = 98;

        [NonSerialized]
        private ImageSource thumbnail;

        /// <summary>
        /// The order of steps matters: Type must be set before GetChannelName, which reads it, and
        /// Page is created last, so setters that touch Page.BGR must not run earlier.
        /// </summary>
        public ROIChannel(ROI roi, string channelName, string label, int order, ChannelType type = ChannelType.Ion)
        {
            ROI = roi;
            Type = type;
            ChannelID = GetChannelName(channelName, label);
            Channel = channelName;
            Label = label;
            Description = ChannelID;
            ChannelOrder = order;
            IsSelectedForThumbnails = true;

            Page = new PageData(this);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        public int BchPercent
        {
            get => bchPercent;
            set
            {
                if (SetProperty(ref bchPercent, value))
                {
                    // Percent to byte uses integer arithmetic: 50 gives 50 * 255 / 100 = 127. The
                    // Color setter then rewrites all three percentages from the new colour.
                    Color = Color.FromArgb(255, (byte)(rchPercent * 255 / 100), (byte)(gchPercent * 255 / 100), (byte)(value * 255 / 100));
                }
            }
        }

        public int Cch_Max
        {
            get => cchMax;
            set
            {
                // Page.BGR is cleared even when the value is unchanged.
                Page.BGR = null;
                SetProperty(ref cchMax, value);
            }
        }

        public int Cch_Min
        {
            get => cchMin;
            set
            {
                Page.BGR = null;
                SetProperty(ref cchMin, value);
            }
        }

        public string Channel
        {
            get => channel;
            private set => SetProperty(ref channel, value);
        }

        public string ChannelID
        {
            get => channelID;
            private set => SetProperty(ref channelID, value);
        }

        public int ChannelOrder { get; private set; }

        public Color Color
        {
            get => color;
            set
            {
                // Byte to percent uses integer arithmetic: 255 gives 100 and 128 gives 50. The
                // fields are written directly, so the percent setters do not run and no loop back
                // into Color occurs.
                bchPercent = value.B * 100 / 255;
                gchPercent = value.G * 100 / 255;
                rchPercent = value.R * 100 / 255;

                Page.BGR = null;
                if (SetProperty(ref color, value))
                {
                    // Raised by hand because the fields above bypassed their setters.
                    RaisePropertyChanged("BchPercent");
                    RaisePropertyChanged("GchPercent");
                    RaisePropertyChanged("RchPercent");
                }
            }
        }

        public IMCColor ColorCode
        {
            get => colorCode;
            set
            {
                if (SetProperty(ref colorCode, value))
                {
                    // The enum's name is parsed as a named WPF colour. Only a change to ColorCode
                    // marks the channel as merged.
                    Color = (Color)ColorConverter.ConvertFromString(colorCode.ToString());
                    IsMerged = true;
                }
            }
        }

        public string Description { get; set; }

        public double Gamma
        {
            // Reads round to 2 decimals, while the stored value keeps full precision.
            get => Math.Round(gamma, 2);
            set
            {
                Page.BGR = null;
                SetProperty(ref gamma, value);
            }
        }

        public int GchPercent
        {
            get => gchPercent;
            set
            {
                if (SetProperty(ref gchPercent, value))
                {
                    Color = Color.FromArgb(255, (byte)(rchPercent * 255 / 100), (byte)(value * 255 / 100), (byte)(bchPercent * 255 / 100));
                }
            }
        }

        public double HighSignalPercentile
        {
            get => highSignalPercentile;
            set => SetProperty(ref highSignalPercentile, value);
        }

        public float I_Max
        {
            get => iMax;
            set
            {
                // The value is clamped into MinValue to MaxValue and then rounded to 2 decimals
                // through decimal.
                if (value < MinValue)
                    value = MinValue;

                if (value > MaxValue)
                    value = MaxValue;

                if (SetProperty(ref iMax, (float)Math.Round((decimal)value, 2)))
                {
                    // Example with MinValue 0 and MaxValue 100: setting I_Max to 50 gives I_MaxQ
                    // (50 / 10)^2 = 25. The field is written directly, so I_MaxQ's setter does not
                    // run and Page.BGR is not cleared here.
                    iMaxQ = GetQuadraticIntensity(iMax);
                    RaisePropertyChanged("I_MaxQ");
                }
            }
        }

        public float I_MaxQ
        {
            get => iMaxQ;
            set
            {
                Page.BGR = null;
                // Page.BGR is cleared before the comparison, so it is cleared even when the value
                // is unchanged.
                if (SetProperty(ref iMaxQ, (float)Math.Round(value, 2)))
                {
                    // Inverse mapping: with MinValue 0 and MaxValue 100, an I_MaxQ of 25 gives 10
                    // * 5 = 50. The field is written directly to avoid calling back into I_Max's
                    // setter.
                    iMax = GetInverseQuadraticIntensity(iMaxQ);
                    RaisePropertyChanged("I_Max");
                }
            }
        }

        public float I_Min
        {
            get => iMin;
            set
            {
                if (value < MinValue)
                    value = MinValue;

                if (value > MaxValue)
                    value = MaxValue;

                if (SetProperty(ref iMin, (float)Math.Round((decimal)value, 2)))
                {
                    iMinQ = GetQuadraticIntensity(iMin);
                    RaisePropertyChanged("I_MinQ");
                }
            }
        }

        public float I_MinQ
        {
            get => iMinQ;
            set
            {
                Page.BGR = null;
                if (SetProperty(ref iMinQ, (float)Math.Round(value, 2)))
                {
                    iMin = GetInverseQuadraticIntensity(iMinQ);
                    RaisePropertyChanged("I_Min");
                }
            }
        }

        public bool IsMerged
        {
            get => isMerged;
            set
            {
                Page.BGR = null;
                SetProperty(ref isMerged, value);
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (SetProperty(ref isSelected, value))
                {
                    // The ROI is updated only when this channel differs from it; the ROI's setter
                    // then cascades to the panorama. Example: two of three ion channels selected
                    // gives null for the ROI.
                    if (isSelected != ROI.IsSelected)
                    {
                        if (ROI.ChannelsList.All(x => x.IsSelected == true))
                        {
                            ROI.IsSelected = true;
                        }
                        else if (ROI.ChannelsList.Any(x => x.IsSelected == true))
                        {
                            ROI.IsSelected = null;
                        }
                        else
                        {
                            ROI.IsSelected = false;
                        }
                    }
                }
            }
        }

        public bool IsSelectedForThumbnails
        {
            get => isSelectedForThumbnails;
            set => SetProperty(ref isSelectedForThumbnails, value);
        }

        public string Label
        {
            get => label;
            set => SetProperty(ref label, value);
        }

        public double LowSignalPercentile
        {
            get => lowSignalPercentile;
            set => SetProperty(ref lowSignalPercentile, value);
        }

        public float MaxValue
        {
            get => max;
            set
            {
                if (SetProperty(ref max, value))
                {
                    // The ROI's range only ever widens; lowering a channel's MaxValue leaves the
                    // ROI's maximum as it was.
                    ROI.MaxValue = Math.Max(ROI.MaxValue, max);
                }
            }
        }

        public float MinValue
        {
            get => min;
            set
            {
                if (SetProperty(ref min, value))
                {
                    ROI.MinValue = Math.Min(ROI.MinValue, min);
                }
            }
        }

        public PageData Page { get; set; }

        public int RchPercent
        {
            get => rchPercent;
            set
            {
                if (SetProperty(ref rchPercent, value))
                {
                    Color = Color.FromArgb(255, (byte)(value * 255 / 100), (byte)(gchPercent * 255 / 100), (byte)(bchPercent * 255 / 100));
                }
            }
        }

        [XmlIgnore]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public ROI ROI { get; private set; }

        [Browsable(false)]
        public ImageSource Thumbnail
        {
            get => thumbnail;
            set => SetProperty(ref thumbnail, value);
        }

        public ChannelType Type { get; private set; }

        /// <summary>
        /// Returns an empty string for columns that are not listed and for values that are valid.
        /// </summary>
        private string Validate(string columnName)
        {
            string error = string.Empty;
            switch (columnName)
            {
                case "I_MinQ":
                    if (I_MinQ < 0)
                        error = "Threshold Min cannot be negative";
                    break;

                case "I_MaxQ":
                    if (I_MaxQ < 0)
                        error = "Threshold Max cannot be negative";
                    break;

                case "Gamma":
                    if (Gamma < 0)
                        error = "Gamma cannot be negative";
                    break;

                case "Cch_Min":
                    if (Cch_Min < 0)
                        error = "Color Min cannot be negative";
                    else if (Cch_Min > 100)
                        error = "Color Min cannot be greater than 100";
                    break;

                case "Cch_Max":
                    if (Cch_Max < 0)
                        error = "Color Max cannot be negative";
                    else if (Cch_Max > 100)
                        error = "Color Max cannot be greater than 100";
                    break;
            }
            return error;
        }

        /// <summary>
        /// Only ion channels are reformatted; the name must contain '(' or ')', because parts[1] is
        /// read. Example: "Ir(191)" with label "DNA" gives "DNA(Ir191Di)", and with no label it
        /// gives "Ir191(Ir191Di)".
        /// </summary>
        private string GetChannelName(string channel, string label)
        {
            if (Type != ChannelType.Ion) return channel;

            char[] delims = { '(', ')' };
            string[] parts = channel.Split(delims);

            return !string.IsNullOrEmpty(label) ?
                string.Format("{2}({0}{1}Di)", parts[0], parts[1], label) :
                string.Format("{0}{1}({0}{1}Di)", parts[0], parts[1]);
        }

        private float GetInverseQuadraticIntensity(float value)
        {
            // Values below MinValue or below 0 map to MinValue, and values above MaxValue map to
            // MaxValue.
            if (value < MinValue || value < 0)
                return MinValue;
            if (value > MaxValue)
                return MaxValue;
            // With a = sqrt(MinValue) and b = sqrt(MaxValue), the result is (a + b) * sqrt(value)
            // - a * b. This is the inverse of GetQuadraticIntensity: MinValue maps to MinValue and
            // MaxValue to MaxValue.
            return (float)((Math.Sqrt(MinValue) + Math.Sqrt(MaxValue)) * Math.Sqrt(value) - Math.Sqrt(MinValue * MaxValue));
        }

        private float GetQuadraticIntensity(float value)
        {
            // A range narrower than 0.001 throws, so I_Min and I_Max cannot change until MinValue
            // and MaxValue differ.
            if (Math.Abs(MaxValue - MinValue) < 0.001f)
            {
                throw new Exception();
            }

            // The result is ((value + a * b) / (a + b))^2, clamped to MinValue through MaxValue.
            // Both range ends map to themselves: value = MinValue = a^2 gives (a(a + b) / (a +
            // b))^2 = a^2.
            float ret = (float)Math.Pow((value + Math.Sqrt(MinValue * MaxValue)) / (Math.Sqrt(MinValue) + Math.Sqrt(MaxValue)), 2f);

            if (ret < MinValue)
                return MinValue;
            if (ret > MaxValue)
                return MaxValue;
            return ret;
        }

        public string Error => string.Empty;

        /// <summary>
        /// Error is always empty; per-property messages come only through this indexer.
        /// </summary>
        public string this[string columnName] => Validate(columnName);
    }
}
