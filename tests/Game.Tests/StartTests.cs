using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The game's start as the host runs it: the example's scene, CGameSys woken and started, frames run.
/// </summary>
public class StartTests : EngineTest, System.IDisposable
{
	protected readonly string UserFolder = Path.Combine(Path.GetTempPath(), "GameTests", System.Guid.NewGuid().ToString("N"));

	protected CGameSys StartGame(int frames = 2)
	{
		EngineHost.PersistentDataPath = UserFolder;
		CGameSys game = Program.BuildScene();
		EngineHost.Frames(frames);
		return game;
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

	public void Dispose()
	{
		if (Directory.Exists(UserFolder))
			Directory.Delete(UserFolder, true);
	}

	[Fact]
	public void StartRunsToTheEndOfStartGame()
	{
		if (InFreshProgram())
			return;
		CGameSys game = null;
		string log = CaptureLog(() => game = StartGame());
		Assert.Contains("===> GameSys Init <===", log);
		Assert.Contains("CGameInit = ", log);
		Assert.DoesNotContain("Exception", log);
		Assert.Same(game, CGameSys.m_pCurrent);
		Assert.False(game.m_CameraMenu3D.gameObject.activeSelf);
	}

	[Fact]
	public void TrialNagLeadsToTheMainMenuAndQuitSavesTheSettings()
	{
		if (InFreshProgram())
			return;
		StartGame(30);
		Assert.Contains("Trial version", Screen());
		Press(KeyCode.Return);
		Assert.Equal(new[] { "Main menu", "Play", "Settings", "Quit" }, Screen().Take(4));
		EngineHost.Quit();
		Assert.Contains("[Menu]", File.ReadAllText(Path.Combine(UserFolder, "MyGame.ini")));
	}
}
