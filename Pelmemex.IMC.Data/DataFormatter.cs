/*
 * Lets one array object be read as either bytes or floats.
 */
using System;

namespace Pelmemex.IMC.Data
{
	using System.Runtime.InteropServices;

	[StructLayout(LayoutKind.Explicit)]
	public struct DataFormatter
	{
		[FieldOffset(0)]
		public Byte[] Bytes;

		[FieldOffset(0)]
		public float[] Floats;
	}	
}
