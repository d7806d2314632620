/*
 * Holds an imaging dataset read from an acquisition file and exposes it to a UI: panoramas contain
 * ROIs, ROIs contain channels, and user-drawn rectangular regions sit beside them. ImageDAL is a
 * shared MEF part that wraps an injected ImageDataObject, keeps the selected panorama, ROI,
 * channel and region in step, and reports validation messages through IDataErrorInfo. A loader
 * must build the tree in order: CreateNewPanorama, then CreateNewROI, then CreateNewROIChannel,
 * because each call attaches to the most recently added parent. Each channel's pixel data lives in
 * a PageData that reads it lazily from the file named in ImageDataObject.Filename and caches it
 * until the ROI selection moves away.
 */
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Data.Serialization.Formatters;
using Pelmemex.Shared;
using Pelmemex.Shared.ComponentModel;
using Pelmemex.Shared.DataExtensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace Pelmemex.IMC.Data
{
    /// <summary>
    /// Shared creation policy gives one ImageDAL per container, so every importer sees the same
    /// selection state and the same dataset.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ImageDAL : NotifyPropertyChangedBase, IDataErrorInfo
    {
        #region Fields

        private ROIChannel channel;
        private string displayFilename = string.Empty;
        private PanoramaData panoramaDataRow;
        private ROI roiRow;
        private Region selectedRegion;
        /// <summary>
        /// MEF sets this after construction, and ImageDataObject is NonShared, so this instance
        /// gets its own dataset. Every member that touches the dataset depends on composition
        /// having already run.
        /// </summary>
        [Import]
        private ImageDataObject imcDataset;

        #endregion Fields

        #region Constructors

        public ImageDAL()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Flattens the whole tree, so it returns the channels of every ROI in every panorama,
        /// whatever is selected.
        /// </summary>
        public IEnumerable<ROIChannel> AllROIChannels => AllROIs.SelectMany(x => x.ChannelsList);

        /// <summary>
        /// Walks every panorama. ROIs, by contrast, covers only the selected panorama.
        /// </summary>
        public IEnumerable<ROI> AllROIs => Panoramas.SelectMany(x => x.ROIList);

        public IEnumerable<ROIChannel> Channels => SelectedROI.ChannelsList;

        public string DisplayFilename { get { return displayFilename; } set { SetProperty(ref displayFilename, value); } }

        /// <summary>
        /// Writes through to the dataset, which PageData reads when it opens the file, and also
        /// updates DisplayFilename so bindings see the change.
        /// </summary>
        public string Filename { get { return Schema.Filename; } set { Schema.Filename = value; DisplayFilename = value; } }

        public IEnumerable<PanoramaData> Panoramas => imcDataset.PanoramaList;

        public IEnumerable<Region> Regions => imcDataset.Regions;

        /// <summary>
        /// Returns an empty sequence rather than null while no panorama is selected, so Count and
        /// Any are safe here.
        /// </summary>
        public IEnumerable<ROI> ROIs => SelectedPanorama?.ROIList ?? Enumerable.Empty<ROI>();

        public ImageDataObject Schema => imcDataset;

        public ROIChannel SelectedChannel { get { return channel; } set { SetProperty(ref channel, value); } }

        public PanoramaData SelectedPanorama
        {
            get
            {
                return panoramaDataRow;
            }

            set
            {
                // Only when ForceSetProperty reports true are the ROI list and ROI selection
                // refreshed.
                if (ForceSetProperty(ref panoramaDataRow, value))
                {
                    // The ROIs property is computed from SelectedPanorama, so its change has to be
                    // announced by hand.
                    RaisePropertyChanged("ROIs");
                    // Picks the ROI automatically only when the panorama has exactly one. With
                    // zero or several, the selection is cleared and the user must choose.
                    SelectedROI = ROIs.Count() == 1 ? ROIs.FirstOrDefault() : null;
                }
            }
        }

        public Region SelectedRegion
        {
            get
            {
                return selectedRegion;
            }

            set
            {
                if (SetProperty(ref selectedRegion, value))
                {
                    // Clears the flag on every region before marking the new one, so at most one
                    // region has IsSelected set. A null value leaves none selected.
                    imcDataset.Regions.ToList().ForEach(x => x.IsSelected = false);
                    if (selectedRegion != null)
                    {
                        selectedRegion.IsSelected = true;
                    }
                }
            }
        }

        public ROI SelectedROI
        {
            get
            {
                return roiRow;
            }

            set
            {
                // This runs before SetProperty, so roiRow still holds the outgoing ROI here.
                if (roiRow != null)
                {
                    // Clears the cached pixel data of the old ROI's channels when it is replaced
                    // by null or by an ROI with a different ID. This keeps only one ROI's data in
                    // memory. An ROI object with the same ID keeps its cache.
                    if ((value == null) || (roiRow.ID != value.ID))
                        roiRow.ChannelsList.DoForEach(x => x.Page.ClearData());
                }
                if (SetProperty(ref roiRow, value))
                {
                    // Selecting an ROI also selects its first channel. With no ROI or no channels,
                    // SelectedChannel becomes null.
                    SelectedChannel = roiRow == null ? null : roiRow.ChannelsList.FirstOrDefault();
                }
            }
        }

        #endregion Properties

        #region Methods

        public void AcceptChanges()
        {
            imcDataset.AcceptChanges();
        }

        public Region AddRegion(IEnumerable<ROIChannel> channels, Rect rect)
        {
            return imcDataset.AddRegion(channels, rect);
        }

        public void Clear()
        {
            imcDataset.Clear();
            // Going through the Filename property also resets DisplayFilename. An empty name also
            // stops Validate from reporting errors.
            Filename = string.Empty;
        }

        public void CreateNewPanorama(int id, string description, long imageOffset)
        {
            imcDataset.CreateNewPanorama(id, description, imageOffset);
        }

        public void CreateNewROI(int id, string description, long acqDataStartOffset, long acqDataEndOffset, long afterAblationImageStartOffset, long beforeAblationImageStartOffset, int maxX, int maxY, double ablationDistanceBetweenShotsX, double ablationDistanceBetweenShotsY, DateTime acqStartTime)
        {
            imcDataset.CreateNewRoi(id, description, acqDataStartOffset, acqDataEndOffset, afterAblationImageStartOffset, beforeAblationImageStartOffset, maxX, maxY, ablationDistanceBetweenShotsX, ablationDistanceBetweenShotsY, acqStartTime);
        }

        public void CreateNewROIChannel(int channelOrder, string channelName, string channelLabel, Pelmemex.IMC.Contracts.Enums.ChannelType type = IMC.Contracts.Enums.ChannelType.Ion)
        {
            imcDataset.CreateNewRoiChannel(channelOrder, channelName, channelLabel, type);
        }

        /// <summary>
        /// Disposing the dataset leaves its page and panorama lists null, so this ImageDAL cannot
        /// be used to load again afterwards.
        /// </summary>
        public void Dispose()
        {
            imcDataset.Dispose();
        }

        public bool HasChanges()
        {
            return imcDataset.HasChanges();
        }

        #endregion Methods

        #region IDataErrorInfo

        public string Error => string.Empty;

        public string this[string columnName] => Validate(columnName);

        /// <summary>
        /// Returns an empty string for any property other than the two selections, and for both of
        /// them while no file name is set.
        /// </summary>
        private string Validate(string columnName)
        {
            var err = string.Empty;

            switch (columnName)
            {
                case nameof(SelectedPanorama):
                    if (SelectedPanorama == null && !string.IsNullOrWhiteSpace(Filename))
                    {
                        // The text tells an empty file apart from one where the user has simply
                        // not chosen yet.
                        err = Panoramas.Any() ? "<Select a panorama>" : "No panoramas were found";
                    }
                    break;

                case nameof(SelectedROI):
                    // With a file loaded and no ROI selected, the result depends on the other
                    // state. With no ROIs anywhere, it is "ROI data not acquired". With a selected
                    // panorama that has none, it is also "ROI data not acquired". With a selected
                    // panorama that has ROIs, it is "<Select an ROI>". With no panorama selected
                    // but ROIs elsewhere, it stays empty.
                    if (SelectedROI == null && !string.IsNullOrWhiteSpace(Filename))
                    {
                        if (!AllROIs.Any() || (SelectedPanorama != null && !ROIs.Any()))
                            err = "ROI data not acquired";
                        // Runs after the check above and overwrites its message whenever both
                        // conditions hold.
                        if (SelectedPanorama != null && ROIs.Any())
                            err = "<Select an ROI>";
                    }
                    break;
            }
            return err;
        }

        #endregion IDataErrorInfo
    }

    /// <summary>
    /// NonShared creation policy gives each importer its own dataset, together with its own pages
    /// and regions.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Serializable]
    public class ImageDataObject : NotifyPropertyChangedBase, IDisposable
    {
        #region Fields

        private string filename;
        /// <summary>
        /// Pages hold cached pixel arrays and are left out of binary serialization. Both
        /// constructors create a new empty list.
        /// </summary>
        [NonSerialized]
        private ObservableCollection<PageData> pagesList;
        private System.Windows.Media.Imaging.BitmapSource slideImage;

        #endregion Fields

        #region Constructors

        public ImageDataObject()
        {
            PanoramaList = new ObservableCollection<PanoramaData>();
            pagesList = new ObservableCollection<PageData>();
            Regions = new ObservableCollection<Region>();
        }

        /// <summary>
        /// Deserialization restores only the panorama list stored under "props". Pages and regions
        /// start empty, and Filename is not read here.
        /// </summary>
        public ImageDataObject(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            PanoramaList = (ObservableCollection<PanoramaData>)info.GetValue("props", typeof(ObservableCollection<PanoramaData>));
            pagesList = new ObservableCollection<PageData>();
            Regions = new ObservableCollection<Region>();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Covers every channel of every ROI across all panoramas.
        /// </summary>
        public IEnumerable<ROIChannel> ChannelsList => ROIList.SelectMany(x => x.ChannelsList);

        public string Filename { get { return filename; } set { SetProperty(ref filename, value); } }

        [XmlIgnore]
        public ObservableCollection<PageData> PagesList { get => pagesList; private set => pagesList = value; }

        public ObservableCollection<PanoramaData> PanoramaList { get; private set; }

        public ObservableCollection<Region> Regions { get; set; }

        public IEnumerable<ROI> ROIList => PanoramaList.SelectMany(x => x.ROIList);

        public System.Windows.Media.Imaging.BitmapSource SlideImage { get { return slideImage; } set { SetProperty(ref slideImage, value); } }

        #endregion Properties

        #region Methods

        public void Dispose()
        {
            // Each page is disposed, dropping its arrays and reader, before the list is emptied.
            // The page and panorama lists are then set to null, while Regions is only emptied.
            PagesList.DoForEach(x => x.Dispose());
            PagesList.Clear();
            PagesList = null;
            PanoramaList.Clear();
            PanoramaList = null;
            Regions.Clear();
            GC.SuppressFinalize(this);
        }

        internal void AcceptChanges()
        {
            // ToList snapshots each level before the calls are made. Panoramas are accepted first,
            // then ROIs, then channels.
            PanoramaList.ToList().ForEach(x => x.AcceptChanges());
            ROIList.ToList().ForEach(x => x.AcceptChanges());
            ChannelsList.ToList().ForEach(x => x.AcceptChanges());
        }

        internal Region AddRegion(IEnumerable<ROIChannel> channels, Rect rect)
        {
            // The new ID is one more than the current highest, so IDs do not repeat among the
            // regions present.
            var newRegion = new Region(GetNewRegionID(), channels, rect);
            Regions.Add(newRegion);
            // The collection already raises its own change events. This extra event tells bindings
            // on the Regions property itself.
            RaisePropertyChanged("Regions");
            return newRegion;
        }

        internal void Clear()
        {
            PanoramaList.Clear();
            PagesList.Clear();
            Regions.Clear();
        }

        internal void CreateNewPanorama(int id, string description, long imageOffset)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                // The default name counts existing panoramas. With two already present, the new
                // one is named "Panorama 3".
                description = string.Format("Panorama {0}", PanoramaList.Count() + 1);
            }
            var row = new PanoramaData(this, id, description, imageOffset);
            PanoramaList.Add(row);
        }

        internal void CreateNewRoi(int id, string description, long acqDataStartOffset, long acqDataEndOffset, long afterAblationImageStartOffset, long beforeAblationImageStartOffset, int maxX, int maxY, double ablationDistanceBetweenShotsX, double ablationDistanceBetweenShotsY, DateTime acqStartTime)
        {
            // ROIs always attach to the last panorama added. When no panorama exists, the call
            // does nothing.
            var panoramaData = PanoramaList.LastOrDefault();
            if (panoramaData == null)
                return;
            var roiData = new ROI(id, panoramaData);
            if (string.IsNullOrWhiteSpace(description))
            {
                // The number counts ROIs across all panoramas, not only this one. With three ROIs
                // in earlier panoramas, the first ROI here becomes "ROI 4".
                roiData.Description = string.Format("ROI {0}", ROIList.Count() + 1);
            }
            else
            {
                roiData.Description = description;
            }
            roiData.AcqDataStartOffset = acqDataStartOffset;
            roiData.AcqDataEndOffset = acqDataEndOffset;
            roiData.AfterAblationImageOffset = afterAblationImageStartOffset;
            roiData.BeforeAblationImageOffset = beforeAblationImageStartOffset;
            roiData.MaxX = maxX;
            roiData.MaxY = maxY;
            // The step sizes are narrowed from double to float.
            roiData.StepX = (float)ablationDistanceBetweenShotsX;
            roiData.StepY = (float)ablationDistanceBetweenShotsY;
            roiData.AcqStartTime = acqStartTime;

            panoramaData.Add(roiData);
        }

        internal void CreateNewRoiChannel(int channelOrder, string channelName, string channelLabel, Pelmemex.IMC.Contracts.Enums.ChannelType type)
        {
            // ROIList flattens all panoramas, so this is the last ROI of the last panorama that
            // has any ROIs. If the newest panorama has none yet, the channel goes to an ROI in an
            // earlier panorama. With no ROIs at all, nothing happens.
            var roiData = ROIList.LastOrDefault();
            if (roiData == null)
                return;
            var channel = new ROIChannel(roiData, channelName, channelLabel, channelOrder, type);
            // The page is registered here so that Dispose can release its data later.
            PagesList.Add(channel.Page);
            roiData.Add(channel);
        }

        internal bool HasChanges()
        {
            // Checks panoramas, then ROIs, then channels, and stops at the first level that
            // reports a change.
            return PanoramaList.Any(x => x.HasChanges()) ||
                   ROIList.Any(x => x.HasChanges()) ||
                   ChannelsList.Any(x => x.HasChanges());
        }

        private int GetNewRegionID()
        {
            // With an empty list the first region gets ID 1. With IDs 2 and 5 present, the next
            // one gets 6.
            if (!Regions.Any())
            {
                return 1;
            }
            else
            {
                return Regions.Max(x => x.RegionID) + 1;
            }
        }

        #endregion Methods
    }

    [Serializable]
    public class PageData : System.Runtime.Serialization.ISerializable
    {
        #region Fields

        [NonSerialized]
        private float[][] rawArray;

        /// <summary>
        /// Guards the lazy load in RawData, so concurrent first reads trigger only one load.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// Keeps the read position within the acquisition file between chunk reads. Dispose sets it
        /// to null.
        /// </summary>
        private BaseSerializer<PageDataFormatter> mcdAcqDataReader;

        #endregion Fields

        #region Constructors

        public PageData(ROIChannel channel)
        {
            Channel = channel;
            mcdAcqDataReader = new BaseSerializer<PageDataFormatter>();
        }

        #endregion Constructors

        #region Properties

        public float[,,] BGR { get; set; }

        public ROIChannel Channel { get; private set; }

        public bool EndOfReading
        {
            get
            {
                bool result = true;
                // Reading counts as finished once Position reaches AcqDataEndOffset. With either
                // offset at 0 or below, there is nothing to read and this reports true.
                if (Channel.ROI.AcqDataStartOffset > 0 && Channel.ROI.AcqDataEndOffset > 0)
                {
                    result = Channel.ROI.AcqDataEndOffset <= mcdAcqDataReader.Position;
                }
                return result;
            }
        }

        public float[][] RawData
        {
            get
            {
                // rawArray is assigned at the start of each read method, so the null check only
                // passes again after ClearRawData or ClearData.
                lock (locker)
                {
                    if (rawArray == null)
                    {
                        // Only TotalIonCurrent and Ion channels are loaded. For any other type
                        // rawArray stays null and RawData returns null.
                        switch (Channel.Type)
                        {
                            case IMC.Contracts.Enums.ChannelType.TotalIonCurrent:
                                ReadTotalIonCurrent();
                                break;

                            case IMC.Contracts.Enums.ChannelType.Ion:
                                ReadRawData();
                                break;
                        }
                    }
                }

                return rawArray;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Adds no values to info, so this class contributes nothing when serialized through
        /// ISerializable.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
        }

        public void ClearBGRData()
        {
            BGR = null;
        }

        public void ClearData()
        {
            ClearBGRData();
            ClearRawData();
        }

        public void ClearRawData()
        {
            rawArray = null;
        }

        public void Dispose()
        {
            ClearData();
            mcdAcqDataReader = null;
        }

        /// <summary>
        /// Returns 0 for coordinates outside the array. The width is the length of row 0 and the
        /// height is the number of rows. Each use of RawData takes the lock.
        /// </summary>
        public float GetRawData(int x, int y)
        {
            if (x < 0 || x >= RawData[0].GetLength(0) ||
                y < 0 || y >= RawData.GetLength(0))
                return 0;
            else
                return RawData[y][x];
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Asks for 10 * MaxX records of ChannelsList.Count() + 3 floats each. With MaxX 100 and 5
        /// channels, that is 10 * 100 * 8 * 4 = 32000 bytes. The amount is capped at the bytes left
        /// before AcqDataEndOffset, never below 0.
        /// </summary>
        private long GetSizeToRead()
        {
            long size = 10 * Channel.ROI.MaxX * (Channel.ROI.ChannelsList.Count() + 3) * sizeof(float);

            var remainingSizeInBytes = Channel.ROI.AcqDataEndOffset - mcdAcqDataReader.Position;
            // A position already past the end yields a size of 0 instead of a negative one.
            if (remainingSizeInBytes < 0) remainingSizeInBytes = 0;

            return Math.Min(size, remainingSizeInBytes);
        }

        /// <summary>
        /// Reads one chunk at the reader's current position and scatters it into rawArray. Column 0
        /// of each record is x, column 1 is y, and the column at index order is this channel's
        /// value.
        /// </summary>
        private void Read(string filename, int width, int height, int order, int columnsCount)
        {
            mcdAcqDataReader.Size = GetSizeToRead();
            var raw = (DataFormatter)mcdAcqDataReader.Deserialize(filename);
            if (raw.Floats == null)
                return;

            var floats = raw.Floats;

            int rowsCount = floats.Length / columnsCount / sizeof(float);

            for (int i = 0; i < rowsCount; i++)
            {
                int x = (int)floats[i * columnsCount];
                int y = (int)floats[i * columnsCount + 1];
                // Records whose coordinates fall outside the ROI's MaxX by MaxY grid are skipped.
                if ((x >= 0) && (y >= 0) && (x < width) && (y < height))
                {
                    var value = floats[i * columnsCount + order];
                    // MaxValue only ever grows, rounded up to a whole number. A value of 12.3
                    // above the current maximum sets it to 13.
                    if (value > Channel.MaxValue)
                        Channel.MaxValue = (float)Math.Ceiling(value);
                    rawArray[y][x] = value;
                }
            }

            // Advances the start of the next read to where this one ended, so the loop in
            // ReadRawData moves forward through the file.
            mcdAcqDataReader.ReadOffset = mcdAcqDataReader.Position;
        }

        private void ReadRawData()
        {
            var sw = Stopwatch.StartNew();

            // The file name comes from the dataset at the root of the tree, through the ROI and
            // its panorama.
            var filename = Channel.ROI.PanoramaData.Parent.Filename;
            // Each record holds one float per channel of the ROI plus three more. This must match
            // the count used in GetSizeToRead.
            var columnsCount = Channel.ROI.ChannelsList.Count() + 3;
            int width = Channel.ROI.MaxX;
            int height = Channel.ROI.MaxY;
            int columnOrder = Channel.ChannelOrder;

            // The array is allocated with height rows of width floats, matching the [y][x]
            // indexing in Read.
            rawArray = JaggedArrays.CreateJaggedArray<float[][]>(height, width);

            // Both offsets start at the ROI's data start, so the first chunk begins there.
            mcdAcqDataReader.Position = Channel.ROI.AcqDataStartOffset;
            mcdAcqDataReader.ReadOffset = Channel.ROI.AcqDataStartOffset;

            // Repeats chunk reads until EndOfReading reports that Position has reached
            // AcqDataEndOffset.
            while (!EndOfReading)
            {
                Read(filename, width, height, columnOrder, columnsCount);
            }
            sw.Stop();
            sw.Reset();
        }

        /// <summary>
        /// Fills rawArray with a per-pixel total built from the ROI's merged channels, instead of
        /// reading one column.
        /// </summary>
        private void ReadTotalIonCurrent()
        {
            var maxX = Channel.ROI.MaxX;
            var maxY = Channel.ROI.MaxY;

            rawArray = JaggedArrays.CreateJaggedArray<float[][]>(maxY, maxX);
            // Only channels flagged IsMerged count toward the total. This query is evaluated again
            // for each row during the Join.
            var channels = Channel.ROI.ChannelsList.Where(x => x.IsMerged);
            var raw = Channel.ROI.ReadEnumerableData()
                                    .Select(r => new ImageRow()
                                    {
                                        ChannelIndex = r.ChannelIndex.Join(channels, x => x.Index, y => y.ChannelOrder, (x, y) => x).ToList(),
                                        X = r.X,
                                        Y = r.Y,
                                        Z = r.Z,
                                    })
                                    .Select(x => new
                                    {
                                        X = x.X,
                                        Y = x.Y,
                                        Total = x.GetTotalIonCurrent(),
                                    });
            foreach (var i in raw)
            {
                var value = i.Total;
                // Same bounds rule and MaxValue rounding as in Read: out-of-grid pixels are
                // ignored.
                if ((i.X >= 0) && (i.Y >= 0) && (i.X < maxX) && (i.Y < maxY))
                {
                    if (value > Channel.MaxValue)
                        Channel.MaxValue = (float)Math.Ceiling(value);
                    rawArray[i.Y][i.X] = value;
                }
            }
        }
        #endregion Private Methods
    }

    [Serializable]
    public class PanoramaData : NotifyPropertyChangedBase, System.Runtime.Serialization.ISerializable
    {
        #region Fields

        private ImageSource panoramaImage;
        private long panoramaImageOffset;
        private bool? isSelected = false;

        #endregion Fields

        #region Constructors

        public PanoramaData(ImageDataObject imageDataObject, int id, string description, long imageOffset)
        {
            ID = id;
            ROIList = new List<ROI>();
            Description = description;
            Parent = imageDataObject;
            PanoramaImageOffset = imageOffset;
        }

        #endregion Constructors

        #region Properties

        public string Description { get; private set; }

        public int ID { get; private set; }

        public bool? IsSelected
        {
            get { return isSelected; }
            set
            {
                // Setting true or false copies the value to every ROI in the panorama. Setting
                // null changes only the panorama's own flag.
                if (SetProperty(ref isSelected, value) && isSelected.HasValue)
                {
                    ROIList.ForEach((r) => r.IsSelected = isSelected);
                }
            }
        }

        public ImageSource PanoramaImage { get { return panoramaImage; } set { SetProperty(ref panoramaImage, value); } }

        public long PanoramaImageOffset { get { return panoramaImageOffset; } set { SetProperty(ref panoramaImageOffset, value); } }

        public ImageDataObject Parent { get; private set; }

        public List<ROI> ROIList { get; private set; }

        #endregion Properties

        #region Methods

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
        }

        public void Add(ROI row)
        {
            ROIList.Add(row);
        }

        #endregion Methods
    }

    [Serializable]
    public class Region : NotifyPropertyChangedBase, System.Runtime.Serialization.ISerializable
    {
        #region Fields

        private bool isSelected;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Builds one ROIStats per given channel, each linked back to this region. The channel
        /// sequence is read once, here.
        /// </summary>
        public Region(int rID, IEnumerable<ROIChannel> channels, Rect rect)
            : base()
        {
            RegionRect = rect;
            RegionID = rID;
            ROIStatsList = channels.Select(x => new ROIStats(this, x)).ToList();
        }

        #endregion Constructors

        #region Properties

        public string Description { get; set; }

        public bool IsSelected { get { return isSelected; } set { SetProperty(ref isSelected, value); } }

        /// <summary>
        /// Builds a new list on each access, so changes to it are not kept.
        /// </summary>
        public List<System.Windows.Point> Points => GetPoints();

        public int RegionID { get; private set; }

        public Rect RegionRect { get; private set; }

        public List<ROIStats> ROIStatsList { get; private set; }

        #endregion Properties

        #region Methods

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
        }

        public override string ToString()
        {
            // Lists one channel ID per line. Region 3 over channels A and B gives "Region ID:
            // 3\nA\nB".
            var channelIDs = ROIStatsList.Select(x => x.Channel.ChannelID).Aggregate((a, b) => $"{a}\n{b}");
            return $"Region ID: {RegionID}\n{channelIDs}";
        }

        private List<System.Windows.Point> GetPoints()
        {
            // The corners go top-left, top-right, bottom-right, bottom-left, which is clockwise on
            // screen where y grows downward.
            return new List<System.Windows.Point> { RegionRect.TopLeft, RegionRect.TopRight, RegionRect.BottomRight, RegionRect.BottomLeft };
        }
        #endregion Methods

    }
}
