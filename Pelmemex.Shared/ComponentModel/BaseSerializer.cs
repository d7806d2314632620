using System.IO;
using System.Runtime.Serialization;

namespace Pelmemex.Shared.ComponentModel
{
    /// <summary>
    /// Reads and writes one object graph at a byte offset inside a file through TFormatter. The
    /// file is opened for each call and released afterwards.
    /// </summary>
    public class BaseSerializer<TFormatter> where TFormatter : IFormatter, new()
    {
        private readonly TFormatter formatter = new TFormatter();

        /// <summary>
        /// Where the last read or write ended.
        /// </summary>
        public long Position { get; set; }

        public long ReadOffset { get; set; }

        /// <summary>
        /// How many bytes a read asks for; handed to the formatter as its context's additional
        /// object.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Where the next write starts. Each read or write moves it to where it ended, so
        /// consecutive writes follow each other and after a read it points past what was read.
        /// </summary>
        public long WriteOffset { get; set; }

        public object Deserialize(string filename)
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(this.ReadOffset, SeekOrigin.Begin);
                this.formatter.Context = new StreamingContext(this.formatter.Context.State, this.Size);
                var graph = this.formatter.Deserialize(stream);
                this.Position = stream.Position;
                this.WriteOffset = this.Position;
                return graph;
            }
        }

        public void Serialize(string filename, object graph)
        {
            using (var stream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                stream.Seek(this.WriteOffset, SeekOrigin.Begin);
                this.formatter.Serialize(stream, graph);
                stream.Flush();
                this.Position = stream.Position;
                this.WriteOffset = this.Position;
            }
        }
    }
}
