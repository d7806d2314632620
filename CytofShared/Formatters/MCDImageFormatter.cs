/*
 * Reads and writes Image objects with BinaryFormatter behind the IFormatter interface, with the
 * streaming context set to File by default. Reading hands the stream to a BinaryFormatter whose
 * binder is an AllowedTypesBinder given Bitmap and MCDHeader, and returns the resulting object as
 * is.
 */
using System.IO;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using Pelmemex.Shared.ComponentModel;

namespace CytofShared.Formatters
{
    public class MCDImageFormatter : IFormatter
    {
        public MCDImageFormatter()
        {
            this.Context = new StreamingContext(StreamingContextStates.File);
        }

        #region IFormatter Members

        public SerializationBinder Binder { get; set; }

        public StreamingContext Context { get; set; }

        public ISurrogateSelector SurrogateSelector { get; set; }

        public object Deserialize(Stream serializationStream)
        {
            // An image offset of 0 means none; the header found there reads as no image.
            var b = new BinaryFormatter { Binder = new AllowedTypesBinder(typeof(Bitmap), typeof(MCDHeader)) };
            return b.Deserialize(serializationStream);
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            var image = graph as Image;
            // Any graph that is not an Image, including null, leaves the stream untouched and
            // raises no error.
            if (image == null) return;
            var serializer = new BinaryFormatter();
            serializer.Serialize(serializationStream, image);
        }

        #endregion IFormatter Members
    }
}
