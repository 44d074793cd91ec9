/*
 * Checks core library parts and scene components under a started game: a missing math table, the
 * loop guard and its counters, the image and texture caches, the screen following a resize, and a
 * wobbling cup. Each test first calls InFreshProgram, so its body runs only in a fresh load of the
 * game with new statics, and the outer call just returns.
 */
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>The core's library parts and scene components that run with the game system.</summary>
public class CoreTests : GameTest
{
	[Fact]
	public void AMissingMathTableStopsTheGameCleanly()
	{
		if (InFreshProgram())
			return;
		StartGame();
		// CaptureLog swaps Console.Out for the duration of the call, so log holds only what
		// LoadTables writes while it runs.
		string log = CaptureLog(() => FixedMath.LoadTables("Data/Missing.Tab"));
		Assert.Contains("Error: Cannot find 'Data/Missing.Tab'", log);
		// The missing file must end the game through its quit flag rather than leave it running.
		Assert.True(CGameSys.m_Quitted);
	}

	[Fact]
	public void ALoopLeftOrAbortedIsCountedAndAPlainExceptionEndsWithACrashScreenshot()
	{
		if (InFreshProgram())
			return;
		StartGame();
		LoopGuard.Enter(LoopId.MenuRender);
		LoopGuard.AbortActiveLoop(LoopId.MenuRender, new System.Exception("lost"));
		Assert.False(LoopGuard.ExitAllowed);
		// Two frames give the game time to react to the aborted loop; the test expects a crash
		// screenshot by then.
		EngineHost.Frames(2);
		Assert.NotNull(CGameSys.m_CrashScreenshot);
		// This Enter is left without an Exit, so the next Enter on the same id must log the
		// forgotten-Exit message.
		LoopGuard.Enter(LoopId.MenuRender);
		Assert.Contains("Forgot to call CLoop.Exit()", CaptureLog(() => LoopGuard.Enter(LoopId.MenuRender)));
		LoopGuard.Exit(LoopId.MenuRender);
		// Both the aborted loop and the one left open are counted, so the stored counter for this
		// loop reaches 2.
		Assert.Equal(2, GameUtils.Config.GetInt("Intern", "LoopGuiRender", 0, true));
		Assert.Equal(0, LoopGuard.ActiveLoop);
	}

	[Fact]
	public void ImageAndTextureCachesKeepTheMostRecentlyUsed()
	{
		if (InFreshProgram())
			return;
		StartGame();
		// Two slots: loading a third key must replace the entry used least recently.
		ResourceCache images = new ResourceCache(2);
		MenuImage first = images.Load("RectangleBlend", true);
		images.Load("Other", true);
		// Loading RectangleBlend again gives back the same object and makes it the most recent, so
		// Other becomes the oldest.
		Assert.Same(first, images.Load("RectangleBlend", true));
		images.Load("Third", true);
		// Third took the slot Other held, leaving RectangleBlend where it was.
		Assert.Equal(new[] { "RectangleBlend", "Third" }, System.Array.ConvertAll(images.slots, slot => slot.Key));
		TextureCache textures = new TextureCache(2);
		Texture2D texture = textures.Load("Menu/Art/RectangleBlend", false);
		// Even a texture that cannot be found takes a slot; it is the least recently used when
		// Other arrives and is the one replaced.
		textures.Load("Menu/Art/Missing", false);
		Assert.Same(texture, textures.Load("Menu/Art/RectangleBlend", false));
		textures.Load("Menu/Art/Other", false);
		Assert.Equal(new[] { "Menu/Art/RectangleBlend", "Menu/Art/Other" }, System.Array.ConvertAll(textures.slots, slot => slot.Path));
	}

	[Fact]
	public void TheBackgroundCameraPassesItsPreRenderOnSoTheScreenFollowsAResize()
	{
		if (InFreshProgram())
			return;
		StartGame();
		UnityEngine.Screen.SetResolution(1600, 900, false);
		// One frame lets the background camera's pre-render pass the new size on, and the GUI
		// screen's width must follow it.
		EngineHost.Frame();
		Assert.Equal(1600, GuiHelper.m_CurrentScreen.ScreenWidth);
	}

	[Fact]
	public void ACupWobblesOnEachAxisAroundItsStartingRotation()
	{
		if (InFreshProgram())
			return;
		StartGame();
		CupWobble cup = new GameObject("Cup").AddComponent<CupWobble>();
		cup.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
		double start = GameUtils.TotalTime;
		EngineHost.Frames(120);
		float t = (float)(GameUtils.TotalTime - start);
		// The wobble is Euler angles of 30 degrees on x at rate 0.3, 10 on y at rate 1 and 3 on z
		// at rate 0.5, applied before the starting 90 degree turn about y.
		Quaternion expected = Quaternion.Euler(Mathf.Sin(t * 0.3f) * 30f, Mathf.Sin(t) * 10f, Mathf.Sin(t * 0.5f) * 3f) * Quaternion.Euler(0f, 90f, 0f);
		// A quaternion and its negation are the same rotation, so an absolute dot product of 1
		// checks equality for either sign.
		Assert.InRange(Mathf.Abs(Quaternion.Dot(expected, cup.transform.localRotation)), 0.99999f, 1.00001f);
	}
}
