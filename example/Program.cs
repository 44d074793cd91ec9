// The host's part of the start (no engine API): what the engine does when it loads the game's scene and runs it.
// It makes data/ the working folder, builds the scene objects CGameSys reads from its inspector fields, runs frames,
// presses the keys named on standard input, prints the screen's texts when they change, and quits at end of input.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public static class Program
{
	static string s_Shown = "";

	public static int Main(string[] args)
	{
		string user = null;
		for (int i = 0; i + 1 < args.Length; i++)
			if (args[i] == "--user")
				user = Path.GetFullPath(args[i + 1]);
		EngineHost.Reset();
		Directory.SetCurrentDirectory(Path.Combine(AppContext.BaseDirectory, "data"));
		if (user != null)
			EngineHost.PersistentDataPath = user;
		BuildScene();
		Run(90);
		// The frames go on while the next line is awaited, as the engine's do (a network peer keeps being answered).
		System.Threading.Tasks.Task<string> next = System.Threading.Tasks.Task.Run(Console.In.ReadLine);
		while (!EngineHost.HasQuit)
		{
			if (!next.IsCompleted)
			{
				Run(1);
				System.Threading.Thread.Sleep(16);
				continue;
			}
			string line = next.Result;
			if (line == null)
				break;
			next = System.Threading.Tasks.Task.Run(Console.In.ReadLine);
			if (line.StartsWith("type "))
			{
				EngineHost.TypeText(line.Substring(5));
				Run(30);
				continue;
			}
			line = line.Trim();
			KeyCode key;
			if (line.Length == 0)
				continue;
			if (!Enum.TryParse(line, true, out key))
			{
				Console.WriteLine("Not a key name: " + line);
				continue;
			}
			EngineHost.SetKey(key, true);
			Run(1);
			EngineHost.SetKey(key, false);
			Run(30);
		}
		EngineHost.Quit();
		return 0;
	}

	/// <summary>
	/// The scene: CGameSys with the objects its inspector fields name, the Steam early start beside it and the
	/// pre-render redirect on the background camera. The root is built inactive and woken once the fields are set,
	/// as a scene load does.
	/// </summary>
	public static CGameSys BuildScene()
	{
		GameObject root = new GameObject("GameSys");
		root.SetActive(false);
		Mesh quad = new Mesh();
		quad.name = "Quad";
		quad.vertices = new[] { new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(-1f, 1f, 0f), new Vector3(1f, 1f, 0f) };
		quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
		quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
		GameObject background = new GameObject("Background3D");
		background.AddComponent<MeshFilter>().mesh = quad;
		background.AddComponent<MeshRenderer>();
		Camera cameraBackground = new GameObject("CameraBackground").AddComponent<Camera>();
		cameraBackground.gameObject.AddComponent<CUnityEventRedirect>();
		GUISkin skin = new GUISkin();
		skin.customStyles = new[] { new GUIStyle { name = "HugeChars", fontSize = 32 }, new GUIStyle { name = BigFontStyle.BigFontName, fontSize = 32 } };
		CGameSys game = root.AddComponent<CGameSys>();
		game.m_Background3D = new[] { background };
		game.m_CameraBackground = cameraBackground;
		game.m_CameraMenu3D = new GameObject("CameraMenu3D").AddComponent<Camera>();
		game.m_MenuLight = new GameObject("MenuLight").AddComponent<Light>();
		game.m_MyGuiSkin = skin;
		root.AddComponent<CSteamEarlyInit>().m_SteamAppIdNum = 480;	// the SDK's test app: a placeholder
		root.SetActive(true);
		return game;
	}

	/// <summary>Runs frames, printing the screen's texts (position, colour, text) whenever they change.</summary>
	static void Run(int frames)
	{
		for (int i = 0; i < frames && !EngineHost.HasQuit; i++)
		{
			EngineHost.Frame();
			// A text that only wobbles along its line (a focus mark's animation) is no change.
			StringBuilder screen = new StringBuilder(), lines = new StringBuilder();
			foreach (ScreenText text in EngineHost.ScreenTexts)
			{
				Color32 c = text.color;
				screen.AppendFormat("{0:0} #{1:X2}{2:X2}{3:X2}{4:X2} {5}\n", text.rect.y, c.r, c.g, c.b, c.a, text.text);
				lines.AppendFormat("{0,5:0} {1,5:0}  #{2:X2}{3:X2}{4:X2}{5:X2}  {6}\n", text.rect.x, text.rect.y, c.r, c.g, c.b, c.a, text.text);
			}
			if (screen.ToString() != s_Shown)
			{
				s_Shown = screen.ToString();
				Console.Write("--- screen\n" + lines);
			}
		}
	}
}
