/*
 * Drives the started game through menus, key presses and frames, and checks what it does with
 * display settings, scenes and their models, screenshots, sounds, pause and focus, setting rules,
 * start-up records, restart, the in-game menu and the trial. Each test first calls InFreshProgram,
 * so its body runs only in a fresh load of the game whose statics start anew, and the outer call
 * returns at once. Files written with WriteUserFile or WriteMenu set up the ini, player prefs or
 * menus; each test then reads back the screen, the focus, the log, the config or files in the user
 * folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The game system's own jobs beside the menus: display, scenes and models, screenshots, focus, rules, start.</summary>
public class GameSystemTests : GameTest
{
	[Fact]
	public void TheVideoMenuAppliesTheQualityAndTheResolution()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		MenuManager.OpenMenu("Video");
		Press(KeyCode.Return);
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		// After these key presses in the Video menu the test expects quality level 4 and a 1600 by
		// 900 screen, compared together as one tuple.
		Assert.Equal((4, 1600, 900), (QualitySettings.GetQualityLevel(), UnityEngine.Screen.width, UnityEngine.Screen.height));
		Assert.Contains("Resolution: 1600 x 900", Screen());
		EngineHost.Quit();
		// The ini is read only after Quit, since the test expects the new width and quality to be
		// saved by then.
		string ini = File.ReadAllText(Path.Combine(UserFolder, "MyGame.ini"));
		Assert.Matches("Width\\s*=\\s*1600", ini);
		Assert.Matches("Quality\\s*=\\s*4", ini);
	}

	[Fact]
	public void AMenuWithItsSceneLoadsItAndShowsItsModelThroughTheMenuCamera()
	{
		if (InFreshProgram())
			return;
		CGameSys game = StartAtMainMenu();
		MenuManager.OpenMenu("Showroom");
		// Five frames give the scene time to load before its name and objects are checked.
		EngineHost.Frames(5);
		Assert.Equal("Showroom", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
		CMenuObject3d model = GameObject.Find("Cube").GetComponent<CMenuObject3d>();
		Assert.Equal("Cube", model.name);
		Assert.True(model.gameObject.activeInHierarchy && game != null);
		// pixelRect size plus 75 on each axis must equal 450, so the menu camera's rectangle is
		// expected to be 375 by 375 pixels.
		Assert.Equal(new Vector2(450f, 450f), game.m_CameraMenu3D.pixelRect.size + Vector2.one * 75f);
	}

	[Fact]
	public void BeforeAnySceneChangeAnItemShowsItsSceneObjectWhileItHasTheFocus()
	{
		if (InFreshProgram())
			return;
		// Two items, A and B, each tied to a scene object through ConnectTo3dObject: A to LampA
		// and B to LampB.
		WriteMenu("Stage", "Include Fonts.def\nBackground #none\nItem A\n{\n\tText Yes\n\tPos 640 300\n\tConnectTo3dObject LampA\n\tOnAction\n\t{\n\t\tLog A\n\t}\n}\n"
			+ "Item B\n{\n\tText No\n\tPos 640 360\n\tConnectTo3dObject LampB\n\tOnAction\n\t{\n\t\tLog B\n\t}\n}\n");
		StartAtMainMenu();
		// The lamps are made in the current scene before the menu opens, with no scene change in
		// between.
		GameObject first = new GameObject("LampA"), second = new GameObject("LampB");
		MenuManager.OpenMenu("Stage");
		EngineHost.Frames(30);
		Press(KeyCode.DownArrow);
		// Moving down gives B the focus, so only LampB is expected to stay active and LampA to be
		// hidden.
		Assert.Equal((false, true), (first.activeSelf, second.activeSelf));
		// The test expects the shown object to carry a C3dMenuObject component.
		Assert.NotNull(second.GetComponent<C3dMenuObject>());
	}

	[Fact]
	public void ScreenshotsAreWrittenAsJpegAndAScreenshotOrSoundAskedFromAnotherThreadIsTakenNextFrame()
	{
		if (InFreshProgram())
			return;
		CGameSys game = StartGame();
		string shot = Path.Combine(UserFolder, "Shot.jpg"), later = Path.Combine(UserFolder, "Later.jpg");
		game.SaveScreenshot(shot);
		// With this flag set, the game acts as if called from another thread, so the second
		// screenshot is expected in a later frame rather than at once.
		CGameSys.m_OnAnotherThread = true;
		game.SaveScreenshot(later);
		CGameSys.m_OnAnotherThread = false;
		EngineHost.Frames(3);
		// 0xFF 0xD8 is the JPEG start-of-image marker.
		Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(shot).Take(2));
		Assert.True(File.Exists(later));
		// A sound asked for from another thread plays in the next frame.
		CGameSys.m_OnAnotherThread = true;
		CGameSys.PlaySoundEffect(SoundEffect.Move);
		CGameSys.m_OnAnotherThread = false;
		// The sound asked for from the other thread must play during the next frame, so that
		// frame's log shows it.
		Assert.Contains("plays MenuMove", CaptureLog(EngineHost.Frame));
	}

	[Fact]
	public void APauseAndALostFocusStopTimeAndRegainingTheFocusRestoresIt()
	{
		if (InFreshProgram())
			return;
		CGameSys game = StartAtMainMenu();
		game.SetPause(true);
		// Pausing is expected to set timeScale to 0 and raise the pause flag.
		Assert.Equal((0f, true), (Time.timeScale, CGameSys.m_Pause));
		game.SetPause(false);
		Assert.Equal(1f, Time.timeScale);
		EngineHost.SetFocus(false);
		// The frame count is kept so the test can check that no frames are counted while the
		// window has no focus.
		long frame = CGameSys.m_NbFrame;
		EngineHost.Frames(10);
		// While unfocused, time must stay stopped, the frame count unchanged and the cursor shown.
		Assert.Equal((0f, frame, true), (Time.timeScale, CGameSys.m_NbFrame, Cursor.visible));
		EngineHost.SetFocus(true);
		EngineHost.Frames(10);
		// Once the focus returns, time runs again and the ten frames add exactly ten to the count.
		Assert.Equal((1f, frame + 10), (Time.timeScale, CGameSys.m_NbFrame));
	}

	[Fact]
	public void InDevModeTheMenusAreReadAgainWhenTheFocusReturns()
	{
		if (InFreshProgram())
			return;
		// DevMode = 1 in the ini turns on the mode that reads the menus again on focus.
		WriteUserFile("MyGame.ini", "[3dEngine]\r\nDevMode = 1\r\n");
		WriteMenu("Draft", "Include Fonts.def\nItem A\n{\n\tText Yes\n\tPos 640 300\n}\n");
		StartAtMainMenu();
		MenuManager.OpenMenu("Draft");
		EngineHost.Frames(2);
		// The menu file is rewritten with Text No while the game runs; losing and regaining the
		// focus must bring the new text onto the screen.
		WriteMenu("Draft", "Include Fonts.def\nItem A\n{\n\tText No\n\tPos 640 300\n}\n");
		EngineHost.SetFocus(false);
		EngineHost.SetFocus(true);
		EngineHost.Frames(5);
		Assert.Contains("No", Screen());
	}

	[Fact]
	public void MenuRulesReplaceOnlyValuesLeftAtTheirOldDefaultAndRunOncePerVersion()
	{
		if (InFreshProgram())
			return;
		WriteUserFile("MyGame.ini", "[Sound]\r\nMusicVolume = 0.5\r\n");
		WriteUserFile("Rules.ini", "[Display]\r\nWidth = 1600\r\n[Sound]\r\nMusicVolume = 1\r\n");
		StartGame();
		// Traced: Width has no value in MyGame.ini, so it is taken from Rules.ini as 1600;
		// MusicVolume is 0.5, not the old default 0.8, so the user's 0.5 is kept.
		CGameSys.MenuRule[] rules =
		{
			new CGameSys.MenuRule { Priority = 20230101, Section = "Display", Entry = "Width", DefaultValue = "1280" },
			new CGameSys.MenuRule { Priority = 20230101, Section = "Sound", Entry = "MusicVolume", DefaultValue = "0.8" },
		};
		n.IniFile source = new n.IniFile(Path.Combine(UserFolder, "Rules.ini"), true, false);
		Assert.True(CGameSys.ApplyMenuRules(source, rules, 20240101, "Rules"));
		Assert.Equal(("1600", "0.5"), (GameUtils.Config.GetString2("Display", "Width", null), GameUtils.Config.GetString2("Sound", "MusicVolume", null)));
		// The rules already ran for version 20240101, so a second call must do nothing and return
		// false.
		Assert.False(CGameSys.ApplyMenuRules(source, rules, 20240101, "Rules"));
	}

	[Fact]
	public void TheStartWritesTheBuildAndFirstRunAndAMenuFolderMarksTheGameModded()
	{
		if (InFreshProgram())
			return;
		// A file under Menu in the user folder is enough for the game to count as modded.
		WriteUserFile("Menu/Readme.txt", "");
		CGameSys.m_GameSubBuild = 20220315;
		StartGame(120);
		Assert.True(CGameSys.m_Modded);
		// The sub build 20220315 is expected to be stored as 0-2022.3.15, with the first launch
		// flag set to 1 and the frame rate as 60.0.
		Assert.Equal(("0-2022.3.15", "1", "60.0"), (GameUtils.Config.GetString2("Intern", "GameBuild", null), GameUtils.Config.GetString2("Intern", "1stLaunch", null), GameUtils.Config.GetString2("Intern", "Fps", null)));
	}

	[Fact]
	public void RestartLoadsTheMenusOnceAgainAndShowsTheFirstMenu()
	{
		if (InFreshProgram())
			return;
		// The item's action sets an image, then restarts the game.
		WriteMenu("Again", "Include Fonts.def\nItem Restart\n{\n\tText Yes\n\tPos 640 300\n\tOnAction\n\t{\n\t\tSetImage RectangleBlend\n\t\tRestart\n\t}\n}\n");
		string start = CaptureLog(() => StartAtMainMenu());
		MenuManager.OpenMenu("Again");
		EngineHost.Frames(30);
		string log = CaptureLog(() => Press(KeyCode.Return));
		// Takes the item and action counts from the start log's Menus loaded line; the restart log
		// must show the same counts, so the menus are loaded once again in full.
		string counts = System.Text.RegularExpressions.Regex.Match(start, "Menus loaded.*; (\\d+ Items; \\d+ Actions)").Groups[1].Value;
		Assert.Contains(counts, log);
		// The image set before the restart is released no more often than it was taken.
		Assert.DoesNotContain("Failed Assert", log);
		// After the restart the trial screen comes first, and Return moves on to the main menu.
		Assert.Contains("Trial version", Screen());
		Press(KeyCode.Return);
		Assert.Contains("Main menu", Screen());
	}

	[Fact]
	public void WhileTheGameRunsTheMenuButtonOpensTheInGameMenuWhichResumesOrQuits()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.Return);
		// Return at the main menu starts the game, so no menu is shown.
		Assert.Empty(Screen());
		Press(KeyCode.Return);
		// Return during the game opens the in-game menu with Resume focused, and choosing it
		// clears the screen again.
		Assert.Equal("Resume", Focused());
		Press(KeyCode.Return);
		Assert.Empty(Screen());
		Press(KeyCode.Return);
		Press(KeyCode.DownArrow);
		Press(KeyCode.DownArrow);
		// The in-game menu opened again; two steps down and Return must lead back to the main
		// menu.
		Press(KeyCode.Return);
		Assert.Contains("Main menu", Screen());
	}

	[Fact]
	public void TheTrialIsOverMaxDayTrialDaysAfterTheFirstLaunchEvenInANewProfile()
	{
		if (InFreshProgram())
			return;
		// FirstLaunchDay is a whole OLE Automation day number; today minus 11 puts the first
		// launch eleven days back, which the test expects to be past the trial.
		WriteUserFile("PlayerPrefs.txt", "FirstLaunchDay=" + ((int)System.DateTime.Today.ToOADate() - 11));
		StartGame(30);
		Assert.Contains("The trial is over", Screen());
	}

	[Fact]
	public void AStartPastTheFirstRunThatFindsNoTrialMarkCountsFromToday()
	{
		if (InFreshProgram())
			return;
		// 1stTime = 0 marks a start past the first run; with no FirstLaunchDay in the player
		// prefs, the game is expected to store today's day number.
		WriteUserFile("MyGame.ini", "[3dEngine]\r\n1stTime = 0\r\n");
		StartGame(30);
		Assert.Equal((int)System.DateTime.Today.ToOADate(), PlayerPrefs.GetInt("FirstLaunchDay", -1));
	}
}
