/*
 * Exposes an MCD schema set to WPF bindings as a chain of filtered collection views: slides, then
 * panoramas, acquisition ROIs, acquisitions and channels. It also adds rows to that hierarchy.
 * Moving a view's current item fires its CurrentChanged handler, which sets the matching Selected
 * row. Each Selected setter refreshes the child views, whose filters read those Selected rows, and
 * the slide setter also moves the panorama view to its first item, so one selection change
 * cascades down the chain. Collection and property notices from Schemas are forwarded as property
 * changes, and collection notices also refresh the named view. The add methods build rows from
 * Schemas, attach them under a parent with AddNewRow, and often move a view onto the new item so
 * it becomes the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.Collections.Specialized;

using Pelmemex.Shared.ComponentModel;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;

namespace CytofShared
{
    [Export]
    public class MCDAccess : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Backing fields for the four Selected properties; the filters and CurrentChanged handlers
        /// reach them only through those properties.
        /// </summary>
        private MCDSchema.AcquisitionROIRow selectedAcquisitionROIRow;

        private MCDSchema.AcquisitionRow selectedAcquisitionRow;

        private MCDSchema.PanoramaRow selectedPanoramaRow;

        private MCDSchema.SlideRow selectedSlideRow;

        /// <summary>
        /// Order matters: Schemas must exist before the template rows and views are taken from it,
        /// and each filter is attached before CurrentChanged is subscribed. GetDefaultView returns
        /// the view WPF shares for that collection, so these filters and current items also drive
        /// any control bound to the same collection.
        /// </summary>
        public MCDAccess()
        {
            Schemas = new MCDSchemas();
            // APanoramaRow is a new row that is never added to its table, linked to the first
            // slide or to none when no slide exists yet; the SelectedPanoramaRow setter copies
            // into it.
            APanoramaRow = Schemas.InternalSchema.Panorama.NewPanoramaRow();
            APanoramaRow.SlideRow = GetSlideRow();
            // Likewise never added; AddAcquisitionROIToSelectedPanorama reads its Description and
            // ROIType as defaults for new ROIs.
            AnAcquisitionROIRow = Schemas.InternalSchema.AcquisitionROI.NewAcquisitionROIRow();

            Schemas.PropertyChanged += Schemas_PropertyChanged;
            Schemas.CollectionChanged += Schemas_CollectionChanged;
            Slides = CollectionViewSource.GetDefaultView(Schemas.ExtendedSlides);
            Panoramas = CollectionViewSource.GetDefaultView(Schemas.ExtendedPanoramas);
            Panoramas.Filter = FilterPanoramas;

            AcquisitionROIs = CollectionViewSource.GetDefaultView(Schemas.ExtendedAcquisitionROIs);
            AcquisitionROIs.Filter = FilterAcquisitionROIs;

            Acquisitions = CollectionViewSource.GetDefaultView(Schemas.ExtendedAcquisitions);
            Acquisitions.Filter = FilterAcquisitions;

            AcquisitionChannels = CollectionViewSource.GetDefaultView(Schemas.ExtendedAcquisitionChannels);
            AcquisitionChannels.Filter = FilterAcquisitionChannels;

            Slides.CurrentChanged += Slides_CurrentChanged;
            Panoramas.CurrentChanged += Panoramas_CurrentChanged;
            AcquisitionROIs.CurrentChanged += AcquisitionROIs_CurrentChanged;
            Acquisitions.CurrentChanged += Acquisitions_CurrentChanged;
        }

        /// <summary>
        /// The selection is cleared when the previously selected row has been detached, even if the
        /// new current item is valid, as well as when there is no current item or it is detached.
        /// </summary>
        private void AcquisitionROIs_CurrentChanged(object sender, EventArgs e)
        {
            var rec = AcquisitionROIs.CurrentItem as ExtendedAcquisitionROI;
            if ((SelectedAcquisitionROIRow != null && SelectedAcquisitionROIRow.RowState == DataRowState.Detached) || rec == null || rec.AcquisitionROIRow.RowState == DataRowState.Detached)
            {
                SelectedAcquisitionROIRow = null;
            }
            else
            {
                SelectedAcquisitionROIRow = rec.AcquisitionROIRow;
            }
        }

        /// <summary>
        /// Same rule as for ROIs; a valid acquisition becomes SelectedAcquisitionRow, whose setter
        /// refreshes the channel view.
        /// </summary>
        private void Acquisitions_CurrentChanged(object sender, EventArgs e)
        {
            ExtendedAcquisition rec = Acquisitions.CurrentItem as ExtendedAcquisition;

            if ((SelectedAcquisitionRow != null && SelectedAcquisitionRow.RowState == DataRowState.Detached) || rec == null || rec.AcquisitionRow.RowState == DataRowState.Detached)
            {
                SelectedAcquisitionRow = null;
            }
            else
            {
                SelectedAcquisitionRow = rec.AcquisitionRow;
            }
        }

        /// <summary>
        /// A valid current panorama becomes SelectedPanoramaRow, whose setter refreshes the ROI and
        /// acquisition views.
        /// </summary>
        private void Panoramas_CurrentChanged(object sender, EventArgs e)
        {
            ExtendedPanorama rec = Panoramas.CurrentItem as ExtendedPanorama;

            if ((SelectedPanoramaRow != null && SelectedPanoramaRow.RowState == DataRowState.Detached) || rec == null || rec.PanoramaRow.RowState == DataRowState.Detached)
            {
                SelectedPanoramaRow = null;
            }
            else
            {
                SelectedPanoramaRow = rec.PanoramaRow;
            }
        }

        /// <summary>
        /// Schemas reports changes with the collection name as sender rather than the collection
        /// itself; the named view is refreshed so its filter runs over new items, and the name is
        /// re-raised. A sender that is not a string gives a null name, which refreshes no view.
        /// </summary>
        private void Schemas_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            string name = sender as string;

            if (name == "Slides")
            {
                Slides.Refresh();
            }
            else if (name == "Panoramas")
            {
                Panoramas.Refresh();
            }
            else if (name  == "AcquisitionROIs")
            {
                AcquisitionROIs.Refresh();
            }
            else if (name == "Acquisitions")
            {
                Acquisitions.Refresh();
            }
            else if (name == "AcquisitionChannels")
            {
                AcquisitionChannels.Refresh();
            }
            RaisePropertyChanged(name);
        }

        /// <summary>
        /// Property changes from Schemas are re-raised under the same name so bindings on this
        /// object follow them.
        /// </summary>
        private void Schemas_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(e.PropertyName);
        }

        private void Slides_CurrentChanged(object sender, EventArgs e)
        {
            ExtendedSlide rec = Slides.CurrentItem as ExtendedSlide;

            // Like the other handlers, a removed selection, no current item or a detached one
            // clears the selection, so Initialize selects the first slide by moving the view.
            if ((SelectedSlideRow != null && SelectedSlideRow.RowState == DataRowState.Detached) || rec == null || rec.SlideRow.RowState == DataRowState.Detached)
            {
                SelectedSlideRow = null;
            }
            else
            {
                SelectedSlideRow = rec.SlideRow;
            }
        }


        /// <summary>
        /// Returns without adding when acquisition is null, channelName is null or empty, or the
        /// acquisition already has a channel of that name. OrderNumber is the count of its channels
        /// taken before the add, so after X, Y and Z at 0 to 2 the first added channel gets 3.
        /// </summary>
        public void AddAcquisitionChannelToAcquisition(MCDSchema.AcquisitionRow acquisition, string channelName, string label = "")
        {
            if (acquisition == null) return;

            var currentChannels = Schemas.InternalSchema.AcquisitionChannel.Where(x => x.AcquisitionID == acquisition.ID);
            if (string.IsNullOrEmpty(channelName) || currentChannels.FirstOrDefault(x => x.ChannelName == channelName) != null) return;

            var newRow = Schemas.NewAcquisitionChannelRow;
            newRow.ChannelName = channelName;
            newRow.ChannelLabel = label;
            newRow.OrderNumber = currentChannels.Count();
            AddNewRow(acquisition, newRow);
        }

        public void AddAcquisitionChannelToSelectedAcquisition(string channelName, string label = "")
        {
            AddAcquisitionChannelToAcquisition(SelectedAcquisitionRow, channelName, label);
        }

        /// <summary>
        /// Moving to the last item relies on the new ROI being last in the filtered view; that move
        /// sets SelectedAcquisitionROIRow through AcquisitionROIs_CurrentChanged, which the
        /// following call needs as its parent.
        /// </summary>
        public void AddAcquisitionROIToSelectedPanorama()
        {
            if (SelectedPanoramaRow == null) return;

            var newRow = Schemas.NewAcquisitionROIRow;
            newRow.Description = AnAcquisitionROIRow.Description;
            newRow.ROIType = AnAcquisitionROIRow.ROIType;
            AddNewRow(SelectedPanoramaRow, newRow);
            AcquisitionROIs.MoveCurrentToLast();
            AddNewAcquisitionToSelectedAcquisitionROI();
        }

        /// <summary>
        /// Attaches to the last ROI row of the table regardless of selection; with no ROI rows the
        /// parent is null and AddNewRow adds nothing.
        /// </summary>
        public void AddNewAcquisition()
        {
            var parentRow = Schemas.InternalSchema.AcquisitionROI.LastOrDefault();
            var newRow = Schemas.NewAcquisitionRow;
            AddNewRow(parentRow, newRow);
        }

        /// <summary>
        /// Attaches to the last panorama row; nothing is added when the table is empty.
        /// </summary>
        public void AddNewAcquisitionROI()
        {
            var parentRow = Schemas.InternalSchema.Panorama.LastOrDefault();
            var newRow = Schemas.NewAcquisitionROIRow;
            AddNewRow(parentRow, newRow);
        }

        public void AddNewAcquisitionToSelectedAcquisitionROI()
        {
            var parentRow = SelectedAcquisitionROIRow;
            if (parentRow == null) return;
            var childRow = Schemas.NewAcquisitionRow;

            // The new acquisition starts from the last acquisition row of the whole table via
            // CopyFrom; OrderNumber is set afterwards, so with two acquisitions already under this
            // ROI it gets 2 whatever was copied.
            var oldAcq = Schemas.InternalSchema.Acquisition.LastOrDefault();
            if (oldAcq != null) childRow.CopyFrom(oldAcq);
            childRow.OrderNumber = Schemas.InternalSchema.Acquisition.Count(x => x.AcquisitionROIID == parentRow.ID);
            AddNewRow(parentRow, childRow);
            // Each acquisition made here gets X, Y and Z channels at orders 0, 1 and 2, which the
            // channel filter, GetExtendedAcquisitionChannels and ClearChannels treat apart from
            // ordinary channels.
            var xChannelRow = Schemas.NewAcquisitionChannelRow;
            xChannelRow.ChannelName = "X";
            xChannelRow.ChannelLabel = "X";
            xChannelRow.OrderNumber = 0;
            AddNewRow(childRow, xChannelRow);
            var yChannelRow = Schemas.NewAcquisitionChannelRow;
            yChannelRow.ChannelName = "Y";
            yChannelRow.ChannelLabel = "Y";
            yChannelRow.OrderNumber = 1;
            AddNewRow(childRow, yChannelRow);
            var zChannelRow = Schemas.NewAcquisitionChannelRow;
            zChannelRow.ChannelName = "Z";
            zChannelRow.ChannelLabel = "Z";
            zChannelRow.OrderNumber = 2;
            AddNewRow(childRow, zChannelRow);

            // Finds the wrapper by ID and makes it current, which sets SelectedAcquisitionRow and
            // refreshes the channel view.
            var newExtendedAcquisition = Schemas.ExtendedAcquisitions.FirstOrDefault(x => x.AcquisitionRow.ID == childRow.ID);

            Acquisitions.MoveCurrentTo(newExtendedAcquisition);
        }

        /// <summary>
        /// Attaches to the last slide row; nothing is added when there are no slides.
        /// </summary>
        public void AddNewPanorama()
        {
            var parentRow = Schemas.InternalSchema.Slide.LastOrDefault();
            var panoramaRow = Schemas.NewPanoramaRow;

            AddNewRow(parentRow, panoramaRow);
        }

        /// <summary>
        /// OrderNumber appends the point after the ROI's existing points; slide coordinates start
        /// at zero.
        /// </summary>
        public void AddNewROIPointToSelectedAcquisitionROI(int pixelX, int pixelY)
        {
            var parentRow = SelectedAcquisitionROIRow;

            if (parentRow == null)
            {
                return;
            }
            var roiPointRow = Schemas.NewROIPointRow;

            roiPointRow.PanoramaPixelXPos = pixelX;
            roiPointRow.PanoramaPixelYPos = pixelY;
            roiPointRow.OrderNumber = GetROIPoints(parentRow.ID).Count();
            roiPointRow.SlideXPosUm = 0.0;
            roiPointRow.SlideYPosUm = 0.0;

            AddNewRow(parentRow, roiPointRow);
        }

        public void AddNewROIPointToSelectedAcquisitionROI(List<Point> points)
        {
            var parentRow = SelectedAcquisitionROIRow;

            if (parentRow == null)
            {
                return;
            }
            // OrderNumber is recounted after each add, so three points added to an ROI with two
            // points get 2, 3 and 4; coordinates are truncated by the int cast, 10.7 becoming 10.
            points.ForEach(p =>
            {
                var roiPointRow = Schemas.NewROIPointRow;

                roiPointRow.PanoramaPixelXPos = (int)p.X;
                roiPointRow.PanoramaPixelYPos = (int)p.Y;
                roiPointRow.OrderNumber = GetROIPoints(parentRow.ID).Count();
                roiPointRow.SlideXPosUm = 0.0;
                roiPointRow.SlideYPosUm = 0.0;

                AddNewRow(parentRow, roiPointRow);
            });
        }

        /// <summary>
        /// SetParentRow links the child through the data relation between the two tables before the
        /// row joins its table, so the foreign key is set when the add is checked against
        /// constraints. A null parent or child adds nothing.
        /// </summary>
        public void AddNewRow<T, U>(T parentRow, U childRow) where T : DataRow where U : DataRow
        {
            if (childRow == null || parentRow == null)
            {
                return;
            }

            DataRow dr = childRow;
            dr.SetParentRow(parentRow);
            dr.Table.Rows.Add(dr);
        }

        /// <summary>
        /// Adds a row without a parent; SetSlide uses it for slide rows.
        /// </summary>
        public void AddNewRow<T>(T childRow) where T : DataRow
        {
            if (childRow == null)
            {
                return;
            }

            DataRow dr = childRow;
            dr.Table.Rows.Add(dr);
        }

        /// <summary>
        /// Rejects a null panorama or one with zero width or height. The fields are copied into a
        /// fresh row of this schema instead of adding the given row, and the new panorama is then
        /// made current, which selects it.
        /// </summary>
        public void AddPanoramaToSelectedSlide(MCDSchema.PanoramaRow panorama)
        {
            var parentRow = SelectedSlideRow;
            if (parentRow == null || panorama == null || panorama.PixelHeight == 0 || panorama.PixelWidth == 0) return;

            var row = Schemas.NewPanoramaRow;
            row.Description = panorama.Description;
            row.SlideX1PosUm = panorama.SlideX1PosUm;
            row.SlideX2PosUm = panorama.SlideX2PosUm;
            row.SlideX3PosUm = panorama.SlideX3PosUm;
            row.SlideX4PosUm = panorama.SlideX4PosUm;
            row.SlideY1PosUm = panorama.SlideY1PosUm;
            row.SlideY2PosUm = panorama.SlideY2PosUm;
            row.SlideY3PosUm = panorama.SlideY3PosUm;
            row.SlideY4PosUm = panorama.SlideY4PosUm;
            row.PixelHeight = panorama.PixelHeight;
            row.PixelScaleCoef = panorama.PixelScaleCoef;
            row.PixelWidth = panorama.PixelWidth;

            AddNewRow(parentRow, row);

            var ep = Schemas.ExtendedPanoramas.FirstOrDefault(x => x.PanoramaRow.ID == row.ID);

            Panoramas.MoveCurrentTo(ep);
        }

        /// <summary>
        /// Works on the first slide row, overwriting it or adding one when none exist. Setting
        /// SelectedSlideRow to null first empties the panorama view and clears its current item;
        /// setting it to row then refreshes the view and moves to the first panorama, so the
        /// panorama selection is rebuilt even when that slide was already selected.
        /// </summary>
        public void SetSlide(IMCSlides.SlideRow slide)
        {
            if (slide == null) return;

            MCDSchema.SlideRow row = GetSlideRow();
            if (row == null)
            {
                row = Schemas.NewSlideRow;
                AddNewRow(row);
            }
            row.Description = slide.Description;
            row.HeightUm = slide.HeightUm;
            row.WidthUm = slide.WidthUm;
            row.ImageFile = slide.ImageFile;
            SelectedSlideRow = null;
            SelectedSlideRow = row;
        }

        /// <summary>
        /// Expects a DataRowView whose row is an IMCSlides.SlideRow; anything else leaves the data
        /// unchanged.
        /// </summary>
        public void SetSlideRow(object slideObject)
        {
            DataRowView drw = slideObject as DataRowView;
            if (drw == null) return;

            SetSlide(drw.Row as IMCSlides.SlideRow);
        }

        public IEnumerable<MCDSchema.AcquisitionChannelRow> GetAcquisitionChannels(int acqID)
        {
            return Schemas.InternalSchema.AcquisitionChannel.Where(x => x.AcquisitionID == acqID);
        }

        /// <summary>
        /// Returns the first acquisition under the given ROI, or null when it has none.
        /// </summary>
        public ExtendedAcquisition GetExtendedAcquisition (int acqROIID)
        {
            return Schemas.ExtendedAcquisitions.FirstOrDefault(x => x.AcquisitionRow.AcquisitionROIID == acqROIID);
        }

        /// <summary>
        /// Leaves out the X, Y and Z coordinate channels that
        /// AddNewAcquisitionToSelectedAcquisitionROI creates.
        /// </summary>
        public IEnumerable<ExtendedChannel> GetExtendedAcquisitionChannels(int acqID)
        {
            return Schemas.ExtendedAcquisitionChannels.Where(x => x.AcquisitionChannelRow.AcquisitionID == acqID && x.AcquisitionChannelRow.ChannelName != "X" && x.AcquisitionChannelRow.ChannelName != "Y" && x.AcquisitionChannelRow.ChannelName != "Z");
        }

        public IEnumerable<ExtendedAcquisition> GetExtendedAcquisitions(int panoramaID)
        {
            return Schemas.ExtendedAcquisitions.Where(x => x.AcquisitionRow.AcquisitionROIRow.PanoramaID == panoramaID);
        }

        public IEnumerable<ExtendedPanorama> GetExtendedPanoramas(int slideId)
        {
            return Schemas.ExtendedPanoramas.Where(x => x.PanoramaRow.SlideID == slideId);
        }

        public IEnumerable<MCDSchema.PanoramaRow> GetPanoramas()
        {
            return Schemas.InternalSchema.Panorama;
        }

        /// <summary>
        /// Ordered by OrderNumber, which the add methods assign as a running count, so points come
        /// back in the order they were added.
        /// </summary>
        public IEnumerable<MCDSchema.ROIPointRow> GetROIPoints(int id)
        {
            return Schemas.InternalSchema.ROIPoint.Where(x => x.AcquisitionROIID == id).OrderBy(x => x.OrderNumber);
        }

        /// <summary>
        /// The first slide wrapper's row, or null when there are no slides.
        /// </summary>
        public MCDSchema.SlideRow GetSlideRow()
        {
            return Schemas.ExtendedSlides.Select(x => x.SlideRow).FirstOrDefault();
        }
        /// <summary>
        /// Nothing passes without a live selected acquisition. Names of one character are hidden,
        /// which removes X, Y and Z, while a channel named Ch1 passes.
        /// </summary>
        private bool FilterAcquisitionChannels(object o)
        {
            ExtendedChannel ec = o as ExtendedChannel;

            if (SelectedAcquisitionRow == null || SelectedAcquisitionRow.RowState == DataRowState.Detached || ec == null || ec.AcquisitionChannelRow.RowState == DataRowState.Detached)
            {
                return false;
            }
            else
            {
                return ec.AcquisitionChannelRow.AcquisitionID == SelectedAcquisitionRow.ID && ec.AcquisitionChannelRow.ChannelName.Length > 1;
            }
        }

        /// <summary>
        /// Only live ROIs of the live selected panorama pass.
        /// </summary>
        private bool FilterAcquisitionROIs(object o)
        {
            ExtendedAcquisitionROI eacqroi = o as ExtendedAcquisitionROI;

            if (SelectedPanoramaRow == null || SelectedPanoramaRow.RowState == DataRowState.Detached || eacqroi == null || eacqroi.AcquisitionROIRow.RowState == DataRowState.Detached)
            {
                return false;
            }
            else
            {
                return eacqroi.AcquisitionROIRow.PanoramaID == SelectedPanoramaRow.ID;
            }
        }

        /// <summary>
        /// Matches on the panorama of the acquisition's ROI, so the view holds the acquisitions
        /// under every ROI of the selected panorama.
        /// </summary>
        private bool FilterAcquisitions(object o)
        {
            ExtendedAcquisition ea = o as ExtendedAcquisition;

            if (SelectedPanoramaRow == null || SelectedPanoramaRow.RowState == DataRowState.Detached || ea == null || ea.AcquisitionRow.RowState == DataRowState.Detached)
            {
                return false;
            }
            else
            {
                return ea.AcquisitionRow.AcquisitionROIRow.PanoramaID == SelectedPanoramaRow.ID;
            }
        }

        /// <summary>
        /// Only live panoramas of the live selected slide pass.
        /// </summary>
        private bool FilterPanoramas(object o)
        {
            ExtendedPanorama ep = o as ExtendedPanorama;

            if (SelectedSlideRow == null || SelectedSlideRow.RowState == DataRowState.Detached || ep == null || ep.PanoramaRow.RowState == DataRowState.Detached)
            {
                return false;
            }
            else
            {
                return ep.PanoramaRow.SlideID == SelectedSlideRow.ID;
            }
        }

        /// <summary>
        /// Commits pending changes in both schemas, after which remaining rows report Unchanged and
        /// deleted rows are removed from their tables.
        /// </summary>
        public void AcceptChanges()
        {
            Schemas.InternalSchema.AcceptChanges();
            Schemas.PublicSchema.AcceptChanges();
        }

        public void ClearChannels(MCDSchema.AcquisitionRow acquisition)
        {
            if (acquisition == null) return;

            // ToList takes a snapshot before removing, so the removals do not alter the sequence
            // being walked; X, Y and Z stay.
            var channelsToRemove = Schemas.ExtendedAcquisitionChannels.Where(x => x.AcquisitionChannelRow.AcquisitionID == acquisition.ID && x.AcquisitionChannelRow.ChannelName != "X" && x.AcquisitionChannelRow.ChannelName != "Y" && x.AcquisitionChannelRow.ChannelName != "Z").ToList();
            for (var i = 0; i < channelsToRemove.Count(); i++)
            {
                Schemas.ExtendedAcquisitionChannels.Remove(channelsToRemove[i]);
            }
        }

        public void ClearCurrentChannels()
        {
            ClearChannels(SelectedAcquisitionRow);
        }

        /// <summary>
        /// Clearing the selections first makes every filter reject all items while Schemas reloads.
        /// The views are then moved to their first items from parent to child, each move setting
        /// the selection that the next view's filter needs.
        /// </summary>
        public void Initialize(MCDSchemas schemas)
        {
            SelectedPanoramaRow = null;
            SelectedAcquisitionROIRow = null;
            SelectedAcquisitionRow = null;
            SelectedSlideRow = null;
            Schemas.Initialize(schemas);
            Slides.MoveCurrentToFirst();
            Panoramas.MoveCurrentToFirst();
            AcquisitionROIs.MoveCurrentToFirst();
            Acquisitions.MoveCurrentToFirst();
        }

        /// <summary>
        /// Groups the points lying on any of the four pixel positions by ROI and returns true when
        /// some ROI has exactly four such points; an ROI whose four points sit on the four given
        /// corners matches, while a group of five matching points does not count.
        /// </summary>
        public bool ROIPointsExist (int x1p, int y1p, int x2p, int y2p, int x3p, int y3p, int x4p, int y4p)
        {
            var numMatchingRows = Schemas.InternalSchema.ROIPoint.Where(x => (x.PanoramaPixelXPos == x1p && x.PanoramaPixelYPos == y1p) || (x.PanoramaPixelXPos == x2p && x.PanoramaPixelYPos == y2p) || (x.PanoramaPixelXPos == x3p && x.PanoramaPixelYPos == y3p) || (x.PanoramaPixelXPos == x4p && x.PanoramaPixelYPos == y4p))
                .GroupBy(x => x.AcquisitionROIID)
                .Where(x => x.Count() == 4)
                .Select(x => x.Key).Count();

            return numMatchingRows > 0;
        }

        public bool ValidateData()
        {
            return true;
        }

        bool TestFunc(IEnumerable<MCDSchema.ROIPointRow> points)
        {
            return false;
        }

        public ICollectionView AcquisitionChannels { get; set; }

        public ICollectionView AcquisitionROIs { get; set; }

        public ICollectionView Acquisitions { get; set; }

        public IEnumerable<MCDSchema.AcquisitionRow> AllAcquisitions
        {
            get
            {
                return Schemas.InternalSchema.Acquisition;
            }
        }

        /// <summary>
        /// Returns null, not an empty sequence, when nothing is selected; the other Current
        /// properties do the same.
        /// </summary>
        public IEnumerable<ExtendedChannel> CurrentAcquisitionChannels
        {
            get
            {
                if (SelectedAcquisitionRow != null)
                {
                    return GetExtendedAcquisitionChannels(SelectedAcquisitionRow.ID);
                }
                return null;
            }
        }

        public IEnumerable<MCDSchema.AcquisitionROIRow> CurrentAcquisitionROIs
        {
            get
            {
                if (SelectedPanoramaRow != null)
                {
                    return Schemas.InternalSchema.AcquisitionROI.Where(x => x.PanoramaID == SelectedPanoramaRow.ID);
                }
                return null;
            }
        }

        public IEnumerable<ExtendedPanorama> CurrentPanoramas
        {
            get
            {
                if (SelectedSlideRow != null)
                {
                    return GetExtendedPanoramas(SelectedSlideRow.ID);
                }
                return null;
            }
        }

        /// <summary>
        /// Panoramas of the selected slide whose IsSelected flag is set.
        /// </summary>
        public IEnumerable<ExtendedPanorama> CurrentSelectedPanoramas
        {
            get
            {
                if (SelectedSlideRow != null)
                {
                    return GetExtendedPanoramas(SelectedSlideRow.ID).Where(x => x.PanoramaRow.IsSelected);
                }
                return null;
            }
        }

        /// <summary>
        /// Acquisitions flagged IsSelected that are still attached and have at least one channel,
        /// in ID order.
        /// </summary>
        public IEnumerable<ExtendedAcquisition> MarkedAcquisitions
        {
            get
            {
                return Schemas.ExtendedAcquisitions
                    .Where(x => x.AcquisitionRow.RowState != DataRowState.Detached && x.AcquisitionRow.IsSelected && x.AcquisitionRow.AcquisitionChannels.Count() > 0)
                    .OrderBy(x => x.AcquisitionRow.ID);
            }
        }

        public ICollectionView Panoramas { get; set; }

        public ICollectionView Slides { get; set; }

        public MCDSchema.AcquisitionROIRow AnAcquisitionROIRow { get; set; }

        public MCDSchema.PanoramaRow APanoramaRow { get; set; }

        public MCDSchemas Schemas { get; private set; }

        /// <summary>
        /// Setting it refreshes the acquisition view.
        /// </summary>
        public MCDSchema.AcquisitionROIRow SelectedAcquisitionROIRow
        {
            get
            {
                return selectedAcquisitionROIRow;
            }
            private set
            {
                SetProperty(ref selectedAcquisitionROIRow, value, "SelectedAcquisitionROIRow");
                try
                {
                    Acquisitions.Refresh();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Setting it refreshes the channel view, whose filter reads this row.
        /// </summary>
        public MCDSchema.AcquisitionRow SelectedAcquisitionRow
        {
            get
            {
                return selectedAcquisitionRow;
            }
            private set
            {
                SetProperty(ref selectedAcquisitionRow, value, "SelectedAcquisitionRow");
                try
                {
                    AcquisitionChannels.Refresh();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Publicly settable; besides storing the row it copies it into the APanoramaRow template
        /// and refreshes the ROI and acquisition views, whose filters both read this row.
        /// </summary>
        public MCDSchema.PanoramaRow SelectedPanoramaRow
        {
            get
            {
                return selectedPanoramaRow;
            }
            set
            {
                ForceSetProperty(ref selectedPanoramaRow, value, "SelectedPanoramaRow");
                APanoramaRow.CopyFrom(selectedPanoramaRow);
                try
                {
                    AcquisitionROIs.Refresh();
                    Acquisitions.Refresh();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Refreshes the panorama view and moves it to its first item, which through
        /// Panoramas_CurrentChanged selects that panorama or clears the selection when the slide
        /// has none.
        /// </summary>
        public MCDSchema.SlideRow SelectedSlideRow
        {
            get
            {
                return selectedSlideRow;
            }
            set
            {
                ForceSetProperty(ref selectedSlideRow, value, "SelectedSlideRow");
                try
                {
                    Panoramas.Refresh();
                    Panoramas.MoveCurrentToFirst();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
