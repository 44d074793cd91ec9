/*
 * Holds the session settings shared by all network code as statics: the connection limit and
 * count, the connection key, the IPv6 preference and a list of reserved names. It decides whether
 * a connection may be accepted and parses endpoint text into IPEndPoint values. NetworkServer
 * derives from it and calls its virtual hooks as peers come, go and send data.
 */
using UnityEngine;
using System.Net.Sockets;
using System.Net;

public class NetworkBase {
	/// <summary>
	/// The first byte of an unconnected datagram: a host query, its reply, a relay's "punch to" order, the punch,
	/// a push-through keep-alive, and a second form of query. ProcessPacket handles kind 3 (the punch) after all
	/// the others of a frame.
	/// </summary>
	public enum ChannelOption : byte
	{
		Query = 0,
		QueryReply = 1,
		PunchTo = 2,
		Punch = 3,
		KeepAlive = 4,
		OtherQuery = 5,
	}

	/// <summary>
	/// A connection as the session sees it: none (or failed), connecting, connected.
	/// </summary>
	public enum PeerState
	{
		None,
		Connecting,
		Connected,
	}

	public class NameEntry : CombineSource
	{
		public string Name;
		public NameEntry(string n)
		{
			Name = n;
		}
	};


	public static int ConnectedCount;
	public static int MaxConnections = 2;
	/// <summary>
	/// Passed to both Connect and Validate, so both ends must use the same key.
	/// </summary>
	public static string ConnectionKey = "TE4";
	public static bool PreferIPv6;
	public static NodeList ReservedNames;

	public NetworkBase(){
	}

	public static bool NameExists( string n )
	{
		if (ReservedNames==null) return false;
		NameEntry entry = ReservedNames.First as NameEntry;
		// A linear walk of the list comparing names exactly.
		while (entry != null) {
			if (entry.Name == n ) return true;
			entry = entry.Next as NameEntry;
		}
		return false;
	}

	/// <summary>
	/// NetworkServer frees the pooled slot when this returns false; a true result leaves the slot
	/// with whatever took it.
	/// </summary>
	public virtual bool TryEnqueuePacket( PooledPacket packet )
	{
		Debug.LogError("Unimplemented !\n");
		return false;
	}

	public void SendUnimplemented( string netname, ChannelOption channel, int index=0, object target=null )
	{
		Debug.LogError("Unimplemented !\n");
	}

	public bool CanAccept( string address )
	{
		if (NameExists(address)) return false;
		// One slot is kept back: with MaxConnections 2, a request is accepted only while
		// ConnectedCount is 0.
		if (ConnectedCount >= MaxConnections-1) return false;
		return true;
	}

	/// <summary>
	/// NetworkServer calls these two hooks with the peer's endpoint text on connect and disconnect.
	/// </summary>
	public virtual void OnPeerAdded( string address, object peer )
	{
	}

	public virtual void OnPeerRemoved( string address, object peer )
	{
	}

	public virtual void HandleReceive( object peer, object a )
	{
	}

	public virtual bool TryEnqueuePacketWithSender( PooledPacket packet )
	{
		Debug.LogError("Unimplemented !\n");
		return false;
	}


	/// <summary>
	/// Splits at the last colon: the text after it is the port and the text before it the host.
	/// With two or more colons the host must be a literal IPv6 address. With one, the host "0"
	/// means any address, then an IPv4 literal, then a DNS lookup. Returns null when nothing fits.
	/// </summary>
	public static IPEndPoint ParseEndPoint( string s )
	{
		int colons = GameUtils.CountChar( s, ':', 0, -1);
		if ( colons < 1 ) {
			Debug.LogWarningFormat("Invalid endpoint format : {0}\n",s);
			return null;
		}
		IPAddress ip;
		
		int split = s.LastIndexOf(':');
		string host = s.Substring(0, split);
		int port = GameUtils.ParseLeadingInt(s.Substring(split + 1), 0);
		
		if (colons > 1) { // ipv6
			if (!IPAddress.TryParse(host, out ip))
			{
				Debug.LogWarningFormat("Invalid ipv6-adress : {0} (joined to '{1}'\n",s,host);
				return null;
			}
		} else { // ipv4
			if (host == "0"){
				return new IPEndPoint(IPAddress.Any,port);
			}
			if (!IPAddress.TryParse(host, out ip))
			{
				try {
				var addrs = System.Net.Dns.GetHostAddresses(host);
				for (int i=0;i<addrs.Length;i++){
					// True when the address family matches the preference: IPv6 if PreferIPv6 is
					// set, otherwise any other family.
					if (!(PreferIPv6 ^ ( addrs[i].AddressFamily == AddressFamily.InterNetworkV6))){
						return new IPEndPoint( addrs[i], port);
					}
				}
				// No address of the preferred family: fall back to the first address returned.
				if (addrs.Length>0) return new IPEndPoint( addrs[0], port);
				}catch( System.Exception ex){
					Debug.LogWarningFormat("Warning: CreateIPEndPoint Exception => {0}\n",ex);
				}
				Debug.LogWarningFormat("Invalid ipv4-adress : {0}\n",host);
				return null; 
			}
		}
		return new IPEndPoint(ip, port);
	}
}
