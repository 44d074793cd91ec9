/*
 * Runs the network host: one static NetManager in Host and the most recently connected Peer, with
 * callbacks for connections, data and errors. InitializeServer has to run before Start, PollEvents
 * or any send, as those use Host directly. Each received packet is placed in a 64-slot ring of
 * PooledPacket objects and then offered to the TryEnqueue hooks. The receive callbacks use
 * Interlocked and a per-slot lock so that they can be entered from more than one thread.
 */
using UnityEngine;
using System.Net.Sockets;
using System.Net;
using System.Threading;

public class NetworkServer : NetworkBase, INetListener, INetRequestListener, IDataListener
{
	public static NetManager Host;
	public static Peer Peer;
	public static string ServerAddress = string.Empty;
	static int packetCounter=0;

	static PooledPacket[] packetPool;

	public NetworkServer(){}

	//=============================================================================================
	//   Client For Public use
	public static void CloseSession()
	{
		if (IsRunning()){
			Host.DisconnectAll();
			Host.Stop();
		}
	}

	public static string GetPeerAddress()
	{
		if (Peer == null){
			// Without a peer this returns the address of the last connected peer, prefixed with
			// "0-".
			return("0-"+ServerAddress);
		}else{
			return Peer.EndPoint.Address.ToString();
		}
	}

	//---------------------------------------------------------------------------------------------
	//  Init & Run
	public void InitializeServer()
	{
		// This object becomes the library's logger and its listener for events and requests.
		NetDebug.Logger = this;
		Host = new NetManager( this, null );
		Host.BroadcastReceiveEnabled = true;
		Host.UnconnectedMessagesEnabled = true;
		Host.UnsyncedReceiveEvent = Host.UnsyncedDeliveryEvent = true;
		// Packets are not recycled after the callbacks; PooledPacket.Free recycles each one.
		Host.AutoRecycle = false;
		Host.UpdateTime = 100;
		Host.DisconnectTimeout = 12000;
		packetPool = ObjectPool.CreateArray<PooledPacket>( 64 );
	}

	public static void ResetServer()
	{
		Host = null;
		Peer = null;
	}

	public static bool Start(int port, out int localport)
	{
		// Already listening on the requested port: keep running and report success.
		if (Host.IsRunning){
			if (Host.LocalPort==port){
				localport = Host.LocalPort;
				return true;
			}
			Host.Stop();
		}
		bool ok = Host.Start( port );
		localport = Host.LocalPort;
		return ok;
	}

	public static void PollEvents()
	{
		Host.PollEvents();
	}

	public static void FlushOutgoing()
	{
		Host.TriggerUpdate();
	}

	public static bool IsRunning()
	{
		if (Host!=null && Host.IsRunning){
			return true;
		}
		return false;
	}

	public void LogMessage(LogLevel a, string b, params object[] args)
	{
		UnityEngine.Debug.LogFormat( b, args );
	}

	public static object ConnectTo(string a)
	{
		return Host.Connect( NetworkBase.ParseEndPoint(a), NetworkBase.ConnectionKey );
	}

	public static NetworkBase.PeerState MapConnectionState(object a)
	{
		Peer peer = a as Peer;
		if (peer==null) return NetworkBase.PeerState.None;
		switch (peer.ConnectionState){
		case ConnectionState.ShutdownRequested:
		case ConnectionState.Disconnected:
			return NetworkBase.PeerState.None;
		case ConnectionState.Outgoing:
			return NetworkBase.PeerState.Connecting;
		case ConnectionState.Connected:
			return NetworkBase.PeerState.Connected;
		default:
			return NetworkBase.PeerState.None;
		}
	}

	public void OnPeerConnected( Peer peer )
	{
		UnityEngine.Debug.Log("[SERVER] We have new peer " + peer.EndPoint);
		// Each new connection replaces the tracked Peer, and its IP address is remembered in
		// ServerAddress.
		Peer=peer;
		OnPeerAdded( peer.EndPoint.ToString(), peer );
		ServerAddress = Peer.EndPoint.Address.ToString();
	}

	public void OnConnectionRequest( ConnectionRequest request )
	{
		// Only requests that pass CanAccept are validated, and only with the shared connection
		// key.
		if (CanAccept(request.remoteEndPoint.ToString())){
			request.Validate(NetworkBase.ConnectionKey);
		}
	}

	public void OnPeerDisconnected( Peer peer, DisconnectInfo info )
	{
		UnityEngine.Debug.Log("[SERVER] peer disconnected " + peer.EndPoint + ", info: " + info.Reason);
		// A peer that is not the tracked one leaves Peer unchanged.
		if (peer == Peer) Peer = null;
		OnPeerRemoved( peer.EndPoint.ToString(), peer );
	}

	public void OnNetworkError( System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError error )
	{
		UnityEngine.Debug.Log("[SERVER] error " + error);
	}

	public void OnNetworkLatency( Peer peer, int latency )
	{
	}

	public static bool GetPeerStats( object obj, out long sent, out long loss )
	{
		Peer peer = obj as Peer;
		if (peer != null) {
			sent = peer.Statistics.PacketsSent;
			loss = peer.Statistics.PacketLoss;
		} else {
			sent = loss = 0;
			Debug.LogWarningFormat ("Warning: '{0}' isn't a NetPeer !\n", obj);
		}
		return true;
	}

	public void OnUnconnectedMessage( System.Net.IPEndPoint endPoint, Packet packet, NetEventArgs args )
	{
		int idx = Interlocked.Increment(ref packetCounter);
		// Slots are reused in turn: the 65th packet maps to slot 1, like the first.
		PooledPacket slot = packetPool[idx%packetPool.Length];
		lock(slot)
		{
			DebugAssert.Assert( slot.Packet == null, "Free Packet Overrun !" );
			// A slot still holding an unfreed packet does not take the new one.
			if (slot.Packet==null){
				slot.Endpoint = endPoint.ToString();
				slot.Packet = packet;
				// A packet that is not queued is freed at once so that the slot can be used again.
				if (!TryEnqueuePacket(slot)){
					slot.Free();
				}
			}
		}
	}

	public void OnNetworkReceive( Peer peer, Packet packet, DeliveryMethod method )
	{
		int idx = Interlocked.Increment(ref packetCounter);
		PooledPacket slot = packetPool[idx%packetPool.Length];
		lock (slot)
		{
			DebugAssert.Assert( slot.Packet == null, "Packet Overrun !" );
			if (slot.Packet==null){
				slot.Source = peer;
				slot.Packet = packet;
				if (!TryEnqueuePacketWithSender(slot)){
					slot.Free();
				}
			}
		}
	}

	public void OnPeerReceive( Peer peer, object a )
	{
		HandleReceive( peer, a );
	}

	public static int GetPeerRoundTrip( object a)
	{
		Peer peer = a as Peer;
		// a must be a Peer, since the result is read without a null check.
		return peer.RoundTripTime;
	}
}
