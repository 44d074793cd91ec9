// Stand-in for the network library: the net manager, peers, packets and message buffers under the names the game
// calls, handing on to LiteNetLib 2.1.5.
using System;
using System.Net;

public enum ConnectionState : byte
{
    irj = 2,
    irk = 4,
    irl = 8,
    irm = 16,
}

public class NetManager : LiteNetLib.NetManager
{
    public NetManager(INetListener listener, object extraLayer) : this(new ListenerBridge(listener)) {}

    NetManager(ListenerBridge bridge) : base(bridge, null)
    {
        bridge.m_Manager = this;
        EnableStatistics = true;
    }

    public bool jrg { get { return UnconnectedMessagesEnabled; } set { UnconnectedMessagesEnabled = value; } }
    public int jri { get { return UpdateTime; } set { UpdateTime = value; } }
    public int jrk { get { return DisconnectTimeout; } set { DisconnectTimeout = value; } }
    public bool jrr { get { return UnsyncedReceiveEvent; } set { UnsyncedReceiveEvent = value; } }
    public bool jrs { get { return UnsyncedDeliveryEvent; } set { UnsyncedDeliveryEvent = value; } }
    public bool jrt { get { return BroadcastReceiveEnabled; } set { BroadcastReceiveEnabled = value; } }
    public bool jrz { get { return AutoRecycle; } set { AutoRecycle = value; } }

    public void fua() { PollEvents(); }

    /// <summary>Sends what is waiting now.</summary>
    public void ftz() { TriggerUpdate(); }

    /// <summary>Connects with the key; null when the manager is not running.</summary>
    public Peer fud(IPEndPoint target, string key)
    {
        if (!IsRunning || target == null)
            return null;
        return Peer.Of(Connect(target, key));
    }

    public void fte(MessageBuffer data, DeliveryMethod method) { SendToAll(data, method); }
    public bool ftu(MessageBuffer data, IPEndPoint target) { return SendUnconnectedMessage(data, target); }
    public bool ftw(MessageBuffer data, int port) { return SendBroadcast(data, port); }
    public void fuh() { DisconnectAll(); }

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

    public IPEndPoint itl { get { return new IPEndPoint(m_Peer.Address, m_Peer.Port); } }
    public ConnectionState ConnectionState { get { return (ConnectionState)(byte)m_Peer.ConnectionState; } }
    public LiteNetLib.NetStatistics itp { get { return m_Peer.Statistics; } }

    /// <summary>The round trip time in milliseconds.</summary>
    public int eba() { return m_Peer.RoundTripTime; }

    public void ebl(MessageBuffer data, DeliveryMethod method) { m_Peer.Send(data, method); }
    public void ebj(MessageBuffer data, byte channel, DeliveryMethod method, object userData) { m_Peer.SendWithDeliveryEvent(data, channel, method, userData); }
}

/// <summary>A received packet, read from the front.</summary>
public sealed class Packet
{
    readonly LiteNetLib.NetPacketReader m_Reader;

    internal Packet(LiteNetLib.NetPacketReader reader) { m_Reader = reader; }

    public int Position { get { return m_Reader.Position; } }
    public int AvailableBytes { get { return m_Reader.AvailableBytes; } }

    /// <summary>Moves the read position by count bytes, backwards when negative.</summary>
    public void edt(int count) { m_Reader.SkipBytes(count); }

    public long eeq() { return m_Reader.GetLong(); }
    public int ees() { return m_Reader.GetInt(); }
    public uint eet() { return m_Reader.GetUInt(); }
    public short eep() { return m_Reader.GetShort(); }
    public ushort eeo() { return m_Reader.GetUShort(); }
    public byte edz() { return m_Reader.GetByte(); }
    public sbyte eea() { return m_Reader.GetSByte(); }
    public bool eem() { return m_Reader.GetBool(); }
    public string eex() { return m_Reader.GetString(); }
    public byte eff() { return m_Reader.PeekByte(); }
    public ushort efj() { return m_Reader.PeekUShort(); }

    /// <summary>Gives the packet back to the library.</summary>
    public void fsf() { m_Reader.Recycle(); }
}

/// <summary>A message being written, little-endian; strings as their UTF-8 length plus one, then the bytes.</summary>
public class MessageBuffer : LiteNetLib.Utils.NetDataWriter
{
    public MessageBuffer() {}
    public MessageBuffer(bool autoResize, int initialSize) : base(autoResize, initialSize) {}

    public void ehf(bool value) { Put(value); }
    public void egx(sbyte value) { Put(value); }
    public void egy(byte value) { Put(value); }
    public void egw(short value) { Put(value); }
    public void egv(ushort value) { Put(value); }
    public void egs(int value) { Put(value); }
    public void egt(uint value) { Put(value); }
    public void egq(long value) { Put(value); }
    public void eht(string value) { Put(value); }
}

/// <summary>A packet waiting in a handler's queue.</summary>
public sealed class QueuedPacket {}
