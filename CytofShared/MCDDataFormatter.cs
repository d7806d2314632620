/*
 * Each call wraps a new BinaryFormatter around the current Binder, Context and SurrogateSelector,
 * so changing these properties affects the next call; by default the context marks file streaming
 * and the binder is an AllowedTypesBinder built with MCDHeader.
 */
#region

using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Pelmemex.Shared.ComponentModel;

#endregion

namespace CytofShared
{
    public class MCDDataFormatter : IFormatter
    {
        #region ctor

        public MCDDataFormatter()
        {
            // File state tells serialization callbacks and ISerializable types that the data goes
            // to or comes from persistent storage.
            Context = new StreamingContext(StreamingContextStates.File);
            // The container writes only its header through this formatter.
            Binder = new AllowedTypesBinder(typeof(MCDHeader));
        }

        #endregion

        #region public properties

        public SerializationBinder Binder { get; set; }
        public StreamingContext Context { get; set; }
        public ISurrogateSelector SurrogateSelector { get; set; }

        #endregion

        #region Deserialize

        public object Deserialize(Stream serializationStream)
        {
            // SurrogateSelector is null here unless a caller set it.
            var binaryFormatter = new BinaryFormatter(SurrogateSelector, Context) { Binder = Binder };
            return binaryFormatter.Deserialize(serializationStream);
        }

        #endregion

        #region Serialize

        public void Serialize(Stream serializationStream, object graph)
        {
            // A null graph writes nothing to the stream and raises no error.
            if (graph == null)
                return;
            var binaryFormatter = new BinaryFormatter(SurrogateSelector, Context) { Binder = Binder };
            binaryFormatter.Serialize(serializationStream, graph);
        }

        #endregion
    }
}
