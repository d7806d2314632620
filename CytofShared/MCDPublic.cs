/*
 * Mirrors part of the internal .mcd record set as a serializable DataSet of four tables: regions,
 * their points, acquisitions and channels. InitClass builds the tables and joins them by
 * relations. Each row's CopyFrom fills it from the matching internal row, so a row can be made
 * with its table's New method, filled and then added.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace CytofShared
{
    /// <summary>
    /// The public mirror of an .mcd file's regions, their points, acquisitions and channels, which
    /// MCDSchemas keeps in step with the internal record set. Rows refer to the internal regions by
    /// ROIID.
    /// </summary>
    [Serializable]
    public class MCDPublic : DataSet
    {
        /// <summary>
        /// Set as the set's Namespace in InitClass, so XML the set writes is qualified by it.
        /// </summary>
        public const string XmlNamespace = "http://tempuri.org/MCDPublic.xsd";

        public MCDPublic()
        {
            this.InitClass();
        }

        /// <summary>
        /// Passing false leaves the schema to InitClass, which runs first so GetSerializationData
        /// has the typed tables to load rows into.
        /// </summary>
        protected MCDPublic(SerializationInfo info, StreamingContext context) : base(info, context, false)
        {
            this.InitClass();
            this.GetSerializationData(info, context);
        }

        public AcquisitionDataTable Acquisition { get; private set; }

        public AcquisitionChannelDataTable AcquisitionChannel { get; private set; }

        public AcquisitionROIDataTable AcquisitionROI { get; private set; }

        public ROIPointDataTable ROIPoint { get; private set; }

        private void InitClass()
        {
            this.DataSetName = "MCDPublic";
            this.Namespace = XmlNamespace;
            this.AcquisitionROI = new AcquisitionROIDataTable();
            this.ROIPoint = new ROIPointDataTable();
            this.Acquisition = new AcquisitionDataTable();
            this.AcquisitionChannel = new AcquisitionChannelDataTable();
            // All four tables join the set before the relations below, since a relation can only
            // join tables of the same set.
            this.Tables.AddRange(new DataTable[] { this.AcquisitionROI, this.ROIPoint, this.Acquisition, this.AcquisitionChannel });

            // Points and acquisitions hang off a region through ROIID, and channels off an
            // acquisition through AcquisitionID; AcquisitionChannelRow.AcquisitionRow looks its
            // relation up by this name.
            this.Relate("AcquisitionROI_ROIPoint", this.AcquisitionROI.Columns["ROIID"], this.ROIPoint.Columns["ROIID"]);
            this.Relate("AcquisitionROI_Acquisition", this.AcquisitionROI.Columns["ROIID"], this.Acquisition.Columns["ROIID"]);
            this.Relate("Acquisition_AcquisitionChannel", this.Acquisition.Columns["ID"], this.AcquisitionChannel.Columns["AcquisitionID"]);
        }

        public class AcquisitionROIDataTable : RecordTable<AcquisitionROIRow>
        {
            public AcquisitionROIDataTable() : base("AcquisitionROI")
            {
                // No AddKey here: ROIID is the only column and is the parent column of both region
                // relations.
                this.AddColumn("ROIID", typeof(int));
            }

            public AcquisitionROIRow NewAcquisitionROIRow() => this.NewTypedRow();

            public void AddAcquisitionROIRow(AcquisitionROIRow row) => this.Rows.Add(row);
        }

        public class AcquisitionROIRow : RecordRow
        {
            internal AcquisitionROIRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int ROIID { get => this.Get<int>("ROIID"); set => this.Set("ROIID", value); }

            public void CopyFrom(MCDSchema.AcquisitionROIRow source)
            {
                // The internal region's own ID becomes ROIID; its PanoramaID, Description and
                // ROIType are not carried over. For example, an internal region with ID 7 gives a
                // public row with ROIID 7, which its public points and acquisitions match on.
                this.ROIID = source.ID;
            }
        }

        public class ROIPointDataTable : RecordTable<ROIPointRow>
        {
            public ROIPointDataTable() : base("ROIPoint")
            {
                this.AddColumn("ROIID", typeof(int));
                this.AddColumn("OrderNumber", typeof(int), 0);
            }

            public ROIPointRow NewROIPointRow() => this.NewTypedRow();

            public void AddROIPointRow(ROIPointRow row) => this.Rows.Add(row);
        }

        public class ROIPointRow : RecordRow
        {
            internal ROIPointRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int OrderNumber { get => this.Get<int>("OrderNumber"); set => this.Set("OrderNumber", value); }

            public int ROIID { get => this.Get<int>("ROIID"); set => this.Set("ROIID", value); }

            public void CopyFrom(MCDSchema.ROIPointRow source)
            {
                // The source's table has no ROIID column and names its region column
                // AcquisitionROIID; OrderNumber is the one column name both tables share.
                this.CopyValues(source);
            }
        }

        public class AcquisitionDataTable : RecordTable<AcquisitionRow>
        {
            public AcquisitionDataTable() : base("Acquisition")
            {
                this.AddKey();
                this.AddColumn("ROIID", typeof(int));
                this.AddColumn("OrderNumber", typeof(int), 0);
                // Takes its value columns from the internal acquisition table's helper, so both
                // tables hold the same description, time, offset, plume, size, spacing and
                // template columns.
                MCDSchema.AcquisitionDataTable.AddValueColumns(this);
            }

            public AcquisitionRow NewAcquisitionRow() => this.NewTypedRow();

            public void AddAcquisitionRow(AcquisitionRow row) => this.Rows.Add(row);
        }

        public class AcquisitionRow : RecordRow
        {
            internal AcquisitionRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }

            public int OrderNumber { get => this.Get<int>("OrderNumber"); set => this.Set("OrderNumber", value); }

            public int ROIID { get => this.Get<int>("ROIID"); set => this.Set("ROIID", value); }

            public void CopyFrom(MCDSchema.AcquisitionRow source)
            {
                // As with points, the source's region column is AcquisitionROIID rather than
                // ROIID; ID, OrderNumber and the shared value columns have the same names in both
                // tables.
                this.CopyValues(source);
            }
        }

        public class AcquisitionChannelDataTable : RecordTable<AcquisitionChannelRow>
        {
            public AcquisitionChannelDataTable() : base("AcquisitionChannel")
            {
                // No key column; the internal ID, ChannelName and ChannelLabel have no column in
                // this table.
                this.AddColumn("AcquisitionID", typeof(int));
                this.AddColumn("OrderNumber", typeof(int), 0);
            }

            public AcquisitionChannelRow NewAcquisitionChannelRow() => this.NewTypedRow();

            public void AddAcquisitionChannelRow(AcquisitionChannelRow row) => this.Rows.Add(row);
        }

        public class AcquisitionChannelRow : RecordRow
        {
            internal AcquisitionChannelRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// GetParentRow gives null when no acquisition with this AcquisitionID is in the set.
            /// </summary>
            public AcquisitionRow AcquisitionRow => (AcquisitionRow)this.GetParentRow("Acquisition_AcquisitionChannel");

            public int OrderNumber { get => this.Get<int>("OrderNumber"); set => this.Set("OrderNumber", value); }

            public void CopyFrom(MCDSchema.AcquisitionChannelRow source)
            {
                this.CopyValues(source);
            }
        }
    }
}
