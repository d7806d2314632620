/*
 * Keeps a catalogue of slide types as a DataSet exported for MEF composition: each row has a size
 * in micrometres, an optional image file and a default flag. The constructor builds the one Slide
 * table and adds it to the set. SlideRow reads and writes that table's columns by name through
 * typed properties.
 */
using System;
using System.ComponentModel.Composition;
using System.Data;

namespace CytofShared
{
    /// <summary>
    /// The slides library: the slide types an acquisition can be made on, one of them the default.
    /// </summary>
    [Export]
    public class IMCSlides : DataSet
    {
        public IMCSlides()
        {
            this.DataSetName = "IMCSlides";
            this.Slide = new SlideDataTable();
            // Adding the table to Tables makes it part of the set, so the set's XML reading and
            // writing and its Clear include it.
            this.Tables.Add(this.Slide);
        }

        public SlideDataTable Slide { get; private set; }

        public class SlideDataTable : RecordTable<SlideRow>
        {
            public SlideDataTable() : base("Slide")
            {
                this.AddKey();
                // Defaults to false, so a new row is not a default slide until IsDefault is set.
                this.AddColumn("IsDefault", typeof(bool), false);
                this.AddColumn("Description", typeof(string));
                this.AddColumn("WidthUm", typeof(double), 0.0);
                this.AddColumn("HeightUm", typeof(double), 0.0);
                this.AddColumn("ImageFile", typeof(string));
            }
        }

        public class SlideRow : RecordRow
        {
            internal SlideRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Description { get => this.Get<string>("Description"); set => this.Set("Description", value); }

            public double HeightUm { get => this.Get<double>("HeightUm"); set => this.Set("HeightUm", value); }

            public int ID { get => this.Get<int>("ID"); set => this.Set("ID", value); }

            public string ImageFile { get => this.Get<string>("ImageFile"); set => this.Set("ImageFile", value); }

            public bool IsDefault { get => this.Get<bool>("IsDefault"); set => this.Set("IsDefault", value); }

            public double WidthUm { get => this.Get<double>("WidthUm"); set => this.Set("WidthUm", value); }

            /// <summary>
            /// ImageFile has no default, so a new row holds null in it until set.
            /// </summary>
            public bool IsImageFileNull() => this.IsNull("ImageFile");
        }
    }
}
