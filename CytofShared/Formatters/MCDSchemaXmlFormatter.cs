/*
 * Writes a DataSet as indented UTF-16 XML with no inline schema. Reading gives back that text as a
 * raw string, not a DataSet.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;

namespace CytofShared.Formatters
{
    public class MCDSchemaXmlFormatter : IFormatter
    {
        public MCDSchemaXmlFormatter()
        {
            this.Context = new StreamingContext(StreamingContextStates.File);
        }

        #region IFormatter Members

        public SerializationBinder Binder { get; set; }

        public StreamingContext Context { get; set; }

        public ISurrogateSelector SurrogateSelector { get; set; }

        public object Deserialize(Stream serializationStream)
        {
            // Reading assumes UTF-16 to match Serialize, and the reader is not disposed, so the
            // caller's stream stays open.
            var reader = new StreamReader(serializationStream, Encoding.Unicode);
            var firstLine = reader.ReadLine();

            if (string.IsNullOrWhiteSpace(firstLine))
                return null;
            // Only the first line is checked, so the MCDSchema element must start there or the
            // result is null.
            if (!firstLine.Contains("<MCDSchema"))
                return null;
            // ReadLine dropped the first line's terminator, so that line is joined straight onto
            // the remaining text.
            return firstLine + reader.ReadToEnd();
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            var ds = graph as DataSet;
            if (ds == null) return;
            var serializer = new XmlTextWriter(serializationStream, Encoding.Unicode) { Formatting = System.Xml.Formatting.Indented };
            ds.WriteXml(serializer, XmlWriteMode.IgnoreSchema);
        }

        #endregion IFormatter Members
    }
}
