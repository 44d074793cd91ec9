using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Network sessions on this machine: two runs of the program side by side (each a fresh load of the game, as its
/// session state is static), a host and a guest driven frame by frame through the game's network menu and the
/// actions of a test menu.
/// </summary>
public class NetworkTests : GameTest
{
	const string Menu = "Include Fonts.def\n"
		+ "Item Host\n{\n\tOnAction\n\t{\n\t\tHostSession /Test/Hosted Match 1 0 200 /Network/Port\n\t}\n}\n"
		+ "Item Search\n{\n\tOnAction\n\t{\n\t\tSetNetworkPort /Network/Port\n\t\tGetNbHostedGame /Test/Found /Network/Address /Test/Name00\n\t}\n}\n"
		+ "Item Join\n{\n\tOnAction\n\t{\n\t\tJoinSession /Test/Joined 0\n\t}\n}\n"
		+ "Item Start\n{\n\tOnAction\n\t{\n\t\tSetNetworkLag 3\n\t}\n}\n"
		+ "Item Close\n{\n\tOnAction\n\t{\n\t\tCloseSession\n\t}\n}\n"
		+ "Item List\n{\n\tOnAction\n\t{\n\t\tSetNetworkPort /Network/Port\n\t\tGetServerList /Test/Servers 0\n\t}\n}\n"
		+ "Item Ping\n{\n\tOnAction\n\t{\n\t\tPingServerList /Test/Visible -1 1\n\t}\n}\n"
		+ "Item Pings\n{\n\tOnAction\n\t{\n\t\tGetPings /Test/Ping /Test/Latency /Test/Loss\n\t}\n}\n"
		+ "Item HostInfo\n{\n\tOnAction\n\t{\n\t\tGetHostInfo 0 Host\n\t}\n}\n"
		+ "Item Ban\n{\n\tOnAction\n\t{\n\t\tBanClient\n\t}\n}\n"
		+ "Item Announce\n{\n\tOnAction\n\t{\n\t\tHostSession /Test/Hosted Match 0 1 200 /Network/Port\n\t}\n}\n"
		+ "Item Reputation\n{\n\tOnAction\n\t{\n\t\tGiveReputation /Test/Reported 2\n\t}\n}\n"
		+ "Item Chat\n{\n\tOnAction\n\t{\n\t\tSetMaxChatLine 3\n\t\tAddChatMessage\n\t}\n}\n"
		+ "Item Servers\n{\n\tOnAction\n\t{\n\t\tMenu ServerList\n\t}\n}\n"
		+ "Item Info\n{\n\tOnAction\n\t{\n\t\tSetCfg /Server/SvName 0\n\t\tGetServerInfo 0 Server 0\n\t}\n}\n";

	/// <summary>In the other program: starts at the main menu with these [Network] settings and the test menu.</summary>
	public void Boot(string userFolder, int port, string address)
	{
		UserFolder = userFolder;
		WriteUserFile("MyGame.ini", "[Network]\r\nPort = " + port + "\r\nAddress = " + address + "\r\nServerListUrl = " + address + "\r\n");
		WriteMenu("Net", Menu);
		WriteMenu("HudChat", "Include Fonts.def\nItem ChatTyping\n{\n\tOnAction\n\t{\n\t\tEditCfg /NW_Intern/Chat00 60\n\t}\n}\n");
		StartAtMainMenu();
		CGameSys.m_GameBuild = 7;	// the game's build, which its own start sets
	}

	/// <summary>Runs an item of the test menu.</summary>
	public void Run(string item)
	{
		MenuManager.ProcessItemActions(MenuManager.FindMenu("Net").FindItemByName(item), ItemSlot.None, 1, 0, null, 0);
	}

	/// <summary>Presses the keys named (KeyCode names, a space between), or types the text after "type ".</summary>
	public void Keys(string keys)
	{
		if (keys.StartsWith("type "))
		{
			EngineHost.TypeText(keys.Substring(5));
			Step();
			return;
		}
		foreach (string key in keys.Split(' '))
			Press((KeyCode)System.Enum.Parse(typeof(KeyCode), key));
	}

	public string FocusedText()
	{
		return Focused();
	}

	public bool Shows(string text)
	{
		return Screen().Any(line => line.Contains(text));
	}

	public void Step()
	{
		EngineHost.Frame();
		System.Threading.Thread.Sleep(5);
	}

	public string Ini(string section, string key)
	{
		return GameUtils.Config.GetString2(section, key, null);
	}

	/// <summary>Connects with a key of its own to the host on that port: true once refused.</summary>
	public bool RefusedWithKey(int port, string key)
	{
		Peer peer = NetworkServer.Host.Connect(NetworkBase.ParseEndPoint("127.0.0.1:" + port), key);
		Within(() => NetworkServer.MapConnectionState(peer) != NetworkBase.PeerState.Connecting, Step);
		return NetworkServer.MapConnectionState(peer) == NetworkBase.PeerState.None;
	}

	/// <summary>What the relay server sends a host: open the way to the target.</summary>
	public void Relay(string host, string target)
	{
		WriterExtensions.Start(NetworkSession.sendWriter, NetworkBase.ChannelOption.PunchTo);
		NetworkSession.sendWriter.WriteString(target);
		NetworkSession.sendWriter.SendToEndpoint(host, true);
	}

	/// <summary>Types into the chat of the match's HUD, the typing noticed each frame as the match does.</summary>
	public void TypeInHud(string text)
	{
		NetworkSession.SetChatTyping(true);
		Step();
		EngineHost.TypeText(text);
		for (int i = 0; i < 3; i++)
		{
			Step();
			NetworkSession.SetChatTyping(true);
		}
	}

	/// <summary>Blocks the chat, or unblocks it, telling the other side.</summary>
	public void Block()
	{
		NetworkSession.SendPresetChat(-1);
	}

	/// <summary>A block notice left from an earlier session.</summary>
	public void KeepOldBlock()
	{
		NetworkSession.otherChatBlocked = true;
	}

	public int Connected()
	{
		return NetworkBase.ConnectedCount;
	}

	public int Status()
	{
		return (int)NetworkSession.Status;
	}

	public uint RandomState()
	{
		return CGameSys.m_Random.NextUInt();
	}

	/// <summary>Runs both programs a frame at a time until the condition holds (at most 300 frames).</summary>
	static void Until(object host, object guest, System.Func<bool> condition)
	{
		Assert.True(Within(condition, () => { Call(host, nameof(Step)); Call(guest, nameof(Step)); }));
	}

	/// <summary>Steps until the condition holds, for at most 30 seconds (a loaded machine is slow): whether it holds.</summary>
	static bool Within(System.Func<bool> condition, System.Action step)
	{
		System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
		while (!condition() && watch.Elapsed.TotalSeconds < 30)
			step();
		return condition();
	}

	/// <summary>A web service on this machine's port: each request gets the text given for its address, which is queued.</summary>
	static System.Net.HttpListener Serve(int port, System.Func<System.Uri, string> reply, System.Collections.Concurrent.ConcurrentQueue<string> asked = null)
	{
		System.Net.HttpListener server = new System.Net.HttpListener();
		server.Prefixes.Add("http://127.0.0.1:" + port + "/");
		server.Start();
		System.AsyncCallback answer = null;
		answer = result =>
		{
			System.Net.HttpListenerContext context = server.EndGetContext(result);
			server.BeginGetContext(answer, null);
			asked?.Enqueue(context.Request.Url.PathAndQuery);
			byte[] text = System.Text.Encoding.UTF8.GetBytes(reply(context.Request.Url));
			context.Response.OutputStream.Write(text, 0, text.Length);
			context.Response.Close();
		};
		server.BeginGetContext(answer, null);
		return server;
	}

	/// <summary>Boots both programs (the guest on the next port), hosts a session and searches it at the address.</summary>
	void HostAndSearch(object host, object guest, int port, string address)
	{
		Call(host, nameof(Boot), Path.Combine(UserFolder, "Host"), port, "");
		Call(guest, nameof(Boot), Path.Combine(UserFolder, "Guest"), port + 1, address);
		Call(host, nameof(Run), "Host");
		Call(guest, nameof(Run), "Search");
		Until(host, guest, () => (string)Call(guest, nameof(Ini), "Test", "Found") != "0");
	}

	[Fact]
	public void TheNetworkMenuHostsAGuestFindsAndJoinsByAddressTheyStartAndChatThenClose()
	{
		object host = OtherProgram(), guest = OtherProgram();
		try
		{
			Call(host, nameof(Boot), Path.Combine(UserFolder, "Host"), 27421, "");
			Call(guest, nameof(Boot), Path.Combine(UserFolder, "Guest"), 27422, "127.0.0.1:27421");
			Call(host, nameof(Keys), "DownArrow DownArrow DownArrow Return DownArrow Return");
			Assert.True((bool)Call(host, nameof(Shows), "Waiting on port 27421"));
			Call(guest, nameof(Keys), "DownArrow DownArrow DownArrow Return DownArrow DownArrow Return");
			Until(host, guest, () => (bool)Call(guest, nameof(Shows), "Join Default"));
			Call(guest, nameof(Keys), "DownArrow Return");
			Until(host, guest, () => (int)Call(host, nameof(Connected)) == 1 && (string)Call(guest, nameof(Ini), "NW_Intern", "Joined") == "1");
			Call(host, nameof(Run), "Start");
			Until(host, guest, () => (int)Call(guest, nameof(Status)) == (int)NetworkSession.EStatus.Running && (int)Call(host, nameof(Status)) == (int)NetworkSession.EStatus.Running);
			Assert.Equal(Call(host, nameof(RandomState)), Call(guest, nameof(RandomState)));
			Call(host, nameof(Keys), "DownArrow DownArrow Return");
			Call(host, nameof(Keys), "type Hello guest");
			Call(host, nameof(Keys), "Return");
			Call(guest, nameof(Keys), "DownArrow Return");
			Call(guest, nameof(Keys), "type Hello host");
			Call(guest, nameof(Keys), "Return");
			Until(host, guest, () => (bool)Call(guest, nameof(Shows), "> Hello guest") && (bool)Call(host, nameof(Shows), "> Hello host"));
			Call(guest, nameof(Keys), "DownArrow Return");
			Until(host, guest, () => (int)Call(host, nameof(Status)) == (int)NetworkSession.EStatus.ConnectionLost);
			Assert.Equal((int)NetworkSession.EStatus.Closed, Call(guest, nameof(Status)));
			string log = File.ReadAllText(Directory.GetFiles(Path.Combine(UserFolder, "Host"), "*.txt", SearchOption.AllDirectories).Single(file => file.Contains("ChatLog")));
			Assert.Contains("] >>>> Hello guest\r\n", log);
			Assert.Contains("] << Hello host\r\n", log);
		}
		finally
		{
			Call(host, nameof(Run), "Close");
		}
	}

	[Fact]
	public void AGuestFindsTheHostByBroadcastButWithTheWrongKeyIsRefused()
	{
		object host = OtherProgram(), guest = OtherProgram();
		// The broadcast is answered from each address of the host's machine.
		HostAndSearch(host, guest, 27425, ":27425");
		Assert.Equal("Match", Call(guest, nameof(Ini), "Test", "Name00"));
		System.Threading.Tasks.Task<bool> refused = System.Threading.Tasks.Task.Run(() => (bool)Call(guest, nameof(RefusedWithKey), 27425, "Wrong"));
		while (!refused.IsCompleted)
			Call(host, nameof(Step));
		Assert.True(refused.Result);
		Assert.Equal(0, Call(host, nameof(Connected)));
		Call(host, nameof(Run), "Close");
	}

	[Fact]
	public void TheServerListIsReadFromTheListServerThenPingedThroughTheRelay()
	{
		// One server line (numbers in hex, as the list server writes them), one empty slot, the list statistics.
		using (Serve(27430, url => "127.0.0.1 6B23 Match 0 1F4 3E8 3 Tag 0 0 0 0 1\n127.0.0.1 6B3F Ghost 0 1F4 3E8 3 Tag 0 0 0 0 3\n0 0 Empty 0 0 0 0 - - 0 0 0 2\n* 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16\nMG-on"))
		{
			object host = OtherProgram(), guest = OtherProgram();
			Call(host, nameof(Boot), Path.Combine(UserFolder, "Host"), 27427, "");
			Call(guest, nameof(Boot), Path.Combine(UserFolder, "Guest"), 27428, "127.0.0.1:27430/list");
			Call(guest, nameof(Run), "List");
			Until(host, guest, () => (string)Call(guest, nameof(Ini), "Test", "Servers") == "3");
			Assert.Equal(new[] { "2", "4" }, new[] { Call(guest, nameof(Ini), "NW_Intern", "NbServerAll"), Call(guest, nameof(Ini), "NW_Intern", "TotalRequest") });
			// The host is not up yet: the pings and their retries go unanswered.
			Call(guest, nameof(Run), "Ping");
			for (int i = 0; i < 240; i++)
				Call(guest, nameof(Step));
			Assert.Equal("0", Call(guest, nameof(Ini), "Test", "Visible"));
			// Once it hosts, a relay asks it to open the way to the guest, whose waiting ping then goes through.
			Call(host, nameof(Run), "Host");
			Call(guest, nameof(Relay), "127.0.0.1:27427", "127.0.0.1:27428");
			Until(host, guest, () => (string)Call(guest, nameof(Ini), "Test", "Visible") == "1");
			Call(guest, nameof(Run), "Info");
			Assert.Equal("Match", Call(guest, nameof(Ini), "Server", "SvName"));
			// In the Server list, the listed game that doesn't answer can't be chosen: its row would join another.
			Call(guest, nameof(Run), "Servers");
			Until(host, guest, () => (string)Call(guest, nameof(Ini), "Server0", "SvPing") != "-1" && (string)Call(guest, nameof(Ini), "Server1", "SvName") == "Ghost");
			Call(guest, nameof(Keys), "DownArrow");
			Assert.Equal("Back", Call(guest, nameof(FocusedText)));
			Call(host, nameof(Run), "Close");
		}
	}

	[Fact]
	public void AJoinedGuestMeasuresTheRoundTripReadsTheSessionShowsItsTypingSeesTheBlockAndIsBanned()
	{
		object host = OtherProgram(), guest = OtherProgram();
		HostAndSearch(host, guest, 27431, "127.0.0.1:27431");
		Call(guest, nameof(Run), "HostInfo");
		Assert.Equal(new[] { "Match", "7", "0" }, new[] { "SessionName", "GameBuild", "Full" }.Select(key => Call(guest, nameof(Ini), "Host", key)));
		Call(guest, nameof(Run), "Join");
		Until(host, guest, () => (int)Call(host, nameof(Connected)) == 1 && (string)Call(guest, nameof(Ini), "Test", "Joined") == "1");
		Call(guest, nameof(Run), "Pings");
		Until(host, guest, () => { Call(guest, nameof(Run), "Pings"); return (string)Call(guest, nameof(Ini), "Test", "Latency") != "0"; });
		// The host measures its own, and both sides show the session as joined.
		Until(host, guest, () => { Call(host, nameof(Run), "Pings"); return (string)Call(host, nameof(Ini), "Test", "Latency") != "0"; });
		Assert.Equal("1", Call(host, nameof(Ini), "NW_Intern", "Joined"));
		Call(host, nameof(Run), "Start");
		Until(host, guest, () => (int)Call(host, nameof(Status)) == (int)NetworkSession.EStatus.Running);
		Call(guest, nameof(TypeInHud), "Hel");
		Until(host, guest, () => (string)Call(host, nameof(Ini), "NW_Intern", "ChatOtherTyping") == ">>Hel");
		Call(guest, nameof(KeepOldBlock));
		Call(host, nameof(Block));
		Until(host, guest, () => (string)Call(guest, nameof(Ini), "NW_Intern", "OtherBlockedChat") == "1");
		Call(host, nameof(Run), "Ban");
		Call(guest, nameof(Run), "Search");
		for (int i = 0; i < 60; i++) { Call(host, nameof(Step)); Call(guest, nameof(Step)); }
		Assert.Equal("0", Call(guest, nameof(Ini), "Test", "Found"));
		Call(host, nameof(Run), "Close");
	}

	[Fact]
	public void AnAnnouncedHostReportsToTheHostServerEveryMinuteChatIsUploadedAndReputationGoesToTheStatusServer()
	{
		if (InFreshProgram())
			return;
		System.Collections.Concurrent.ConcurrentQueue<string> asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
		// The host server: the client id, then the status numbers (hex); the status server: a session id.
		using (Serve(27435, url => url.AbsolutePath == "/host" ? "1A 2 3 4 0 0 0 5 6 7 8 9 A B C D E F\nMG-on" : "42\nMG-on", asked))
		{
			Boot(UserFolder, 27436, "");
			GameUtils.Config.SetString("Network", "HostUrl", "127.0.0.1:27435/host");
			GameUtils.Config.SetString("Network", "StatusUrl", "127.0.0.1:27435/status");
			GameUtils.Config.SetString("Network", "ChatUrl", "127.0.0.1:27435/chat");
			Run("Announce");
			Within(() => Ini("Test", "Hosted") == "1", Step);
			Assert.Equal(new[] { "26", "2", "0:15:00", "15" }, new[] { "PublicId", "NbRunningGame", "AvrWait", "NbConnectedPlayers" }.Select(key => Ini("NW_Intern", key)));
			Assert.StartsWith("/host?id=0&oid=0&s=0&p=6B2C&n=Match&", asked.Single());
			for (int i = 0; i < 61 * 60; i++)
				EngineHost.Frame();
			Within(() => asked.Count >= 2, Step);
			Assert.StartsWith("/host?id=1A&", asked.Last());
			// A chat line is uploaded with the time of the game in seconds (hex).
			GameUtils.Config.SetString("NW_Intern", "Chat00", "Hello");
			Run("Chat");
			Within(() => asked.Last().StartsWith("/chat"), Step);
			Assert.InRange(System.Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(asked.Last(), "&t=([0-9A-F]+)&l=Hello&").Groups[1].Value, 16), 61, 70);
			Run("Reputation");
			Within(() => Ini("Test", "Reported") == "1", Step);
			Assert.Matches("^/status\\?sid=0&.*&p=[0-9A-F]+&o=", asked.Last());
			Assert.Equal(42, NetworkSession.sessionId);
			Run("Close");
		}
	}

	[Fact]
	public void ARowPastTheServersFoundIsWrittenAsAnEmptyServer()
	{
		if (InFreshProgram())
			return;
		Boot(UserFolder, 27437, "");
		Run("Info");
		Assert.Equal(("-1", "-1"), (Ini("Server", "SvMaxPing"), Ini("Server", "SvTagLine")));
	}

	[Fact]
	public void QuittingWithASessionOpenClosesItAndTheChatLogKeepsItsLines()
	{
		if (InFreshProgram())
			return;
		Boot(UserFolder, 27438, "");
		Run("Host");
		Within(() => Ini("Test", "Hosted") == "1", Step);
		GameUtils.Config.SetString("NW_Intern", "Chat00", "Hello");
		Run("Chat");
		EngineHost.Quit();
		string log = File.ReadAllText(Directory.GetFiles(UserFolder, "*.txt", SearchOption.AllDirectories).Single(file => file.Contains("ChatLog")));
		Assert.Contains("] >>>> Hello\r\n", log);
	}
}
