using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Network sessions on this machine: two runs of the program side by side (each a fresh load of the game, as its
/// session state is static), a host and a guest driven through the menu actions of a test menu, frame by frame.
/// </summary>
public class NetworkTests : GameTest
{
	const string Menu = "Include Fonts.def\n"
		+ "Item Host\n{\n\tOnAction\n\t{\n\t\tSetMaxChatLine 15\n\t\tClearCfg NW_Intern Line00 \"\" 1 16\n\t\tHostSession /Test/Hosted Match 1 0 200 /Test/Port\n\t}\n}\n"
		+ "Item Search\n{\n\tOnAction\n\t{\n\t\tSetNetworkPort /Test/Port\n\t\tGetNbHostedGame /Test/Found /Test/Address /Test/Name00\n\t}\n}\n"
		+ "Item Join\n{\n\tOnAction\n\t{\n\t\tSetMaxChatLine 15\n\t\tClearCfg NW_Intern Line00 \"\" 1 16\n\t\tJoinSession /Test/Joined 0\n\t}\n}\n"
		+ "Item Start\n{\n\tOnAction\n\t{\n\t\tSetNetworkLag 3\n\t}\n}\n"
		+ "Item Chat\n{\n\tOnAction\n\t{\n\t\tAddChatMessage\n\t}\n}\n"
		+ "Item Close\n{\n\tOnAction\n\t{\n\t\tCloseSession\n\t\tGetSessionStatus /Test/Status\n\t}\n}\n"
		+ "Item List\n{\n\tOnAction\n\t{\n\t\tSetNetworkPort /Test/Port\n\t\tGetServerList /Test/Servers 0\n\t}\n}\n"
		+ "Item Ping\n{\n\tOnAction\n\t{\n\t\tPingServerList /Test/Visible -1 1\n\t}\n}\n"
		+ "Item Info\n{\n\tOnAction\n\t{\n\t\tSetCfg /Server/SvName 0\n\t\tGetServerInfo 0 Server 0\n\t}\n}\n";

	/// <summary>In the other program: starts with the test menu, the given settings in [Test].</summary>
	public void Boot(string userFolder, int port, string address)
	{
		UserFolder = userFolder;
		WriteUserFile("MyGame.ini", "[Network]\r\nServerListUrl = " + address + "\r\n");
		WriteMenu("Net", Menu);
		StartAtMainMenu();
		GameUtils.Config.SetDouble("Test", "Port", port);
		GameUtils.Config.SetString("Test", "Address", address);
		MenuManager.OpenMenu("Net");
	}

	public void Run(string item)
	{
		MenuManager.ProcessItemActions(MenuManager.FindMenu("Net").FindItemByName(item), ItemSlot.Any, 1, 0, null, 0);
	}

	public void Say(string text)
	{
		GameUtils.Config.SetString("NW_Intern", "Chat00", text);
		Run("Chat");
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

	/// <summary>The chat lines the menus show ([NW_Intern] Line01 and Line02).</summary>
	public string Chat()
	{
		return Ini("NW_Intern", "Line01") + "|" + Ini("NW_Intern", "Line02");
	}

	/// <summary>Connects with a key of its own to the host on that port: true once refused.</summary>
	public bool RefusedWithKey(int port, string key)
	{
		Peer peer = NetworkServer.Host.fud(NetworkBase.ParseEndPoint("127.0.0.1:" + port), key);
		for (int i = 0; i < 300 && NetworkServer.MapConnectionState(peer) == NetworkBase.PeerState.ids; i++)
			Step();
		return NetworkServer.MapConnectionState(peer) == NetworkBase.PeerState.idr;
	}

	public int Connected()
	{
		return NetworkBase.ConnectedCount;
	}

	public int Status()
	{
		return (int)NetworkSession.kio;
	}

	public uint RandomState()
	{
		return CGameSys.m_Random.NextUInt();
	}

	/// <summary>Runs both programs a frame at a time until the condition holds (at most 300 frames).</summary>
	static void Until(object host, object guest, System.Func<bool> condition)
	{
		for (int i = 0; i < 300 && !condition(); i++)
		{
			Call(host, nameof(Step));
			Call(guest, nameof(Step));
		}
		Assert.True(condition());
	}

	[Fact]
	public void AHostAndAGuestJoinExchangeGameInfoAndChatThenClose()
	{
		object host = OtherProgram(), guest = OtherProgram();
		try
		{
			Call(host, nameof(Boot), Path.Combine(UserFolder, "Host"), 47421, "");
			Call(guest, nameof(Boot), Path.Combine(UserFolder, "Guest"), 47422, "127.0.0.1:47421");
			Call(host, nameof(Run), "Host");
			Assert.Equal("1", Call(host, nameof(Ini), "Test", "Hosted"));
			Call(guest, nameof(Run), "Search");
			Until(host, guest, () => (string)Call(guest, nameof(Ini), "Test", "Found") == "1");
			Assert.Equal("Match", Call(guest, nameof(Ini), "Test", "Name00"));
			Call(guest, nameof(Run), "Join");
			Until(host, guest, () => (string)Call(guest, nameof(Ini), "Test", "Joined") == "1");
			Until(host, guest, () => (int)Call(host, nameof(Connected)) == 1);
			Call(host, nameof(Run), "Start");
			Until(host, guest, () => (int)Call(guest, nameof(Status)) == (int)NetworkSession.EStatus.bww && (int)Call(host, nameof(Status)) == (int)NetworkSession.EStatus.bww);
			Assert.Equal(Call(host, nameof(RandomState)), Call(guest, nameof(RandomState)));
			Call(host, nameof(Say), "Hello guest");
			Call(guest, nameof(Say), "Hello host");
			Until(host, guest, () => ((string)Call(guest, nameof(Chat))).Contains("> Hello guest") && ((string)Call(host, nameof(Chat))).Contains("> Hello host"));
			Call(guest, nameof(Run), "Close");
			Until(host, guest, () => (int)Call(host, nameof(Status)) == (int)NetworkSession.EStatus.kir);
			Assert.Equal(((int)NetworkSession.EStatus.kip).ToString(), Call(guest, nameof(Ini), "Test", "Status"));
		}
		finally
		{
			Call(host, nameof(Run), "Close");
		}
	}

	[Fact]
	public void AGuestWithTheWrongKeyIsRefused()
	{
		object host = OtherProgram(), guest = OtherProgram();
		Call(host, nameof(Boot), Path.Combine(UserFolder, "Host"), 47425, "");
		Call(guest, nameof(Boot), Path.Combine(UserFolder, "Guest"), 47426, "127.0.0.1:47425");
		Call(host, nameof(Run), "Host");
		Call(guest, nameof(Run), "Search");
		Until(host, guest, () => (string)Call(guest, nameof(Ini), "Test", "Found") == "1");
		System.Threading.Tasks.Task<bool> refused = System.Threading.Tasks.Task.Run(() => (bool)Call(guest, nameof(RefusedWithKey), 47425, "Wrong"));
		while (!refused.IsCompleted)
			Call(host, nameof(Step));
		Assert.True(refused.Result);
		Assert.Equal(0, Call(host, nameof(Connected)));
		Call(host, nameof(Run), "Close");
	}

	[Fact]
	public void TheServerListIsReadFromTheListServerThenPingedAndSorted()
	{
		using (System.Net.HttpListener list = new System.Net.HttpListener())
		{
			list.Prefixes.Add("http://127.0.0.1:47430/");
			list.Start();
			list.BeginGetContext(result =>
			{
				System.Net.HttpListenerContext context = list.EndGetContext(result);
				// One server line (numbers in hex, as the list server writes them), one empty slot, the list statistics.
				byte[] reply = System.Text.Encoding.UTF8.GetBytes("127.0.0.1 B943 Match 0 1F4 3E8 3 Tag 0 0 0 0 1\n0 0 Empty 0 0 0 0 - - 0 0 0 2\n* 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16\nMG-on");
				context.Response.OutputStream.Write(reply, 0, reply.Length);
				context.Response.Close();
			}, null);
			object host = OtherProgram(), guest = OtherProgram();
			Call(host, nameof(Boot), Path.Combine(UserFolder, "Host"), 47427, "");
			Call(guest, nameof(Boot), Path.Combine(UserFolder, "Guest"), 47428, "127.0.0.1:47430/list");
			Call(host, nameof(Run), "Host");
			Call(guest, nameof(Run), "List");
			Until(host, guest, () => (string)Call(guest, nameof(Ini), "Test", "Servers") == "2");
			Assert.Equal(new[] { "1", "4" }, new[] { Call(guest, nameof(Ini), "NW_Intern", "NbServerAll"), Call(guest, nameof(Ini), "NW_Intern", "TotalRequest") });
			Call(guest, nameof(Run), "Ping");
			Until(host, guest, () => (string)Call(guest, nameof(Ini), "Test", "Visible") == "1");
			Call(guest, nameof(Run), "Info");
			Assert.Equal("Match", Call(guest, nameof(Ini), "Server", "SvName"));
			Call(host, nameof(Run), "Close");
		}
	}
}
