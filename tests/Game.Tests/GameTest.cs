using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Base of the tests that run the game from its start, as the example does: the example's scene, in a fresh load of
/// the game, with a temporary user folder. Menus a test writes go to the extra menu folder, read before data/Menu.
/// </summary>
public abstract class GameTest : EngineTest, System.IDisposable
{
	protected string UserFolder = Path.Combine(Path.GetTempPath(), "GameTests", System.Guid.NewGuid().ToString("N"));

	protected CGameSys StartGame(int frames = 2)
	{
		EngineHost.PersistentDataPath = UserFolder;
		CGameSys game = Program.BuildScene();
		EngineHost.Frames(frames);
		return game;
	}

	/// <summary>Starts, and leaves the trial notice for the main menu.</summary>
	protected CGameSys StartAtMainMenu()
	{
		CGameSys game = StartGame(30);
		Press(KeyCode.Return);
		return game;
	}

	/// <summary>Writes a menu script into the extra menu folder (in the user folder); call before the start.</summary>
	protected void WriteMenu(string name, string script)
	{
		string folder = Path.Combine(UserFolder, "ExtraMenu");
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, name + ".menu"), script);
		MenuManager.ExtraMenuPath = "ExtraMenu/";
	}

	protected void WriteUserFile(string path, string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(UserFolder, path)));
		File.WriteAllText(Path.Combine(UserFolder, path), text);
	}

	/// <summary>Presses a key for one frame, as the example does, and lets the menus settle.</summary>
	protected static void Press(KeyCode key, int frames = 30)
	{
		EngineHost.SetKey(key, true);
		EngineHost.Frame();
		EngineHost.SetKey(key, false);
		EngineHost.Frames(frames);
	}

	protected static List<string> Screen()
	{
		return EngineHost.ScreenTexts.Select(text => text.text).ToList();
	}

	/// <summary>The first text drawn with these words.</summary>
	protected static ScreenText Drawn(string text)
	{
		return EngineHost.ScreenTexts.First(drawn => drawn.text == text);
	}

	/// <summary>The text of the focused item: the menus draw it in the Selected font's yellow.</summary>
	protected static string Focused()
	{
		return EngineHost.ScreenTexts.Where(drawn => drawn.color == new Color(1f, 1f, 0f, 1f) && drawn.text != "▶" && drawn.text != "◀").Select(drawn => drawn.text).FirstOrDefault();
	}

	public void Dispose()
	{
		if (Directory.Exists(UserFolder))
			Directory.Delete(UserFolder, true);
	}
}
