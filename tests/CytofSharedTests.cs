/*
 * Checks the MCD container, its schema sets, the slide library and the file handler factory, each
 * test in a temporary folder of its own that Dispose deletes. Most tests build a record set with
 * NewSchemas, write it through MCDFileHandler and read it back with a new handler, so only what
 * reached the file is seen. Others damage a file by truncating it or appending a serialized
 * Hashtable, and expect reading to refuse or repair it. MEF containers compose IMCSlidesDAL and
 * FileHandlerFactory with a message service double, so their reported messages can be checked.
 */
using System;
using System.Collections;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using CytofShared;
using Pelmemex.IMC.Contracts.Interfaces;
using Xunit;

namespace Pelmemex.IMC.Tests
{
    public class CytofSharedTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a new GUID-named folder
        /// and no two tests share files.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            // The recursive delete also takes the .schema, .xml and other files a test writes
            // beside its container.
            Directory.Delete(this.folder, true);
        }

        private static void Add(DataRow parent, DataRow child)
        {
            // The parent is set first, so the row enters its table already linked to it.
            child.SetParentRow(parent);
            child.Table.Rows.Add(child);
        }

        /// <summary>
        /// The default slide with one panorama, region and acquisition, whose channels are X, Y, Z,
        /// Yb(176) and Sm(152) in that order.
        /// </summary>
        private static MCDSchemas NewSchemas()
        {
            var schemas = new MCDSchemas();
            var panorama = schemas.NewPanoramaRow;
            // Single throws unless there is exactly one slide, so the new MCDSchemas is expected
            // to start with one slide.
            Add(schemas.InternalSchema.Slide.Single(), panorama);
            var roi = schemas.NewAcquisitionROIRow;
            Add(panorama, roi);
            var acquisition = schemas.NewAcquisitionRow;
            Add(roi, acquisition);
            // Order numbers follow the list, 0 to 4, so Yb(176) comes before Sm(152), out of mass
            // order; ReOrderChannels is later expected to swap them.
            var order = 0;
            foreach (var name in new[] { "X", "Y", "Z", "Yb(176)", "Sm(152)" })
            {
                var channel = schemas.NewAcquisitionChannelRow;
                channel.ChannelName = name;
                channel.OrderNumber = order++;
                Add(acquisition, channel);
            }

            return schemas;
        }

        [Fact]
        public void ContainerKeepsRecordSetsMirrorAndSlideImage()
        {
            var file = Path.Combine(this.folder, "run.mcd");
            var handler = new MCDFileHandler();
            handler.Create(file);
            var schemas = NewSchemas();
            var slide = schemas.InternalSchema.Slide.Single();
            using (var image = new Bitmap(4, 3))
            {
                image.SetPixel(1, 2, Color.Red);
                // The slide's image bounds are the handler's WriteOffset before and after the
                // image is saved.
                slide.ImageStartOffset = handler.WriteOffset;
                handler.Save(image);
                slide.ImageEndOffset = handler.WriteOffset;
            }

            // The schemas are saved after the offsets are set, so the saved slide carries them.
            handler.Save(schemas);

            var reader = new MCDFileHandler();
            // A separate handler reads, so nothing the writing handler holds can answer.
            var read = reader.Read(file);
            var readSlide = read.InternalSchema.Slide.Single();
            // Read is expected to set the slide's Filename to the path it read from.
            Assert.Equal(file, readSlide.Filename);
            var acquisition = read.InternalSchema.Acquisition.Single();
            Assert.Equal(read.InternalSchema.AcquisitionROI.Single().ID, acquisition.AcquisitionROIID);
            Assert.Equal(new[] { "X", "Y", "Z", "Yb(176)", "Sm(152)" }, read.InternalSchema.AcquisitionChannel.Where(x => x.AcquisitionID == acquisition.ID).Select(x => x.ChannelName));
            // PublicSchema is expected to mirror InternalSchema: one acquisition whose ROIID is
            // the internal AcquisitionROIID, with all five of its channels.
            var mirror = read.PublicSchema.Acquisition.Single();
            Assert.Equal(acquisition.AcquisitionROIID, mirror.ROIID);
            Assert.Equal(acquisition.AcquisitionROIID, read.PublicSchema.AcquisitionROI.Single().ROIID);
            Assert.Equal(5, read.PublicSchema.AcquisitionChannel.Count(x => x.AcquisitionRow.ID == mirror.ID));
            // The red pixel at (1, 2) checks that the pixels came back, not only the size.
            using (var picture = (Bitmap)reader.ReadImage(readSlide.ImageStartOffset, readSlide.ImageEndOffset))
            {
                Assert.Equal(new Size(4, 3), picture.Size);
                Assert.Equal(Color.Red.ToArgb(), picture.GetPixel(1, 2).ToArgb());
            }
        }

        [Fact]
        public void SaveAsCopiesTheFileAndPointsItsSlidesAtTheCopy()
        {
            var original = Path.Combine(this.folder, "original.mcd");
            var copy = Path.Combine(this.folder, "copy.mcd");
            var handler = new MCDFileHandler();
            handler.Create(original);
            var schemas = NewSchemas();

            // SaveAs is expected to switch the handler's Filename to copy and to write that path
            // into the slides it saves there.
            handler.SaveAs(copy, schemas);

            Assert.Equal(copy, handler.Filename);
            Assert.Equal(copy, new MCDFileHandler().Read(copy).InternalSchema.Slide.Single().Filename);
            // The file at original must still read back on its own after SaveAs.
            Assert.Single(new MCDFileHandler().Read(original).InternalSchema.Acquisition);
        }

        [Fact]
        public void SaveAsOverwritesAnExistingFile()
        {
            var original = Path.Combine(this.folder, "original.mcd");
            var copy = Path.Combine(this.folder, "copy.mcd");
            // copy already holds text that is no container; SaveAs must replace it so that copy
            // reads back as a valid container.
            File.WriteAllText(copy, "older");
            var handler = new MCDFileHandler();
            handler.Create(original);

            handler.SaveAs(copy, NewSchemas());

            Assert.Single(new MCDFileHandler().Read(copy).InternalSchema.Acquisition);
        }

        private static void AppendHashtable(string file)
        {
            // FileMode.Append creates the file if it does not exist and writes after its end, so
            // the Hashtable follows what the handler wrote.
            using (var stream = new FileStream(file, FileMode.Append))
            {
                new BinaryFormatter().Serialize(stream, new Hashtable());
            }
        }

        [Fact]
        public void ContainerRefusesATypeItNeverWritesInImageBackupSchemaOrHeader()
        {
            var file = Path.Combine(this.folder, "cut.mcd");
            var handler = new MCDFileHandler();
            handler.Create(file);
            handler.Truncate();
            // start is where the handler's writing ended, which is where AppendHashtable puts the
            // Hashtable.
            var start = handler.WriteOffset;
            AppendHashtable(file);

            // Offset 0, the header, still reads as no image.
            Assert.Null(handler.ReadImage(0, start));
            // Reading the Hashtable as an image is expected to fail with SerializationException
            // rather than return the object.
            Assert.Throws<SerializationException>(() => handler.ReadImage(start, handler.WriteOffset));
            // The backup schema sits beside the container as cut.schema; Read is expected to wrap
            // the refusal in a plain Exception.
            AppendHashtable(Path.Combine(this.folder, "cut.schema"));
            Assert.IsType<SerializationException>(Assert.Throws<Exception>(() => new MCDFileHandler().Read(file)).InnerException);
            // No handler ever created header.mcd, so the Hashtable stands where the header is
            // read.
            var header = Path.Combine(this.folder, "header.mcd");
            AppendHashtable(header);
            Assert.IsType<SerializationException>(Assert.Throws<Exception>(() => new MCDFileHandler().Read(header)).InnerException);
        }

        [Fact]
        public void ReadRepairsAMissingSchemaFooterFromTheBackup()
        {
            var file = Path.Combine(this.folder, "cut.mcd");
            var handler = new MCDFileHandler();
            handler.Create(file);
            handler.Truncate();
            var schemas = NewSchemas();
            // An acquisition cut off while its data was written: it starts but has no end yet, and
            // no schema footer follows it.
            schemas.InternalSchema.Acquisition.Single().DataStartOffset = handler.WriteOffset;
            // The backup records the acquisition with a start and no end, before the data bytes
            // are appended.
            handler.CreateBackupSchema(schemas);
            // Eight bytes stand for acquisition data, with no schema footer after them.
            File.AppendAllText(file, "12345678");
            var length = new FileInfo(file).Length;

            var read = new MCDFileHandler().Read(file);

            var acquisition = read.InternalSchema.Acquisition.Single();
            // The repair ends the acquisition at the last byte of the file: with a file length of
            // L, DataEndOffset is L - 1.
            Assert.Equal(length - 1, acquisition.DataEndOffset);
            Assert.Equal(AcquisitionStatus.Done, acquisition.Status);
            Assert.Equal(5, read.InternalSchema.AcquisitionChannel.Count());
            Assert.Single(read.PublicSchema.Acquisition);
        }

        [Fact]
        public void RemovingAnAcquisitionRemovesItsChannelsAndRegionInBothSets()
        {
            var schemas = NewSchemas();
            // After AcceptChanges the public mirror is expected to hold the five channels before
            // the removal.
            schemas.AcceptChanges();
            Assert.Equal(5, schemas.PublicSchema.AcquisitionChannel.Count());

            // Removing the extended acquisition is expected to take its channels and region from
            // both sets and the extended views, but to keep the panorama.
            schemas.ExtendedAcquisitions.Remove(schemas.ExtendedAcquisitions.Single());

            Assert.Empty(schemas.InternalSchema.Acquisition);
            Assert.Empty(schemas.InternalSchema.AcquisitionChannel);
            Assert.Empty(schemas.InternalSchema.AcquisitionROI);
            Assert.Empty(schemas.PublicSchema.Acquisition);
            Assert.Empty(schemas.PublicSchema.AcquisitionChannel);
            Assert.Empty(schemas.PublicSchema.AcquisitionROI);
            Assert.Empty(schemas.ExtendedAcquisitionChannels);
            Assert.Empty(schemas.ExtendedAcquisitionROIs);
            Assert.Single(schemas.InternalSchema.Panorama);
        }

        [Fact]
        public void EditingTheRegionOrOrderOfAnAcquisitionOrPointKeepsTheMirrorHandlersQuiet()
        {
            var schemas = NewSchemas();
            var point = schemas.NewROIPointRow;
            Add(schemas.InternalSchema.AcquisitionROI.Single(), point);

            // Record.Exception returns null when the action throws nothing, so these edits must
            // not make the mirror handlers throw.
            Assert.Null(Record.Exception(() => schemas.InternalSchema.Acquisition.Single().OrderNumber = 1));
            Assert.Null(Record.Exception(() => point.OrderNumber = 1));
        }

        [Fact]
        public void ReOrderChannelsNumbersByMass()
        {
            var schemas = NewSchemas();

            // X, Y and Z are expected to stay first and the masses to follow in rising order, 152
            // before 176, numbered 0 to 4 with no gaps.
            schemas.ReOrderChannels(schemas.InternalSchema.Acquisition.Single().ID);

            Assert.Equal(new[] { "X", "Y", "Z", "Sm(152)", "Yb(176)" }, schemas.InternalSchema.AcquisitionChannel.OrderBy(x => x.OrderNumber).Select(x => x.ChannelName));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, schemas.InternalSchema.AcquisitionChannel.OrderBy(x => x.OrderNumber).Select(x => x.OrderNumber));
        }

        [Fact]
        public void SlidesLibraryKeepsOneDefaultAndSavesItsSlides()
        {
            var file = Path.Combine(this.folder, "slides.xml");
            var library = new IMCSlides();
            foreach (var id in new[] { 1, 2 })
            {
                var row = (IMCSlides.SlideRow)library.Slide.NewRow();
                row.ID = id;
                row.Description = "Slide " + id;
                row.IsDefault = id == 1;
                // Slide 2 has an ImageFile of its own, slide 1 none.
                row.ImageFile = id == 2 ? string.Empty : null;
                library.Slide.Rows.Add(row);
            }

            // IgnoreSchema writes the rows without an XSD, so the library must load from data
            // alone.
            library.WriteXml(file, XmlWriteMode.IgnoreSchema);

            var slides = ComposeSlides(file);
            // Cancelling right after loading must keep the loaded rows; the null ImageFile of
            // slide 1 is expected to read as empty, like that of slide 2.
            slides.CancelIMCSlidesChanges();
            Assert.All(slides.Slides, x => Assert.Equal(string.Empty, x.ImageFile));
            // Making slide 2 the default is expected to clear the flag on slide 1, so there is
            // only one default.
            slides.Slides.Single(x => x.ID == 2).IsDefault = true;
            Assert.Equal(2, slides.GetDefaultSlide().ID);
            Assert.False(slides.Slides.Single(x => x.ID == 1).IsDefault);
            slides.SaveIMCSlides();
            // An edit after SaveIMCSlides is expected to go back to the saved value on cancel.
            slides.Slides.Single(x => x.ID == 1).Description = "edited";
            slides.CancelIMCSlidesChanges();
            Assert.Equal("Slide 1", slides.Slides.Single(x => x.ID == 1).Description);

            // A new composition reads the file again, so the new default must have been written by
            // SaveIMCSlides.
            var reloaded = ComposeSlides(file);
            Assert.Equal(2, reloaded.GetDefaultSlide().ID);
            Assert.Equal(new[] { "Slide 1", "Slide 2" }, reloaded.Slides.Select(x => x.Description));
            Assert.All(reloaded.Slides, x => Assert.Equal(string.Empty, x.ImageFile));
        }

        private static IMCSlidesDAL ComposeSlides(string file)
        {
            // The catalog holds only these two types; the message service double is added as a
            // ready export.
            var container = new CompositionContainer(new TypeCatalog(typeof(IMCSlidesDAL), typeof(IMCSlides)));
            container.ComposeExportedValue<IMessageService>(new MessageServiceDouble());
            var slides = container.GetExportedValue<IMCSlidesDAL>();
            // Initialize runs after composition, with the path of the library to load.
            slides.Initialize(file);
            return slides;
        }

        [Fact]
        public void FileHandlerFactoryPicksByExtensionAndReportsAnUnknownFile()
        {
            var messages = new MessageServiceDouble();
            var container = new CompositionContainer(new TypeCatalog(typeof(FileHandlerFactory), typeof(MCDFileHandler)));
            container.ComposeExportedValue<IMessageService>(messages);
            var factory = container.GetExportedValue<FileHandlerFactory>();

            Assert.IsType<MCDFileHandler>(factory.GetFileHandler("scan.mcd"));
            // The extension match ignores case.
            Assert.IsType<MCDFileHandler>(factory.GetFileHandler("SCAN.MCD"));
            Assert.Empty(messages.Messages);
            // An unknown extension gives null and one message naming the file.
            Assert.Null(factory.GetFileHandler("scan.png"));
            Assert.Equal("Could not recognize the file scan.png", messages.Messages.Single());
        }
    }
}
