// Stand-in for the network library: the net manager, peers, packets and message buffers under the game's type
// names, handing on to LiteNetLib 2.1.5 under its own member names.
using System;
using System.Net;

public class NetManager : LiteNetLib.NetManager
{
    public NetManager(INetListener listener, object extraLayer) : this(new ListenerBridge(listener)) {}

    NetManager(ListenerBridge bridge) : base(bridge, null)
    {
        bridge.m_Manager = this;
        EnableStatistics = true;
    }

    /// <summary>Connects with the key; null when the manager is not running.</summary>
    public new Peer Connect(IPEndPoint target, string key)
    {
        if (!IsRunning || target == null)
            return null;
        return Peer.Of(base.Connect(target, key));
    }

    /// <summary>Answers a connection request as its Result says: accept, reject, or reject for good, with data.</summary>
    public Peer ReceivePacket(ConnectionRequest request, byte[] data, int start, int length)
    {
        LiteNetLib.ConnectionRequest wrapped = request.m_Wrapped;
        switch (request.Result)
        {
            case ValidationResult.ACK:
                return Peer.Of(wrapped.Accept());
            case ValidationResult.Final:
                wrapped.RejectForce(data ?? new byte[0], start, length);
                return null;
            case ValidationResult.Partial:
                wrapped.Reject(data ?? new byte[0], start, length);
                return null;
        }
        wrapped.Reject();
        return null;
    }
}

/// <summary>A connected peer: one per library peer, kept in its Tag so that it stays the same object.</summary>
public sealed class Peer
{
    readonly LiteNetLib.NetPeer m_Peer;

    Peer(LiteNetLib.NetPeer peer) { m_Peer = peer; }

    internal static Peer Of(LiteNetLib.NetPeer peer)
    {
        if (peer == null)
            return null;
        if (!(peer.Tag is Peer wrapper))
            peer.Tag = wrapper = new Peer(peer);
        return wrapper;
    }

    public IPEndPoint EndPoint { get { return new IPEndPoint(m_Peer.Address, m_Peer.Port); } }
    public ConnectionState ConnectionState { get { return m_Peer.ConnectionState; } }
    public LiteNetLib.NetStatistics Statistics { get { return m_Peer.Statistics; } }

    /// <summary>The round trip time in milliseconds.</summary>
    public int RoundTripTime { get { return m_Peer.RoundTripTime; } }

    public void Send(MessageBuffer data, DeliveryMethod method) { m_Peer.Send(data, method); }
    public void SendWithDeliveryEvent(MessageBuffer data, byte channel, DeliveryMethod method, object userData) { m_Peer.SendWithDeliveryEvent(data, channel, method, userData); }
}

/// <summary>A received packet, read from the front.</summary>
public sealed class Packet
{
    readonly LiteNetLib.NetPacketReader m_Reader;

    internal Packet(LiteNetLib.NetPacketReader reader) { m_Reader = reader; }

    public int Position { get { return m_Reader.Position; } }
    public int AvailableBytes { get { return m_Reader.AvailableBytes; } }

    /// <summary>Moves the read position by count bytes, backwards when negative.</summary>
    public void SkipBytes(int count) { m_Reader.SkipBytes(count); }

    public long GetLong() { return m_Reader.GetLong(); }
    public int GetInt() { return m_Reader.GetInt(); }
    public uint GetUInt() { return m_Reader.GetUInt(); }
    public short GetShort() { return m_Reader.GetShort(); }
    public ushort GetUShort() { return m_Reader.GetUShort(); }
    public byte GetByte() { return m_Reader.GetByte(); }
    public sbyte GetSByte() { return m_Reader.GetSByte(); }
    public bool GetBool() { return m_Reader.GetBool(); }
    public string GetString() { return m_Reader.GetString(); }
    public byte PeekByte() { return m_Reader.PeekByte(); }
    public ushort PeekUShort() { return m_Reader.PeekUShort(); }

    /// <summary>Gives the packet back to the library.</summary>
    public void Recycle() { m_Reader.Recycle(); }
}

/// <summary>A message being written, little-endian; strings as their UTF-8 length plus one, then the bytes.</summary>
public class MessageBuffer : LiteNetLib.Utils.NetDataWriter
{
    public MessageBuffer() {}
    public MessageBuffer(bool autoResize, int initialSize) : base(autoResize, initialSize) {}
}

/// <summary>A packet waiting in a handler's queue.</summary>
public sealed class QueuedPacket {}
