/*
 * Two IFormatter implementations turn a float array into its raw bytes and read raw bytes back,
 * using an explicit-layout struct that overlays a byte array and a float array at the same offset.
 * The raw bytes carry no length prefix, so Deserialize takes its byte count from Context.Context.
 * PageDataFormatter returns the bytes still wrapped in the struct, while TextDataFormatter returns
 * them as floats.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Pelmemex.IMC.Data.Serialization.Formatters
{
	public class PageDataFormatter : IFormatter
	{
		public SerializationBinder Binder { get; set; }

		public StreamingContext Context { get; set; }

		public ISurrogateSelector SurrogateSelector { get; set; }

		public object Deserialize(Stream serializationStream)
		{
			// Context.Context must hold a boxed long here, because unboxing any other type throws.
			var buf = new Byte[(long)Context.Context];
			int read = 0, n;
			// The loop stops when the buffer is full or the stream ends, and a short stream leaves
			// the rest of the buffer zero.
			while (read < buf.Length && (n = serializationStream.Read(buf, read, buf.Length - read)) > 0)
				read += n;

			return new DataFormatter {Bytes = buf};
		}

		public void Serialize(Stream serializationStream, object graph)
		{
			var data = graph as float[];

			if (data == null)
				return;

			// Growing the array fourfold lets the byte view span the original floats. For example,
			// 2 floats become 8, and the byte view reports length 8, which covers the 8 raw bytes
			// of the first two floats.
			Array.Resize(ref data, data.Length * 4);

			byte[] buf;
			var df = new DataFormatter {Floats = data};
			buf = df.Bytes.Take(data.Length*4).ToArray();

			// The bytes are written as they are, with no length, and the writer is left open along
			// with the stream.
			new BinaryWriter(serializationStream).Write(buf);
		}
	}

	public class TextDataFormatter : IFormatter
	{
		/// <summary>
		/// This is the same overlay as the namespace-level DataFormatter, kept private to this
		/// formatter.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		struct
			DataFormatter
		{
			[FieldOffset(0)]
			public Byte[] Bytes;

			[FieldOffset(0)]
			public float[] Floats;
		}

		public SerializationBinder Binder { get; set; }

		public StreamingContext Context { get; set; }

		public ISurrogateSelector SurrogateSelector { get; set; }

		public object Deserialize(Stream serializationStream)
		{
			// This formatter needs a boxed int in Context.Context rather than a long.
			var buf = new Byte[(int)Context.Context];
			int read = 0, n;
			while (read < buf.Length && (n = serializationStream.Read(buf, read, buf.Length - read)) > 0)
				read += n;

			var df = new DataFormatter { Bytes = buf };
			// The float view reports the byte count as its length, so only a quarter of it is
			// taken. For example, 8 bytes give 2 floats.
			return df.Floats.Take(buf.Length / 4).ToArray();
		}

		public void Serialize(Stream serializationStream, object graph)
		{
			var data = graph as float[];

			if (data == null)
				return;

			Array.Resize(ref data, data.Length * 4);

			byte[] buf;
			var df = new DataFormatter {Floats = data};
			buf = df.Bytes.Take(data.Length*4).ToArray();

			new BinaryWriter(serializationStream).Write(buf);
		}
	}
}
