// Stand-in for the network library: the other part of the game's ConnectionRequest (MessageBase.cs), wrapping
// LiteNetLib 2.1.5's request, and the small types it uses.
public enum ValidationResult
{
    None = 0,
    ACK,
    NAK,
    Final,
    Partial,
}

/// <summary>The data a connecting peer sent with its request.</summary>
public sealed class PacketPayload
{
    readonly LiteNetLib.Utils.NetDataReader m_Reader;

    internal PacketPayload(LiteNetLib.Utils.NetDataReader reader) { m_Reader = reader; }

    public string ReadString() { return m_Reader.GetString(); }
}

/// <summary>The header of a connect request: when it was made and its connection number.</summary>
public sealed class PacketHeader
{
    public long sequence;
    public byte Command;
}

public partial class ConnectionRequest
{
    internal LiteNetLib.ConnectionRequest m_Wrapped;

    public ValidationResult Result { get; set; }

    internal static ConnectionRequest Wrap(LiteNetLib.ConnectionRequest request, NetManager manager)
    {
        return new ConnectionRequest(0, 0, new PacketPayload(request.Data), request.RemoteEndPoint, manager) { m_Wrapped = request };
    }
}
