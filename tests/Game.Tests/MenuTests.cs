using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The menus as the game runs them from its start: the data's menus, and test menus in the extra menu folder.
/// </summary>
public class MenuTests : GameTest
{
	static string[] Labels(string menu)
	{
		n.CMenu found = MenuManager.FindMenu(menu);
		return found.Items.Take(found.ItemCount).Select(item => item.Display.Label).ToArray();
	}

	[Fact]
	public void EveryListedMenuLoads()
	{
		if (InFreshProgram())
			return;
		StartGame();
		foreach (string file in File.ReadAllLines("Menu/MenuList").Where(line => line.Length > 0))
			Assert.NotNull(MenuManager.FindMenu(Path.GetFileNameWithoutExtension(file)));
		Assert.Equal(new[] { "Title", "Play", "Settings", "Profile", "Network", "Showroom", "Quit", "GetFullVersion" }, Labels("Main"));
	}

	[Fact]
	public void MainMenuDrawsCentredWithTheFocusInTheSelectedFont()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Assert.Equal(640f, Drawn("Main menu").rect.center.x, 0);
		Assert.Equal(Color.white, Drawn("Settings").color);
		Assert.Equal("Play", Focused());
	}

	[Fact]
	public void ArrowsMoveTheFocus()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		Assert.Equal("Settings", Focused());
		Press(KeyCode.DownArrow);
		Press(KeyCode.UpArrow);
		Assert.Equal("Settings", Focused());
	}

	[Fact]
	public void SubmenuOpensWithItsParameterAndBackKeepsTheFocus()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		Press(KeyCode.DownArrow);
		Press(KeyCode.DownArrow);
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		Assert.Contains("Player 1", Screen());
		Assert.Contains("Up: UpArrow", Screen());
		Press(KeyCode.Escape);
		Assert.Equal("Controls", Focused());
	}

	[Fact]
	public void CheckButtonTogglesItsIniEntry()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		Assert.Equal("On", Focused());
		Press(KeyCode.Return);
		Assert.Equal("Off", Focused());
		EngineHost.Quit();
		Assert.Contains("SoundOn = 0", File.ReadAllText(Path.Combine(UserFolder, "MyGame.ini")));
	}

	[Fact]
	public void SliderStepsTheVolumeAndShowIfHidesIt()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		Press(KeyCode.DownArrow);
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		Assert.Equal("Music volume90%", Focused());
		Assert.Equal(0.9, GameUtils.Config.GetDouble("Sound", "MusicVolume", 0.0), 5);
		Press(KeyCode.UpArrow);
		Press(KeyCode.Return);
		Assert.DoesNotContain("Music volume90%", Screen());
	}

	[Fact]
	public void PreprocessorKeepsOneBranchAndLoopsRepeat()
	{
		if (InFreshProgram())
			return;
		WriteMenu("Branches", @"Def Mode 2
Item First
{
}
#if Mode 1
Item One
{
}
#elif Mode 2
Item Two
{
}
#else
Item Other
{
}
#endif
#if Mode 2
Item Kept
{
}
#elif Mode 2
Item Again
{
}
#EndIf
#IfNot Mode 2
#Else
Item AfterElse
{
}
#EndIf
LoopMacro 0
Item Never
{
}
LoopEnd
LoopMacro 2
Item Twice
{
}
LoopEnd
GetFullVersion Buy 640 600
Item Last
{
}
");
		string log = CaptureLog(() => StartGame());
		Assert.Equal(new[] { "First", "Two", "Kept", "AfterElse", "Twice", "Twice", "GetFullVersion", "", "Last" }, Labels("Branches"));
		Assert.DoesNotContain("LoopEnd", log);
		Assert.DoesNotContain("Unknown", log);
	}

	[Fact]
	public void ImagesTakeTheirStagesAndWrapModesFromImagesIni()
	{
		if (InFreshProgram())
			return;
		Texture2D stripes = new Texture2D(4, 4);
		WriteUserFile("Menu/Art/Stripes.png", "");
		File.WriteAllBytes(Path.Combine(UserFolder, "Menu/Art/Stripes.png"), stripes.EncodeToPNG());
		WriteUserFile("Ini/Images.ini", @"[Scrolled]
Texture = Stripes
Texture2 = Stripes
TcMod2 = Scroll 1 0;
[Repeated]
Texture = Stripes
Texture_Repeat = 0
TcMod = Rotate 10
[Rotated]
Texture = Stripes
TcMod = Rotate 10
[Missing]
Texture = NoSuchFile
[Looped]
Texture = Stripes
Before = Looped
[Deformed]
Texture = Stripes
DeformVertexes = Rotate 0 0 1 1;;Skew Sin 0 1 0 1 2 3;
");
		StartGame();
		MenuImage scrolled = MenuImage.GetImage("Scrolled");
		Assert.Equal(2, scrolled.Stages.Length);
		Assert.Equal(TextureWrapMode.Clamp, scrolled.Stages[0].StageTexture.wrapMode);
		Assert.Equal(TextureWrapMode.Repeat, scrolled.Stages[1].StageTexture.wrapMode);
		Assert.Equal(TextureWrapMode.Repeat, MenuImage.GetImage("Repeated").Stages[0].StageTexture.wrapMode);
		Assert.Equal(TextureWrapMode.Clamp, MenuImage.GetImage("Rotated").Stages[0].StageTexture.wrapMode);
		MenuImage missing = MenuImage.GetImage("Missing");
		Assert.Same(Texture2D.whiteTexture, missing.Stages[0].StageTexture);
		Assert.True(missing.HasFlag(MenuImage.ImageFlags.jhq));
		Matrix4x4 matrix = Matrix4x4.identity;
		scrolled.Stages[1].BuildTexMatrix(1, ref matrix);
		MenuImage looped = MenuImage.GetImage("Looped");
		Assert.Same(looped, looped.BeforeImage);
		// An empty entry of the list is skipped; a wave stays in [0,1] for a negative phase.
		Assert.NotNull(MenuImage.GetImage("Deformed").DeformChain.Next);
		Assert.Equal(0.5f, MenuImage.EvaluateWave(MenuImage.WaveKind.jhv, -0.25f, 0f, 0f, 1f), 3);
	}

	[Fact]
	public void ScreenModeSetsTheVirtualWidth()
	{
		if (InFreshProgram())
			return;
		WriteMenu("Narrow", "FullScreen\nItem Middle\n{\n\tText Continue\n\tPos 480 300\n}\n");
		StartAtMainMenu();
		MenuManager.OpenMenu("Narrow");
		EngineHost.Frames(2);
		Assert.Equal(640f, Drawn("Continue").rect.center.x, 0);
	}

	[Fact]
	public void MouseHoverFocusesAndClickRunsTheItem()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Rect settings = Drawn("Settings").rect;
		EngineHost.SetMousePosition(new Vector2(settings.center.x, UnityEngine.Screen.height - settings.center.y));
		EngineHost.Frames(10);
		Assert.Equal("Settings", Focused());
		Press(KeyCode.Mouse0);
		Assert.Contains("Music volume80%", Screen());
	}

	[Fact]
	public void InGameMenuRunsOverTheGameAndResumesIt()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.Return);
		Assert.Equal(MenuScreen.gkg, CGameSys.m_Menu);
		Assert.Empty(Screen());
		CGameSys.OpenMenu();
		Press(KeyCode.DownArrow, 2);
		Assert.Equal("Settings", Focused());
		Press(KeyCode.UpArrow, 2);
		Press(KeyCode.Return);
		Assert.Equal(MenuScreen.gkg, CGameSys.m_Menu);
		Assert.Empty(Screen());
	}

	[Fact]
	public void ScriptOptionsAndRangesHold()
	{
		if (InFreshProgram())
			return;
		WriteMenu("Options", @"MenuEnterParam 9
ShrinkTo 540 740
Item Long
{
	Text ControlsTitle /Intern/GameNameVersion
	Pos 640 300
}
Item Check
{
	CheckButton !NoFontCopy
	OnAction
	{
		ToggleCfg /Test/Checked
	}
}
");
		WriteMenu("Host", "Item Inner\n{\n\tSubMenu Options 1 2\n}\n");
		StartAtMainMenu();
		MenuManager.OpenMenu("Options");
		EngineHost.Frames(3);
		Assert.InRange(EngineHost.ScreenTexts.First(drawn => drawn.text.StartsWith("Player")).rect.width, 1f, 200f);
		Assert.NotEqual((MenuItem.ItemFlag)0, MenuManager.FindMenu("Options").FindItemByName("Check").Flags & MenuItem.ItemFlag.NoFontCopy);
		string log = CaptureLog(() =>
		{
			MenuManager.OpenMenu("Host");
			EngineHost.Frames(2);
		});
		Assert.DoesNotContain("Crashing", log);
		Assert.Equal(2.0, MenuManager.FindMenu("Options").CurrentSlot.Entries[1].GetDouble(false));
	}

	[Fact]
	public void AReloadedMenuKeepsItsValuesAndBacksOutAfterItsTimeout()
	{
		if (InFreshProgram())
			return;
		WriteMenu("Timed", "Item Wait\n{\n\tText Waiting\n\tDefaultBack -1\n\tOnAction\n\t{\n\t\tMenuBack\n\t}\n}\n");
		StartAtMainMenu();
		MenuManager.OpenMenu("Timed", 1f);
		MenuManager.OpenMenuAction(MenuManager.FindMenu("Timed"));
		string log = CaptureLog(() => EngineHost.Frames(90));
		Assert.DoesNotContain("Crashing", log);
		Assert.Equal("Main", MenuManager.CurrentMenu.ToString());
	}

	[Fact]
	public void AMenuActionCrashShowsTheCrashMenuAndTheMenusGoOn()
	{
		if (InFreshProgram())
			return;
		WriteMenu("Broken", "Item Boom\n{\n\tText Continue\n\tOnAction\n\t{\n\t\tCrash\n\t}\n}\n");
		StartAtMainMenu();
		MenuManager.OpenMenu("Broken");
		string log = CaptureLog(() => Press(KeyCode.Return));
		Assert.Contains("Crashing in Menu Process", log);
		Assert.DoesNotContain("Crashing in Menu Render", log);
		Assert.Contains("An error happened: see the log", Screen());
		Assert.Contains("Continue", Screen());
	}

	[Fact]
	public void LanguageChangeWithNoMenuOpenLeavesNoMenuDisplayed()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		MenuManager.CloseAllMenus();
		MenuManager.SetLanguage("English");
		Assert.Null(MenuManager.DisplayedMenu);
	}

	[Fact]
	public void ASubmenuInsideItselfIsCaughtAndEndsTheGame()
	{
		if (InFreshProgram())
			return;
		WriteMenu("Loop", "Item Inner\n{\n\tSubMenu Loop\n}\n");
		StartAtMainMenu();
		string log = CaptureLog(() => MenuManager.SetActiveMenu(MenuManager.FindMenu("Loop"), MenuManager.OpenFlags.Relink));
		Assert.Contains("recursion detected", log);
		EngineHost.Frame();
		Assert.True(EngineHost.HasQuit);
	}
}
