using System.IO;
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
}
