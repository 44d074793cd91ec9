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
		// Releases the packet before the fields are cleared; the slot counts as free again once
		// Packet is null.
		Packet.fsf();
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
		// The packet only moves relatively, so the target position is turned into an offset from
		// the current one.
		Packet.edt(pos-Packet.Position);
	}

	public int GetAvailableBytes()
	{
		return Packet.AvailableBytes;
	}

	public long ReadInt64()
	{
		return Packet.eeq();
	}

	public int ReadInt32()
	{
		return Packet.ees();
	}

	public uint ReadUInt32()
	{
		return Packet.eet();
	}

	public short ReadInt16()
	{
		return Packet.eep();
	}

	public ushort ReadUInt16()
	{
		return Packet.eeo();
	}

	public byte ReadByte()
	{
		return Packet.edz();
	}

	public sbyte ReadSByte()
	{
		return Packet.eea();
	}

	public bool ReadBool()
	{
		return Packet.eem();
	}

	public string ReadString()
	{
		return Packet.eex();
	}
	
	public byte ReadRawByte(){
		return Packet.eff();
	}
	
	public ushort ReadRawUInt16(){
		return Packet.efj();
	}
}
