/*
 * Builds outgoing messages in one MessageBuffer and hands it to the static Host or Peer of
 * NetworkServer. Start clears the buffer, the Write methods append values in order, and a Send
 * method then delivers the buffer. Every send passes the MessageId as a byte cast to
 * DeliveryMethod.
 */
using UnityEngine;

public class MessageWriter
{
	public MessageBuffer Buffer;

	/// <summary>
	/// A buflen of 0 selects the buffer's default constructor; any other value is passed on as its
	/// size.
	/// </summary>
	public MessageWriter( int buflen = 0 )
	{
		if (buflen == 0){
			Buffer = new MessageBuffer();
		}else{
			Buffer = new MessageBuffer( true, buflen );
		}
	}
	public static void EnsureInitialized()
	{
	}

	public void SendMessage( MessageId v, object o=null, bool flush=false )
	{
		EnsureInitialized();
		// With MaxConnections at 2 there is only the one tracked peer, so o is ignored; otherwise
		// a null o sends to all and any other o must be a Peer.
		if (NetworkBase.MaxConnections == 2){
			if (NetworkServer.Peer!=null) NetworkServer.Peer.Send( Buffer, (DeliveryMethod)(byte)v );
		}else if (o==null){
			NetworkServer.Host.SendToAll( Buffer, (DeliveryMethod)(byte)v );
		}else{
			(o as Peer).Send( Buffer, (DeliveryMethod)(byte)v );
		}
		// flush makes the Host process its outgoing data now instead of waiting for its next
		// update.
		if (flush) NetworkServer.Host.TriggerUpdate();
	}

	public void SendData( MessageId v, object obj, object o=null, bool flush=false )
	{
		EnsureInitialized();
		if (NetworkBase.MaxConnections == 2 && NetworkServer.Peer!=null){
			// obj travels with the send as the object reported by the delivery event.
			NetworkServer.Peer.SendWithDeliveryEvent( Buffer, 0, (DeliveryMethod)(byte)v, obj );
		}else if (o==null){
			Debug.LogError("Not Implemented !");
		}else{
			(o as Peer).SendWithDeliveryEvent( Buffer, 0, (DeliveryMethod)(byte)v, obj );
		}
		if (flush) NetworkServer.Host.TriggerUpdate();
	}

	public bool SendToEndpoint(string hostpoint, bool reliable=true )
	{
		EnsureInitialized();
		bool ok = false;
		// A hostpoint of the form "0:N", e.g. "0:9050", is sent as a broadcast, with N parsed from
		// index 2; anything else must parse as host:port.
		if (hostpoint.StartsWith ("0:")) {
			int id = GameUtils.ParseLeadingInt (hostpoint, 2);
			ok = NetworkServer.Host.SendBroadcast (Buffer, id); 
		}else {
			System.Net.IPEndPoint ip = NetworkBase.ParseEndPoint (hostpoint); 
			if (ip!=null) {
				ok = NetworkServer.Host.SendUnconnectedMessage (Buffer, ip);
			}
		}
		if (!ok){
			Debug.LogWarningFormat("Warning: couldn't send message to '{0}'\n",hostpoint);
		}
		return ok;
	}

	public void Start()
	{
		Buffer.Reset();
	}

	/// <summary>
	/// The values must be read back in the same order and with the same types they were written.
	/// </summary>
	public void WriteBool( bool v )
	{
		Buffer.Put( v );
	}

	public void WriteSByte( sbyte v )
	{
		Buffer.Put( v );
	}

	public void WriteByte( byte v )
	{
		Buffer.Put( v );
	}

	public void WriteInt16( short v )
	{
		Buffer.Put( v );
	}

	public void WriteUInt16( ushort v )
	{
		Buffer.Put( v );
	}

	public void WriteInt32( int v )
	{
		Buffer.Put( v );
	}

	public void WriteUInt32( uint v )
	{
		Buffer.Put( v );
	}

	public void WriteInt64( long v )
	{
		Buffer.Put( v );
	}

	public void WriteString( string v )
	{
		Buffer.Put( v );
	}
}
