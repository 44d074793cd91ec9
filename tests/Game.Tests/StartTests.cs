/*
 * Tests start the game and check its log, its current CGameSys and its screens. They also check
 * that quitting writes MyGame.ini.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The game's start as the host runs it: the example's scene, CGameSys woken and started, frames run.
/// </summary>
public class StartTests : GameTest
{
	[Fact]
	public void StartRunsToTheEndOfStartGame()
	{
		if (InFreshProgram())
			return;
		CGameSys game = null;
		// The log is captured during the whole start.
		string log = CaptureLog(() => game = StartGame());
		Assert.Contains("===> GameSys Init <===", log);
		Assert.Contains("CGameInit = ", log);
		Assert.DoesNotContain("Exception", log);
		Assert.Same(game, CGameSys.m_pCurrent);
		// At the end of the start, the 3D menu camera is inactive.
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
		// After Return on the trial screen, the first seven screen lines are the main menu.
		Assert.Equal(new[] { "Main menu", "Play", "Settings", "Profile", "Network game", "Showroom", "Quit" }, Screen().Take(7));
		EngineHost.Quit();
		Assert.Contains("[Menu]", File.ReadAllText(Path.Combine(UserFolder, "MyGame.ini")));
	}
}
