/*
 * Copies one stream into another through a single static 64 KB buffer. A negative count copies
 * until Read returns 0; otherwise at most count bytes are copied.
 */
using System.IO;

public static class StreamExtensions
{
	public static byte[] CopyBuffer = new byte[65536];

	public static void CopyTo(this Stream source, Stream destination, int count = -1)
	{
		int bytesRead;
		while ((bytesRead = source.Read(StreamExtensions.CopyBuffer, 0, StreamExtensions.CopyBuffer.Length)) > 0)
		{
			if (count >= 0)
			{
				count -= bytesRead;
				if (count <= 0)
				{
					// count now holds minus the overshoot, so bytesRead + count is what was left:
					// with 100 left and 4096 read, 100 bytes are written.
					destination.Write(StreamExtensions.CopyBuffer, 0, bytesRead + count);
					break;
				}
			}
			destination.Write(StreamExtensions.CopyBuffer, 0, bytesRead);
		}
	}
}
