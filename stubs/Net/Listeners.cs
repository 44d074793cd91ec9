// Stand-in for the network library: the listener interfaces that the game's server implements, and the bridge that
// hands LiteNetLib 2.1.5's events on to them.
using System.Net;
using System.Net.Sockets;

public interface INetListener
{
    void OnPeerConnected(Peer peer);
    void OnPeerDisconnected(Peer peer, DisconnectInfo info);
    void OnNetworkError(IPEndPoint endPoint, SocketError error);
    void OnNetworkReceive(Peer peer, Packet packet, DeliveryMethod method);
    void OnUnconnectedMessage(IPEndPoint endPoint, Packet packet, NetEventArgs args);
    void OnNetworkLatency(Peer peer, int latency);
    void OnConnectionRequest(ConnectionRequest request);
}

/// <summary>Told when a message sent with a delivery event has arrived.</summary>
public interface INetRequestListener
{
    void OnPeerReceive(Peer peer, object userData);
}

/// <summary>The library's log lines go here.</summary>
public interface IDataListener
{
    void LogMessage(LogLevel level, string format, params object[] args);
}

/// <summary>The library's logger.</summary>
public static class NetDebug
{
    sealed class Bridge : LiteNetLib.INetLogger
    {
        internal IDataListener m_Target;
        public void WriteNet(LiteNetLib.NetLogLevel level, string str, params object[] args) { m_Target.LogMessage(level, str, args); }
    }

    static readonly Bridge s_Bridge = new Bridge();

    public static IDataListener Logger
    {
        get { return s_Bridge.m_Target; }
        set
        {
            s_Bridge.m_Target = value;
            LiteNetLib.NetDebug.Logger = value == null ? null : s_Bridge;
        }
    }
}

public static class Logger
{
    public static void LogWarning(string message)
    {
        if (NetDebug.Logger != null)
            NetDebug.Logger.LogMessage(LogLevel.Warning, message);
        else
            UnityEngine.Debug.LogWarning(message);
    }
}

internal sealed class ListenerBridge : LiteNetLib.INetEventListener
{
    readonly INetListener m_Listener;
    internal NetManager m_Manager;

    public ListenerBridge(INetListener listener) { m_Listener = listener; }

    public void OnPeerConnected(LiteNetLib.NetPeer peer) { m_Listener.OnPeerConnected(Peer.Of(peer)); }
    public void OnPeerDisconnected(LiteNetLib.NetPeer peer, DisconnectInfo info) { m_Listener.OnPeerDisconnected(Peer.Of(peer), info); }
    public void OnNetworkError(IPEndPoint endPoint, SocketError socketError) { m_Listener.OnNetworkError(endPoint, socketError); }
    public void OnNetworkReceive(LiteNetLib.NetPeer peer, LiteNetLib.NetPacketReader reader, byte channel, DeliveryMethod method) { m_Listener.OnNetworkReceive(Peer.Of(peer), new Packet(reader), method); }
    public void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, LiteNetLib.NetPacketReader reader, LiteNetLib.UnconnectedMessageType type) { m_Listener.OnUnconnectedMessage(remoteEndPoint, new Packet(reader), type); }
    public void OnNetworkLatencyUpdate(LiteNetLib.NetPeer peer, int latency) { m_Listener.OnNetworkLatency(Peer.Of(peer), latency); }
    public void OnConnectionRequest(LiteNetLib.ConnectionRequest request) { m_Listener.OnConnectionRequest(ConnectionRequest.Wrap(request, m_Manager)); }

    public void OnMessageDelivered(LiteNetLib.NetPeer peer, object userData)
    {
        if (m_Listener is INetRequestListener delivered)
            delivered.OnPeerReceive(Peer.Of(peer), userData);
    }

    // Time requests and address changes are not asked for by the game.
    public void OnNtpResponse(LiteNetLib.Utils.NtpPacket packet) {}
    public void OnPeerAddressChanged(LiteNetLib.NetPeer peer, IPEndPoint previousAddress) {}
}
