/*
 * Keeps two typed DataSets in step, an internal MCDSchema and a public MCDPublic, and exposes
 * observable wrapper collections over the internal rows for binding. Rows are made through the
 * New...Row getters, which assign the next free ID. Adding an acquisition, channel, ROI or ROI
 * point row to the internal tables fires a handler that copies it into the public tables. Slide,
 * panorama, acquisition, ROI and channel additions also get a wrapper in their extended collection
 * and raise CollectionChanged. Removing a wrapper works the other way: its handler removes the
 * internal row, the row's Deleting handler removes the public copy, and Purge methods drop
 * wrappers whose rows became detached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;

namespace CytofShared
{
    /// <summary>
    /// Both notification events are raised with a table-name string as the sender rather than this
    /// instance, so listeners tell the tables apart by that string.
    /// </summary>
    [Serializable]
    [DesignerCategory("code")]
    public class MCDSchemas : INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// The wrapper collections are marked NonSerialized, so after binary deserialization they
        /// are null until they are assigned again; no constructor runs to rebuild them.
        /// </summary>
        [NonSerialized] private ObservableCollection<ExtendedChannel> extendedAcquisitionChannels;
        [NonSerialized] private ObservableCollection<ExtendedAcquisitionROI> extendedAcquisitionROIs;
        [NonSerialized] private ObservableCollection<ExtendedAcquisition> extendedAcquisitions;
        [NonSerialized] private ObservableCollection<ExtendedPanorama> extendedPanoramas;
        [NonSerialized] private ObservableCollection<ExtendedSlide> extendedSlides;

        /// <summary>
        /// Builds empty schemas, wires every collection and table handler, and then adds one
        /// default slide so a new document is never slideless.
        /// </summary>
        public MCDSchemas()
        {
            PublicSchema = new MCDPublic();
            InternalSchema = new MCDSchema();
            ExtendedSlides = new ObservableCollection<ExtendedSlide>();
            ExtendedPanoramas = new ObservableCollection<ExtendedPanorama>();
            ExtendedAcquisitionROIs = new ObservableCollection<ExtendedAcquisitionROI>();
            ExtendedAcquisitions = new ObservableCollection<ExtendedAcquisition>();
            ExtendedAcquisitionChannels = new ObservableCollection<ExtendedChannel>();

            // Only the Remove action is acted on in these handlers, so adding wrappers here and in
            // the row handlers never feeds back into the tables.
            ExtendedSlides.CollectionChanged += ExtendedSlides_CollectionChanged;
            ExtendedPanoramas.CollectionChanged += ExtendedPanoramas_CollectionChanged;
            ExtendedAcquisitionROIs.CollectionChanged += ExtendedAcquisitionROIs_CollectionChanged;
            ExtendedAcquisitions.CollectionChanged += ExtendedAcquisitions_CollectionChanged;
            ExtendedAcquisitionChannels.CollectionChanged += ExtendedAcquisitionChannels_CollectionChanged;

            // Public copies of acquisitions, channels, ROIs and ROI points exist only because
            // these handlers run on every internal Add; rows added while they are detached get no
            // public copy or wrapper.
            InternalSchema.Acquisition.AcquisitionRowChanged += Acquisition_AcquisitionRowChanged;
            InternalSchema.AcquisitionChannel.AcquisitionChannelRowChanged += AcquisitionChannel_AcquisitionChannelRowChanged;
            InternalSchema.AcquisitionROI.AcquisitionROIRowChanged += AcquisitionROI_AcquisitionROIRowChanged;
            InternalSchema.Panorama.PanoramaRowChanged += Panorama_PanoramaRowChanged;
            InternalSchema.ROIPoint.ROIPointRowChanged += ROIPoint_ROIPointRowChanged;
            InternalSchema.Slide.SlideRowChanged += Slide_SlideRowChanged;
            InternalSchema.Acquisition.AcquisitionRowDeleting += Acquisition_AcquisitionRowDeleting;
            InternalSchema.AcquisitionChannel.AcquisitionChannelRowDeleting += AcquisitionChannel_AcquisitionChannelRowDeleting;
            InternalSchema.AcquisitionROI.AcquisitionROIRowDeleting += AcquisitionROI_AcquisitionROIRowDeleting;
            InternalSchema.ROIPoint.ROIPointRowDeleting += ROIPoint_ROIPointRowDeleting;
            // This must come after the Slide handler is attached, so that the default row gets its
            // ExtendedSlide wrapper through Slide_SlideRowChanged.
            AddDefaultSlideRow();
        }

        /// <summary>
        /// Fills both schemas from XML text and patches missing slide and acquisition values. This
        /// constructor creates no wrapper collections and attaches no handlers, so later edits to
        /// its tables are not mirrored between the schemas.
        /// </summary>
        public MCDSchemas(StringReader publicXml, StringReader internalXml, string filename)
        {
            PublicSchema = new MCDPublic();
            InternalSchema = new MCDSchema();

            // With InferSchema, any element the typed schema lacks is added as a new table or
            // column instead of being dropped.
            PublicSchema.ReadXml(publicXml, XmlReadMode.InferSchema);
            InternalSchema.ReadXml(internalXml, XmlReadMode.InferSchema);

            // Older files can lack these slide columns. Each null is filled: a fresh GUID, the
            // filename passed in, and zero for both image offsets.
            InternalSchema.Slide.ToList().ForEach(x =>
            {
                if (x.IsUIDNull())
                {
                    x.UID = Guid.NewGuid();
                }
                if (x.IsFilenameNull())
                {
                    x.Filename = filename;
                }
                if (x.IsImageStartOffsetNull())
                {
                    x.ImageStartOffset = 0;
                }
                if (x.IsImageEndOffsetNull())
                {
                    x.ImageEndOffset = 0;
                }
            });

            // A null Template becomes an empty string, so readers of the typed Template property
            // do not hit the typed-row exception for null values.
            InternalSchema.Acquisition.ToList().ForEach(x =>
            {
                if (x.IsTemplateNull())
                {
                    x.Template = string.Empty;
                }
            });
        }

        /// <summary>
        /// The field: target puts NonSerialized on the delegate backing field, so subscribers are
        /// not serialized with the data.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        [field: NonSerialized]
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public ObservableCollection<ExtendedChannel> ExtendedAcquisitionChannels { get { return extendedAcquisitionChannels; } set { extendedAcquisitionChannels = value; } }

        public ObservableCollection<ExtendedAcquisitionROI> ExtendedAcquisitionROIs { get { return extendedAcquisitionROIs; } set { extendedAcquisitionROIs = value; } }

        public ObservableCollection<ExtendedAcquisition> ExtendedAcquisitions { get { return extendedAcquisitions; } set { extendedAcquisitions = value; } }

        public ObservableCollection<ExtendedPanorama> ExtendedPanoramas { get { return extendedPanoramas; } set { extendedPanoramas = value; } }

        public ObservableCollection<ExtendedSlide> ExtendedSlides { get { return extendedSlides; } set { extendedSlides = value; } }

        public MCDSchema InternalSchema { get; set; }

        /// <summary>
        /// Each New...Row getter returns a fresh detached row that is not yet in its table. Because
        /// GetNewID looks only at rows already in the table, reading the same getter twice before
        /// adding the first row yields two rows with the same ID.
        /// </summary>
        public MCDSchema.AcquisitionChannelRow NewAcquisitionChannelRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                var row = InternalSchema.AcquisitionChannel.NewAcquisitionChannelRow();
                row.ID = GetNewID(row.Table);
                return row;
            }
        }

        public MCDSchema.AcquisitionROIRow NewAcquisitionROIRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                var row = InternalSchema.AcquisitionROI.NewAcquisitionROIRow();
                row.ID = GetNewID(row.Table);
                return row;
            }
        }

        public MCDSchema.AcquisitionRow NewAcquisitionRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                var row = InternalSchema.Acquisition.NewAcquisitionRow();
                row.ID = GetNewID(row.Table);
                // Start and end are set to the same local time, so a new acquisition has zero
                // duration until EndTimeStamp is updated.
                row.StartTimeStamp = DateTime.Now;
                row.EndTimeStamp = row.StartTimeStamp;
                // The default description is the letter A followed by the ID; for example, ID 4
                // gives "A4".
                row.Description = string.Format("A{0}", row.ID);
                return row;
            }
        }

        public MCDSchema.CalibrationStateRow NewCalibrationStateRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                var row = InternalSchema.CalibrationState.NewCalibrationStateRow();
                row.ID = GetNewID(row.Table);
                return row;
            }
        }

        public MCDSchema.InstrumentStateRow NewInstrumentStateRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                var row = InternalSchema.InstrumentState.NewInstrumentStateRow();
                row.ID = GetNewID(row.Table);
                return row;
            }
        }

        public MCDSchema.PanoramaRow NewPanoramaRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                var row = InternalSchema.Panorama.NewPanoramaRow();
                row.ID = GetNewID(row.Table);
                // Same pattern as acquisitions: for example, ID 12 gives "P12".
                row.Description = string.Format("P{0}", row.ID);
                return row;
            }
        }

        /// <summary>
        /// The presentation rows get no ID here; any key must be set by the caller before the row
        /// is added.
        /// </summary>
        public MCDSchema.PresentationChannelRow NewPresentationChannelRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                return InternalSchema.PresentationChannel.NewPresentationChannelRow();
            }
        }

        public MCDSchema.PresentationLineRow NewPresentationLineRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                return InternalSchema.PresentationLine.NewPresentationLineRow();
            }
        }

        public MCDSchema.PresentationROIPointRow NewPresentationROIPointRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                return InternalSchema.PresentationROIPoint.NewPresentationROIPointRow();
            }
        }

        public MCDSchema.PresentationROIRow NewPresentationROIRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                return InternalSchema.PresentationROI.NewPresentationROIRow();
            }
        }

        public MCDSchema.PresentationRow NewPresentationRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                return InternalSchema.Presentation.NewPresentationRow();
            }
        }

        /// <summary>
        /// Public channel, ROI and ROI point rows get no ID. Their fields, including keys such as
        /// ROIID and OrderNumber, come from CopyFrom in the internal-row handlers.
        /// </summary>
        public MCDPublic.AcquisitionChannelRow NewPublicAcquisitionChannelRow
        {
            get
            {
                if (PublicSchema == null)
                {
                    return null;
                }

                return PublicSchema.AcquisitionChannel.NewAcquisitionChannelRow();
            }
        }

        public MCDPublic.AcquisitionROIRow NewPublicAcquisitionROIRow
        {
            get
            {
                if (PublicSchema == null)
                {
                    return null;
                }

                return PublicSchema.AcquisitionROI.NewAcquisitionROIRow();
            }
        }

        public MCDPublic.AcquisitionRow NewPublicAcquisitionRow
        {
            get
            {
                if (PublicSchema == null)
                {
                    return null;
                }

                var row = PublicSchema.Acquisition.NewAcquisitionRow();
                // The public acquisition ID comes from the public table's own rows, so it may
                // differ from the internal ID that CopyFrom later sees.
                row.ID = GetNewID(row.Table);
                return row;
            }
        }

        public MCDPublic.ROIPointRow NewPublicROIPointRow
        {
            get
            {
                if (PublicSchema == null)
                {
                    return null;
                }

                return PublicSchema.ROIPoint.NewROIPointRow();
            }
        }

        public MCDSchema.ROIPointRow NewROIPointRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                var row = InternalSchema.ROIPoint.NewROIPointRow();
                row.ID = GetNewID(row.Table);
                return row;
            }
        }

        public MCDSchema.SlideRow NewSlideRow
        {
            get
            {
                if (InternalSchema == null)
                {
                    return null;
                }

                var row = InternalSchema.Slide.NewSlideRow();
                row.ID = GetNewID(row.Table);
                return row;
            }
        }

        public MCDPublic PublicSchema { get; set; }
    /// <summary>
    /// Commits the internal schema first, then the public one; both must be non-null.
    /// </summary>
    public void AcceptChanges()
        {
            InternalSchema.AcceptChanges();
            PublicSchema.AcceptChanges();
        }

        /// <summary>
        /// Replaces this instance's contents with a copy of the given instance and rebuilds every
        /// wrapper collection to match. The five table handlers are detached during the load so
        /// loaded rows do not create duplicate public rows or wrappers.
        /// </summary>
        public void Initialize(MCDSchemas schemas)
        {
            if (InternalSchema != null)
            {
                // Only these five RowChanged handlers are detached; the Slide RowChanged handler
                // and all the RowDeleting handlers stay attached during ReadFrom.
                InternalSchema.Acquisition.AcquisitionRowChanged -= Acquisition_AcquisitionRowChanged;
                InternalSchema.AcquisitionChannel.AcquisitionChannelRowChanged -= AcquisitionChannel_AcquisitionChannelRowChanged;
                InternalSchema.AcquisitionROI.AcquisitionROIRowChanged -= AcquisitionROI_AcquisitionROIRowChanged;
                InternalSchema.ROIPoint.ROIPointRowChanged -= ROIPoint_ROIPointRowChanged;
                InternalSchema.Panorama.PanoramaRowChanged -= Panorama_PanoramaRowChanged;
            }

            // ObservableCollection.Clear raises Reset rather than Remove, and the collection
            // handlers ignore Reset, so clearing the wrappers leaves the internal rows in place.
            ExtendedSlides.Clear();
            ExtendedPanoramas.Clear();
            ExtendedAcquisitionROIs.Clear();
            ExtendedAcquisitions.Clear();
            ExtendedAcquisitionChannels.Clear();
            ReadFrom(schemas);
            AcceptChanges();

            // The wrappers are rebuilt from the loaded internal rows, in table order, one table at
            // a time.
            InternalSchema.Slide.Select(x => new ExtendedSlide(x)).ToList().ForEach(x =>
            {
                ExtendedSlides.Add(x);
            });

            InternalSchema.Panorama.Select(x => new ExtendedPanorama(x)).ToList().ForEach(x =>
            {
                ExtendedPanoramas.Add(x);
            });

            InternalSchema.AcquisitionROI.Select(x => new ExtendedAcquisitionROI(x)).ToList().ForEach(x =>
            {
                ExtendedAcquisitionROIs.Add(x);
            });

            InternalSchema.Acquisition.Select(x => new ExtendedAcquisition(x)).ToList().ForEach(x =>
            {
                ExtendedAcquisitions.Add(x);
            });

            InternalSchema.AcquisitionChannel.Select(x => new ExtendedChannel(x)).ToList().ForEach(x =>
            {
                ExtendedAcquisitionChannels.Add(x);
            });
            // These notifications carry no item; they only tell listeners to refresh each named
            // collection after the rebuild.
            RaiseCollectionChanged("Slides", NotifyCollectionChangedAction.Add, null);
            RaiseCollectionChanged("Panoramas", NotifyCollectionChangedAction.Add, null);
            RaiseCollectionChanged("AcquisitionROIs", NotifyCollectionChangedAction.Add, null);
            RaiseCollectionChanged("Acquisitions", NotifyCollectionChangedAction.Add, null);
            RaiseCollectionChanged("AcquisitionChannels", NotifyCollectionChangedAction.Add, null);
            RaiseCollectionChanged("AcquisitionChannels", NotifyCollectionChangedAction.Add, null);

            // Reattached only after the wrappers exist, so rows added from now on are mirrored
            // once.
            InternalSchema.Acquisition.AcquisitionRowChanged += Acquisition_AcquisitionRowChanged;
            InternalSchema.AcquisitionChannel.AcquisitionChannelRowChanged += AcquisitionChannel_AcquisitionChannelRowChanged;
            InternalSchema.AcquisitionROI.AcquisitionROIRowChanged += AcquisitionROI_AcquisitionROIRowChanged;
            InternalSchema.ROIPoint.ROIPointRowChanged += ROIPoint_ROIPointRowChanged;
            InternalSchema.Panorama.PanoramaRowChanged += Panorama_PanoramaRowChanged;
        }

        /// <summary>
        /// Copies the given instance's internal and public data into this one's schemas and then
        /// raises a Reset notification named LoadSchemas.
        /// </summary>
        public void ReadFrom(MCDSchemas schemas)
        {
            AcceptChanges();
            // Slide rows are removed one at a time from index 0 until the table is empty.
            // AcceptChanges before and after leaves the table with no pending changes around the
            // load.
            while (InternalSchema.Slide.Rows.Count > 0)
            {
                InternalSchema.Slide.Rows.RemoveAt(0);
            }
            AcceptChanges();

            // Each data reader yields the source schema's tables as consecutive result sets in the
            // source's table order.
            var reader = schemas.InternalSchema.CreateDataReader();
            var publicReader = schemas.PublicSchema.CreateDataReader();
            // Load pairs result sets with the given tables by position, so both instances' schemas
            // must list their tables in the same order; OverwriteChanges makes loaded values both
            // current and original.
            InternalSchema.Load(reader, LoadOption.OverwriteChanges, InternalSchema.Tables.Cast<DataTable>().ToArray());
            PublicSchema.Load(publicReader, LoadOption.OverwriteChanges, PublicSchema.Tables.Cast<DataTable>().ToArray());
            RaiseCollectionChanged("LoadSchemas", NotifyCollectionChangedAction.Reset, null);
        }

        /// <summary>
        /// Renumbers the channels of one acquisition by ascending Mass. For example, masses 175, 89
        /// and 141 get order numbers 1, 2 and 0.
        /// </summary>
        public void ReOrderChannels(int acqID)
        {
            var acqChannels =
                     from channel in InternalSchema.AcquisitionChannel
                     where channel.AcquisitionID == acqID
                     orderby channel.Mass
                     select channel;

            ReOrderChannels(acqChannels);
        }

        /// <summary>
        /// Gives the channels order numbers 0 to count-1 in the order the sequence yields them. The
        /// sequence is enumerated three times, so it must yield the same rows in the same order
        /// each time; an orderby on Mass, as above, does.
        /// </summary>
        public void ReOrderChannels(IEnumerable<MCDSchema.AcquisitionChannelRow> channels)
        {
            int count = channels.Count();

            int index = 0;
            // First pass moves every row into the range count to 2·count-1, so while renumbering
            // no row is given a final number another row still holds. With 3 channels this sets 3,
            // 4, 5, and the second pass takes them to 0, 1, 2. Each assignment raises a Change
            // event and so a PropertyChanged.
            channels.ToList().ForEach(x => x.OrderNumber = count + index++);
            channels.ToList().ForEach(x => x.OrderNumber -= count);
        }

        /// <summary>
        /// A default slide of 75000 by 25000 micrometres, 75 mm by 25 mm, with a new GUID. Its ID
        /// comes from NewSlideRow, which gives 0 on an empty table.
        /// </summary>
        private void AddDefaultSlideRow()
        {
            MCDSchema.SlideRow newRow = NewSlideRow;
            newRow.Description = "Default";
            newRow.HeightUm = 25000;
            newRow.WidthUm = 75000;
            newRow.UID = Guid.NewGuid();
            InternalSchema.Slide.AddSlideRow(newRow);
        }

        /// <summary>
        /// Returns the largest ID in the table plus one, or the seed when the table has no rows.
        /// For example, IDs 3 and 7 give 8, and an empty table gives 0. The ID column is read as
        /// int on each row.
        /// </summary>
        private int GetNewID(DataTable dt, int seed = 0)
        {
            var row = (from r in dt.AsEnumerable() orderby r.Field<int>("ID") descending select r).FirstOrDefault();
            if (row != null)
            {
                return row.Field<int>("ID") + 1;
            }

            return seed;
        }

        #region Acquisition
        /// <summary>
        /// Mirrors internal acquisition edits and additions into the public table. Public
        /// acquisitions are found by ROI ID and order number rather than by ID, because public IDs
        /// are assigned separately.
        /// </summary>
        private void Acquisition_AcquisitionRowChanged(object sender, MCDSchema.AcquisitionRowChangeEvent e)
        {
            switch (e.Action)
            {
                case DataRowAction.Change:
                    // If no public row matches, the change is still announced but nothing is
                    // copied.
                    var acqRow = PublicSchema.Acquisition.FirstOrDefault(x => x.ROIID == e.Row.AcquisitionROIID && x.OrderNumber == e.Row.OrderNumber);
                    RaisePropertyChanged("Acquisitions", "Row");
                    acqRow?.CopyFrom(e.Row);
                    break;

                // The public ROI whose ROIID equals the internal AcquisitionROIID becomes the
                // parent, so that ROI should already have been added.
                case DataRowAction.Add:
                    var newRow = NewPublicAcquisitionRow;
                    var roiRow = PublicSchema.AcquisitionROI.FirstOrDefault(x => x.ROIID == e.Row.AcquisitionROIID);
                    newRow.SetParentRow(roiRow);
                    newRow.CopyFrom(e.Row);
                    PublicSchema.Acquisition.AddAcquisitionRow(newRow);
                    // Adding the wrapper fires ExtendedAcquisitions_CollectionChanged with Add,
                    // which that handler ignores.
                    ExtendedAcquisitions.Add(new ExtendedAcquisition(e.Row));
                    RaiseCollectionChanged("Acquisitions", NotifyCollectionChangedAction.Add, e.Row);
                    break;
            }
        }

        /// <summary>
        /// Removes the public acquisition with the same ROI ID and order number as the internal row
        /// being deleted; nothing happens when none matches.
        /// </summary>
        private void Acquisition_AcquisitionRowDeleting(object sender, MCDSchema.AcquisitionRowChangeEvent e)
        {
            if (e.Row == null)
            {
                return;
            }

            int internalAcqROIID = e.Row.AcquisitionROIID;
            var publicRow = PublicSchema.Acquisition.FirstOrDefault(x => x.OrderNumber == e.Row.OrderNumber && x.ROIID == internalAcqROIID);
            if (publicRow == null)
            {
                return;
            }

            PublicSchema.Acquisition.Rows.Remove(publicRow);
        }

        /// <summary>
        /// Channel edits are only announced; unlike acquisitions and ROI points, their values are
        /// not copied to the public row.
        /// </summary>
        private void AcquisitionChannel_AcquisitionChannelRowChanged(object sender, MCDSchema.AcquisitionChannelRowChangeEvent e)
        {
            switch (e.Action)
            {
                case DataRowAction.Change:
                    RaisePropertyChanged("AcquisitionChannels", "Row");
                    break;

                case DataRowAction.Add:
                    var newRow = NewPublicAcquisitionChannelRow;
                    var internalParent = InternalSchema.Acquisition.FirstOrDefault(x => x.ID == e.Row.AcquisitionID);
                    // The public parent is found through the internal parent's ROI ID and order
                    // number, so the internal acquisition with this AcquisitionID must exist
                    // before the channel is added.
                    var publicParent = PublicSchema.Acquisition.FirstOrDefault(x => x.ROIID == internalParent.AcquisitionROIID && x.OrderNumber == internalParent.OrderNumber);
                    newRow.SetParentRow(publicParent);
                    newRow.CopyFrom(e.Row);
                    PublicSchema.AcquisitionChannel.AddAcquisitionChannelRow(newRow);
                    ExtendedAcquisitionChannels.Add(new ExtendedChannel(e.Row));
                    RaiseCollectionChanged("AcquisitionChannels", NotifyCollectionChangedAction.Add, e.Row);
                    break;
            }
        }

        /// <summary>
        /// Finds the public channel by the channel's order number and by the ROI of its
        /// acquisition. It reads e.Row.AcquisitionRow, so the internal channel must still have its
        /// parent acquisition when it is deleted.
        /// </summary>
        private void AcquisitionChannel_AcquisitionChannelRowDeleting(object sender, MCDSchema.AcquisitionChannelRowChangeEvent e)
        {
            if (e.Row == null)
            {
                return;
            }

            int internalAcqROIID = e.Row.AcquisitionRow.AcquisitionROIID;
            var publicRow = PublicSchema.AcquisitionChannel.FirstOrDefault(x => x.AcquisitionRow != null && x.OrderNumber == e.Row.OrderNumber && x.AcquisitionRow.ROIID == internalAcqROIID);
            if (publicRow == null)
            {
                return;
            }

            PublicSchema.AcquisitionChannel.Rows.Remove(publicRow);
        }
        #endregion

        #region ROI
        /// <summary>
        /// Mirrors internal ROI additions to the public table; edits are only announced.
        /// </summary>
        private void AcquisitionROI_AcquisitionROIRowChanged(object sender, MCDSchema.AcquisitionROIRowChangeEvent e)
        {
            switch (e.Action)
            {
                case DataRowAction.Change:
                    RaisePropertyChanged("AcquisitionROIs", "Row");
                    break;

                case DataRowAction.Add:
                    var newRow = NewPublicAcquisitionROIRow;
                    newRow.CopyFrom(e.Row);
                    PublicSchema.AcquisitionROI.AddAcquisitionROIRow(newRow);
                    ExtendedAcquisitionROIs.Add(new ExtendedAcquisitionROI(e.Row));
                    RaiseCollectionChanged("AcquisitionROIs", NotifyCollectionChangedAction.Add, e.Row);
                    break;
            }
        }

        /// <summary>
        /// The public ROIID holds the internal ROI's ID, which is what this lookup relies on.
        /// Unlike the other Deleting handlers, e.Row is not checked for null.
        /// </summary>
        private void AcquisitionROI_AcquisitionROIRowDeleting(object sender, MCDSchema.AcquisitionROIRowChangeEvent e)
        {
            var publicRow = PublicSchema.AcquisitionROI.FirstOrDefault(x => x.ROIID == e.Row.ID);
            if (publicRow == null)
            {
                return;
            }

            PublicSchema.AcquisitionROI.Rows.Remove(publicRow);
        }
        #endregion

        #region ROIPoint
        /// <summary>
        /// ROI points get public copies but no wrapper collection. Edits are copied to the public
        /// point with the same ROI ID and order number.
        /// </summary>
        private void ROIPoint_ROIPointRowChanged(object sender, MCDSchema.ROIPointRowChangeEvent e)
        {
            switch (e.Action)
            {
                case DataRowAction.Change:
                    var rowToUpdate = PublicSchema.ROIPoint.FirstOrDefault(x => x.ROIID == e.Row.AcquisitionROIID && x.OrderNumber == e.Row.OrderNumber);
                    rowToUpdate?.CopyFrom(e.Row);
                    break;

                // The public ROI with the point's ROI ID becomes the parent. The notification is
                // raised under the name ROIPoint.
                case DataRowAction.Add:
                    var newRow = NewPublicROIPointRow;
                    var roiRow = PublicSchema.AcquisitionROI.FirstOrDefault(x => x.ROIID == e.Row.AcquisitionROIID);
                    newRow.SetParentRow(roiRow);
                    newRow.CopyFrom(e.Row);
                    PublicSchema.ROIPoint.AddROIPointRow(newRow);
                    RaiseCollectionChanged("ROIPoint", NotifyCollectionChangedAction.Add, e.Row);
                    break;
            }
        }

        /// <summary>
        /// Removes the public point with the same order number and ROI ID, if one exists.
        /// </summary>
        private void ROIPoint_ROIPointRowDeleting(object sender, MCDSchema.ROIPointRowChangeEvent e)
        {
            if (e.Row == null)
            {
                return;
            }

            int internalAcqROIID = e.Row.AcquisitionROIID;
            var publicRow = PublicSchema.ROIPoint.FirstOrDefault(x => x.OrderNumber == e.Row.OrderNumber && x.ROIID == internalAcqROIID);
            if (publicRow == null)
            {
                return;
            }

            PublicSchema.ROIPoint.Rows.Remove(publicRow);
        }
        #endregion

        #region Slide
        /// <summary>
        /// Slides have no public copy; additions only get a wrapper and a notification.
        /// </summary>
        private void Slide_SlideRowChanged(object sender, MCDSchema.SlideRowChangeEvent e)
        {
            switch (e.Action)
            {
                case DataRowAction.Change:
                    RaisePropertyChanged("Slides", "Row");
                    break;

                case DataRowAction.Add:
                    ExtendedSlides.Add(new ExtendedSlide(e.Row));
                    RaiseCollectionChanged("Slides", NotifyCollectionChangedAction.Add, e.Row);
                    break;
            }
        }
        #endregion

        #region Panorama
        /// <summary>
        /// Like slides, panoramas are kept only in the internal schema and the wrapper collection.
        /// </summary>
        private void Panorama_PanoramaRowChanged(object sender, MCDSchema.PanoramaRowChangeEvent e)
        {
            switch (e.Action)
            {
                case DataRowAction.Change:
                    RaisePropertyChanged("Panoramas", "Row");
                    break;

                case DataRowAction.Add:
                    ExtendedPanoramas.Add(new ExtendedPanorama(e.Row));
                    RaiseCollectionChanged("Panoramas", NotifyCollectionChangedAction.Add, e.Row);
                    break;
            }
        }
        #endregion

        /// <summary>
        /// The sender passed to listeners is the table name, and the property name is "Row" at
        /// every call here.
        /// </summary>
        public void RaisePropertyChanged(string dtName, string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(dtName, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// newItem may be null, as in the bulk and remove notifications here, which then carry no
        /// item for listeners.
        /// </summary>
        public void RaiseCollectionChanged(string dtName, NotifyCollectionChangedAction action, object newItem)
        {
            if (CollectionChanged != null)
            {
                CollectionChanged(dtName, new NotifyCollectionChangedEventArgs(action, newItem));
            }
        }

        #region Extended Collections

        /// <summary>
        /// Removing a channel wrapper removes its internal row, and through the Deleting handler
        /// its public copy.
        /// </summary>
        private void ExtendedAcquisitionChannels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    {
                        // Only OldItems[0] is handled, so removing several items in one change
                        // acts on the first alone.
                        if (e.OldItems == null)
                        {
                            return;
                        }

                        var ec = e.OldItems[0] as ExtendedChannel;
                        // A detached row means the row is already gone, for example when
                        // PurgeAcquisitionChannels removes a wrapper. Returning here stops that
                        // second Remove event from touching the table again.
                        if (ec == null || ec.AcquisitionChannelRow.RowState == DataRowState.Detached)
                        {
                            return;
                        }

                        // DataRowCollection.Remove deletes the row and accepts that deletion,
                        // leaving it detached. The table-level AcceptChanges then also commits any
                        // other pending changes in the table.
                        InternalSchema.AcquisitionChannel.Rows.Remove(ec.AcquisitionChannelRow);
                        InternalSchema.AcquisitionChannel.AcceptChanges();

                        // Drops wrappers of any channel rows that are now detached, including this
                        // one if it is still listed.
                        PurgeAcquisitionChannels();
                        RaiseCollectionChanged("AcquisitionChannels", NotifyCollectionChangedAction.Remove, null);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Removing an ROI wrapper removes the internal ROI. The purges run child-first, from
        /// channels to acquisitions to ROIs, to drop wrappers of every row detached along with it.
        /// </summary>
        private void ExtendedAcquisitionROIs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    {
                        if (e.OldItems == null)
                        {
                            return;
                        }

                        var candidate = e.OldItems[0] as ExtendedAcquisitionROI;
                        if (candidate == null || candidate.AcquisitionROIRow.RowState == DataRowState.Detached)
                        {
                            return;
                        }

                        InternalSchema.AcquisitionROI.Rows.Remove(candidate.AcquisitionROIRow);
                        InternalSchema.AcquisitionROI.AcceptChanges();

                        PurgeAcquisitionChannels();
                        PurgeAcquisitions();
                        PurgeAcquisitionROIs();
                        RaiseCollectionChanged("AcquisitionROIs", NotifyCollectionChangedAction.Remove, null);

                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Removing an acquisition wrapper removes the internal acquisition, purges channel and
        /// acquisition wrappers, and then also removes the ROI wrapper the acquisition belonged to.
        /// </summary>
        private void ExtendedAcquisitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    {
                        if (e.OldItems == null)
                        {
                            return;
                        }

                        var candidate = e.OldItems[0] as ExtendedAcquisition;
                        if (candidate == null || candidate.AcquisitionRow.RowState == DataRowState.Detached)
                        {
                            return;
                        }

                        // Read before the removal, because a removed row's field values can no
                        // longer be read.
                        int acquisitionROIID = candidate.AcquisitionRow.AcquisitionROIID;
                        InternalSchema.Acquisition.Rows.Remove(candidate.AcquisitionRow);
                        InternalSchema.Acquisition.AcceptChanges();

                        PurgeAcquisitionChannels();
                        PurgeAcquisitions();
                        RaiseCollectionChanged("Acquisitions", NotifyCollectionChangedAction.Remove, null);

                        // Removing this ROI wrapper re-enters
                        // ExtendedAcquisitionROIs_CollectionChanged, which removes the internal
                        // ROI row too. When no wrapper matches, Remove(null) finds nothing and
                        // raises no event.
                        var itemToBeRemoved = ExtendedAcquisitionROIs.FirstOrDefault(x => x.AcquisitionROIRow.ID == acquisitionROIID);
                        ExtendedAcquisitionROIs.Remove(itemToBeRemoved);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Removing a panorama wrapper removes its internal row and then purges wrappers at every
        /// level below and including panoramas.
        /// </summary>
        private void ExtendedPanoramas_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    {
                        if (e.OldItems == null)
                        {
                            return;
                        }

                        var candidate = e.OldItems[0] as ExtendedPanorama;
                        if (candidate == null || candidate.PanoramaRow.RowState == DataRowState.Detached)
                        {
                            return;
                        }

                        InternalSchema.Panorama.Rows.Remove(candidate.PanoramaRow);
                        InternalSchema.Panorama.AcceptChanges();

                        PurgeAcquisitionChannels();
                        PurgeAcquisitions();
                        PurgeAcquisitionROIs();
                        PurgePanoramas();
                        RaiseCollectionChanged("Panoramas", NotifyCollectionChangedAction.Remove, null);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Removing a slide wrapper removes its internal row and purges the channel, acquisition,
        /// ROI and panorama wrappers. The slide collection itself is not purged; the removed
        /// wrapper is already gone.
        /// </summary>
        private void ExtendedSlides_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    {
                        if (e.OldItems == null)
                        {
                            return;
                        }

                        var candidate = e.OldItems[0] as ExtendedSlide;
                        if (candidate == null || candidate.SlideRow.RowState == DataRowState.Detached)
                        {
                            return;
                        }

                        InternalSchema.Slide.Rows.Remove(candidate.SlideRow);
                        InternalSchema.Slide.AcceptChanges();

                        PurgeAcquisitionChannels();
                        PurgeAcquisitions();
                        PurgeAcquisitionROIs();
                        PurgePanoramas();
                        RaiseCollectionChanged("Slides", NotifyCollectionChangedAction.Remove, null);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Each Purge method lists wrappers whose rows are detached and removes them. ToList is
        /// taken first because removing items while the query enumerates the same collection would
        /// throw.
        /// </summary>
        private void PurgeAcquisitionChannels()
        {
            var detachedRows =
                    from row in ExtendedAcquisitionChannels
                    where row.AcquisitionChannelRow.RowState == DataRowState.Detached
                    select row;

            detachedRows.ToList().ForEach(x => ExtendedAcquisitionChannels.Remove(x));
        }

        /// <summary>
        /// Each removal here raises a Remove event whose handler returns at once, because the row
        /// is already detached.
        /// </summary>
        private void PurgeAcquisitionROIs()
        {
            var detachedRows =
                    from row in ExtendedAcquisitionROIs
                    where row.AcquisitionROIRow.RowState == DataRowState.Detached
                    select row;

            detachedRows.ToList().ForEach(x => ExtendedAcquisitionROIs.Remove(x));
        }

        private void PurgeAcquisitions()
        {
            var detachedRows =
                     from row in ExtendedAcquisitions
                     where row.AcquisitionRow.RowState == DataRowState.Detached
                     select row;

            detachedRows.ToList().ForEach(x => ExtendedAcquisitions.Remove(x));
        }

        private void PurgePanoramas()
        {
            var detachedRows =
                    from row in ExtendedPanoramas
                    where row.PanoramaRow.RowState == DataRowState.Detached
                    select row;

            detachedRows.ToList().ForEach(x => ExtendedPanoramas.Remove(x));
        }
        #endregion
    }
}
