/*
 * Provides a base for queued packet handlers and the per-request object used to answer an incoming
 * connection request. PacketHandler subclasses link through Next and receive packets through a
 * lock-guarded queue. A ConnectionRequest stores the request's sequence, command, payload and
 * sender. Each answering method first claims the request through IsUnused, so once one of
 * Validate, Accept or the Respond family has claimed it, the others return without calling
 * NetManager.
 */
using System.Collections.Generic;

#region MessageBase

internal abstract class PacketHandler
{
	public PacketHandler Next;

	protected readonly Peer context;
	protected readonly Queue<QueuedPacket> packetQueue;

	public int PacketsInQueue { get { return packetQueue.Count; } }
	public abstract void Process();

	protected PacketHandler (Peer i_joinData)
	{
		context = i_joinData;
		// 64 is only the initial capacity; the queue grows beyond it.
		packetQueue = new Queue<QueuedPacket> (64);
	}

	public void Enqueue (QueuedPacket packet)
	{
		// Locks on the queue instance, so concurrent Enqueue calls do not interleave.
		lock (packetQueue)
		{
			packetQueue.Enqueue (packet);
		}
	}

	public abstract bool HandlePacket (QueuedPacket packet);
}

public partial class ConnectionRequest
{
	private readonly NetManager m_networkManager;
	private int _used;

	public readonly PacketPayload Data;
	internal long sequence;
	internal byte Command;

	public readonly System.Net.IPEndPoint remoteEndPoint;

	internal ConnectionRequest (long frame, byte command, PacketPayload data, System.Net.IPEndPoint senderAddress, NetManager networkManager)
	{
		sequence = frame;
		Command = command;
		remoteEndPoint = senderAddress;
		Data = data;

		m_networkManager = networkManager;
	}

	bool IsUnused ()
	{
		// Atomically swaps _used from 0 to 1. Only the call that sees 0 gets true, so two
		// concurrent callers cannot both answer.
		return System.Threading.Interlocked.CompareExchange (ref _used, 1, 0) == 0;
	}

	internal void UpdateFrom (PacketHeader packet)
	{
		// Keeps the newest state: sequence 7 replaces 5, 4 is ignored, and an equal sequence still
		// refreshes Command.
		if (packet.sequence >= sequence)
		{
			sequence = packet.sequence;
			Command = packet.Command;
		}
	}

	// Sending back an answer once the incoming data matches the expected key
	public Peer Validate (string myString)
	{
		if (!IsUnused ())
		{
			return null;
		}

		try
		{
			// A payload that fails to read is logged and treated as a mismatch.
			if (Data.ReadString () == myString)
			{
				Result = ValidationResult.ACK;
			}
		}
		catch
		{
			Logger.LogWarning ("[AC] Invalid incoming data");
		}

		// Return answer
		if (Result == ValidationResult.ACK)
			return m_networkManager.ReceivePacket (this, null, 0, 0);

		// Don't return answer
		Result = ValidationResult.NAK;
		// The rejection is still passed to NetManager, but Validate returns null to its caller.
		m_networkManager.ReceivePacket (this, null, 0, 0);

		return null;
	}


	public Peer Accept ()
	{
		if (!IsUnused ())
		{
			return null;
		}

		Result = ValidationResult.ACK;
		return m_networkManager.ReceivePacket (this, null, 0, 0);
	}

	// Sending back an answer, given data, length and whether it is final
	public void Respond (byte[] data, int offset, int len, bool i_wantLocalExecution)
	{
		if (!IsUnused ())
		{
			return;
		}

		// Store answer
		Result = i_wantLocalExecution ? ValidationResult.Final : ValidationResult.Partial;

		// Call network function
		m_networkManager.ReceivePacket (this, data, offset, len);
	}

	public void RespondFinal (byte[] data, int offset, int len)
	{
		Respond (data, offset, len, true);
	}

	public void RespondPartial (byte[] data, int offset, int len)
	{
		Respond (data, offset, len, false);
	}

	public void RespondFinalEmpty ()
	{
		Respond (null, 0, 0, true);
	}

	public void RespondFinalArray (byte[] data)
	{
		// data must not be null here, because the length is taken from it.
		Respond (data, 0, data.Length, true);
	}

	public void RespondFinalBuffer (MessageBuffer data)
	{
		Respond (data.Data, 0, data.Length, true);
	}

	public void RespondEmpty ()
	{
		Respond (null, 0, 0, false);
	}

	public void RespondArray (byte[] data)
	{
		Respond (data, 0, data.Length, false);
	}

	public void RespondBuffer (MessageBuffer data)
	{
		Respond (data.Data, 0, data.Length, false);
	}
}
#endregion
