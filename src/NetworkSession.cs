/*
 * Runs an online session on top of NetworkServer: hosting or joining a game, listing and pinging
 * hosts, measuring latency, relaying chat and reporting to HTTP status services. The network
 * callbacks (TryEnqueuePacket, TryEnqueuePacketWithSender, HandleReceive) answer queries, punch
 * requests and ping probes at once and queue everything else under locks. Pump, started by Ensure,
 * drains those queues every frame through FlushQueues and then calls RefreshHostStatus. Host
 * discovery runs from FetchServerList, which fills servers, to a host sweep: its Query packets
 * come back as QueryReply packets that fill hostSlots, which stay in ping order and are linked to
 * servers through SlotIndex and ServerIndex. Almost all state is static and shared by these
 * coroutines, so Ensure must succeed before other network calls.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using UnityEngine;
using UnityEngine.Networking;


public partial class NetworkSession : NetworkServer {
	/// <summary>
	/// Session status: the host status refresh failed, closed or failed, none, hosting and waiting for a player,
	/// connecting, connected, match running, connection lost. A value of 0 or less is "not in a session".
	/// </summary>
	public enum EStatus
	{
		RefreshFailed = -2,
		Closed = -1,
		None = 0,
		Waiting = 1,
		Connecting = 2,
		Connected = 3,
		Running = 4,
		ConnectionLost = 5,
	}

	/// <summary>
	/// Held in kpd; CreateConnectionTest waits up to six seconds for it to leave klq before sending
	/// its request.
	/// </summary>
	public enum ClientMode
	{
		klp,
		klq,
	}

	/// <summary>
	/// Held in koj; RecordPing widens its latency estimate further only when it is kki.
	/// </summary>
	public enum PingLevel
	{
		kkh,
		kki,
	}

	/// <summary>
	/// The 3-bit kind of a session message: ping, start (latency and random state), and chat; a chat message's
	/// sub-kind byte uses the same values: text, preset, typing, block.
	/// </summary>
	public enum MessageKind
	{
		kit = 0,
		kiu = 1,
		kiv = 2,
		kiw = 3,
	}

	/// <summary>The session the program runs: made and initialised when a network action first needs it.</summary>
	public static NetworkSession Current;

	/// <summary>
	/// Starts the network once it is needed (a modded trial is refused): the service addresses are the [Network]
	/// settings; while it runs, the queues are flushed every frame and the host status is kept up to date (the
	/// refresh waits its own interval). False when the network can't run.
	/// </summary>
	public static bool Ensure() {
		// The setup runs only while no host exists; a later call with a live host just returns
		// true.
		if (Host == null) {
			// Reuses a session object left from an earlier start.
			NetworkSession session = Current ?? new NetworkSession();
			if (!session.Initialize()) {
				return false;
			}
			Current = session;
			// The local game info survives restarts, so the first one made by CreateGameInfo
			// stays.
			localGameInfo = localGameInfo ?? session.CreateGameInfo();
			hostUrl = ServiceUrl("HostUrl");
			statusUrl = ServiceUrl("StatusUrl");
			serverListUrl = ServiceUrl("ServerListUrl");
			chatUrl = ServiceUrl("ChatUrl");
			// Pump ends by itself once Host is null, and the next Ensure then starts a new one.
			GameUtils.StartRoutine(Pump(session));
		}
		return true;
	}

	/// <summary>A service's address: host, port and path in [Network] (an ini value can't hold "//").</summary>
	static string ServiceUrl(string key) {
		string address = GameUtils.Config.GetString2("Network", key, null);
		// A missing key gives null, and SendChatMessage then uploads nothing.
		return address == null ? null : "http://" + address;
	}

	/// <summary>
	/// Loops once per frame for as long as NetworkServer.Host is non-null: queued packets and
	/// messages are handled and output flushed before the host status refresh, which limits its own
	/// rate.
	/// </summary>
	static IEnumerator Pump(NetworkSession session) {
		while (Host != null) {
			session.FlushQueues(true);
			RefreshHostStatus();
			yield return null;
		}
	}

	public delegate void HostCallback(bool success, object state);

	public delegate void ConnectCallback(bool success, object connection, object state);

	public delegate void ServerListCallback(int count);

	/// <summary>
	/// Current session state. Code compares it by order (Status &lt;= 0 means no session, Status
	/// &lt; Connected means no peer yet), so the enum values must keep their order.
	/// </summary>
	public static EStatus Status;
	public static ClientMode kpd;
	public static PingLevel koj;

	public static bool isHosting;
	public static bool announceHost = true;
	public static bool chatBlocked;
	public static bool otherChatBlocked;
	public static bool isAddressLiteral;
	public static bool hostLimitWarned;
	public static bool filterHidden;
	public static bool pingSampling;
	public static bool chatDirty;
	public static bool hostPublic;
	public static bool chatTyping;
	public static bool chatTypingReady;
	public static int latencyFrames;
	/// <summary>
	/// Id the status service gave the current match: 0 means none, -1 an id the service answered as
	/// 0 (see ParseSessionId), and any nonzero value lets session updates run.
	/// </summary>
	public static int sessionId;
	/// <summary>
	/// Id the host status service returned as its first token; 0 until it replies. It is sent back
	/// as id in later status requests and in keep-alive packets.
	/// </summary>
	public static int clientId;
	public static int ownerId = 0;
	public static int basePort = 4321;
	public static int activePort = 4321;
	public static int pendingSlotIndex = -1;
	public static int nbDisconnects;
	public static int headerSequence = 0;
	public static int opponentDisconnects;
	public static int opponentEvents;
	public static int maxPlayerPing;
	/// <summary>
	/// Number of leading hostSlots in use; slots past it are stale and get reused by QueryReply and
	/// AddServerSlot.
	/// </summary>
	public static int usedSlotCount;
	/// <summary>
	/// Servers currently not Filtered; UpdateServerPingState keeps it in step by adding the change
	/// of each server's Filtered flag.
	/// </summary>
	public static int visibleCount;
	public static int chatLineCount = 0;
	public static int lastTypingLength;
	public static int serverCount;
	public static int maxLatencyFrames;
	/// <summary>
	/// Entries the list returned with the empty address "0"; ResolveSlotIndex shows that many slots
	/// last when filtering is off.
	/// </summary>
	public static int hiddenServerCount;
	/// <summary>
	/// Request id of the last direct OpenConnection, or -1 during a sweep. A QueryReply echoing it
	/// counts as a direct reply, even from an address not in servers.
	/// </summary>
	public static int lastRequestId = -1;
	public static int networkAddressCount = -1;
	public static int minPushPort = 55000;
	public static int maxPushPort = 56000;
	/// <summary>
	/// Port picked once by GetPushThroughPort; 0 until then, which makes SendPushThrough do
	/// nothing.
	/// </summary>
	public static int pushThroughPort = 0;
	public static int pushThroughFailures;
	/// <summary>
	/// Query round counter, wrapping at 256. Each sweep, retry round and direct query bumps it, and
	/// only a QueryReply echoing the current value records a ping.
	/// </summary>
	public static byte requestCounter;
	public static uint machineCode = 0u;
	public static string sessionName;
	public static string statusNote;
	public static string hostUrl;
	public static string statusUrl;
	public static string serverListUrl;
	public static string chatUrl;
	public static string keyCode;
	public static string pendingMenuAction = string.Empty;
	public static ModFile chatLogFile;
	public static double lastSessionUpdate;
	public static double hostStartTime;
	public static double lastHostSweep;
	public static double lastStatsTime = 0d;
	public static double lastKeepAliveTime = -100d;
	public static float pushThroughInterval = 9f;
	public static ConfigAccessor serverCountListener;
	public static ConfigAccessor hostCountListener;
	public static global::n.IniFile.CEntry chatLogEntry;
	public static PlayerStats localStats = new PlayerStats(0u);
	/// <summary>
	/// Hosts that replied, sorted by ascending Ping through SiftSlot. Each slot's ServerIndex and
	/// its server's SlotIndex point at each other, and -1 means unlinked.
	/// </summary>
	public static HostSlot[] hostSlots = ObjectPool.CreateArray<HostSlot>(150, true);
	/// <summary>
	/// Entries from the server list service; only the first serverCount are valid for the current
	/// fetch.
	/// </summary>
	public static ServerEntry[] servers = ObjectPool.CreateArray<ServerEntry>(300, true);
	/// <summary>
	/// Row returned by WriteServerInfo past the end of the list; its "0" address makes IsEmpty
	/// true.
	/// </summary>
	static readonly ServerEntry emptyServer = new ServerEntry { Address = "0", TagLine = "", Score = "" };
	/// <summary>
	/// Raw packets added by TryEnqueuePacket and drained by FlushQueues; both take its lock.
	/// </summary>
	public static NodeList outgoingQueue = new NodeList();
	/// <summary>
	/// Session packets added by TryEnqueuePacketWithSender and handled by HandleIncomingPacket
	/// inside FlushQueues.
	/// </summary>
	public static NodeList incomingQueue = new NodeList();
	public static PeerEntry[] peers = ObjectPool.CreateArray<PeerEntry>(3, true);
	/// <summary>
	/// Index 0 is the line being typed, 1 to 15 the shown history with the newest at 1, and 16 the
	/// peer's typing line shown as "&gt;&gt;" plus its text.
	/// </summary>
	public static string[] chatLines = new string[18];
	/// <summary>
	/// Per history line from index 1: whether the local player wrote it.
	/// </summary>
	public static bool[] chatLineIsSelf = new bool[16];
	/// <summary>
	/// Per history line from index 1: the scaled time it was added, 0 for lines with a negative
	/// source.
	/// </summary>
	public static double[] chatLineTimes = new double[16];
	public static CGameSys.CIniEntry chatInput;
	private const int PingSampleCount = 200;
	/// <summary>
	/// Latest ping first. -1 marks an empty entry, so RecordPing stops at the first negative value,
	/// and ResetPingStats refills the array with -1.
	/// </summary>
	public static int[] pingSamples = new int[PingSampleCount];
	public static int[] sortedPingSamples = new int[PingSampleCount];
	public static MessageWriter sendWriter = new MessageWriter(0);
	public static MessageWriter chatWriter = new MessageWriter(0);
	public static NetworkAddress[] networkAddresses;
	private static HostCallback hostCallback;
	private static object hostCallbackState;
	public static GameInfo localGameInfo;
	/// <summary>
	/// Number format for a QueryParam's Int, indexed by its Mode.
	/// </summary>
	private static string[] queryFormats = new string[] { "X", "0", "0" };
	private static string[] statusKeys = new string[] {
		"PublicId", "NbRunningGame", "NbWaitingGame", "NbTotalGame", "AvrWait", "MinWait", "MaxWait", "NbNewPlayerGame",
		"ClubLevel", "JuniorLevel", "ProLevel", "MasterLevel", "PointDiffDiv", "WinningExpDiv", "ConvergSpeed",
		"ReturnDifficulty", "CounterBalance", "NbConnectedPlayers"
	};
	/// <summary>
	/// One entry per leading statusKeys entry. -1 stores the number as it is, 0 to 2 pick a
	/// waitKeys entry whose value is shown as a duration, and -2 ends the list so every later key
	/// is stored as a number.
	/// </summary>
	private static int[] statusKinds = new int[] { -1, -1, -1, -1, 0, 1, 2, -2 };
	private static string[] waitKeys = new string[] { "AvrWait", "MinWait", "MaxWait" };
	private static UnityWebRequest lastWebRequest;
	private static Coroutine serverListRoutine;
	private static Coroutine hostSweepRoutine;
	private static Coroutine connectRoutine;
	private static WaitForSeconds oneSecondWait = new WaitForSeconds(1f);
	private static DescendingIntComparer descendingComparer = new DescendingIntComparer();
	private static int lastPing;
	private static int averagePing;
	private static int latencyEstimate;
	private static long baseLostPackets;
	private static MenuItem chatTypingItem;
	/// <summary>
	/// Messages from HandleReceive that wait for ProcessMessage in FlushQueues.
	/// </summary>
	private static NodeList receivedMessages = new NodeList();


	/// <summary>
	/// Prepares the chat lines, the ini entries and every host slot's game info; it is refused only
	/// for a modded trial build, where the network stays off.
	/// </summary>
	public bool Initialize() {
		bool result = true;
		if (CGameSys.m_Modded && CGameSys.m_Trial) {
			return false;
		}
		for (int i = 0; i < chatLines.Length; i++) chatLines[i] = string.Empty;
		// Chat00 in NW_Intern mirrors the typed line; SetChatTyping keeps it updated.
		chatInput = CGameSys.CreateTrackedEntry("NW_Intern", "Chat00", 0f);
		chatInput.SetString(string.Empty);
		GameUtils.Config.SetString("NW_Intern", "ChatOtherTyping", string.Empty);
		// Seconds between push-through keep-alives.
		pushThroughInterval = GameUtils.Config.GetFloat("Network", "PushThroughKA", 9f);
		InitializeServer();
		// Each slot needs its Info before HostSlot.Clear can reset it.
		for (int i = 0; i < hostSlots.Length; i++) hostSlots[i].Info = CreateGameInfo();
		OnInitialized();
		return result;
	}


	/// <summary>
	/// Virtual factory, so a subclass can supply its own GameInfo for the local game and for every
	/// host slot.
	/// </summary>
	public virtual GameInfo CreateGameInfo() {
		return new GameInfo();
	}


	/// <summary>
	/// Sends a closing session update for the current match, forced past the rate limit, then
	/// forgets the id. Returns false when no match id was held.
	/// </summary>
	public static bool TryStopHosting() {
		if (sessionId != 0) {
			StartSessionUpdate(false, true);
			sessionId = 0;
			return true;
		}
		return false;
	}


	/// <summary>
	/// Returns to no session: stops any reported match, drops the owner id, optionally closes the
	/// connection and resets the server layer.
	/// </summary>
	public static void ResetSession(bool closeConnection = true) {
		TryStopHosting();
		ownerId = 0;
		if (closeConnection) CloseSession();
		NetworkServer.ResetServer();
		Status = EStatus.None;
	}


	/// <summary>
	/// Looks the address up among the local interface addresses; CountNetworkAddresses must have
	/// filled networkAddresses first.
	/// </summary>
	public static bool ContainsAddress(string address) {
		for (int i = 0; i < networkAddresses.Length; i++) {
			if (networkAddresses[i].IpAddress == address) return true;
		}
		return false;
	}


	public static int CountNetworkAddresses() {
		// networkAddressCount -1 means not yet counted, so the interface scan runs only on the
		// first call.
		if (networkAddressCount < 0) {
			Debug.Log("=====> Network init <=====\n");
			// The first pass only counts; the second fills an array of exactly that size.
			networkAddressCount = CollectNetworkAddresses(NetworkInterfaceType.Ethernet, null);
			networkAddresses = ObjectPool.CreateArray<NetworkAddress>(networkAddressCount, true);
			CollectNetworkAddresses(NetworkInterfaceType.Ethernet, networkAddresses);
		}
		return networkAddressCount;
	}


	/// <summary>
	/// Walks every interface that is up and each of its IPv4 or IPv6 unicast addresses. With an
	/// array it also records the interface name and address text at the running count.
	/// </summary>
	static int CollectNetworkAddresses(NetworkInterfaceType interfaceType, NetworkAddress[] addresses = null) {
		int count = 0;
		foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
			if (networkInterface.OperationalStatus == OperationalStatus.Up) {
				foreach (UnicastIPAddressInformation info in networkInterface.GetIPProperties().UnicastAddresses) {
					if (info.Address.AddressFamily == AddressFamily.InterNetwork || info.Address.AddressFamily == AddressFamily.InterNetworkV6) {
						if (addresses != null) {
							NetworkAddress entry = addresses[count];
							entry.InterfaceName = networkInterface.Name;
							entry.IpAddress = info.Address.ToString();
							Debug.LogFormat("\tService Provider {0}: {1} - {2} - {3}", count, entry.InterfaceName, info.Address.AddressFamily, entry.IpAddress);
						}
						count++;
					}
				}
			}
		}
		// The filling pass must reach the count found by the counting pass.
		DebugAssert.Assert(addresses == null || count == addresses.Length, string.Empty);
		return count;
	}


	/// <summary>
	/// Sorts a raw packet as it arrives. A query gets an immediate QueryReply, a PunchTo request
	/// makes this side send a Punch to the named address, and any other kind gets its arrival time.
	/// Every accepted packet is then rewound to its channel byte and queued for FlushQueues.
	/// Packets for which NetworkBase.NameExists is true are refused.
	/// </summary>
	public override bool TryEnqueuePacket(PooledPacket packet) {
		if (NetworkBase.NameExists(packet.Endpoint)) return false;
		bool accepted = true;
		int position = packet.GetPosition();
		switch ((NetworkBase.ChannelOption)packet.ReadByte()) {

			case NetworkBase.ChannelOption.Query:
			case NetworkBase.ChannelOption.OtherQuery:
				lock (chatWriter) {
					// The reply echoes the request byte, so ProcessPacket can tell direct replies
					// from sweep replies and check the byte against requestCounter.
					WriterExtensions.Start(chatWriter, NetworkBase.ChannelOption.QueryReply);
					chatWriter.WriteByte(packet.ReadByte());
					chatWriter.WriteString(sessionName);
					chatWriter.WriteBool(localGameInfo != null);
					// A flag first tells the reader whether game info follows.
					if (localGameInfo != null) localGameInfo.WriteInfo(chatWriter);
					chatWriter.SendToEndpoint(packet.Endpoint, true);
				}
				break;

			default:
				// Arrival time in milliseconds; ProcessPacket subtracts a server's LastRequestTime
				// from it to get the ping.
				packet.Timestamp = GameUtils.NowMilliseconds();
				break;

			case NetworkBase.ChannelOption.PunchTo:
				lock (chatWriter) {
					WriterExtensions.Start(chatWriter, NetworkBase.ChannelOption.Punch);
					string target = packet.ReadString();
					chatWriter.SendToEndpoint(target, true);
				}
				break;
		}
		if (accepted) {
			// Rewinding lets ProcessPacket read the channel byte again.
			packet.SetPosition(position);
			lock (outgoingQueue) outgoingQueue.Add(packet);
		}
		return accepted;
	}


	/// <summary>
	/// Handles one queued raw packet when its channel kind's bit is set in channelMask; otherwise
	/// it rewinds the packet and leaves it queued. Example: mask 8 admits only kind 3, and mask -9
	/// admits every other kind. A handled packet is freed at the end, whether or not its kind has a
	/// case.
	/// </summary>
	public static void ProcessPacket(PooledPacket packet, int channelMask) {
		if (!packet.HasPacket()) return;
		int position = packet.GetPosition();
		NetworkBase.ChannelOption kind = (NetworkBase.ChannelOption)packet.ReadByte();
		if ((channelMask & (1 << (int)kind)) == 0) {
			packet.SetPosition(position);
			return;
		}
		int index;
		switch (kind) {

			case NetworkBase.ChannelOption.Query:
				// Records when this machine was last queried, unless the NW_Intern Connection
				// setting is -2.
				if (GameUtils.Config != null && GameUtils.Config.GetInt("NW_Intern", "Connection", 0, true) != -2) GameUtils.Config.SetDouble("NW_Intern", "HostQueryTime", GameUtils.TotalTime);
				break;

			case NetworkBase.ChannelOption.QueryReply:
				int serverIndex = -1;
				byte requestId = packet.ReadByte();
				bool sift = false;

				// A reply echoing lastRequestId answers a direct OpenConnection; a sweep reply
				// must come from an address in servers.
				bool isDirect = (requestId == lastRequestId);
				if (!isDirect) {
					// Matches by full endpoint first, then by the address without its port. The
					// second pass runs only for IPv4, since StripPort cuts at the first colon.
					for (int pass = 0; pass < 2; pass++) {
						string source = (pass == 0) ? packet.Endpoint : StripPort(packet.Endpoint);
						for (index = 0; index < servers.Length; index++) {
							ServerEntry candidate = servers[index];
							if (candidate.Address == null) continue;
							string candidateAddress = (pass == 0) ? candidate.Address : StripPort(candidate.Address);
							if (candidateAddress == source) {
								serverIndex = index;
								break;
							}
						}
						if (index < servers.Length || !IsIPv4Address(packet.Endpoint)) break;
					}
					// A sweep reply from an unknown address is dropped.
					if (serverIndex < 0) break;
				}
				ServerEntry server = ((serverIndex < 0) ? null : servers[serverIndex]);

				// Finds the sender's slot; index equals usedSlotCount when it has none yet.
				for (index = 0; index < usedSlotCount; index++) {
					if (packet.Endpoint == hostSlots[index].Address) break;
				}
				// Clamped, so even a full table yields a slot object.
				HostSlot slot = hostSlots[Mathf.Min(index, hostSlots.Length - 1)];

				// With the table full it warns once and stores no new slot.
				if (usedSlotCount >= hostSlots.Length) {
					if (!hostLimitWarned) {
						Debug.LogWarningFormat("Warning: too many hosts (Max = {0})\n", hostSlots.Length);
						hostLimitWarned = true;
					}
				}
				else if (index == usedSlotCount) {
					// A new slot is linked both ways to its server, so sorting can keep the links,
					// and is then filled from the reply's name and optional game info.
					slot.Clear();
					slot.Address = packet.Endpoint;
					slot.ServerIndex = serverIndex;

					if (server != null) {
						server.SlotIndex = usedSlotCount;
						sift = true;
					}

					slot.SessionName = packet.ReadString();
					if (packet.ReadBool()) slot.Info.ReadInfo(packet);

					usedSlotCount++;
					// A direct reply also lists the host in the menu entry and raises the host
					// count given to the listener that OpenConnection stored.
					if (isDirect) {
						if (chatLogEntry != null)
							MenuManager.WriteNumberedEntry(slot.SessionName, chatLogEntry, usedSlotCount - 1);
						hostCountListener.SetDouble(usedSlotCount, -1);
					}
				}
				else {
					// A repeated reply re-sorts only when the server still points at this slot.
					if (server != null && index == server.SlotIndex) sift = true;
					DebugAssert.Assert(serverIndex < 0 || index == server.SlotIndex, string.Empty);
				}
				// The ping is taken only while the server's request is outstanding and the reply
				// echoes the current requestCounter. Example: a request stamped at 1000.0 ms and a
				// reply at 1042.6 ms give (int)(42.6 + 0.5) = 43. Clearing LastRequestTime keeps a
				// second reply from counting.
				if (server != null && server.LastRequestTime > 0.0 && requestCounter == requestId) {
					slot.Ping = (int)(packet.Timestamp - server.LastRequestTime + 0.5);
					server.LastRequestTime = 0.0;
				}
				// Sorting also refreshes the server's filter state, which may now see a full game,
				// another build or a ping over the limit.
				if (sift) SiftSlot(index, serverIndex, false);
				break;

			// A Punch from a listed server whose query is still outstanding is answered with a
			// fresh Query to the exact endpoint it came from, and the request time is stamped
			// again; the same two-pass address match applies.
			case NetworkBase.ChannelOption.Punch:
				for (int pass = 0; pass < 2; pass++) {
					string source = (pass == 0) ? packet.Endpoint : StripPort(packet.Endpoint);
					for (index = 0; index < servers.Length; index++) {
						ServerEntry candidate = servers[index];
						if (candidate.Address == null) continue;

						string candidateAddress = (pass == 0) ? candidate.Address : StripPort(candidate.Address);
						if (candidateAddress == source) {
							if (candidate.LastRequestTime > 0.0) {
								candidate.LastRequestTime = GameUtils.NowMilliseconds();
								WriterExtensions.Start(sendWriter, NetworkBase.ChannelOption.Query);
								sendWriter.WriteByte(requestCounter);
								sendWriter.SendToEndpoint(packet.Endpoint, true);
							}
							break;
						}
					}
					if (index < servers.Length || !IsIPv4Address(packet.Endpoint)) break;
				}
				break;
		}
		packet.Free();
	}


	///<summary>Whether the given address is not an IPv6 address</summary>
	public static bool IsIPv4Address(string address) {
		return address.Contains(".");
	}


	/// <summary>
	/// The text before the first colon, e.g. "a.b.c.d:4321" gives "a.b.c.d".
	/// </summary>
	public static string StripPort(string address) {
		return GameUtils.SplitTokens(address, ':')[0];
	}


	/// <summary>
	/// Handles messages queued by HandleReceive; only kind kiu moves the session to Running, and
	/// other kinds are ignored here.
	/// </summary>
	public virtual void ProcessMessage(SessionMessage message) {
		if (message.klr != MessageKind.kiu) {
			return;
		}
		SetStatusReady(message);
	}


	/// <summary>
	/// A kit probe with count 0 outside a running match is answered at once with count 1 and is not
	/// queued, so the sender's round trip doesn't wait for this side's frame loop. A count-1 reply
	/// gets its arrival time and, like every other packet, is queued for HandleIncomingPacket.
	/// </summary>
	public override bool TryEnqueuePacketWithSender(PooledPacket packet) {
		PacketHeader header = new PacketHeader(packet.ReadRawUInt16());
		if (header.Id == MessageKind.kit) {
			if (Status != EStatus.Running) {
				packet.Timestamp = GameUtils.NowMilliseconds();
				if (header.Count < 1) {
					lock (chatWriter) {
						WriterExtensions.Start(chatWriter, MessageKind.kit, header.Count + 1);
						chatWriter.SendMessage(MessageId.Unreliable, null, true);
					}
					return false;
				}
			}
		}
		lock (incomingQueue) incomingQueue.Add(packet);
		return true;
	}


	/// <summary>
	/// Applies one queued session packet on the frame loop, then frees it.
	/// </summary>
	public virtual void HandleIncomingPacket(PooledPacket packet) {
		PacketHeader header = new PacketHeader(packet.ReadUInt16());
		switch (header.Id) {
			case MessageKind.kiu:
				// The match start carries the input delay in frames and the sender's random state,
				// so both sides continue from the same random sequence.
				latencyFrames = packet.ReadByte();
				CGameSys.m_Random.ReadFrom(packet);
				Status = EStatus.Running;
				break;

			case MessageKind.kiw:
				// Chat packets start with a sub-kind byte that uses the MessageKind values,
				// matching what SendChatMessage, SendPresetChat and SetChatTyping write.
				switch ((MessageKind)packet.ReadByte()) {
					case MessageKind.kit:
						// Shown as a received line (source 1) and not sent back.
						SendChatMessage(packet.ReadString(), 1, true, false, false);
						break;

					case MessageKind.kiv:
						string typing = packet.ReadString();
						chatLines[16] = ((typing.Length > 0) ? (">>" + typing) : string.Empty);
						GameUtils.Config.SetString("NW_Intern", "ChatOtherTyping", chatLines[16]);
						break;

					case MessageKind.kiw:
						SetOtherBlockedChat(packet.ReadBool());
						// Shows the peer's block or unblock notice as preset 40 or 41, unless this
						// side blocks chat.
						if (!chatBlocked) SendPresetChat(40 + GameUtils.Index(otherChatBlocked), true);
						break;

					default:
						// Sub-kind kiu carries a preset index byte.
						SendPresetChat(packet.ReadByte(), true);
						break;
				}
				break;

			case MessageKind.kit:
				// Only the echoed count-1 probe counts as a ping: its arrival time minus the send
				// time stored by UpdateStatistics, rounded to whole milliseconds.
				if (Status != EStatus.Running && header.Count == 1) RecordPing((int)(packet.Timestamp - lastStatsTime + 0.5));
				break;
		}
		packet.Free();
	}


	/// <summary>
	/// Runs the deferred work of the network callbacks in a fixed order: raw packets, session
	/// messages, session packets, a pending chat save, then the outgoing flush. Each list is walked
	/// from Last back through Previous and cleared under its own lock.
	/// </summary>
	public void FlushQueues(bool flush = true) {
		NetworkServer.PollEvents();
		lock (outgoingQueue) {
			PooledPacket packet = outgoingQueue.Last() as PooledPacket;
			while (packet != null) {
				// Mask -9 handles every kind except 3 first; the second walk, with mask 8, handles
				// kind 3 after all the others.
				ProcessPacket(packet, -9);
				packet = packet.Previous as PooledPacket;
			}
			PooledPacket pending = outgoingQueue.Last() as PooledPacket;
			while (pending != null) {
				ProcessPacket(pending, 8);
				pending = pending.Previous as PooledPacket;
			}
			outgoingQueue.Clear();
		}
		lock (receivedMessages) {
			SessionMessage message = receivedMessages.Last() as SessionMessage;
			while (message != null) {
				ProcessMessage(message);
				message = message.Previous as SessionMessage;
			}
			receivedMessages.Clear();
		}
		lock (incomingQueue) {
			PooledPacket incoming = incomingQueue.Last() as PooledPacket;
			while (incoming != null) {
				HandleIncomingPacket(incoming);
				incoming = incoming.Previous as PooledPacket;
			}
			incomingQueue.Clear();
		}
		// chatDirty is set by SendChatMessage, so the menu entries are saved at most once per
		// flush.
		if (chatDirty) {
			chatDirty = false;
			if (pendingMenuAction.Length > 0) MenuManager.SaveNetworkEntries("NW_Intern", pendingMenuAction, null, true, chatLineCount + 1);
		}
		// With false, queued output waits for the next flush.
		if (flush) NetworkServer.FlushOutgoing();
	}


	/// <summary>
	/// Result of the status refresh started by StartHosting: a failed refresh marks the session
	/// RefreshFailed before the stored callback gets the result.
	/// </summary>
	static void OnHostStatusRefreshed(bool success, object state) {
		if (!success) Status = EStatus.RefreshFailed;
		if (hostCallback != null) hostCallback(success, hostCallbackState);
	}


	/// <summary>
	/// Empty hook, called when the server took a port other than basePort and after each
	/// ReopenPort.
	/// </summary>
	static void OnPortChanged(int port) {
	}


	/// <summary>
	/// Empty hook, called at the end of Initialize.
	/// </summary>
	static void OnInitialized() {
	}


	/// <summary>
	/// Empty hook, called by CloseSession before the server session closes.
	/// </summary>
	static void OnSessionClosed() {
	}


	/// <summary>
	/// Opens the host port and enters Waiting. Without announcing, the callback fires at once with
	/// the start result. With announcing it fires after the host status service answers, through
	/// OnHostStatusRefreshed. Returns whether the port opened.
	/// </summary>
	public static bool StartHosting(string name, bool noAnnounce, bool isPublic, int maxPing, HostCallback callback, object state) {
		if (localGameInfo != null) {
			localGameInfo.GameBuild = CGameSys.m_GameBuild;
			localGameInfo.Mod = GameUtils.Config.GetString2("Intern", "Mod", "-1");
		}

		// A null name falls back to the default session name.
		sessionName = name ?? "SolroVia";

		Debug.LogFormat("\tGoing to Open Port: {0}", basePort);
		// The server may bind another port; activePort receives the one used, and status requests
		// advertise that one.
		bool started = NetworkServer.Start(basePort, out activePort);
		bool deferred = false;
		if (started) {
			if (activePort != basePort) OnPortChanged(activePort);
			Debug.LogFormat("\tHosting session started on port {0} (with OverRide IP = {1})\n", activePort, GameUtils.Config.GetString2("Network", "OverrideIp", string.Empty));

			GameUtils.Config.SetString("NW_Intern", "Other", "...");
			Status = EStatus.Waiting;
			isHosting = true;
			announceHost = !noAnnounce;
			hostPublic = isPublic;
			clientId = 0;
			opponentDisconnects = 0;
			// The allowed ping is at least two frames' time.
			maxPlayerPing = Mathf.Max((int)(CGameSys.m_TimeByFrame * 2f), maxPing);
			statusNote = "...";
			opponentEvents = 0;
			CGameSys.ResetMenuTime();
			// Start of the wait that GetSessionStatus shows.
			hostStartTime = GameUtils.TotalTime;
			if (announceHost) {
				hostCallback = callback;
				hostCallbackState = state;
				// Forced, so the 60-second status interval doesn't delay the first announcement.
				RefreshHostStatus(true, OnHostStatusRefreshed, null);
				deferred = true;
			}
		}
		if (!deferred && callback != null) callback(started, state);
		return started;
	}


	/// <summary>
	/// Starts the connection test with no push-through id.
	/// </summary>
	public static void ConnectionTest(ConfigAccessor listener, Evaluator.EntryNode statusItem, string address, int port, string urlFormat) {
		GameUtils.StartRoutine(CreateConnectionTest(listener, statusItem, address, port, urlFormat, 0));
	}


	/// <summary>
	/// Sends a forced keep-alive to the first push-through endpoint every 0.2 s until stopped;
	/// CreateConnectionTest runs it during its retry request.
	/// </summary>
	public static IEnumerator CreateKeepAliveLoop() {
		WaitForSeconds delay = new WaitForSeconds(0.2f);
		while (true) {
			yield return delay;
			SendPushThrough(true, false);
		}
	}


	/// <summary>
	/// Asks a web service to reach this machine and reports to listener: -1 for a failed request, 2
	/// when the answer is -3 (the ConnectionTest setting then becomes -1), otherwise
	/// GameUtils.Index of whether the answer is not negative. A negative first answer is retried
	/// once through a push-through port, and statusItem is set true only when that retry succeeds.
	/// </summary>
	public static IEnumerator CreateConnectionTest(ConfigAccessor listener, Evaluator.EntryNode statusItem, string address, int port, string urlFormat, int pushThroughId = 0) {
		Coroutine keepAlive = null;
		// The port argument is replaced by the active port.
		port = activePort;
		if (pushThroughId != 0) {
			double startTime = GameUtils.ScaledTime;
			// Waits up to 10 seconds for the status service to assign the clientId that the retry
			// URL carries.
			while (clientId == 0 && GameUtils.ScaledTime - startTime < 10.0) {
				yield return null;
			}
			if (clientId == 0) {
				Debug.LogWarning("Warning: ConnectionTest timed out before the Host started\n");
			}
			urlFormat += string.Format("&fp={0:X}&id={1:X}", pushThroughId, clientId);
			keepAlive = GameUtils.StartRoutine(CreateKeepAliveLoop());
		}
		// urlFormat holds {0} for the address and {1} for the port.
		urlFormat = string.Format(urlFormat, address, port);
		long waitStart = (long)GameUtils.NowMilliseconds();
		// Waits up to 6 seconds while kpd is klq.
		while (kpd == ClientMode.klq && GameUtils.NowMilliseconds() - waitStart < 6000L) {
			yield return null;
		}
		// On a first attempt with a push-through port already chosen, fp carries that port minus
		// one.
		string requestUrl = (pushThroughId == 0 && pushThroughPort != 0) ? (urlFormat + string.Format("&fp={0:X}", pushThroughPort - 1)) : urlFormat;
		yield return WebRequestHelper.Get(requestUrl, StoreWebRequest, null, false);

		if (keepAlive != null) {
			GameUtils.StopRoutine(keepAlive);
		}
		string response = GameUtils.GetDownloadText(lastWebRequest);
		if (WebRequestHelper.HasError(lastWebRequest) || string.IsNullOrEmpty(response)) {
			listener.SetDouble(-1.0, -1);
			yield break;
		}
		int pingResult = GameUtils.ParseLeadingInt(response, 0);
		GameUtils.Config.SetDouble("NW_Intern", "MgPing", pingResult);
		if (pingResult == -3) {
			GameUtils.Config.SetDouble("Network", "ConnectionTest", -1.0);
			listener.SetDouble(2.0, -1);
			yield break;
		}
		if (pingResult >= 0 || pushThroughId > 0) {
			listener.SetDouble(GameUtils.Index(pingResult >= 0), -1);
			if (statusItem != null) {
				statusItem.Lookup.SetBoolAt(pingResult >= 0 && pushThroughId != 0, -1);
			}
			yield break;
		}
		// Second attempt: picks the push-through port, sends keep-alives to every endpoint and
		// retries with the same listener. pushThroughId is nonzero there, so no third attempt
		// follows.
		pushThroughId = GetPushThroughPort();
		SendPushThrough(true, true);
		yield return CreateConnectionTest(listener, statusItem, address, port, urlFormat, pushThroughId);
	}


	/// <summary>
	/// Picks the port once, uniformly from minPushPort to maxPushPort inclusive (55000 to 56000 by
	/// default), since Random.Range excludes its integer upper bound.
	/// </summary>
	public static int GetPushThroughPort() {
		if (pushThroughPort == 0) {
			pushThroughPort = UnityEngine.Random.Range(minPushPort, maxPushPort + 1);
			Debug.LogFormat("\tServer Push-Through Port = {0} (={0:X})", pushThroughPort);
		}
		return pushThroughPort;
	}


	/// <summary>
	/// Sends a keep-alive carrying clientId to the push-through port of up to three fixed
	/// endpoints, at most once per pushThroughInterval seconds unless forced; allHosts false sends
	/// only to the first. The third endpoint is skipped after three failed sends in a row, and a
	/// success there resets the count. Returns the port, which is 0 when none was chosen and
	/// nothing was sent.
	/// </summary>
	public static int SendPushThrough(bool force = false, bool allHosts = true) {
		if (pushThroughPort != 0) {
			if (GameUtils.ScaledTime - lastKeepAliveTime > pushThroughInterval || force) {
				int attempt = 0;
				while (attempt < (allHosts ? 3 : 1)) {
					if (attempt == 2 && pushThroughFailures >= 3) {
						attempt++;
						continue;
					} else {
						WriterExtensions.Start(sendWriter, NetworkBase.ChannelOption.KeepAlive);
						sendWriter.WriteInt32(clientId);
						string host = (attempt == 0 ? "www.solrovia.example" : (attempt == 1 ? "203.0.113.72" : "2001:db8::72"));
						bool sent = sendWriter.SendToEndpoint(host + ":" + pushThroughPort, true);
						if (attempt == 2) {
							if (sent) {
								pushThroughFailures = 0;
							} else pushThroughFailures++;
						}
					}
					attempt++;
				}
				// Stamped even when some sends failed, so the interval restarts.
				lastKeepAliveTime = GameUtils.ScaledTime;
			}
		}
		return pushThroughPort;
	}

	/// <summary>
	/// Sends a ping probe and fills the menu action's parameters, but only while Connected with a
	/// peer, and not while the previous probe is under 3 s old; an unanswered probe is given up
	/// after 3 s. Parameter 0 gets the average ping, 2 the loss percentage and the rest the latency
	/// estimate.
	/// </summary>
	public static void UpdateStatistics(MenuItem.MenuAction action) {
		if (pingSampling && GameUtils.NowMilliseconds() < lastStatsTime + 3000L || NetworkBase.ConnectedCount <= 0 || Status != EStatus.Connected) return;
		pingSampling = true;
		lastStatsTime = GameUtils.NowMilliseconds();
		action.Parameters.SetDouble(lastPing, -1);

		int i;
		long lostPackets = 0L;
		long totalPackets = 0L;
		for (i = 0; i < peers.Length; i++) {
			long sent, lost;
			if (peers[i].IsConnected() && NetworkServer.GetPeerStats(peers[i].Connection, out sent, out lost)) {
				totalPackets += sent;
				lostPackets += lost;
			}
		}
		// The first reading after ResetPingStats becomes the baseline, so only losses since then
		// count. Example: 200 sent and 6 lost against a baseline of 2 give 4 * 100 / 200 = 2%.
		if (baseLostPackets == -1L) baseLostPackets = lostPackets;
		lostPackets -= baseLostPackets;
		float lossPercent = (totalPackets != 0L) ? ((lostPackets * 100f) / totalPackets) : 0f;

		for (i = 0; i < action.Parameters.NodeCount; i++) {
			ConfigNode node = action.Parameters.GetNode(i);
			Evaluator.EntryNode entry = node.Payload as Evaluator.EntryNode;
			if (entry != null) {
				entry.Lookup.SetDouble(i == 2 ? lossPercent : ((i == 0) ? averagePing : latencyEstimate), -1);
			}
		}
		// Count 0 marks the probe; the peer echoes it with count 1, and HandleIncomingPacket turns
		// that echo into RecordPing.
		WriterExtensions.Start(sendWriter, MessageKind.kit, 0);
		sendWriter.SendMessage(MessageId.Unreliable, null, true);
	}


	/// <summary>
	/// Adds a ping sample and recomputes averagePing and latencyEstimate from up to 200 samples,
	/// newest first. The estimate takes half of a high ping from the descending sort, converts it
	/// to frames with an upward bias, adds frames when the top 40% holds a sharp drop, and converts
	/// back to milliseconds.
	/// </summary>
	public static void RecordPing(int ping) {
		pingSampling = false;
		lastPing = ping;
		// Moves every sample one place older and drops the oldest.
		Array.Copy(pingSamples, 0, pingSamples, 1, pingSamples.Length - 1);
		pingSamples[0] = lastPing;
		int count;
		averagePing = 0;
		for (count = 0; count < pingSamples.Length; count++) {
			if (pingSamples[count] < 0) break;
			averagePing += pingSamples[count];
			sortedPingSamples[count] = pingSamples[count];
		}
		if (count == 0) return;

		int sampleCount = count;
		int pingSum = averagePing;
		// Rounded average: e.g. samples 100, 50 and 60 sum to 210, and (210 + 2) / 3 = 70.
		averagePing = (averagePing + ((sampleCount + 1) >> 1)) / sampleCount;
		Array.Sort(sortedPingSamples, 0, sampleCount, descendingComparer);
		int gapIndex = -1;
		// The last place in the top 40% where a sample falls below half of the one before it marks
		// where the outlying high pings end.
		int topCount = sampleCount * 4 / 10;
		for (int i = 1; i < topCount; i++) {
			if (sortedPingSamples[i] < sortedPingSamples[i - 1] / 2) {
				gapIndex = i;
			}
		}
		// The picked rank shrinks from about 7% of few samples to 3% of many: 10 samples give a
		// ratio of 0.066 and rank 1, while 100 give 0.03 and rank 3.
		float ratio = Mathf.Max(0f, (400 - sampleCount * 4) * 0.0001f) + 0.03f;
		int pick = Mathf.RoundToInt(sampleCount * ratio);
		if (gapIndex != -1) {
			// Never picks inside the outlier group.
			pick = Mathf.Max(pick, gapIndex);
		}
		// Half the picked ping in frames, biased upward: with 16 ms frames, 100 ms gives (50 + 15)
		// / 16 = 4.06, so 4 frames.
		latencyEstimate = Mathf.RoundToInt((sortedPingSamples[pick] * 0.5f + CGameSys.m_TimeByFrame - 1f) / CGameSys.m_TimeByFrame);
		if (gapIndex != -1) {
			// Adds frames for a gap, scaled by how deep into the top 40% it lies: gapIndex 2 with
			// topCount 8 adds (4 + 4) / 8 = 1.
			latencyEstimate += (gapIndex * 2 + topCount / 2) / topCount;
		}
		latencyEstimate = Mathf.RoundToInt(latencyEstimate * CGameSys.m_TimeByFrame);
		// Only PingLevel kki adds the margin below.
		if (koj != PingLevel.kki) return;

		int frames = Mathf.RoundToInt(latencyEstimate / CGameSys.m_TimeByFrame);
		// Adds a margin of 25% plus 50 ms, in frames, then caps it. Above 12 frames it is limited
		// to the unpadded frames plus 2, but no lower than 12; with a sample sum under 4000 ms it
		// is limited to 15 frames.
		latencyEstimate = (int)(latencyEstimate * 1.25f + 50f);
		latencyEstimate = Mathf.RoundToInt(latencyEstimate / CGameSys.m_TimeByFrame);
		if (latencyEstimate > 12) {
			latencyEstimate = Mathf.Min(Mathf.Max(12, frames + 2), latencyEstimate);
		}
		if (pingSum < 4000) {
			latencyEstimate = Mathf.Min(15, latencyEstimate);
		}
		latencyEstimate = Mathf.RoundToInt(latencyEstimate * CGameSys.m_TimeByFrame);
	}


	/// <summary>
	/// Once connected, adds a NameEntry with each connected peer's address to
	/// NetworkBase.ReservedNames, creating the list if needed.
	/// </summary>
	public static void FillPeerList() {
		if (Status < EStatus.Connected) return;
		if (NetworkBase.ReservedNames == null) NetworkBase.ReservedNames = new NodeList();
		for (int i = 0; i < peers.Length; i++) {
			if (peers[i].IsConnected()) {
				NetworkBase.ReservedNames.Add(new NetworkBase.NameEntry(peers[i].Address));
			}
		}
	}


	/// <summary>
	/// Starts the match. A negative delay uses latencyEstimate; otherwise the delay is at least
	/// half of it plus 1 ms, e.g. estimate 80 and delay 20 give 41. The delay in frames, capped by
	/// maxLatencyFrames when that is nonzero, is sent reliably with the random state.
	/// </summary>
	public static void SendLatencyProbe(int delay) {
		delay = delay < 0 ? latencyEstimate : Mathf.Max(delay, (latencyEstimate + 1) / 2 + 1);
		latencyFrames = Mathf.RoundToInt(delay / CGameSys.m_TimeByFrame);
		if (maxLatencyFrames != 0 && latencyFrames > maxLatencyFrames) {
			latencyFrames = maxLatencyFrames;
		}
		WriterExtensions.Start(sendWriter, MessageKind.kiu, -1);
		sendWriter.WriteByte((byte)latencyFrames);
		CGameSys.m_Random.WriteStateTo(sendWriter);
		sendWriter.SendData(MessageId.ReliableOrdered, new SessionMessage(MessageKind.kiu), null, false);
	}


	/// <summary>
	/// Sets Running; the message itself is not read.
	/// </summary>
	public static void SetStatusReady(SessionMessage message) {
		Status = EStatus.Running;
	}


	/// <summary>
	/// Hours unpadded, minutes and seconds with two digits: 3725 gives "1:02:05".
	/// </summary>
	static string FormatDuration(int seconds) {
		return string.Format("{0}:{1:00}:{2:00}", seconds / 3600, (seconds / 60) % 60, seconds % 60);
	}


	/// <summary>
	/// Puts '?' before the first parameter and '&amp;' before the later ones. Strings are
	/// URL-escaped, and numbers use the queryFormats entry for their mode.
	/// </summary>
	public static string AppendQueryParam(string url, QueryParam param, bool first) {
		url += (first ? '?' : '&');
		string value = (param.Mode == ParamMode.String) ? GameUtils.EscapeUrl(param.String) : param.Int.ToString(queryFormats[(int)param.Mode]);
		return url + string.Format("{0}={1}", param.Name, value);
	}


	/// <summary>
	/// Called every frame by Pump and on status changes. While Waiting it keeps push-through
	/// keep-alives going. Without an announced host it only updates a held match id, at most once
	/// per 240 s unless forced. Otherwise it starts a status request, which checks its own
	/// interval.
	/// </summary>
	public static void RefreshHostStatus(bool force = false, HostCallback callback = null, QueryParam[] extraParams = null) {
		if (Status == EStatus.Waiting) SendPushThrough(false, true);
		if (!isHosting || !announceHost) {
			if (sessionId != 0) StartSessionUpdate(true, force);
			return;
		}
		GameUtils.StartRoutine(CreateStatusRequestRoutine(force, callback, extraParams));
	}


	/// <summary>
	/// Reports this machine to the host service and reads back clientId, the waiting statistics
	/// and, for a held match, its id and the opponent's reputation. The callback gets true when
	/// nothing was due or when a clientId is held after the reply, and false for a failed request.
	/// </summary>
	static IEnumerator CreateStatusRequestRoutine(bool force = false, HostCallback callback = null, QueryParam[] extraParams = null) {
		// 1 while connecting or playing, 0 while waiting, -1 otherwise; a -1 state with no
		// clientId has nothing to report.
		int sessionState = ((Status == EStatus.Running || Status == EStatus.Connecting || Status == EStatus.Connected) ? 1 : ((Status == EStatus.Waiting) ? 0 : -1));
		if (sessionState == -1 && clientId <= 0) {
			if (callback != null) callback(true, null);
			yield break;
		}
		// At most one report per 240 s during a match and per 60 s otherwise, unless forced.
		float waitSeconds = ((sessionState == 1) ? 240f : 60f);
		if (!force && GameUtils.TotalTime < lastSessionUpdate + waitSeconds) {
			if (callback != null) callback(true, null);
			yield break;
		}
		lastSessionUpdate = GameUtils.TotalTime;
		string overrideIp = ((GameUtils.Config != null) ? GameUtils.Config.GetString2("Network", "OverrideIp", string.Empty) : string.Empty);
		string tagLine = ((GameUtils.Config != null) ? GameUtils.Config.GetString2("Network", "TagLine", string.Empty) : string.Empty);
		// The setting value "-1" means unset and is sent as empty.
		if (overrideIp.Equals("-1")) overrideIp = string.Empty;
		if (tagLine.Equals("-1")) tagLine = string.Empty;
		QueryParam[] queryParams = new QueryParam[] {
			new QueryParam { Name = "id", Int = clientId, Mode = ParamMode.Hex },
			new QueryParam { Name = "oid", Int = ownerId, Mode = ParamMode.Hex },
			new QueryParam { Name = "s", Int = sessionState, Mode = ParamMode.Decimal },
			new QueryParam { Name = "p", Int = activePort, Mode = ParamMode.Hex },
			new QueryParam { Name = "n", String = sessionName, Mode = ParamMode.String },
			new QueryParam { Name = "g", Int = (int)localStats.Flags, Mode = ParamMode.Hex },
			new QueryParam { Name = "mp", Int = maxPlayerPing, Mode = ParamMode.Hex },
			new QueryParam { Name = "sid", Int = sessionId, Mode = ParamMode.Hex },
			new QueryParam { Name = "kc", String = keyCode, Mode = ParamMode.String },
			new QueryParam { Name = "emc", Int = (int)machineCode, Mode = ParamMode.Hex },
			new QueryParam { Name = "elo", Int = localStats.Elo, Mode = ParamMode.Hex },
			new QueryParam { Name = "nbg", Int = localStats.NbGame, Mode = ParamMode.Hex },
			new QueryParam { Name = "gur", Int = localStats.Grade, Mode = ParamMode.Hex },
			new QueryParam { Name = "ip", String = overrideIp, Mode = ParamMode.String },
			new QueryParam { Name = "tl", String = tagLine, Mode = ParamMode.String },
			new QueryParam { Name = "sc", String = statusNote, Mode = ParamMode.String },
			new QueryParam { Name = "oe", Int = opponentEvents, Mode = ParamMode.Hex },
			new QueryParam { Name = "oi", String = NetworkServer.GetPeerAddress(), Mode = ParamMode.String },
			new QueryParam { Name = "od", Int = opponentDisconnects, Mode = ParamMode.Hex },
			new QueryParam { Name = "nd", Int = nbDisconnects, Mode = ParamMode.Hex }
		};
		string requestUrl = hostUrl;
		// Pass 0 appends the fixed parameters and pass 1 any extra ones; only the very first
		// parameter gets '?'.
		for (int pass = 0; pass < 2; pass++) {
			if (pass != 0 && extraParams == null) {
				break;
			}
			QueryParam[] list = (pass != 0) ? extraParams : queryParams;
			for (int i = 0; i < list.Length; i++) {
				requestUrl = AppendQueryParam(requestUrl, list[i], i + pass == 0);
			}
		}
		UnityWebRequest webRequest = UnityWebRequest.Get(requestUrl);
		yield return WebRequestHelper.Send(webRequest);

		string responseText = webRequest.downloadHandler.text;
		if (WebRequestHelper.HasError(webRequest) || string.IsNullOrEmpty(responseText)) {
			if (callback != null) callback(false, null);
			yield break;
		}
		// Only a reply containing a line that starts with MG-on is read; any other reply leaves
		// the values unchanged.
		if (responseText.Contains("\nMG-on")) {
			int position = 0;
			string token = GameUtils.ReadToken(responseText, ref position, true, false);
			uint id;
			if (GameUtils.TryParseUInt(token, out id, false)) {
				clientId = (int)id;
			}
			if (sessionState == 0) {
				// While waiting, the reply is read again from the start against statusKeys, so the
				// first token is also stored as PublicId. Wait times are seconds, and a 0 is
				// replaced by 15, 10 or 20 minutes: AvrWait 0 becomes 900 and is shown as
				// "0:15:00".
				int kindIndex = 0;
				position = 0;
				for (int i = 0; i < statusKeys.Length; i++) {
					token = GameUtils.ReadToken(responseText, ref position, true, false);
					uint value;
					GameUtils.TryParseUInt(token, out value, false);
					if (statusKinds[kindIndex] >= 0) {
						if (value == 0u) {
							switch (statusKinds[i]) {
							case 0:
								value = 15u;
								break;

							case 1:
								value = 10u;
								break;

							case 2:
								value = 20u;
								break;
							}
							value *= 60u;
						}
						GameUtils.Config.SetString("NW_Intern", waitKeys[statusKinds[i]], FormatDuration((int)value));
					}
					else {
						GameUtils.Config.SetULong("NW_Intern", statusKeys[i], value);
					}
					// kindIndex stops at the -2 entry, so every key after MaxWait is stored as a
					// number.
					if (statusKinds[kindIndex] >= -1) {
						kindIndex++;
					}
				}
			}
			// The line after the parsed tokens holds the match id and then the opponent's
			// reputation, which is -1000 when missing.
			if (sessionId != 0) {
				position = GameUtils.NextLineStart(responseText, position);
				token = GameUtils.ReadToken(responseText, ref position, true, false);
				ParseSessionId(token, true);
				token = GameUtils.ReadToken(responseText, ref position, true, false);
				GameUtils.Config.SetDouble("NW_Intern", "OppReputation", (token.Length > 0) ? GameUtils.ParseLeadingInt(token, 0) : -1000f);
			}
		}
		// An id that isn't positive is treated as none.
		if (clientId <= 0) {
			clientId = 0;
		}
		if (callback != null) callback(clientId > 0, null);
	}


	/// <summary>
	/// Callback that hands the finished request to the coroutine waiting on WebRequestHelper; the
	/// shared field holds only the latest request.
	/// </summary>
	static void StoreWebRequest(UnityWebRequest request) {
		lastWebRequest = request;
	}


	/// <summary>
	/// Only one list fetch runs at a time; a new one stops the previous.
	/// </summary>
	public static void FetchServerList(ConfigAccessor listener, bool hideFiltered, ServerListCallback callback) {
		StopServerListFetch();
		serverListRoutine = GameUtils.StartRoutine(CreateServerListRoutine(listener, hideFiltered, callback));
	}


	/// <summary>
	/// Downloads the host list into servers. Each line before one starting with "* " is a host, and
	/// the "* " line itself holds the service statistics. Entries start Disabled and Filtered until
	/// UpdateServerPingState clears what applies. The callback gets the number of non-empty
	/// entries.
	/// </summary>
	public static IEnumerator CreateServerListRoutine(ConfigAccessor listener, bool hideFiltered, ServerListCallback callback) {
		hiddenServerCount = 0;
		serverCount = (visibleCount = 0);
		filterHidden = hideFiltered;
		serverCountListener = listener;
		if (serverCountListener != null) {
			serverCountListener.SetDouble(0.0, -1);
		}
		QueryParam[] queryParams = new QueryParam[] {
			new QueryParam { Name = "ip", String = GameUtils.Config.GetString2("Network", "OverrideIp", string.Empty), Mode = ParamMode.String },
			new QueryParam { Name = "p", Int = activePort, Mode = ParamMode.Hex },
			new QueryParam { Name = "kc", String = keyCode, Mode = ParamMode.String },
			new QueryParam { Name = "emc", Int = (int)machineCode, Mode = ParamMode.Hex }
		};
		yield return WebRequestHelper.Get(serverListUrl, StoreWebRequest, queryParams, false);

		string responseText = GameUtils.GetDownloadText(lastWebRequest);
		if (WebRequestHelper.HasError(lastWebRequest) || responseText == null || !responseText.Contains("\nMG-on")) {
			// serverCount -1 marks a failed fetch.
			serverCount = -1;
			serverListRoutine = null;
			yield break;
		}
		visibleCount = 0;
		int nextLine = 0;
		int position = 0;
		while (nextLine >= 0) {
			position = nextLine;
			nextLine = GameUtils.NextLineStart(responseText, position);
			// Tested at the line start, before any token of the line is read.
			if (string.Compare(responseText, position, "* ", 0, 2) == 0) {
				break;
			}
			// Hosts beyond the capacity of servers are dropped.
			if (serverCount >= servers.Length) {
				break;
			}
			ServerEntry server = servers[serverCount];
			serverCount++;
			server.Address = GameUtils.ReadToken(responseText, ref position, true, false);
			string token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseUShort(token, out server.Port, false);
			server.Name = GameUtils.ReadToken(responseText, ref position, true, false);
			token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseUInt(token, out server.Stats.Flags.Bits, false);
			token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseShort(token, out server.MaxPing, false);
			token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseUShort(token, out server.Stats.Elo, false);
			token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseUShort(token, out server.Stats.NbGame, false);
			server.TagLine = GameUtils.ReadToken(responseText, ref position, true, false);
			// Backslashes become slashes, and each bullet is wrapped in a Unity rich-text yellow
			// colour tag.
			server.Score = GameUtils.ReadToken(responseText, ref position, true, false).Replace('\\', '/').Replace("•", "<color=yellow>•</color>");
			token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseUShort(token, out server.OpponentElo, false);
			token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseSByte(token, out server.Stats.Grade, false);
			token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseSByte(token, out server.Stats.Reputation, false);
			server.ServerId = 0u;
			token = GameUtils.ReadToken(responseText, ref position, true, false);
			GameUtils.TryParseUInt(token, out server.ServerId, false);
			server.SlotIndex = -1;
			// Marked hidden until its ping state is computed; UpdateServerPingState then counts it
			// into visibleCount if it passes.
			server.Disabled = (server.Filtered = true);
			if (server.IsEmpty()) {
				hiddenServerCount++;
			}
			else {
				// An address without exactly three dots is taken as IPv6 and bracketed before the
				// port is added, giving "[address]:port" instead of "address:port".
				if (GameUtils.CountChar(server.Address, '.', 0, -1) != 3) {
					server.Address = "[" + server.Address + "]";
				}
				server.Address = server.Address + ":" + server.Port.ToString();
				UpdateServerPingState(server);
			}
		}
		string[] listStatKeys = new string[] {
			"NbRunningGame",
			"MaxRunningGame",
			"LatestRequest",
			"TotalRequest",
			"NbNewPlayerGame",
			"ClubLevel",
			"JuniorLevel",
			"ProLevel",
			"MasterLevel",
			"PointDiffDiv",
			"WinningExpDiv",
			"ConvergSpeed",
			"ReturnDifficulty",
			"MaxRunningGameMonth",
			"CounterBalance",
			"NbConnectedPlayers"
		};
		// Skips the "*" token that opens the statistics line.
		GameUtils.ReadToken(responseText, ref position, true, false);
		for (int i = 0; i < listStatKeys.Length; i++) {
			string token = GameUtils.ReadToken(responseText, ref position, true, false);
			uint value;
			GameUtils.TryParseUInt(token, out value, false);
			GameUtils.Config.SetULong("NW_Intern", listStatKeys[i], value);
		}
		if (serverCountListener != null) {
			// Shows the visible hosts when filtering and all hosts otherwise.
			serverCountListener.SetDouble(filterHidden ? visibleCount : serverCount, -1);
		}
		if (callback != null) {
			callback(serverCount - hiddenServerCount);
		}
		serverListRoutine = null;
	}


	/// <summary>
	/// Stops a running fetch and clamps serverCount to the array size; the -1 of a failed fetch is
	/// kept.
	/// </summary>
	public static void StopServerListFetch() {
		DebugAssert.Assert(serverCount == -1 || (serverCount >= 0 && serverCount < servers.Length), string.Empty);
		serverCount = Mathf.Min(serverCount, servers.Length);
		if (serverListRoutine != null) {
			GameUtils.StopRoutine(serverListRoutine);
			serverListRoutine = null;
		}
	}


	/// <summary>
	/// Only one sweep runs at a time; a new one stops the previous.
	/// </summary>
	public static void StartHostSweep(ConfigAccessor listener, int startIndex, bool hideFiltered) {
		if (hostSweepRoutine != null) {
			GameUtils.StopRoutine(hostSweepRoutine);
			hostSweepRoutine = null;
		}
		hostSweepRoutine = GameUtils.StartRoutine(CreateHostSweepRoutine(listener, startIndex, hideFiltered));
	}


	/// <summary>
	/// Queries hosts for their game info and ping. A negative startIndex sweeps the whole list and
	/// rebuilds hostSlots; otherwise only the host shown at that row is queried again. Hosts that
	/// are empty, or whose address NetworkBase.NameExists reports, get a slot without a query. A
	/// retry routine then queries silent hosts again.
	/// </summary>
	public static IEnumerator CreateHostSweepRoutine(ConfigAccessor listener, int startIndex, bool hideFiltered) {
		// Waits for any list fetch to finish and keeps sweeps at least 0.03 s apart.
		while (serverListRoutine != null || GameUtils.TotalTime < lastHostSweep + 0.03) {
			yield return null;
		}
		int endIndex;
		if (startIndex < 0) {
			filterHidden = hideFiltered;
			serverCountListener = listener;
			if (serverCount <= 0) {
				yield break;
			}
			// Unlinking every server from its slot marks it filtered until a reply arrives.
			for (int i = 0; i < serverCount; i++) {
				servers[i].SlotIndex = -1;
				UpdateServerPingState(servers[i]);
			}
			if (serverCountListener != null) {
				serverCountListener.SetDouble(filterHidden ? visibleCount : serverCount, -1);
			}
			usedSlotCount = 0;
			lastHostSweep = GameUtils.TotalTime;
			startIndex = 0;
			endIndex = serverCount - 1;
			// ReopenPort restarts the server on basePort before the queries go out.
			ReopenPort();
		}
		else {
			endIndex = (startIndex = ResolveSlotIndex(startIndex, hideFiltered));
		}
		isAddressLiteral = true;
		// Starts a new round, so replies to earlier queries no longer record a ping; lastRequestId
		// -1 sends every reply through the servers lookup.
		requestCounter++;
		lastRequestId = -1;
		int firstIndex = startIndex;
		for (int index = startIndex; index <= endIndex; index++) {
			ServerEntry server = servers[index];
			if (filterHidden && servers[index].Disabled) continue;
			if (server.Address != null && !server.IsEmpty() && !NetworkBase.NameExists(server.Address))
				OpenConnection(server.Address, -1, index, false, null, null);
			else
				AddServerSlot(index);
		}
		GameUtils.StartRoutine(CreateHostRetryRoutine(firstIndex, endIndex));
	}


	/// <summary>
	/// Up to three times, a second apart, queries again the servers in the range that still have no
	/// slot, each round under a new requestCounter. It ends once a newer sweep or direct query has
	/// changed the counter, and sends nothing in rounds where every server has a slot.
	/// </summary>
	public static IEnumerator CreateHostRetryRoutine(int startIndex, int endIndex) {
		int expectedCounter = requestCounter;
		for (int attempt = 0; attempt < 3; attempt++) {
			yield return oneSecondWait;
			if (requestCounter != expectedCounter) {
				yield break;
			}
			bool anyPending = false;
			for (int pass = 0; pass < 2; pass++) {
				for (int index = startIndex; index <= endIndex; index++) {
					ServerEntry server = servers[index];
					if (filterHidden && servers[index].Disabled) {
						continue;
					}
					if (servers[index].SlotIndex < 0) {
						if (pass == 1) {
							OpenConnection(server.Address, -1, index, false, null, null);
						}
						else {
							anyPending = true;
						}
					}
				}
				if (!anyPending) {
					break;
				}
				if (pass == 0) {
					// Bumped before resending, so only replies to this round give a ping; the
					// routine's own copy follows, so the check above doesn't end it.
					expectedCounter = requestCounter = (byte)(requestCounter + 1);
				}
			}
		}
	}


	/// <summary>
	/// Turns a shown row into an index in servers. With filtering on, rows list the unfiltered
	/// servers that have slots, in ping order, then the unfiltered servers without slots. With
	/// filtering off, the first usedSlotCount minus hiddenSlots rows are slots in order, then come
	/// servers without slots, then the remaining slots. Example: with 5 slots and 2 hidden, rows 0
	/// to 2 are slots 0 to 2, then the slotless servers, then slots 3 and 4.
	/// </summary>
	public static int ResolveSlotIndex(int index, bool hideFiltered) {
		if (hideFiltered) {
			int i = 0;
			while (i < usedSlotCount) {
				DebugAssert.Assert(hostSlots[i].ServerIndex != -1, string.Empty);
				int serverIndex = hostSlots[i].ServerIndex;
				DebugAssert.Assert(servers[serverIndex].SlotIndex != -1, string.Empty);
				if (!servers[serverIndex].Filtered) {
					if (index == 0) return serverIndex;
					index--;
				}
				i++;
			}
			i = 0;
			while (i < serverCount) {
				if (servers[i].SlotIndex == -1 && !servers[i].Filtered) {
					if (index == 0) return i;
					index--;
				}
				i++;
			}

			// A row past the end returns server 0.
			DebugAssert.Assert(false, string.Empty);
			return 0;
		}

		int hiddenSlots = Mathf.Min(hiddenServerCount, usedSlotCount);
		DebugAssert.Assert(hiddenSlots <= usedSlotCount, string.Empty);
		if (index < usedSlotCount - hiddenSlots) {
			DebugAssert.Assert(hostSlots[index].ServerIndex != -1, string.Empty);
			index = hostSlots[index].ServerIndex;
			return index;
		}
		index -= usedSlotCount - hiddenSlots;
		for (int j = 0; j < serverCount; j++) {
			if (servers[j].SlotIndex == -1) {
				if (index == 0) return j;
				index--;
			}
		}
		if (index < hiddenSlots) {
			int offset = usedSlotCount - hiddenSlots;
			DebugAssert.Assert(hostSlots[index + offset].ServerIndex != -1, string.Empty);
			index = hostSlots[index + offset].ServerIndex;
			return index;
		}

		return 0;
	}


	/// <summary>
	/// Restarts the server on basePort; activePort receives the port actually used.
	/// </summary>
	public static void ReopenPort() {
		NetworkServer.Start(basePort, out activePort);
		OnPortChanged(activePort);
	}


	/// <summary>
	/// Sends a Query carrying the current request counter. A direct query bumps the counter,
	/// remembers it in lastRequestId, and stores the listener and menu entry for the reply. A sweep
	/// query instead stamps the server's LastRequestTime, so serverIndex must then be valid.
	/// Without a server index the slot table is emptied and the port reopened first.
	/// </summary>
	public static void OpenConnection(string address, int option = -1, int serverIndex = -1, bool direct = true, ConfigAccessor listener = null, global::n.IniFile.CEntry entry = null) {
		if (direct) {
			requestCounter++;
			lastRequestId = requestCounter;
			hostCountListener = listener;
			chatLogEntry = entry;
		} else {
			servers[serverIndex].LastRequestTime = GameUtils.NowMilliseconds();
		}

		if (serverIndex < 0) {
			usedSlotCount = 0;
			// A bare ":port" gets host "0" in front: ":4321" becomes "0:4321".
			if (GameUtils.CharAtOrZero(address, 0) == ':') address = "0" + address;
			if (basePort >= 0 || GameUtils.CountChar(address, ':', 0, -1) == 1 || address.Contains("]:")) {
				isAddressLiteral = true;
			}
			else {
				isAddressLiteral = false;
			}
			ReopenPort();
		}
		WriterExtensions.Start(sendWriter, NetworkBase.ChannelOption.Query);
		sendWriter.WriteByte(requestCounter);
		sendWriter.SendToEndpoint(address, true);
	}


	/// <summary>
	/// Gives a server a slot without a reply; ping 99999 sorts it after every answered host.
	/// Nothing happens when the table is full.
	/// </summary>
	public static void AddServerSlot(int serverIndex) {
		if (usedSlotCount < hostSlots.Length) {
			HostSlot slot = hostSlots[usedSlotCount];
			slot.Clear();
			slot.Ping = 99999;
			slot.ServerIndex = serverIndex;
			servers[serverIndex].SlotIndex = usedSlotCount;
			usedSlotCount++;
			SiftSlot(usedSlotCount - 1, serverIndex, true);
		}
	}


	/// <summary>
	/// Moves one slot up or down by adjacent swaps until pings ascend around it, updating both
	/// servers' SlotIndex on each swap. Example: with pings 10, 30, 20 and slot 2 moved, 20 &lt; 30
	/// swaps to 10, 20, 30, then 20 &gt; 10 stops. skipUpdate skips refreshing the server's filter
	/// state.
	/// </summary>
	public static void SiftSlot(int slotIndex, int serverIndex, bool skipUpdate = false) {
		if (!skipUpdate) {
			UpdateServerPingState(servers[serverIndex]);
		}
		int other;
		while (slotIndex >= 0 && slotIndex < usedSlotCount) {
			if (slotIndex < usedSlotCount - 1 && hostSlots[slotIndex].Ping > hostSlots[slotIndex + 1].Ping) {
				other = slotIndex + 1;
			}
			else if (slotIndex > 0 && hostSlots[slotIndex].Ping < hostSlots[slotIndex - 1].Ping) {
				other = slotIndex - 1;
			}
			else {
				break;
			}
			GameUtils.Swap(ref hostSlots[slotIndex], ref hostSlots[other]);
			if (hostSlots[slotIndex].ServerIndex != -1) servers[hostSlots[slotIndex].ServerIndex].SlotIndex = slotIndex;
			if (hostSlots[other].ServerIndex != -1) servers[hostSlots[other].ServerIndex].SlotIndex = other;
			slotIndex = other;
		}
	}


	/// <summary>
	/// Recomputes Filtered and Disabled. A server is filtered when it has no slot, a full game or a
	/// ping over its MaxPing; a different build, or in a trial stat kkm equal to 2, also disables
	/// it. visibleCount gains 1 when a filtered server turns visible and loses 1 in the reverse
	/// case.
	/// </summary>
	public static void UpdateServerPingState(ServerEntry server) {
		bool wasFiltered = server.Filtered;
		server.Disabled = server.Filtered = false;
		if (server.SlotIndex != -1) {
			HostSlot slot = hostSlots[server.SlotIndex];
			if (slot.Info.Full) server.Filtered = true;
			if (slot.Ping > server.MaxPing) server.Filtered = true;
			if (slot.Info.GameBuild != CGameSys.m_GameBuild) server.Disabled = server.Filtered = true;
		}
		else {
			server.Filtered = true;
		}

		if (CGameSys.m_Trial && server.Stats.GetStat(PlayerStats.StatKind.kkm) == 2) server.Disabled = server.Filtered = true;

		visibleCount += GameUtils.Index(wasFiltered) - GameUtils.Index(server.Filtered);
		if (filterHidden && serverCountListener != null) serverCountListener.SetDouble(visibleCount, -1);
	}


	/// <summary>
	/// Writes one list row into the ini section for the menu; index -1 writes nothing. An empty
	/// entry writes only placeholders, a server without a reply writes this build, not full, and -1
	/// for mod and ping, and an empty tag line is written as "-1".
	/// </summary>
	public static void WriteServerInfo(int index, string section, bool hideFiltered) {
		if (index == -1) return;
		// A row past the servers found is written as an empty server.
		ServerEntry server = index < (hideFiltered ? visibleCount : serverCount) ? servers[ResolveSlotIndex(index, hideFiltered)] : emptyServer;
		global::n.IniFile.CSection entries = GameUtils.Config.GetSection(section, false, false);
		if (server.IsEmpty()) {
			entries.SetDouble("SvMaxPing", -1.0, GameUtils.Config);
			entries.SetString("SvScore", server.Score, GameUtils.Config);
			entries.SetDouble("SvOpponentElo", server.OpponentElo, GameUtils.Config);
		}
		else {
			if (server.SlotIndex != -1) {
				HostSlot slot = hostSlots[server.SlotIndex];
				GameInfo info = slot.Info;
				entries.SetDouble("SvGameBuild", info.GameBuild, GameUtils.Config);
				entries.SetBool("SvFull", info.Full, GameUtils.Config);
				entries.SetString("SvMod", info.Mod, GameUtils.Config);
				entries.SetDouble("SvPing", Mathf.Max(slot.Ping, 0), GameUtils.Config);
			}
			else {
				entries.SetDouble("SvGameBuild", CGameSys.m_GameBuild, GameUtils.Config);
				entries.SetDouble("SvFull", 0.0, GameUtils.Config);
				entries.SetDouble("SvMod", -1.0, GameUtils.Config);
				entries.SetDouble("SvPing", -1.0, GameUtils.Config);
			}
			entries.SetString("SvName", server.Name, GameUtils.Config);
			entries.SetDouble("SvMaxPing", server.MaxPing, GameUtils.Config);
		}
		entries.SetString("SvTagLine", (server.TagLine.Length > 0) ? server.TagLine : "-1", GameUtils.Config);
	}


	/// <summary>
	/// Copies a slot's session name, build and full flag to the section named in the action; a bad
	/// slot index or a slot without game info writes GameBuild -1.
	/// </summary>
	public static void WriteSessionInfo(MenuItem.MenuAction action) {
		int index = action.Parameters.GetInt(0);
		string section = action.Parameters.GetString(1);
		if (index < 0 || index >= usedSlotCount || !hostSlots[index].Info.IsValid()) {
			GameUtils.Config.SetDouble(section, "GameBuild", -1.0);
		}
		else {
			GameInfo info = hostSlots[index].Info;
			GameUtils.Config.SetString(section, "SessionName", hostSlots[index].SessionName);
			GameUtils.Config.SetULong(section, "GameBuild", info.GameBuild);
			GameUtils.Config.SetBool(section, "Full", info.Full);
		}
	}


	public static void ConnectToHost(int slotIndex, ConnectCallback callback = null, object callbackState = null) {
		// Needs at least one listed host; an attempt already running is stopped first.
		if (usedSlotCount <= 0) return;

		if (connectRoutine != null) GameUtils.StopRoutine(connectRoutine);
		connectRoutine = GameUtils.StartRoutine(CreateConnectToHostRoutine(slotIndex, callback, callbackState));
	}


	/// <summary>
	/// Connects to a slot's host: sets Connecting, waits a frame, resets the ping statistics, then
	/// polls the connection state every frame until it is None (Closed, callback false) or
	/// Connected (callback true). A null connection means an attempt is already under way and ends
	/// the routine without a callback.
	/// </summary>
	public static IEnumerator CreateConnectToHostRoutine(int slotIndex, ConnectCallback callback, object callbackState) {
		isHosting = false;
		// A slot number out of range is clamped to the listed hosts.
		slotIndex = Mathf.Clamp(slotIndex, 0, usedSlotCount - 1);
		string hostAddress = hostSlots[slotIndex].Address;
		GameUtils.Config.SetString("NW_Intern", "Other", "...");
		Status = EStatus.Connecting;
		yield return null;

		ResetPingStats();
		object connection = NetworkServer.ConnectTo(hostAddress);
		if (connection == null) {
			Debug.LogWarningFormat("\tAlreadying trying to connect to host '{0}'\n", hostSlots[slotIndex].SessionName);
			connectRoutine = null;
			yield break;
		}
		Debug.LogFormat("\tTrying to connect to host '{0}'\n", hostSlots[slotIndex].SessionName);
		while (true) {
			int connectResult = -1;
			switch (NetworkServer.MapConnectionState(connection)) {
			case NetworkBase.PeerState.None:
				Debug.LogFormat("Error: connection to host '{0}' failed\n", hostSlots[slotIndex].SessionName);
				Status = EStatus.Closed;
				connectResult = 0;
				break;

			case NetworkBase.PeerState.Connected:
				Status = EStatus.Connected;
				connectResult = 1;
				break;
			}
			if (connectResult >= 0) {
				if (callback != null) {
					callback(connectResult > 0, connection, callbackState);
				}
				break;
			}
			yield return null;
		}
		connectRoutine = null;
	}


	/// <summary>
	/// Clears the ping history: -1 marks empty samples, and a baseLostPackets of -1 makes
	/// UpdateStatistics take a new loss baseline.
	/// </summary>
	public static void ResetPingStats() {
		pingSampling = false;
		latencyEstimate = averagePing = lastPing = 0;
		ObjectPool.Fill<int>(pingSamples, -1, -1);
		baseLostPackets = -1L;
	}


	/// <summary>
	/// Closes the chat log and the session. A host then refreshes its status, forced; with Status
	/// Closed the request reports state -1, and only when a clientId is held.
	/// </summary>
	public static void CloseSession() {
		CloseChatLog();
		OnSessionClosed();
		NetworkServer.CloseSession();
		NetworkBase.ConnectedCount = 0;
		GameUtils.Config.SetBool("NW_Intern", "Joined", false);
		Status = EStatus.Closed;
		if (isHosting) {
			RefreshHostStatus(true, null, null);
			isHosting = false;
		}
	}


	/// <summary>
	/// Called when the last peer leaves. Ignored outside a session or after a loss. A host whose
	/// match never started returns to Waiting and announces again; anyone else ends in
	/// ConnectionLost.
	/// </summary>
	public static void OnConnectionLost() {
		Debug.LogFormat("ConnectionLost: Hosting = {0} ; Current Status = {1} ; NbPeer = {2}", isHosting, Status, NetworkBase.ConnectedCount);
		if (Status <= 0 || Status == EStatus.ConnectionLost) return;
		chatLines[0] = string.Empty;
		if (Status <= EStatus.Connected && isHosting) {
			Status = EStatus.Waiting;
			opponentDisconnects = 0;
			RefreshHostStatus(true, null, null);
		} else {
			Status = EStatus.ConnectionLost;
		}
		CloseChatLog();
	}


	public static void StartSessionUpdate(bool active = true, bool force = false) {
		// Nothing happens without a match id. An active update waits 240 s after the last one
		// unless forced, while a closing update (active false) is always sent.
		if (sessionId == 0 || (active && !force && GameUtils.TotalTime < lastSessionUpdate + 240.0)) return;
		GameUtils.StartRoutine(CreateSessionUpdateRoutine(active, force));
	}


	/// <summary>
	/// Sends the match id to the status service, with cs telling whether the match is closing, and
	/// reads back the id. A closing update may leave the id at 0, and the id is stored in NW_Intern
	/// unless the update was a forced close.
	/// </summary>
	static IEnumerator CreateSessionUpdateRoutine(bool active = true, bool force = false) {
		lastSessionUpdate = GameUtils.TotalTime;
		DebugAssert.Assert(statusUrl != null, string.Empty);
		string requestUrl = string.Format("{0}?sid={1:X}&kc={2}&emc={3:X}&cs={4:D}", statusUrl, sessionId, keyCode, machineCode, !active);
		UnityWebRequest webRequest = UnityWebRequest.Get(requestUrl);
		if (!active) {
			WebRequestHelper.ied++;
		}
		yield return WebRequestHelper.Send(webRequest);

		if (!active) {
			WebRequestHelper.ied--;
		}
		string responseText = webRequest.downloadHandler.text;
		if (WebRequestHelper.HasError(webRequest) || string.IsNullOrEmpty(responseText)) {
			yield break;
		}
		if (responseText.IndexOf("\nMG-on") >= 0) {
			int position = 0;
			string token = GameUtils.ReadToken(responseText, ref position, true, false);
			ParseSessionId(token, active);
			if (GameUtils.Config != null) {
				if (active || !force) {
					GameUtils.Config.SetDouble("NW_Intern", "SessionId", sessionId);
				}
			}
		}
	}


	public static EStatus GetSessionStatus() {
		// While hosting, also publishes the time since hosting began as h:mm:ss.
		if (isHosting) GameUtils.Config.SetString("NW_Intern", "WaitedTime", FormatDuration((int)(GameUtils.TotalTime - hostStartTime)));
		return Status;
	}


	public static void ReportReputation(ConfigAccessor listener, int reputation, int pingValue = -1, bool lost = false) {
		GameUtils.StartRoutine(CreateReputationRoutine(listener, reputation, pingValue, lost));
	}


	/// <summary>
	/// Sends reputation and ping packed into one number: reputation in the low 2 bits, then ping /
	/// 30 capped at 63, the result XORed with 199. Example: reputation 1 and ping 95 give 1 + (3
	/// &lt;&lt; 2) = 13, and 13 ^ 199 = 202; ping -1 counts as 0. listener gets whether the service
	/// confirmed, and the reply's leading number becomes the match id.
	/// </summary>
	public static IEnumerator CreateReputationRoutine(ConfigAccessor listener, int reputation, int pingValue, bool lost) {
		lastSessionUpdate = GameUtils.TotalTime;
		ushort packedValue = (ushort)((reputation & 3) + (Mathf.Min(pingValue / 30, 63) << 2) ^ 199);
		string requestUrl = string.Format("{0}?sid={1:X}&kc={2}&emc={3:X}&cs={4:D}&p={5:X}&o={6:X}&l={7:D}", new object[] {
			statusUrl,
			sessionId,
			keyCode,
			machineCode,
			false,
			packedValue,
			opponentDisconnects ^ 324508639,
			lost
		});
		yield return WebRequestHelper.Get(requestUrl, StoreWebRequest, null, false);

		string responseText = GameUtils.GetDownloadText(lastWebRequest);
		if (WebRequestHelper.HasError(lastWebRequest) || string.IsNullOrEmpty(responseText) || !responseText.Contains("\nMG-on")) {
			listener.SetBoolAt(false, -1);
		}
		else {
			listener.SetBoolAt(true, -1);
			ParseSessionId(responseText, true);
		}
	}


	public static void ParseSessionId(string text, bool markInvalid = true) {
		// Reads the leading integer. With markInvalid, 0 becomes -1, so sessionId stays nonzero
		// and later updates still run.
		sessionId = GameUtils.ParseLeadingInt(text, 0);
		if (sessionId == 0 && markInvalid) sessionId = -1;
	}


	/// <summary>
	/// Shows a localized preset line and, when chosen locally, sends its index to the peer under
	/// sub-kind kiu. Index -1 instead toggles this side's chat block, sends the new state under
	/// sub-kind kiw and shows preset 40 or 41. Returns false when the key has no localized text.
	/// </summary>
	public static bool SendPresetChat(int presetIndex, bool received = false) {
		bool toggled = false;
		if (presetIndex == -1) {
			BlockChat(!chatBlocked);
			WriterExtensions.Start(sendWriter, MessageKind.kiw, -1);
			sendWriter.WriteByte(3);
			sendWriter.WriteBool(chatBlocked);
			sendWriter.SendMessage(MessageId.Sequenced, null, false);
			presetIndex = 40 + GameUtils.Index(chatBlocked);
			toggled = true;
		}
		// Keys count from 1 with two digits: preset 40 reads "PresetChat41".
		string key = "PresetChat" + (presetIndex + 1).ToString("D2");
		string text = MenuManager.GetLocalizedString(key, false, false);
		if (text != null) {
			SendChatMessage(text, GameUtils.Index(received), true, false, true);
			if (!received && !toggled) {
				WriterExtensions.Start(sendWriter, MessageKind.kiw, -1);
				sendWriter.WriteByte(1);
				sendWriter.WriteByte((byte)presetIndex);
				sendWriter.SendMessage(MessageId.Sequenced, null, false);
			}
			return true;
		}
		return false;
	}


	/// <summary>
	/// Adds a line to the chat history. Source 0 is local, above 0 received (plays a sound), below
	/// 0 a system line without time, marker or log entry. A null text sends the typed line and
	/// clears it. The text is uploaded to chatUrl unless skipUpload, logged to a daily file and,
	/// with broadcast, sent to the peer; without broadcast the peer's typing line is cleared.
	/// Nothing happens while chatLineCount is 0 or less.
	/// </summary>
	public static void SendChatMessage(string text = null, int source = 0, bool withTime = true, bool broadcast = true, bool skipUpload = false) {
		bool fromInput = (text == null);
		if (chatLineCount <= 0) return;
		chatDirty = true;
		if (fromInput) text = chatLines[0];
		chatLineCount = Mathf.Min(chatLineCount, 15);
		Array.Copy(chatLines, 1, chatLines, 2, chatLineCount - 1);
		Array.Copy(chatLineTimes, 1, chatLineTimes, 2, chatLineCount - 1);
		Array.Copy(chatLineIsSelf, 1, chatLineIsSelf, 2, chatLineCount - 1);
		chatLineTimes[1] = (source >= 0 ? GameUtils.ScaledTime : 0.0);
		// Publishes the times of the three newest lines as Chat01t to Chat03t.
		for (int i = 0; i < 3; i++) {
			string key = "Chat0" + (i + 1) + "t";
			GameUtils.Config.SetDouble("NW_Intern", MenuManager.PassThrough(key), chatLineTimes[i + 1]);
		}

		DateTime now = DateTime.Now;
		chatLines[1] = string.Empty;
		if (withTime) chatLines[1] += string.Format("[{0:D2}:{1:D2}:{2:D2}] ", now.Hour, now.Minute, now.Second);
		chatLineIsSelf[1] = false;
		if (source == 0) {
			chatLineIsSelf[1] = true;
		}
		else if (source > 0) {
			CGameSys.PlaySoundEffect(SoundEffect.gjo, false, 0, 0, 0, 1f, -1, null);
		}
		if (source >= 0) chatLines[1] += "> ";
		string peerAddress = NetworkServer.GetPeerAddress();
		if (chatUrl != null && !skipUpload) {
			QueryParam[] queryParams = new QueryParam[] {
				new QueryParam { Name = "c", String = CGameSys.m_UserCode, Mode = ParamMode.String },
				new QueryParam { Name = "t", Int = (int)GameUtils.ScaledTime, Mode = ParamMode.Hex },
				new QueryParam { Name = "l", String = text, Mode = ParamMode.String },
				new QueryParam { Name = "o", String = peerAddress, Mode = ParamMode.String },
				new QueryParam { Name = "r", Int = source, Mode = ParamMode.Decimal }
			};
			string url = chatUrl;
			WebRequestHelper.Get(url, null, queryParams, false);
		}

		if (source >= 0 && GameUtils.Config.GetBool("Network", "LogChat", true)) {
			string line = string.Empty;
			// The log opens once per session under the date's name, appends to an existing file
			// and starts with a header holding the session name; CloseChatLog ends it.
			if (chatLogFile == null) {
				line = string.Format("{0:D}-{1:D2}-{2:D2}.txt", now.Year, now.Month, now.Day);
				string path = CGameSys.GetProfilePath(line, "ChatLog");
				chatLogFile = ModFile.OpenTextFile(path, FileAccess.Write);
				if (chatLogFile == null) chatLogFile = ModFile.CreateTextFile(path, true);
				else chatLogFile.Seek(0L, SeekOrigin.End);
				if (chatLogFile != null) {
					line = string.Format("=======================================\r\n=== {0} ===\r\n", sessionName);
					chatLogFile.WriteString(line);
				}
				else {
					Debug.LogFormat("Warning: couldn't create/open Chat Log '{0}'!\n", path);
				}
			}
			if (chatLogFile != null) {
				// Local lines are marked ">>>>", all others "<<".
				line = string.Format("[{0:D2}:{1:D2}:{2:D2}] {3} ", now.Hour, now.Minute, now.Second, (source != 0) ? "<<" : ">>>>");
				chatLogFile.WriteString(line + text + "\r\n");
			}
		}

		chatLines[1] += text;
		if (broadcast) {
			WriterExtensions.Start(sendWriter, MessageKind.kiw, -1);
			sendWriter.WriteByte(0);
			sendWriter.WriteString(text);
			sendWriter.SendMessage(MessageId.Sequenced, null, false);
		}
		else chatLines[16] = string.Empty;

		if (fromInput) chatLines[0] = string.Empty;
	}


	/// <summary>
	/// Restarts the HudChat edit field holding the typed line, when that item was found.
	/// </summary>
	public static void FlushTypingBuffer() {
		if (chatTypingReady) {
			chatTypingItem.Actions[0].Parameters.SetString(chatLines[0], -1, false);
			MenuManager.BeginTextEdit(chatTypingItem, chatTypingItem.Actions[0]);
			MenuManager.IsEditLocked = true;
		}
	}


	/// <summary>
	/// Called with the typing state. On entering it finds the HudChat ChatTyping item once and
	/// starts editing; on leaving it ends the edit. While typing it reads the edit text, sends it
	/// when editing finishes or the text ends in a newline, tells the peer the typed text when its
	/// length changed, and mirrors it into Chat00.
	/// </summary>
	public static void SetChatTyping(bool typing) {
		if (typing ^ chatTyping) {
			if (typing) {
				if (chatTypingItem == null) {
					global::n.CMenu menu = MenuManager.FindMenu("HudChat");
					if (menu != null) {
						chatTypingItem = menu.FindItemByName("ChatTyping", false, false);
						if (chatTypingItem == null) Debug.LogWarningFormat("Warning: Can't find item 'ChatTyping' in menu 'HudChat'\n");
						else if (chatTypingItem.ActionCount == 0 || chatTypingItem.Actions[0].Kind != MenuItem.ActionKind.EditCfg) Debug.LogWarningFormat("Warning: 1st action of Item 'ChatTyping' in Menu 'HudChat' isn't EditCfg\n");
						else chatTypingReady = true;
					}
					else Debug.LogWarningFormat("Warning: Can't find menu 'HudChat'\n");
					chatLines[0] = string.Empty;
				}
				FlushTypingBuffer();
			}
			else {
				MenuManager.ResetEditState();
			}
			chatTyping = typing;
		}
		if (!typing) return;
		chatLines[0] = MenuManager.EditText;
		if (MenuManager.EditFinished || GameUtils.CharAtOrZero(chatLines[0], chatLines[0].Length - 1) == '\n') {
			if (chatLines[0].Length > 0) SendChatMessage(null, 0, true, true, false);
			chatLines[0] = string.Empty;
			MenuManager.ResetEditState();
			FlushTypingBuffer();
		}
		if (NetworkServer.Host != null) {
			// A length change is the cue to send, so an edit that keeps the length is not sent.
			if (lastTypingLength != chatLines[0].Length) {
				WriterExtensions.Start(sendWriter, MessageKind.kiw, -1);
				sendWriter.WriteByte(2);
				sendWriter.WriteString(chatLines[0]);
				sendWriter.SendMessage(MessageId.Sequenced, null, false);
			}
			chatInput.SetString(chatLines[0]);
		}
		lastTypingLength = chatLines[0].Length;
	}


	/// <summary>
	/// Ends the log with a blank line and closes it; the next logged chat line opens the file
	/// again.
	/// </summary>
	static void CloseChatLog() {
		if (chatLogFile != null) {
			chatLogFile.WriteString("\r\n");
			ModFile.Close(ref chatLogFile);
		}
	}


	public static void BlockChat(bool blocked) {
		// Stored in NW_Intern as ChatBlocked for the menus.
		chatBlocked = blocked;
		GameUtils.Config.SetBool("NW_Intern", "ChatBlocked", chatBlocked);
	}


	public static void SetOtherBlockedChat(bool blocked) {
		// Stored in NW_Intern as OtherBlockedChat for the menus.
		otherChatBlocked = blocked;
		GameUtils.Config.SetBool("NW_Intern", "OtherBlockedChat", otherChatBlocked);
	}


	/// <summary>
	/// Fills the first free one of the three peer entries; the first peer of a session resets the
	/// ping statistics.
	/// </summary>
	public override void OnPeerAdded(string address, object connection) {
		if (NetworkBase.ConnectedCount == 0) ResetPingStats();
		for (int i = 0; i < peers.Length; i++) {
			PeerEntry peer = peers[i];
			if (!peer.IsConnected()) {
				peer.Address = address;
				peer.Connection = connection;
				NetworkBase.ConnectedCount++;
				// A host is in session with its guest from here (its ping is measured); both sides show it as joined.
				if (isHosting && Status == EStatus.Waiting) Status = EStatus.Connected;
				GameUtils.Config.SetBool("NW_Intern", "Joined", true);
				return;
			}
		}
		Debug.LogError("Bugged: Peer's list is already Full ?!?\n");
	}


	/// <summary>
	/// Frees the entry holding this connection.
	/// </summary>
	public override void OnPeerRemoved(string address, object connection) {
		for (int i = 0; i < peers.Length; i++) {
			PeerEntry peer = peers[i];
			if (peer.Connection == connection) {
				peer.Address = null;
				peer.Connection = null;
				NetworkBase.ConnectedCount--;
				if (NetworkBase.ConnectedCount < 0) Debug.LogErrorFormat("Bugged: m_NbPeer < 0 !!\n");
				// The last peer gone ends the match: a host waits again, a guest has lost the host.
				if (NetworkBase.ConnectedCount == 0) OnConnectionLost();
				GameUtils.Config.SetBool("NW_Intern", "Joined", NetworkBase.ConnectedCount > 0);
				return;
			}
		}
		Debug.LogErrorFormat("Bugged: unknown Peer just disconnected ?!? ({0})\n", address);
	}


	/// <summary>
	/// Copies the message with its receive time and source, so the frame loop can hand it to
	/// ProcessMessage.
	/// </summary>
	public override void HandleReceive(object source, object payload) {
		SessionMessage incoming = payload as SessionMessage;
		lock (receivedMessages) {
			SessionMessage message = new SessionMessage(incoming);
			message.received = GameUtils.NowMilliseconds();
			message.Payload = source;
			receivedMessages.Add(message);
		}
	}


	/// <summary>
	/// Two-byte session header: the low 3 bits hold the MessageKind, the upper 13 bits a count.
	/// Example: kind 2 with count 5 packs to (5 &lt;&lt; 3) | 2 = 42.
	/// </summary>
	public struct PacketHeader {
		public ushort packed;

		public PacketHeader(MessageKind kind, int count = -1) {
			DebugAssert.Assert(((int)kind < 8), string.Empty);
			// packed must be assigned before the property setters can run in a struct constructor.
			this.packed = 0;
			this.Id = kind;
			// Count -1 takes the next value of the shared headerSequence.
			if (count == -1) this.Count = headerSequence++;
			else this.Count = count;
		}


		public PacketHeader(ushort value = 0) {
			this.packed = value;
		}


		public MessageKind Id {
			get {
				return (MessageKind)(this.packed & 7);
			}
			set {
				// 65528 keeps every bit except the low three.
				this.packed &= 65528;
				this.packed |= (ushort)((int)value & 7);
			}
		}


		public int Count {
			get {
				return (this.packed & 65528) >> 3;
			}
			set {
				this.packed &= 7;
				// Counts wrap at 8192, since only 13 bits remain.
				this.packed |= (ushort)((value << 3) & 65528);
			}
		}


		public static int GetByteSize() {
			return 2;
		}


		public static implicit operator ushort(PacketHeader header) {
			return header.packed;
		}
	}


	/// <summary>
	/// Bit positions of packed fields: fields added in order take consecutive bits, each starting
	/// at the running totalBits.
	/// </summary>
	public class BitFieldLayout {
		public byte[] maxValues;
		public byte[] bitShifts;
		public int[] bitMasks;
		public int totalBits;

		public BitFieldLayout(int fieldCount) {
			this.maxValues = new byte[fieldCount];
			this.bitShifts = new byte[fieldCount];
			this.bitMasks = new int[fieldCount];
			this.totalBits = 0;
		}


		public static int MakeMask(int width, int shift) {
			return ((1 << width) - 1) << shift;
		}


		/// <summary>
		/// Example: after fields of widths 2 and 3, a field of width 2 gets shift 5, max 3 and mask
		/// 0x60.
		/// </summary>
		public void AddField(int field, int width) {
			this.maxValues[field] = (byte)((1 << width) - 1);
			this.bitShifts[field] = (byte)this.totalBits;
			this.bitMasks[field] = MakeMask(width, this.bitShifts[field]);
			this.totalBits += width;
		}
	}


	/// <summary>
	/// A uint whose bits hold the fields of a BitFieldLayout.
	/// </summary>
	public struct PackedFlags {
		public uint Bits;

		public PackedFlags(uint bits = 0u) {
			this.Bits = bits;
		}


		public static implicit operator uint(PackedFlags flags) {
			return flags.Bits;
		}


		public static implicit operator int(PackedFlags flags) {
			return (int)flags.Bits;
		}


		public static implicit operator PackedFlags(uint bits) {
			return new PackedFlags(bits);
		}


		public void Set(BitFieldLayout layout, int field, int value) {
			DebugAssert.Assert(value <= layout.maxValues[field], string.Empty);
			// Clears the field, then writes the value masked so it can't spill into neighbouring
			// fields.
			this.Bits &= (uint)~layout.bitMasks[field];
			this.Bits |= (uint)((value << layout.bitShifts[field]) & layout.bitMasks[field]);
		}


		public int GetField(BitFieldLayout layout, int field) {
			// Widened to long before masking; the masks stay positive, since the stats layout uses
			// 28 bits.
			return (int)(((long)this.Bits & layout.bitMasks[field]) >> layout.bitShifts[field]);
		}
	}


	public partial class PlayerStats {
		/// <summary>
		/// The packed stat fields, by their index in fieldWidths.
		/// </summary>
		public enum StatKind
		{
			kkm = 0,
		}

		/// <summary>
		/// Shared by all instances and built by the first flags constructor from fieldWidths.
		/// </summary>
		static BitFieldLayout layout;

		///<summary>bit field (to use via "Set" and "GetStat" methods)</summary>
		public PackedFlags Flags;
		public ushort NbGame;
		public ushort Elo;
		public sbyte Grade;
		public sbyte Reputation;

		public PlayerStats(uint flags = 0u) {
			if (layout == null) {
				layout = new BitFieldLayout(10);
				DebugAssert.Assert(fieldWidths.Length == 10, string.Empty);
				for (int i = 0; i < fieldWidths.Length; i++) {
					layout.AddField(i, fieldWidths[i]);
				}
			}
			this.Flags = flags;
		}


		/// <summary>
		/// Copies the values and relies on the layout that the other constructor already built.
		/// </summary>
		public PlayerStats(PlayerStats other) {
			this.Flags = other.Flags;
			this.NbGame = other.NbGame;
			this.Elo = other.Elo;
			this.Grade = other.Grade;
			this.Reputation = other.Reputation;
		}


		public void Set(StatKind kind, int value) {
			this.Flags.Set(layout, (int)kind, value);
		}


		public int GetStat(StatKind kind) {
			return this.Flags.GetField(layout, (int)kind);
		}

		/// <summary>
		/// Widths of the ten packed fields in order, 28 bits in all; kkm is field 0 with 2 bits, so
		/// values 0 to 3.
		/// </summary>
		static int[] fieldWidths = new int[] {
			2, 3, 2, 2, 9, 3, 1, 2, 3, 1
		};
	}


	/// <summary>
	/// Game details a host sends in its QueryReply and a client reads into a host slot.
	/// </summary>
	public class GameInfo {
		public int maxPlayers;
		public int numPlayers;
		public uint GameBuild;
		public bool Full;
		public string Mod;

		public GameInfo() {
		}


		public virtual void Reset2() {
			this.GameBuild = 0u;
			this.Full = false;
			this.Mod = "-1";
		}


		/// <summary>
		/// A slot whose host never replied keeps build 0 from Reset2 and is not valid.
		/// </summary>
		public bool IsValid() {
			return this.GameBuild != 0u;
		}


		public virtual void WriteInfo(MessageWriter writer) {
			// The player count includes this machine, so one connected peer sends 2.
			writer.WriteByte((byte)(NetworkBase.ConnectedCount + 1));
			writer.WriteByte((byte)NetworkBase.MaxConnections);
			writer.WriteUInt32(CGameSys.m_GameBuild);
			writer.WriteString(this.Mod);
		}


		public virtual void ReadInfo(PooledPacket packet) {
			this.numPlayers = packet.ReadByte();
			this.maxPlayers = packet.ReadByte();
			this.GameBuild = packet.ReadUInt32();
			this.Mod = packet.ReadString();
			// Full when the count reaches the maximum, e.g. 2 of 2; a maximum of 0 never counts as
			// full.
			this.Full = (this.maxPlayers > 0 && this.numPlayers >= this.maxPlayers);
		}
	}


	/// <summary>
	/// One host that answered a query, kept in ping order in hostSlots.
	/// </summary>
	public class HostSlot {
		public string Address;
		public string SessionName;
		public int Ping;
		///<summary>Index into servers</summary>
		public int ServerIndex;
		public GameInfo Info;

		public HostSlot() {
		}


		/// <summary>
		/// Empties the slot and unlinks it from its server; Info must already exist.
		/// </summary>
		public void Clear() {
			this.Address = (this.SessionName = string.Empty);
			this.Ping = 0;
			this.ServerIndex = -1;
			this.Info.Reset2();
		}
	}


	/// <summary>
	/// One host from the list service, with its link to a slot and its filter state.
	/// </summary>
	public class ServerEntry {
		public string Address;
		public string Name;
		public string TagLine;
		public string Score;
		public ushort Port;
		public ushort OpponentElo;
		public short MaxPing;
		public int SlotIndex;
		public bool Filtered;
		public bool Disabled;
		public double LastRequestTime;
		public uint ServerId;
		public PlayerStats Stats = new PlayerStats(0u);

		public ServerEntry() {
		}


		/// <summary>
		/// The address "0" marks an empty list entry.
		/// </summary>
		public bool IsEmpty() {
			return this.Address == "0";
		}
	}


	public class PeerEntry {
		public string Address;
		public string InterfaceName;
		public object Connection;

		public PeerEntry() {
		}


		/// <summary>
		/// A null address marks a free entry.
		/// </summary>
		public bool IsConnected() {
			return this.Address != null;
		}
	}


	public class NetworkAddress {
		public string InterfaceName;
		public string IpAddress;

		public NetworkAddress() {
		}
	}


	/// <summary>
	/// Orders boxed ints largest first, for the ping sort in RecordPing.
	/// </summary>
	public class DescendingIntComparer : IComparer {
		public DescendingIntComparer() {
		}


		public int Compare(object first, object second) {
			int left = (int)first;
			int right = (int)second;
			return right - left;
		}
	}


	public partial class SessionMessage : CombineSource {
		public MessageKind klr;

		///<summary>Send time</summary>
		public double created;
		///<summary>Receive time</summary>
		public double received;
		///<summary>Source client / peer / server</summary>
		public object Payload;

		public SessionMessage(MessageKind kind) {
			this.klr = kind;
			this.created = GameUtils.NowMilliseconds();
		}


		/// <summary>
		/// Copy used by HandleReceive before it overwrites received and Payload.
		/// </summary>
		public SessionMessage(SessionMessage other) {
			this.klr = other.klr;
			this.created = other.created;
			this.received = other.received;
			this.Payload = other.Payload;
		}


		/// <summary>
		/// Milliseconds between the two stamps.
		/// </summary>
		public double GetDelay() {
			return this.received - this.created;
		}
	}
}
