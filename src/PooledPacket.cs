/*
 * Wraps a received Packet with its sender: the Peer in Source for connected data, the endpoint
 * text for unconnected data. The Read methods consume values in the order they were written; the
 * ReadRaw methods only peek. NetworkServer treats a slot with a null Packet as free, so Free must
 * run once the data has been handled.
 */
using UnityEngine;

public class PooledPacket : CombineSource
{
	public object Source;
	public string Endpoint;
	public double Timestamp;
	public Packet Packet;

	public PooledPacket(){}

	public PooledPacket( object source, Packet packet )
	{
		Source = source;
		Packet = packet;
	}

	public void Free()
	{
		// Requires a packet to be present; the cleared fields mark the slot as free for reuse.
		Packet.Recycle();
		Source = null;
		Packet = null;
		Endpoint = null;
	}

	public bool HasPacket()
	{
		return Packet == null ? false : true;
	}

	public int GetPosition()
	{
		return Packet.Position;
	}

	public void SetPosition( int pos )
	{
		// Moves by the difference from the current position, e.g. from 4 to 10 skips 6 bytes.
		Packet.SkipBytes(pos-Packet.Position);
	}

	public int GetAvailableBytes()
	{
		return Packet.AvailableBytes;
	}

	public long ReadInt64()
	{
		return Packet.GetLong();
	}

	public int ReadInt32()
	{
		return Packet.GetInt();
	}

	public uint ReadUInt32()
	{
		return Packet.GetUInt();
	}

	public short ReadInt16()
	{
		return Packet.GetShort();
	}

	public ushort ReadUInt16()
	{
		return Packet.GetUShort();
	}

	public byte ReadByte()
	{
		return Packet.GetByte();
	}

	public sbyte ReadSByte()
	{
		return Packet.GetSByte();
	}

	public bool ReadBool()
	{
		return Packet.GetBool();
	}

	public string ReadString()
	{
		return Packet.GetString();
	}
	
	public byte ReadRawByte(){
		// Peeks without advancing, so a header can be examined and then read normally.
		return Packet.PeekByte();
	}
	
	public ushort ReadRawUInt16(){
		return Packet.PeekUShort();
	}
}
