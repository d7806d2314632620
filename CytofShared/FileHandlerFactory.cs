/*
 * Picks a file handler by extension, and reads and writes MCD files laid out as a header at byte
 * 0, then the slide image and other content, then two schema blocks whose start the header
 * records. MCDFileHandler keeps the current file name and the in-memory header, and each write
 * sets a serializer's offset, writes, and then rewrites the header so it points at the schemas
 * again. Read or Create must run first, since every other member works on the file and header they
 * set up. A sibling .schema file holds a backup of the schemas, used when the file's own schemas
 * cannot be read, and deleted whenever the schemas are written.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.IO;
using Pelmemex.IMC.Contracts.Interfaces;
using CytofShared;
using Pelmemex.IMC.Contracts.Enums;


namespace CytofShared
{
    [Export]
    public class FileHandlerFactory
    {
        /// <summary>
        /// Collection of specific file handling strategies
        /// </summary>
        [ImportMany]
        private System.Collections.Generic.IEnumerable<Lazy<IIMCFileHandlingStrategy, ITypedMetadata>> fileHandlingStrategies;
        /// <summary>
        /// Shows the error box when no strategy matches the extension.
        /// </summary>
        [Import]
        private IMessageService messageService;

        /// <summary>
        /// Returns null both for a null or empty name and for an unknown extension; only the second
        /// shows a message. The extension keeps its dot and is compared in any case, so "a.MCD"
        /// matches ".mcd".
        /// </summary>
        public IIMCFileHandlingStrategy GetFileHandler(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return null;
            //Find file handler with specified extension
            IIMCFileHandlingStrategy handler =
                fileHandlingStrategies.Where(
                    x =>
                        string.Equals(x.Metadata.Type, System.IO.Path.GetExtension(filename), StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Value)
                    .FirstOrDefault();
            if (handler == null)
            {
                messageService.ShowMessage("Could not recognize the file " + Path.GetFileName(filename),
                    "Unknown file type", MessageButtons.OK, MessageIcon.Error);
            }
            return handler;
        }
    }

    [Export(typeof(IIMCFileHandlingStrategy))]
    [ExportMetadata("Type", ".mcd")]
    public class MCDFileHandler : IIMCFileHandlingStrategy
    {
        #region ctor

        /// <summary>
        /// The header starts empty so that Create can write it. Each serializer keeps its own read
        /// and write offsets, so every method sets the offset it needs before calling one.
        /// </summary>
        public MCDFileHandler()
        {
            this.mcdHeader = new MCDHeader();
            mcdHeaderSerializer = new Pelmemex.Shared.ComponentModel.BaseSerializer<MCDDataFormatter>();
            mcdImageSerializer = new Pelmemex.Shared.ComponentModel.BaseSerializer<CytofShared.Formatters.MCDImageFormatter>();
            mcdSchemaSerializer = new Pelmemex.Shared.ComponentModel.BaseSerializer<CytofShared.Formatters.MCDSchemaXmlFormatter>();
            mcdBackupSchemaSerializer = new Pelmemex.Shared.ComponentModel.BaseSerializer<CytofShared.Formatters.MCDSchemaFormatter>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The old backup is deleted first because the serializer opens with OpenOrCreate and does
        /// not truncate, so a shorter schema would otherwise leave stale bytes after it.
        /// </summary>
        public void CreateBackupSchema(MCDSchemas schemas)
        {
            string backupSchemaFilename = GetBackupSchemaFilename();
            DeleteBackupSchemaFile();
            mcdBackupSchemaSerializer.WriteOffset = 0;
            mcdBackupSchemaSerializer.Serialize(backupSchemaFilename, schemas);
        }
        public MCDSchemas Read(string filename)
        {
            // Filename must be set first, since ReadHeader, Create and ReadSchema all work on it.
            this.Filename = filename;
            try
            {
                if (System.IO.File.Exists(filename))
                {
                    ReadHeader();
                    // After a read the serializer's WriteOffset sits just past the header, so the
                    // slide image is taken to start right after it.
                    this.SlideImageOffset = mcdHeaderSerializer.WriteOffset;
                }
                else
                {
                    Create(filename);
                }
                MCDSchemas schemas = ReadSchema();
                // A null result means the XML has no MCDSchema element. The repair then rewrites
                // the schemas from the backup file, and a missing backup file makes its
                // deserialize throw.
                if (schemas == null)//The schemas might be misplaced
                {
                    this.TryRepairFooter();
                    schemas = ReadSchema();
                }
                return schemas;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
        public System.Drawing.Image ReadImage(long start, long end)
        {
            // Only start is used for reading; end is only checked against it, so an empty or
            // reversed range gives null.
            if (start >= end)
                return null;

            mcdImageSerializer.ReadOffset = start;
            // Any other image type, or a graph that is not an image, comes back as null through
            // the "as" cast.
            return mcdImageSerializer.Deserialize(this.Filename) as System.Drawing.Bitmap;
        }
        public void Save(MCDSchemas schemas)
        {
            WriteSchema(schemas);
        }
        public void Save(System.Drawing.Image image)
        {
            // The image is appended at the current end, and WriteImage then moves SchemasOffset to
            // the new end, so the schemas have to be saved again to be found.
            WriteImage(image, GetFileLength());
        }
        public void SaveAs(string filename, MCDSchemas schemas)
        {
            this.Save(schemas);
            // An exact string comparison: a path that differs only in case counts as a different
            // file and is copied.
            if (this.Filename.Equals(filename))
                return;
            System.IO.File.Copy(this.Filename, filename, true);
            this.Filename = filename;
            schemas.InternalSchema.Slide.ToList().ForEach(x => { x.Filename = filename; });
            // The second save writes the slides' new file name into the copy.
            this.Save(schemas);
        }
        public void SaveSlideImage(System.Drawing.Image image)
        {
            // A zero offset means neither Read nor Create set it, so nothing is written.
            if (SlideImageOffset > 0)
            {
                if (SlideImageOffset > this.GetFileLength())//If offsets were wrong
                {
                    SlideImageOffset = this.GetFileLength();
                }
                // Cuts away everything after the slide image, the schemas included, before the new
                // image is written there. Example: with an offset of 300 and a length of 9,000,
                // the file is cut to 300 bytes and the image is written from byte 300.
                this.Truncate(SlideImageOffset);
                WriteImage(image, SlideImageOffset);
            }
        }
        public void Truncate()
        {
            // The file is only cut when schemas can be read at SchemasOffset. Cutting there
            // removes them and anything after them.
            if (ReadSchema() == null) return;
            using (System.IO.FileStream fs = new System.IO.FileStream(Filename, System.IO.FileMode.Open, System.IO.FileAccess.Write))
            {
                fs.SetLength(mcdHeader.SchemasOffset);
            }
        }

        public void Truncate(long size)
        {
            using (System.IO.FileStream fs = new System.IO.FileStream(this.Filename, System.IO.FileMode.Open, System.IO.FileAccess.Write))
            {
                fs.SetLength(size);
            }
        }



        #endregion

        #region Private Methods

        private string GetBackupSchemaFilename()
        {
            // Example: "C:\data\run1.mcd" gives "C:\data\run1.schema".
            return $"{Path.GetDirectoryName(Filename)}\\{Path.GetFileNameWithoutExtension(Filename)}.schema";
        }

        private void DeleteBackupSchemaFile()
        {
            string backupSchemaFilename = GetBackupSchemaFilename();
            if (File.Exists(backupSchemaFilename))
            {
                File.Delete(backupSchemaFilename);
            }
        }

        private MCDSchemas ConvertFromXml(string schemaXml)
        {
            if (schemaXml == null) return null;
            // A missing MCDSchema element gives null, which Read treats as misplaced schemas.
            string srcSchema = ExtractSchemaXml(schemaXml, "<MCDSchema ", "</MCDSchema>");
            if (string.IsNullOrEmpty(srcSchema))
                return null;
            string pubSchema = ExtractSchemaXml(schemaXml, "<MCDPublic ", "</MCDPublic>");
            // The public element may be written self-closed, so its " />" ending is tried when no
            // closing tag is found.
            if (string.IsNullOrEmpty(pubSchema))
                pubSchema = ExtractSchemaXml(schemaXml, "<MCDPublic ", " />");
            if (string.IsNullOrEmpty(pubSchema))
                throw new Exception("Missing public segment");
            System.IO.StringReader publicReader = new System.IO.StringReader(pubSchema);
            System.IO.StringReader schemaReader = new System.IO.StringReader(srcSchema);
            return new MCDSchemas(publicReader, schemaReader, Filename);
        }

        private string ExtractSchemaXml(string xmlString, string startText, string endText)
        {
            string xmlSchema = string.Empty;
            if (string.IsNullOrEmpty(xmlString))
                return null;
            // Returns null when the input is empty or has no start text, and an empty string when
            // no end text follows the start. Otherwise it returns the span from the start text
            // through the end text, inclusive.
            int sPos = xmlString.IndexOf(startText);
            if (sPos < 0) return null;
            int ePos = xmlString.IndexOf(endText, sPos);
            if (sPos < 0 || ePos < 0 || ePos <= sPos)
                return xmlSchema;
            xmlSchema = xmlString.Substring(sPos, ePos - sPos + endText.Length);
            return xmlSchema;
        }
        public string GetSchemaXML()
        {
            // The raw XML from the last ReadSchema, or null before any read.
            return mcdSchemaXML;
        }
               
        public void Create(string filename)
        {
            MCDSchemas schemas = new MCDSchemas();
            this.Filename = filename;
            WriteHeader();
            // The header alone fills the new file here, so the slide image offset and the schema
            // offset both point at its end.
            this.SlideImageOffset = this.GetFileLength();
            schemas.InternalSchema.Slide.ToList().ForEach(x => { x.Filename = this.Filename; });
            WriteSchema(schemas, true);
        }

        private long GetFileLength()
        {
            System.IO.FileInfo info = new System.IO.FileInfo(Filename);
            return info.Length;
        }
        private bool IsSchemaSaved()
        {
            const int SchemasLength = 2000000;
            // Schemas count as saved in place when at most 2,000,000 bytes follow SchemasOffset
            // and they still read. Example: a length of 5,000,000 and an offset of 4,500,000 leave
            // a 500,000 byte tail, so they are rewritten in place.
            return ((GetFileLength() - mcdHeader.SchemasOffset) <= SchemasLength)
                && ReadSchema() != null;
        }

        private void ReadHeader()
        {
            this.mcdHeaderSerializer.ReadOffset = 0;
            this.mcdHeader = (MCDHeader)this.mcdHeaderSerializer.Deserialize(this.Filename);
        }
        private MCDSchemas ReadSchema()
        {
            try
            {
                // Any read error is wrapped in a new exception that keeps the original message and
                // inner exception.
                this.mcdSchemaSerializer.ReadOffset = mcdHeader.SchemasOffset;
                string schemaXml = this.mcdSchemaSerializer.Deserialize(this.Filename) as string;
                this.mcdSchemaXML = schemaXml;
                return ConvertFromXml(schemaXml);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        private void TryRepairFooter()
        {
            string backupSchemaFilename = GetBackupSchemaFilename();
            this.mcdBackupSchemaSerializer.ReadOffset = 0;
            MCDSchemas backupSchemas = this.mcdBackupSchemaSerializer.Deserialize(backupSchemaFilename) as MCDSchemas;
            if (backupSchemas == null)
                return;
            //Reconstruct the end offset of a region.
            var regions = backupSchemas.InternalSchema.Acquisition.Where(x => (x.DataStartOffset != 0 && x.DataEndOffset == 0)).ToList();
            if (regions.Count == 1)
                regions.First().DataEndOffset = GetFileLength() - 1;
            this.WriteSchema(backupSchemas);
        }

        private void WriteHeader()
        {
            this.mcdHeaderSerializer.WriteOffset = 0;
            this.mcdHeaderSerializer.Serialize(this.Filename, mcdHeader);
        }
        private void WriteImage(System.Drawing.Image image, long offset)
        {
            this.mcdImageSerializer.WriteOffset = offset;
            this.mcdImageSerializer.Serialize(this.Filename, image);
            // Whatever followed the image offset is now overwritten or past it, so the schemas are
            // marked as starting at the new end.
            mcdHeader.SchemasOffset = GetFileLength();
            WriteHeader();
        }

        private void WriteSchema(MCDSchemas schemas, bool force = false)
        {
            if (schemas == null) return;
            // The schemas are appended at the end when forced or when the old location does not
            // hold them; otherwise they overwrite the old ones in place.
            if (force || !IsSchemaSaved())
            {
                mcdHeader.SchemasOffset = this.GetFileLength();
            }
            schemas.AcceptChanges();
            this.mcdSchemaSerializer.WriteOffset = mcdHeader.SchemasOffset;
            this.mcdSchemaSerializer.Serialize(this.Filename, schemas.InternalSchema);
            // The public schema goes straight after the internal one, since each write advances
            // WriteOffset.
            this.mcdSchemaSerializer.Serialize(this.Filename, schemas.PublicSchema);
            this.WriteHeader();
            // Cuts off any bytes left from a longer earlier schema, then drops the backup because
            // the file now holds the current schemas.
            this.Truncate(this.mcdSchemaSerializer.WriteOffset);
            this.DeleteBackupSchemaFile();
        }
        #endregion

        public long WriteOffset
        {
            // The end of the file, where the next append lands.
            get { return this.GetFileLength(); }
        }

        /// <summary>
        /// The end of the header as found by Read or Create. SaveSlideImage writes only when it is
        /// above zero.
        /// </summary>
        public long SlideImageOffset
        {
            get;
            private set;
        }

        public string Filename
        {
            get;
            private set;
        }

        #region data
        /// <summary>
        /// Reads and writes the backup .schema file at offset 0.
        /// </summary>
        public Pelmemex.Shared.ComponentModel.BaseSerializer<CytofShared.Formatters.MCDSchemaFormatter> mcdBackupSchemaSerializer;        
        public Pelmemex.Shared.ComponentModel.BaseSerializer<MCDDataFormatter> mcdHeaderSerializer;
        public Pelmemex.Shared.ComponentModel.BaseSerializer<CytofShared.Formatters.MCDImageFormatter> mcdImageSerializer;
        /// <summary>
        /// Writes the internal and public schemas as consecutive blocks, and reads them back as one
        /// XML string.
        /// </summary>
        public Pelmemex.Shared.ComponentModel.BaseSerializer<CytofShared.Formatters.MCDSchemaXmlFormatter> mcdSchemaSerializer;
        /// <summary>
        /// The in-memory copy of the file header. SchemasOffset is changed here before WriteHeader
        /// stores it.
        /// </summary>
        private MCDHeader mcdHeader;
        private string mcdSchemaXML;
        #endregion

    }
}
