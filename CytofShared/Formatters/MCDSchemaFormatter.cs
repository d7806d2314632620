/*
 * Reads and writes an MCDSchemas graph with BinaryFormatter behind IFormatter, with the streaming
 * context set to File by default. Deserialize gives its BinaryFormatter an AllowedTypesBinder
 * listing MCDSchemas, MCDSchema, MCDPublic and System.Version, and returns whatever object the
 * stream yields.
 */
using CytofShared;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using Pelmemex.Shared.ComponentModel;

namespace CytofShared.Formatters
{
    public class MCDSchemaFormatter : IFormatter
    {
        public MCDSchemaFormatter()
        {
            this.Context = new StreamingContext(StreamingContextStates.File);
        }

        #region IFormatter Members

        public SerializationBinder Binder { get; set; }

        public StreamingContext Context { get; set; }

        public ISurrogateSelector SurrogateSelector { get; set; }

        public object Deserialize(Stream serializationStream)
        {
            // A record set carries its remoting version as a System.Version.
            var b = new BinaryFormatter { Binder = new AllowedTypesBinder(typeof(MCDSchemas), typeof(MCDSchema), typeof(MCDPublic), typeof(System.Version)) };
            return b.Deserialize(serializationStream);
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            var schemas = graph as MCDSchemas;
            // A null graph, or any type other than MCDSchemas, writes nothing and raises no error.
            if (schemas == null) return;
            var serializer = new BinaryFormatter();
            serializer.Serialize(serializationStream, schemas);
        }
        #endregion IFormatter Members
    }
}
