using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Dalvitec.OPC.IMAPI2;

public partial class ISOFileBuilder
{
	/// <summary>
	/// Reads up to count bytes from the stream; readBytes tells how many came.
	/// </summary>
	private byte[] Read(IStream stream, int count, out int readBytes)
	{
		var buffer = new byte[count];
		var readBytesPointer = Marshal.AllocHGlobal(sizeof(int));
		try
		{
			stream.Read(buffer, count, readBytesPointer);
			readBytes = Marshal.ReadInt32(readBytesPointer);
		}
		finally
		{
			Marshal.FreeHGlobal(readBytesPointer);
		}
		return buffer;
	}
}
