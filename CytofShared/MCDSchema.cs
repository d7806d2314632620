/*
 * Models the internal record set of an .mcd file as a serializable DataSet of thirteen tables, six
 * of them joined in a chain: slide to panoramas, panorama to regions, region to both points and
 * acquisitions, and acquisition to channels. Each table is a RecordTable of its own row type. The
 * row properties read and write columns by name, and the parent and child accessors follow the
 * relations by name. Each of the six linked tables re-raises DataTable's row events as typed
 * events carrying the row and action, so listeners get rows without casting. The instrument,
 * calibration and presentation tables stand apart from the chain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace CytofShared
{
    /// <summary>
    /// The internal record set of an .mcd file: the slide, its panoramas, their regions with their
    /// points and acquisitions, and each acquisition's channels.
    /// </summary>
    [Serializable]
    public class MCDSchema : DataSet
    {
        /// <summary>
        /// InitClass sets this as the set's Namespace, so XML the set writes is qualified by it; it
        /// is a different string from the public mirror's namespace.
        /// </summary>
        public const string XmlNamespace = "http://tempuri.org/MCDSchema.xsd";

        public MCDSchema()
        {
            this.InitClass();
        }

        /// <summary>
        /// Passing false to the base skips building a schema from the stream. InitClass then
        /// creates the typed tables before GetSerializationData, so the stored rows have those
        /// tables to load into.
        /// </summary>
        protected MCDSchema(SerializationInfo info, StreamingContext context) : base(info, context, false)
        {
            this.InitClass();
            this.GetSerializationData(info, context);
        }

        public AcquisitionDataTable Acquisition { get; private set; }

        public AcquisitionChannelDataTable AcquisitionChannel { get; private set; }

        public AcquisitionROIDataTable AcquisitionROI { get; private set; }

        public CalibrationStateDataTable CalibrationState { get; private set; }

        public InstrumentStateDataTable InstrumentState { get; private set; }

        public PanoramaDataTable Panorama { get; private set; }

        public PresentationDataTable Presentation { get; private set; }

        public PresentationChannelDataTable PresentationChannel { get; private set; }

        public PresentationLineDataTable PresentationLine { get; private set; }

        public PresentationROIDataTable PresentationROI { get; private set; }

        public PresentationROIPointDataTable PresentationROIPoint { get; private set; }

        public ROIPointDataTable ROIPoint { get; private set; }

        public SlideDataTable Slide { get; private set; }

        /// <summary>
        /// Shared by both constructors, so a new set and a deserialized one get the same tables,
        /// columns and relations.
        /// </summary>
        private void InitClass()
        {
            this.DataSetName = "MCDSchema";
            this.Namespace = XmlNamespace;
            this.Slide = new SlideDataTable();
            this.Panorama = new PanoramaDataTable();
            this.AcquisitionROI = new AcquisitionROIDataTable();
            this.ROIPoint = new ROIPointDataTable();
            this.Acquisition = new AcquisitionDataTable();
            this.AcquisitionChannel = new AcquisitionChannelDataTable();
            this.CalibrationState = new CalibrationStateDataTable();
            this.InstrumentState = new InstrumentStateDataTable();
            this.Presentation = new PresentationDataTable();
            this.PresentationChannel = new PresentationChannelDataTable();
            this.PresentationLine = new PresentationLineDataTable();
            this.PresentationROI = new PresentationROIDataTable();
            this.PresentationROIPoint = new PresentationROIPointDataTable();
            // The order of this array fixes the tables' order in Tables. All of them must be in
            // the set before the relations below, which can only join tables of one set.
            this.Tables.AddRange(new DataTable[] { this.Slide, this.Panorama, this.AcquisitionROI, this.ROIPoint, this.Acquisition, this.AcquisitionChannel, this.CalibrationState, this.InstrumentState, this.Presentation, this.PresentationChannel, this.PresentationLine, this.PresentationROI, this.PresentationROIPoint });

            // The rows' SlideRow, AcquisitionROIRow, AcquisitionRow and AcquisitionChannels
            // accessors look these relation names up again, so the names here and there must
            // match. A panorama with SlideID 3, for example, is a child of the slide with ID 3.
            // Points and acquisitions both key on the region's ID under the column name
            // AcquisitionROIID.
            this.Relate("Slide_Panorama", this.Slide.Columns["ID"], this.Panorama.Columns["SlideID"]);
            this.Relate("Panorama_AcquisitionROI", this.Panorama.Columns["ID"], this.AcquisitionROI.Columns["PanoramaID"]);
            this.Relate("AcquisitionROI_ROIPoint", this.AcquisitionROI.Columns["ID"], this.ROIPoint.Columns["AcquisitionROIID"]);
            this.Relate("AcquisitionROI_Acquisition", this.AcquisitionROI.Columns["ID"], this.Acquisition.Columns["AcquisitionROIID"]);
            this.Relate("Acquisition_AcquisitionChannel", this.Acquisition.Columns["ID"], this.AcquisitionChannel.Columns["AcquisitionID"]);
        }

        #region Slide

        public class SlideDataTable : RecordTable<SlideRow>
        {
            public SlideDataTable() : base("Slide")
            {
                this.AddKey();
                // UID, Filename and both image offsets have no default, so a new slide holds null
                // in them until set; the Is…Null methods below test for that before a typed read.
                this.AddColumn("UID", typeof(Guid));
                this.AddColumn("Filename", typeof(string));
                this.AddColumn("Description", typeof(string));
                this.AddColumn("WidthUm", typeof(double), 0.0);
                this.AddColumn("HeightUm", typeof(double), 0.0);
                this.AddColumn("ImageFile", typeof(string));
                this.AddColumn("ImageStartOffset", typeof(long));
                this.AddColumn("ImageEndOffset", typeof(long));
            }

            /// <summary>
            /// Raised after DataTable's own RowChanged handlers, with the row already cast to
            /// SlideRow.
            /// </summary>
            public event EventHandler<SlideRowChangeEvent> SlideRowChanged;

            public SlideRow NewSlideRow()
            {
                return this.NewTypedRow();
            }

            /// <summary>
            /// Adding raises RowChanged with the Add action, and with it SlideRowChanged.
            /// </summary>
            public void AddSlideRow(SlideRow row)
            {
                this.Rows.Add(row);
            }

            /// <summary>
            /// Calls the base first so the standard RowChanged event fires before the typed one;
            /// the cast takes every row of this table to be a SlideRow.
            /// </summary>
            protected override void OnRowChanged(DataRowChangeEventArgs e)
            {
                base.OnRowChanged(e);
                // The null-conditional call does nothing when no handler is subscribed.
                this.SlideRowChanged?.Invoke(this, new SlideRowChangeEvent((SlideRow)e.Row, e.Action));
            }
        }

        public class SlideRow : RecordRow
        {
            /// <summary>
            /// Rows are built by the table through DataRowBuilder, so outside code gets a SlideRow
            /// from NewSlideRow rather than this internal constructor.
            /// </summary>
            internal SlideRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Description { get => this.Get<string>("Description"); set => this.Set("Description", value); }

            public string Filename { get => this.Get<string>("Filename"); set => this.Set("Filename", value); }

            public double HeightUm { get => this.Get<double>("HeightUm"); set => this.Set("HeightUm", value); }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }

            public long ImageEndOffset { get => this.Get<long>("ImageEndOffset"); set => this.Set("ImageEndOffset", value); }

            public string ImageFile { get => this.Get<string>("ImageFile"); set => this.Set("ImageFile", value); }

            public long ImageStartOffset { get => this.Get<long>("ImageStartOffset"); set => this.Set("ImageStartOffset", value); }

            public Guid UID { get => this.Get<Guid>("UID"); set => this.Set("UID", value); }

            public double WidthUm { get => this.Get<double>("WidthUm"); set => this.Set("WidthUm", value); }

            public bool IsFilenameNull() => this.IsNull("Filename");

            public bool IsImageEndOffsetNull() => this.IsNull("ImageEndOffset");

            public bool IsImageStartOffsetNull() => this.IsNull("ImageStartOffset");

            public bool IsUIDNull() => this.IsNull("UID");
        }

        /// <summary>
        /// Pairs the typed row with the DataRowAction, such as Add or Change, that the table
        /// reported.
        /// </summary>
        public class SlideRowChangeEvent : RowChangeEvent<SlideRow>
        {
            public SlideRowChangeEvent(SlideRow row, DataRowAction action) : base(row, action)
            {
            }
        }

        #endregion Slide

        #region Panorama

        public class PanoramaDataTable : RecordTable<PanoramaRow>
        {
            public PanoramaDataTable() : base("Panorama")
            {
                this.AddKey();
                this.AddColumn("SlideID", typeof(int));
                this.AddColumn("Description", typeof(string));
                // Makes eight columns, two per corner, from the pattern: SlideX1PosUm and
                // SlideY1PosUm for the first corner, through SlideY4PosUm. The PanoramaRow
                // properties below read these columns by string, so their names must match
                // exactly.
                foreach (var corner in new[] { "X1", "Y1", "X2", "Y2", "X3", "Y3", "X4", "Y4" })
                {
                    this.AddColumn($"Slide{corner}PosUm", typeof(double), 0.0);
                }

                // Pixel sizes, scale and image offsets all default to zero, so unlike the slide's
                // offsets they are never null on a new row.
                this.AddColumn("PixelWidth", typeof(int), 0);
                this.AddColumn("PixelHeight", typeof(int), 0);
                this.AddColumn("PixelScaleCoef", typeof(double), 0.0);
                this.AddColumn("ImageStartOffset", typeof(long), 0L);
                this.AddColumn("ImageEndOffset", typeof(long), 0L);
            }

            public event EventHandler<PanoramaRowChangeEvent> PanoramaRowChanged;

            public PanoramaRow NewPanoramaRow()
            {
                return this.NewTypedRow();
            }

            protected override void OnRowChanged(DataRowChangeEventArgs e)
            {
                base.OnRowChanged(e);
                this.PanoramaRowChanged?.Invoke(this, new PanoramaRowChangeEvent((PanoramaRow)e.Row, e.Action));
            }
        }

        public class PanoramaRow : RecordRow
        {
            internal PanoramaRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Description { get => this.Get<string>("Description"); set => this.Set("Description", value); }

            /// <summary>
            /// Height in µm on the slide; derived by ExtendedPanorama, not stored.
            /// </summary>
            public double HeightUm { get; set; }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }

            public long ImageEndOffset { get => this.Get<long>("ImageEndOffset"); set => this.Set("ImageEndOffset", value); }

            public long ImageStartOffset { get => this.Get<long>("ImageStartOffset"); set => this.Set("ImageStartOffset", value); }

            /// <summary>
            /// IsSelected, like Status and the two derived sizes, has no column behind it. It lives
            /// only on this row object, fires no row event when set, and is not part of the set's
            /// XML or serialized data.
            /// </summary>
            public bool IsSelected { get; set; }

            public int PixelHeight { get => this.Get<int>("PixelHeight"); set => this.Set("PixelHeight", value); }

            public double PixelScaleCoef { get => this.Get<double>("PixelScaleCoef"); set => this.Set("PixelScaleCoef", value); }

            public int PixelWidth { get => this.Get<int>("PixelWidth"); set => this.Set("PixelWidth", value); }

            public int SlideID { get => this.Get<int>("SlideID"); set => this.Set("SlideID", value); }

            /// <summary>
            /// Reading follows Slide_Panorama from SlideID to the slide with that ID. Setting
            /// through the same relation copies the given slide's ID into SlideID, so the two stay
            /// consistent.
            /// </summary>
            public SlideRow SlideRow
            {
                get => (SlideRow)this.GetParentRow("Slide_Panorama");
                set => this.SetParentRow(value, this.Table.ParentRelations["Slide_Panorama"]);
            }

            public double SlideX1PosUm { get => this.Get<double>("SlideX1PosUm"); set => this.Set("SlideX1PosUm", value); }

            public double SlideX2PosUm { get => this.Get<double>("SlideX2PosUm"); set => this.Set("SlideX2PosUm", value); }

            public double SlideX3PosUm { get => this.Get<double>("SlideX3PosUm"); set => this.Set("SlideX3PosUm", value); }

            public double SlideX4PosUm { get => this.Get<double>("SlideX4PosUm"); set => this.Set("SlideX4PosUm", value); }

            public double SlideY1PosUm { get => this.Get<double>("SlideY1PosUm"); set => this.Set("SlideY1PosUm", value); }

            public double SlideY2PosUm { get => this.Get<double>("SlideY2PosUm"); set => this.Set("SlideY2PosUm", value); }

            public double SlideY3PosUm { get => this.Get<double>("SlideY3PosUm"); set => this.Set("SlideY3PosUm", value); }

            public double SlideY4PosUm { get => this.Get<double>("SlideY4PosUm"); set => this.Set("SlideY4PosUm", value); }

            /// <summary>
            /// Starts at the enum's default value on each new or loaded row, since no column holds
            /// it.
            /// </summary>
            public PanoramaStatus Status { get; set; }

            /// <summary>
            /// Width in µm on the slide; derived by ExtendedPanorama, not stored.
            /// </summary>
            public double WidthUm { get; set; }

            public void CopyFrom(PanoramaRow source)
            {
                this.CopyValues(source);
            }
        }

        public class PanoramaRowChangeEvent : RowChangeEvent<PanoramaRow>
        {
            public PanoramaRowChangeEvent(PanoramaRow row, DataRowAction action) : base(row, action)
            {
            }
        }

        #endregion Panorama

        #region AcquisitionROI

        public class AcquisitionROIDataTable : RecordTable<AcquisitionROIRow>
        {
            public AcquisitionROIDataTable() : base("AcquisitionROI")
            {
                this.AddKey();
                this.AddColumn("PanoramaID", typeof(int));
                this.AddColumn("Description", typeof(string));
                // ROIType defaults to 0; PanoramaID has no default and ties the region to its
                // panorama through Panorama_AcquisitionROI.
                this.AddColumn("ROIType", typeof(int), 0);
            }

            public event EventHandler<AcquisitionROIRowChangeEvent> AcquisitionROIRowChanged;

            /// <summary>
            /// Unlike the slide and panorama tables, the region, point, acquisition and channel
            /// tables also raise a typed event while a row is being deleted.
            /// </summary>
            public event EventHandler<AcquisitionROIRowChangeEvent> AcquisitionROIRowDeleting;

            public AcquisitionROIRow NewAcquisitionROIRow()
            {
                return this.NewTypedRow();
            }

            protected override void OnRowChanged(DataRowChangeEventArgs e)
            {
                base.OnRowChanged(e);
                this.AcquisitionROIRowChanged?.Invoke(this, new AcquisitionROIRowChangeEvent((AcquisitionROIRow)e.Row, e.Action));
            }

            /// <summary>
            /// RowDeleting fires before the row is marked deleted, so handlers can still read its
            /// values and its parent; the typed event follows the base handlers.
            /// </summary>
            protected override void OnRowDeleting(DataRowChangeEventArgs e)
            {
                base.OnRowDeleting(e);
                this.AcquisitionROIRowDeleting?.Invoke(this, new AcquisitionROIRowChangeEvent((AcquisitionROIRow)e.Row, e.Action));
            }
        }

        public class AcquisitionROIRow : RecordRow
        {
            internal AcquisitionROIRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Description { get => this.Get<string>("Description"); set => this.Set("Description", value); }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }

            public int PanoramaID { get => this.Get<int>("PanoramaID"); set => this.Set("PanoramaID", value); }

            public int ROIType { get => this.Get<int>("ROIType"); set => this.Set("ROIType", value); }
        }

        public class AcquisitionROIRowChangeEvent : RowChangeEvent<AcquisitionROIRow>
        {
            public AcquisitionROIRowChangeEvent(AcquisitionROIRow row, DataRowAction action) : base(row, action)
            {
            }
        }

        #endregion AcquisitionROI

        #region ROIPoint

        public class ROIPointDataTable : RecordTable<ROIPointRow>
        {
            public ROIPointDataTable() : base("ROIPoint")
            {
                this.AddKey();
                // Each point stores its position twice, in panorama pixels and in slide
                // micrometres. The two pairs are separate columns and nothing here converts one
                // into the other, so changing one pair leaves the other as it was.
                this.AddColumn("AcquisitionROIID", typeof(int));
                // OrderNumber defaults to 0, so points added without setting it all hold the same
                // value.
                this.AddColumn("OrderNumber", typeof(int), 0);
                this.AddColumn("PanoramaPixelXPos", typeof(int), 0);
                this.AddColumn("PanoramaPixelYPos", typeof(int), 0);
                this.AddColumn("SlideXPosUm", typeof(double), 0.0);
                this.AddColumn("SlideYPosUm", typeof(double), 0.0);
            }

            public event EventHandler<ROIPointRowChangeEvent> ROIPointRowChanged;

            public event EventHandler<ROIPointRowChangeEvent> ROIPointRowDeleting;

            public ROIPointRow NewROIPointRow()
            {
                return this.NewTypedRow();
            }

            protected override void OnRowChanged(DataRowChangeEventArgs e)
            {
                base.OnRowChanged(e);
                this.ROIPointRowChanged?.Invoke(this, new ROIPointRowChangeEvent((ROIPointRow)e.Row, e.Action));
            }

            protected override void OnRowDeleting(DataRowChangeEventArgs e)
            {
                base.OnRowDeleting(e);
                this.ROIPointRowDeleting?.Invoke(this, new ROIPointRowChangeEvent((ROIPointRow)e.Row, e.Action));
            }
        }

        public class ROIPointRow : RecordRow
        {
            internal ROIPointRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int AcquisitionROIID { get => this.Get<int>("AcquisitionROIID"); set => this.Set("AcquisitionROIID", value); }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }

            public int OrderNumber { get => this.Get<int>("OrderNumber"); set => this.Set("OrderNumber", value); }

            public int PanoramaPixelXPos { get => this.Get<int>("PanoramaPixelXPos"); set => this.Set("PanoramaPixelXPos", value); }

            public int PanoramaPixelYPos { get => this.Get<int>("PanoramaPixelYPos"); set => this.Set("PanoramaPixelYPos", value); }

            public double SlideXPosUm { get => this.Get<double>("SlideXPosUm"); set => this.Set("SlideXPosUm", value); }

            public double SlideYPosUm { get => this.Get<double>("SlideYPosUm"); set => this.Set("SlideYPosUm", value); }
        }

        public class ROIPointRowChangeEvent : RowChangeEvent<ROIPointRow>
        {
            public ROIPointRowChangeEvent(ROIPointRow row, DataRowAction action) : base(row, action)
            {
            }
        }

        #endregion ROIPoint

        #region Acquisition

        public class AcquisitionDataTable : RecordTable<AcquisitionRow>
        {
            public AcquisitionDataTable() : base("Acquisition")
            {
                this.AddKey();
                this.AddColumn("AcquisitionROIID", typeof(int));
                this.AddColumn("OrderNumber", typeof(int), 0);
                // Kept in one helper so this table and MCDPublic's acquisition table get identical
                // names, types and defaults; a column added there appears in both.
                AddValueColumns(this);
            }

            public event EventHandler<AcquisitionRowChangeEvent> AcquisitionRowChanged;

            public event EventHandler<AcquisitionRowChangeEvent> AcquisitionRowDeleting;

            public AcquisitionRow NewAcquisitionRow()
            {
                return this.NewTypedRow();
            }

            /// <summary>
            /// The columns an acquisition's public mirror copies as well.
            /// </summary>
            internal static void AddValueColumns(DataTable table)
            {
                table.AddColumn("Description", typeof(string));
                // The two timestamps, Description and Template have no default and are null until
                // set; IsTemplateNull tests the last of these.
                table.AddColumn("StartTimeStamp", typeof(DateTime));
                table.AddColumn("EndTimeStamp", typeof(DateTime));
                // The offsets start at 0, so a new acquisition's Status is Pending. It turns Done
                // only once DataEndOffset exceeds DataStartOffset, for example 1000 to 5000; equal
                // offsets such as 0 and 0 stay Pending.
                table.AddColumn("DataStartOffset", typeof(long), 0L);
                table.AddColumn("DataEndOffset", typeof(long), 0L);
                table.AddColumn("AfterAblationImageStartOffset", typeof(long), 0L);
                table.AddColumn("BeforeAblationImageStartOffset", typeof(long), 0L);
                // Plume, size and shot-spacing columns also default to zero rather than null.
                table.AddColumn("PlumeStart", typeof(int), 0);
                table.AddColumn("PlumeEnd", typeof(int), 0);
                table.AddColumn("MaxX", typeof(int), 0);
                table.AddColumn("MaxY", typeof(int), 0);
                table.AddColumn("AblationDistanceBetweenShotsX", typeof(double), 0.0);
                table.AddColumn("AblationDistanceBetweenShotsY", typeof(double), 0.0);
                table.AddColumn("Template", typeof(string));
            }

            protected override void OnRowChanged(DataRowChangeEventArgs e)
            {
                base.OnRowChanged(e);
                this.AcquisitionRowChanged?.Invoke(this, new AcquisitionRowChangeEvent((AcquisitionRow)e.Row, e.Action));
            }

            protected override void OnRowDeleting(DataRowChangeEventArgs e)
            {
                base.OnRowDeleting(e);
                this.AcquisitionRowDeleting?.Invoke(this, new AcquisitionRowChangeEvent((AcquisitionRow)e.Row, e.Action));
            }
        }

        public class AcquisitionRow : RecordRow
        {
            internal AcquisitionRow(DataRowBuilder builder) : base(builder)
            {
            }

            public double AblationDistanceBetweenShotsX { get => this.Get<double>("AblationDistanceBetweenShotsX"); set => this.Set("AblationDistanceBetweenShotsX", value); }

            public double AblationDistanceBetweenShotsY { get => this.Get<double>("AblationDistanceBetweenShotsY"); set => this.Set("AblationDistanceBetweenShotsY", value); }

            /// <summary>
            /// GetChildRows runs when the property is read and Cast wraps that array, so a channel
            /// added afterwards shows only on a fresh read. Channels come back in the order
            /// GetChildRows yields, not sorted by OrderNumber.
            /// </summary>
            public IEnumerable<AcquisitionChannelRow> AcquisitionChannels => this.GetChildRows("Acquisition_AcquisitionChannel").Cast<AcquisitionChannelRow>();

            public int AcquisitionROIID { get => this.Get<int>("AcquisitionROIID"); set => this.Set("AcquisitionROIID", value); }

            /// <summary>
            /// Follows AcquisitionROI_Acquisition from AcquisitionROIID. It has no setter, so a
            /// different region is chosen by setting AcquisitionROIID.
            /// </summary>
            public AcquisitionROIRow AcquisitionROIRow => (AcquisitionROIRow)this.GetParentRow("AcquisitionROI_Acquisition");

            public long AfterAblationImageStartOffset { get => this.Get<long>("AfterAblationImageStartOffset"); set => this.Set("AfterAblationImageStartOffset", value); }

            public long BeforeAblationImageStartOffset { get => this.Get<long>("BeforeAblationImageStartOffset"); set => this.Set("BeforeAblationImageStartOffset", value); }

            public long DataEndOffset { get => this.Get<long>("DataEndOffset"); set => this.Set("DataEndOffset", value); }

            public long DataStartOffset { get => this.Get<long>("DataStartOffset"); set => this.Set("DataStartOffset", value); }

            public string Description { get => this.Get<string>("Description"); set => this.Set("Description", value); }

            public DateTime EndTimeStamp { get => this.Get<DateTime>("EndTimeStamp"); set => this.Set("EndTimeStamp", value); }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }

            /// <summary>
            /// IsSelected, Maximum, PlumeWidth and Progress have no column. Setting them raises
            /// none of the row events above, and they are left out of the set's XML and serialized
            /// data.
            /// </summary>
            public bool IsSelected { get; set; }

            public int MaxX { get => this.Get<int>("MaxX"); set => this.Set("MaxX", value); }

            public int Maximum { get; set; }

            public int MaxY { get => this.Get<int>("MaxY"); set => this.Set("MaxY", value); }

            public int OrderNumber { get => this.Get<int>("OrderNumber"); set => this.Set("OrderNumber", value); }

            public int PlumeEnd { get => this.Get<int>("PlumeEnd"); set => this.Set("PlumeEnd", value); }

            public int PlumeStart { get => this.Get<int>("PlumeStart"); set => this.Set("PlumeStart", value); }

            public int PlumeWidth { get; set; }

            public int Progress { get; set; }

            public DateTime StartTimeStamp { get => this.Get<DateTime>("StartTimeStamp"); set => this.Set("StartTimeStamp", value); }

            /// <summary>
            /// An acquisition that holds data is Done, as a panorama's status follows its image
            /// offsets.
            /// </summary>
            public AcquisitionStatus Status => this.DataEndOffset > this.DataStartOffset ? AcquisitionStatus.Done : AcquisitionStatus.Pending;

            public string Template { get => this.Get<string>("Template"); set => this.Set("Template", value); }

            public bool IsTemplateNull() => this.IsNull("Template");

            /// <summary>
            /// Copies another acquisition's values; this row keeps its own ID, order number and
            /// parent.
            /// </summary>
            public void CopyFrom(AcquisitionRow source)
            {
                this.CopyValues(source, "OrderNumber");
            }
        }

        public class AcquisitionRowChangeEvent : RowChangeEvent<AcquisitionRow>
        {
            public AcquisitionRowChangeEvent(AcquisitionRow row, DataRowAction action) : base(row, action)
            {
            }
        }

        #endregion Acquisition

        #region AcquisitionChannel

        public class AcquisitionChannelDataTable : RecordTable<AcquisitionChannelRow>
        {
            public AcquisitionChannelDataTable() : base("AcquisitionChannel")
            {
                this.AddKey();
                this.AddColumn("AcquisitionID", typeof(int));
                this.AddColumn("OrderNumber", typeof(int), 0);
                // ChannelName is the text that Mass and Symbol parse; ChannelLabel is stored
                // beside it and not parsed.
                this.AddColumn("ChannelName", typeof(string));
                this.AddColumn("ChannelLabel", typeof(string));
            }

            public event EventHandler<AcquisitionChannelRowChangeEvent> AcquisitionChannelRowChanged;

            public event EventHandler<AcquisitionChannelRowChangeEvent> AcquisitionChannelRowDeleting;

            public AcquisitionChannelRow NewAcquisitionChannelRow()
            {
                return this.NewTypedRow();
            }

            protected override void OnRowChanged(DataRowChangeEventArgs e)
            {
                base.OnRowChanged(e);
                this.AcquisitionChannelRowChanged?.Invoke(this, new AcquisitionChannelRowChangeEvent((AcquisitionChannelRow)e.Row, e.Action));
            }

            protected override void OnRowDeleting(DataRowChangeEventArgs e)
            {
                base.OnRowDeleting(e);
                this.AcquisitionChannelRowDeleting?.Invoke(this, new AcquisitionChannelRowChangeEvent((AcquisitionChannelRow)e.Row, e.Action));
            }
        }

        public class AcquisitionChannelRow : RecordRow
        {
            /// <summary>
            /// Built once and shared by all rows. It matches from the start of the name: text up to
            /// the first '(' is the symbol, then digits and dots inside parentheses are the mass,
            /// and any text after ')' is ignored. For example "Sm(152)Di" gives symbol Sm and mass
            /// 152, and "Sm (152)" gives symbol "Sm " with its trailing space. "Sm(abc)" does not
            /// match.
            /// </summary>
            private static readonly Regex NamePattern = new Regex(@"^(?<symbol>[^(]*)\((?<mass>[\d.]+)\)");

            internal AcquisitionChannelRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int AcquisitionID { get => this.Get<int>("AcquisitionID"); set => this.Set("AcquisitionID", value); }

            /// <summary>
            /// GetParentRow gives null when no acquisition with this AcquisitionID is in the set.
            /// </summary>
            public AcquisitionRow AcquisitionRow => (AcquisitionRow)this.GetParentRow("Acquisition_AcquisitionChannel");

            public string ChannelLabel { get => this.Get<string>("ChannelLabel"); set => this.Set("ChannelLabel", value); }

            public string ChannelName { get => this.Get<string>("ChannelName"); set => this.Set("ChannelName", value); }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }

            /// <summary>
            /// The mass in a name such as "Sm(152)"; 0 for a name without one, such as "X".
            /// </summary>
            public double Mass
            {
                get
                {
                    // A null name is matched as empty, which fails, so Mass gives 0 rather than
                    // throwing; the match runs again on every read, with nothing cached.
                    var match = NamePattern.Match(this.ChannelName ?? string.Empty);
                    // Parsing with the invariant culture reads the dot as the decimal point under
                    // any locale, so "Gd(155.9)" yields 155.9.
                    return match.Success ? double.Parse(match.Groups["mass"].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                }
            }

            public int OrderNumber { get => this.Get<int>("OrderNumber"); set => this.Set("OrderNumber", value); }

            /// <summary>
            /// The element in a name such as "Sm(152)"; the whole name when it holds no mass.
            /// </summary>
            public string Symbol
            {
                get
                {
                    var match = NamePattern.Match(this.ChannelName ?? string.Empty);
                    // On no match the name is returned as it is, so a null ChannelName gives a
                    // null Symbol while Mass gives 0.
                    return match.Success ? match.Groups["symbol"].Value : this.ChannelName;
                }
            }
        }

        public class AcquisitionChannelRowChangeEvent : RowChangeEvent<AcquisitionChannelRow>
        {
            public AcquisitionChannelRowChangeEvent(AcquisitionChannelRow row, DataRowAction action) : base(row, action)
            {
            }
        }

        #endregion AcquisitionChannel

        #region Instrument, calibration and presentation records

        /// <summary>
        /// Records that the files only create. The instrument and calibration states carry an ID.
        /// </summary>
        public class CalibrationStateDataTable : RecordTable<CalibrationStateRow>
        {
            public CalibrationStateDataTable() : base("CalibrationState")
            {
                // ID is an ordinary int column here, not one made by AddKey as in the linked
                // tables, and no relation uses it.
                this.AddColumn("ID", typeof(int));
            }

            public CalibrationStateRow NewCalibrationStateRow() => this.NewTypedRow();
        }

        public class CalibrationStateRow : RecordRow
        {
            internal CalibrationStateRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }
        }

        public class InstrumentStateDataTable : RecordTable<InstrumentStateRow>
        {
            public InstrumentStateDataTable() : base("InstrumentState")
            {
                // As in the calibration table, ID is a plain column with no key step and no
                // relation.
                this.AddColumn("ID", typeof(int));
            }

            public InstrumentStateRow NewInstrumentStateRow() => this.NewTypedRow();
        }

        public class InstrumentStateRow : RecordRow
        {
            internal InstrumentStateRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }
        }

        public class PresentationDataTable : RecordTable<PresentationRow>
        {
            /// <summary>
            /// The presentation tables declare no columns here and take part in no relation, so
            /// nothing in the chain above reaches them.
            /// </summary>
            public PresentationDataTable() : base("Presentation")
            {
            }

            public PresentationRow NewPresentationRow() => this.NewTypedRow();
        }

        public class PresentationRow : RecordRow
        {
            internal PresentationRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        public class PresentationChannelDataTable : RecordTable<PresentationChannelRow>
        {
            public PresentationChannelDataTable() : base("PresentationChannel")
            {
            }

            public PresentationChannelRow NewPresentationChannelRow() => this.NewTypedRow();
        }

        public class PresentationChannelRow : RecordRow
        {
            internal PresentationChannelRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        public class PresentationLineDataTable : RecordTable<PresentationLineRow>
        {
            public PresentationLineDataTable() : base("PresentationLine")
            {
            }

            public PresentationLineRow NewPresentationLineRow() => this.NewTypedRow();
        }

        public class PresentationLineRow : RecordRow
        {
            internal PresentationLineRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        public class PresentationROIDataTable : RecordTable<PresentationROIRow>
        {
            public PresentationROIDataTable() : base("PresentationROI")
            {
            }

            public PresentationROIRow NewPresentationROIRow() => this.NewTypedRow();
        }

        public class PresentationROIRow : RecordRow
        {
            internal PresentationROIRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        public class PresentationROIPointDataTable : RecordTable<PresentationROIPointRow>
        {
            public PresentationROIPointDataTable() : base("PresentationROIPoint")
            {
            }

            public PresentationROIPointRow NewPresentationROIPointRow() => this.NewTypedRow();
        }

        public class PresentationROIPointRow : RecordRow
        {
            internal PresentationROIPointRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        #endregion Instrument, calibration and presentation records
    }
}
