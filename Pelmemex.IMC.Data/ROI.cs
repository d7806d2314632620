/*
 * Models one region of interest of a panorama: its channel list, its display limits, and the byte
 * range of its acquisition data in the panorama's parent file. The list starts with a total ion
 * current channel, and further channels are appended through Add. Global intensity limits set here
 * are pushed into every channel, and each channel widens MinValue and MaxValue here as its own
 * range grows. Selection runs both ways: setting IsSelected cascades to the ion channels and rolls
 * up into PanoramaData.IsSelected, and channels roll their own changes back up into this class.
 * ReadEnumerableData streams the acquisition records as ImageRow objects, one chunk of MaxX points
 * at a time.
 */
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Enums;
using Pelmemex.IMC.Data.Serialization.Formatters;
using Pelmemex.Shared.ComponentModel;
using Pelmemex.Shared.DataExtensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace Pelmemex.IMC.Data
{
    /// <summary>
    /// Error and the indexer report no errors, because Validate returns an empty string for every
    /// column name.
    /// </summary>
    [Serializable]
    public class ROI : NotifyPropertyChangedBase, ISerializable, IDataErrorInfo
    {
        private long beforeAblationImageOffset;

        private long afterAblationImageOffset;

        /// <summary>
        /// The binning window defaults to 1 by 1.
        /// </summary>
        private int binningRows = 1;

        private int binningCols = 1;

        /// <summary>
        /// Lower colour bounds start at 0 and the upper bounds below start at 255, the full range
        /// of one byte.
        /// </summary>
        private int rgMin, ggMin, bgMin;

        private int rgMax = 255, ggMax = 255, bgMax = 255;

        /// <summary>
        /// The default of 65535 is the largest 16-bit unsigned value.
        /// </summary>
        private int colorDepth = 65535;

        private float iMax, iMin;

        /// <summary>
        /// The range starts inverted (Min at float.MaxValue, Max at float.MinValue), so the first
        /// channel that reports its range through Math.Min and Math.Max replaces both values.
        /// </summary>
        private float minValue = float.MaxValue;

        private float maxValue = float.MinValue;

        [NonSerialized]
        private WriteableBitmap mergedBitmap;

        [NonSerialized]
        private WriteableBitmap totalIonCurrentImage;

        /// <summary>
        /// Tri-state: true or false when all ion channels agree, null when they are mixed.
        /// </summary>
        private bool? isSelected = false;

        private float[,,] mergedResults;

        /// <summary>
        /// AllChannelsList must exist before AddTICChannel runs, because Add appends to it.
        /// </summary>
        public ROI(int id, PanoramaData panoramaData)
        {
            AllChannelsList = new List<ROIChannel>();

            PanoramaData = panoramaData;
            ID = id;

            // The total ion current channel is always the first entry, and the ion channels added
            // later come after it.
            AddTICChannel();
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        /// <summary>
        /// AcqDataStartOffset and AcqDataEndOffset bound the byte range that ReadEnumerableData
        /// reads from the parent file.
        /// </summary>
        public long AcqDataEndOffset { get; set; }

        public long AcqDataStartOffset { get; set; }

        public DateTime AcqStartTime { get; set; }

        public long AfterAblationImageOffset
        {
            get => afterAblationImageOffset;
            set => SetProperty(ref afterAblationImageOffset, value);
        }

        public long BeforeAblationImageOffset
        {
            get => beforeAblationImageOffset;
            set => SetProperty(ref beforeAblationImageOffset, value);
        }

        public int BgMax
        {
            get => bgMax;
            set => SetProperty(ref bgMax, value);
        }

        public int BgMin
        {
            get => bgMin;
            set => SetProperty(ref bgMin, value);
        }

        public int BinningWindowColumns
        {
            get => binningCols;
            set => SetProperty(ref binningCols, value);
        }

        public int BinningWindowRows
        {
            get => binningRows;
            set => SetProperty(ref binningRows, value);
        }

        /// <summary>
        /// Holds every channel, including the total ion current channel; ChannelsList and
        /// MergedChannels are filtered views of it.
        /// </summary>
        public List<ROIChannel> AllChannelsList { get; set; }

        /// <summary>
        /// The filter is re-run on each enumeration, so it reflects later Add calls; it leaves out
        /// the total ion current channel.
        /// </summary>
        public IEnumerable<ROIChannel> ChannelsList => AllChannelsList.Where(x => x.Type == ChannelType.Ion);

        public int ColorDepth
        {
            get => colorDepth;
            set => SetProperty(ref colorDepth, value);
        }

        public string Description { get; set; }

        public int GgMax
        {
            get => ggMax;
            set => SetProperty(ref ggMax, value);
        }

        public int GgMin
        {
            get => ggMin;
            set => SetProperty(ref ggMin, value);
        }

        public int Height => MaxY;

        public int ID { get; private set; }

        /// <summary>
        /// A changed value is copied to every channel, including the total ion current channel, and
        /// each channel clamps it to its own MinValue and MaxValue.
        /// </summary>
        public float IMax
        {
            get => iMax;
            set
            {
                if (SetProperty(ref iMax, value))
                {
                    SetMaxGlobalIntensity(iMax);
                }
            }
        }

        public float IMin
        {
            get => iMin;
            set
            {
                if (SetProperty(ref iMin, value))
                {
                    SetMinGlobalIntensity(iMin);
                }
            }
        }

        /// <summary>
        /// When a channel calls back into this setter, the value it passes already matches its own
        /// state, so the cascade below leaves the channels unchanged.
        /// </summary>
        public bool? IsSelected
        {
            get => isSelected;
            set
            {
                SetProperty(ref isSelected, value);
                if (isSelected != null)
                {
                    // The value is pushed into every ion channel; each channel sees that its value
                    // now equals this one and does not call back.
                    ChannelsList.DoForEach(c => c.IsSelected = isSelected.Value);

                    if (isSelected != PanoramaData.IsSelected)
                    {
                        // Roll-up example: three ROIs with true, true and false give null; all
                        // true gives true; all false gives false. A null ROI counts as not false,
                        // so it also yields null.
                        if (PanoramaData.ROIList.All(x => x.IsSelected == true))
                        {
                            PanoramaData.IsSelected = true;
                        }
                        else if (PanoramaData.ROIList.Any(x => x.IsSelected != false))
                        {
                            PanoramaData.IsSelected = null;
                        }
                        else
                        {
                            PanoramaData.IsSelected = false;
                        }
                    }
                }
                else if (isSelected != PanoramaData.IsSelected)
                {
                    // A mixed ROI always makes the panorama mixed.
                    PanoramaData.IsSelected = null;
                }
            }
        }

        public float MaxValue
        {
            get => maxValue;
            set => SetProperty(ref maxValue, value);
        }

        public int MaxX { get; set; }

        public int MaxY { get; set; }

        /// <summary>
        /// Not serialized; MergedData drops it when the merged data is cleared.
        /// </summary>
        public WriteableBitmap MergedBitmap
        {
            get => mergedBitmap;
            set => SetProperty(ref mergedBitmap, value);
        }

        public IEnumerable<ROIChannel> MergedChannels => AllChannelsList.Where(x => x.IsMerged);

        /// <summary>
        /// Returns null if no total ion current channel is in the list.
        /// </summary>
        public ROIChannel TotalIonCurrentChannel => AllChannelsList.FirstOrDefault(x => x.Type == ChannelType.TotalIonCurrent);

        public float[,,] MergedData
        {
            get
            {
                return mergedResults;
            }
            set
            {
                mergedResults = value;
                try
                {
                    // When the merged data is cleared, the bitmap is frozen and dropped. Any
                    // exception from Freeze (for example, from the wrong thread) is swallowed and
                    // the bitmap is still dropped, so that clearing the data still succeeds.
                    if (mergedResults == null && MergedBitmap != null)
                    {
                        MergedBitmap.Freeze();
                        MergedBitmap = null;
                    }
                }
                catch (Exception)
                {
                    MergedBitmap = null;
                }
            }
        }

        public float MinValue
        {
            get => minValue;
            set => SetProperty(ref minValue, value);
        }

        [XmlIgnore]
        public PanoramaData PanoramaData { get; set; }

        public int RgMax
        {
            get => rgMax;
            set => SetProperty(ref rgMax, value);
        }

        public int RgMin
        {
            get => rgMin;
            set => SetProperty(ref rgMin, value);
        }

        public float StepX { get; set; }

        public float StepY { get; set; }

        public WriteableBitmap TotalIonCurrentImage
        {
            get => totalIonCurrentImage;
            set => SetProperty(ref totalIonCurrentImage, value);
        }

        public int Width => MaxX;

        /// <summary>
        /// With StepX in micrometres, 25400 micrometres per inch gives pixels per inch: a step of 1
        /// gives 25400 and a step of 10 gives 2540. A zero or negative step falls back to 96.
        /// </summary>
        public float XResolution => StepX > 0f ? 25400f / StepX : 96f;

        public float YResolution => StepY > 0f ? 25400f / StepY : 96f;

        /// <summary>
        /// Appends without checking for duplicates or for the channel's type.
        /// </summary>
        public void Add(ROIChannel row)
        {
            AllChannelsList.Add(row);
        }

        /// <summary>
        /// Example: Description "roi1" and one merged channel whose ColorCode prints as Red with
        /// Label "Ir" give "roi1_RedIr". With no merged channels the result is "roi1_".
        /// </summary>
        public string GetMergedChannelsName()
        {
            IEnumerable<string> mergedChannelLabels = MergedChannels.Select(x => string.Format("{0}{1}", x.ColorCode, x.Label));
            return Description + "_" + String.Join("_", mergedChannelLabels);
        }

        /// <summary>
        /// The iterator is lazy, so the file is opened and read only while the caller enumerates.
        /// Each chunk deserializes a fresh float array from PanoramaData.Parent.Filename.
        /// </summary>
        public IEnumerable<ImageRow> ReadEnumerableData()
        {
            BaseSerializer<PageDataFormatter> serializer = new BaseSerializer<PageDataFormatter>();

            // Each record holds X, Y and Z followed by one 4-byte float per ion channel, so its
            // width is the ion channel count plus 3.
            int columnsCount = ChannelsList.Count() + 3;
            int numberOfPointsToRead = MaxX;

            // Example: 2 ion channels give 5 columns, or 20 bytes per record. A range of 2000
            // bytes holds 100 points, and any trailing partial record is dropped by the integer
            // division.
            long totalNumberOfPoints = ((AcqDataEndOffset - AcqDataStartOffset) / columnsCount) / 4;
            long pointer = 0;
            while (pointer < totalNumberOfPoints)
            {
                // Chunks are MaxX points long, and the last one is shortened. With 100 points and
                // MaxX 40, the chunks are 40, 40 and 20.
                long currentNumberOfPointsToRead = Math.Min(numberOfPointsToRead, totalNumberOfPoints - pointer);
                serializer.Size = currentNumberOfPointsToRead * columnsCount * 4;
                // The read offset advances by whole records, so each chunk starts on a record
                // boundary.
                serializer.ReadOffset = AcqDataStartOffset + pointer * columnsCount * 4;

                float[] data = ((DataFormatter)serializer.Deserialize(PanoramaData.Parent.Filename)).Floats;
                for (int i = 0; i < currentNumberOfPointsToRead; i++)
                {
                    ImageRow row = new ImageRow()
                    {
                        X = (int)data[i * columnsCount],
                        Y = (int)data[i * columnsCount + 1],
                        Z = (int)data[i * columnsCount + 2],
                        ChannelIndex = new List<ChannelIndex>()
                    };
                    // ChannelIndex.Index is the column position within the record, starting at 3,
                    // and not an index into ChannelsList.
                    for (int c = 3; c < columnsCount; c++)
                    {
                        ChannelIndex chIndex = new ChannelIndex()
                        {
                            Index = c,
                            Value = data[i * columnsCount + c]
                        };
                        row.ChannelIndex.Add(chIndex);
                    }

                    yield return row;
                }

                pointer += currentNumberOfPointsToRead;
            }
        }

        public string Validate(string columnName)
        {
            return string.Empty;
        }

        private void AddTICChannel()
        {
            Add(new ROIChannel(this, "TotalIonCurrent", string.Empty, -1, ChannelType.TotalIonCurrent));
        }

        /// <summary>
        /// IMax and IMin call these helpers only when their value actually changes.
        /// </summary>
        private void SetMaxGlobalIntensity(float intensity)
        {
            AllChannelsList.ForEach(x => { x.I_Max = intensity; });
        }

        private void SetMinGlobalIntensity(float intensity)
        {
            AllChannelsList.ForEach(x => { x.I_Min = intensity; });
        }

        public string Error => string.Empty;

        public string this[string columnName] => Validate(columnName);
    }
}
