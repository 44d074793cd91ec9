/*
 * Clear a writer and write the header first: a 16-bit PacketHeader built from the message kind and
 * index for session messages, or a single ChannelOption byte for unconnected datagrams.
 */
using UnityEngine;

public static class WriterExtensions
{
	public static void Start( this MessageWriter writer, NetworkSession.MessageKind kind, int index=-1 )
	{
		writer.Start();
		writer.WriteUInt16((ushort)new NetworkSession.PacketHeader(kind,index));
	}

	public static void Start(this MessageWriter writer, NetworkBase.ChannelOption option)
	{
		writer.Start();
		writer.WriteByte((byte)option);
	}
}
