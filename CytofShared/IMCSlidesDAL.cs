using System;
using System.ComponentModel.Composition;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Pelmemex.IMC.Contracts.Enums;
using Pelmemex.IMC.Contracts.Interfaces;

namespace CytofShared
{

    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class IMCSlidesDAL
    {
        [Import]
        private IMCSlides imcSlides;

        [Import]
        private IMessageService messageService;

        public string Filename { get; private set; }

        public IMCSlides.SlideDataTable Slides
        {
            get { return this.imcSlides.Slide; }
        }

        public void CancelIMCSlidesChanges()
        {
            if (this.imcSlides == null)
            {
                return;
            }

            this.imcSlides.RejectChanges();
        }

        public IMCSlides.SlideRow GetDefaultSlide()
        {
            return this.imcSlides.Slide.FirstOrDefault(x => x.IsDefault);
        }

        public void Initialize(string filename = "")
        {
            // A missing or empty filename leaves the library unloaded and Filename null.
            if (File.Exists(filename))
            {
                imcSlides.ReadXml(filename);

                // The handler is attached after ReadXml, so loading the file never runs the
                // single-default rule.
                imcSlides.Slide.ColumnChanged += new System.Data.DataColumnChangeEventHandler(this.Slide_ColumnChanged);

                // Replaces null ImageFile values with empty strings, so code reading ImageFile
                // never hits the typed row's null exception. The loaded rows and these edits are
                // then accepted, so a cancel neither drops the slides nor brings the nulls back.
                imcSlides.Slide.Where(x => x.IsImageFileNull()).ToList().ForEach(x => x.ImageFile = string.Empty);
                imcSlides.AcceptChanges();

                this.Filename = filename;
            }
        }

        public void SaveIMCSlides()
        {
            if (imcSlides == null)
            {
                return;
            }

            try
            {
                using (var fs = new FileStream(Filename, FileMode.Create))
                {
                    using (var writer = new XmlTextWriter(fs, Encoding.Unicode))
                    {
                        writer.Formatting = Formatting.Indented;

                        imcSlides.WriteXml(writer, System.Data.XmlWriteMode.IgnoreSchema);

                        writer.Close();
                    }

                    fs.Close();
                }

                // Changes are accepted only once written, so if writing fails they stay pending
                // and a later cancel can still undo them.
                imcSlides.AcceptChanges();
            }
            catch (Exception ex)
            {
                messageService.ShowMessage(ex.Message, "Error in save IMC Slides library changes", MessageButtons.OK, MessageIcon.Error);
            }
        }

        private void Slide_ColumnChanged(object sender, System.Data.DataColumnChangeEventArgs e)
        {
            if (e.Column.ColumnName == "IsDefault" && e.Row.Field<bool>(e.Column.ColumnName))
            {
                // Setting a row's IsDefault to true clears it on every other row, so at most one
                // slide is default. Clearing fires this handler again, but with false, so the
                // recursion stops after one level.
                this.imcSlides.Slide.Where(x => x.ID != e.Row.Field<int>("ID")).ToList().ForEach(x => x.IsDefault = false);
            }
        }
    }
}
