/*
 * Each test writes a menu named Actions whose items are built by Item, opens it with StartWith,
 * then runs items with Run or key presses and reads the outcome through Ini, Screen, files, sound
 * channels or CaptureLog. StartWith has to come before Run, because Run finds its item in the
 * Actions menu that StartWith writes and opens. Item keeps a running height in m_NextY so that
 * each new item sits 40 units below the last one. xUnit creates a new instance for each test, so
 * every test starts that count again at 100.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Menu actions as a script names them: an item of a test menu is parsed, run through ProcessItemActions, and its
/// result read in the ini values, menus, files, sounds or log.
/// </summary>
public class ActionTests : GameTest
{
	/// <summary>Starts with the test menu "Actions" open over the main menu.</summary>
	void StartWith(string items)
	{
		// The item text goes after the two header lines, so lines a caller puts first, such as Def
		// $Slot Test, belong to the same menu.
		WriteMenu("Actions", "Include Fonts.def\nBackground #none\n" + items);
		StartAtMainMenu();
		MenuManager.OpenMenu("Actions");
		EngineHost.Frame();
	}

	static bool Run(string item, int step = 1)
	{
		// The flag argument 0 runs the plain OnAction blocks; ConditionsGuardTheirActions passes
		// MenuItem.ItemFlag.OnEnter instead to reach a block marked !OnEnter. The returned bool is
		// not checked by any test here.
		return MenuManager.ProcessItemActions(MenuManager.FindMenu("Actions").FindItemByName(item), ItemSlot.None, step, 0, null, 0);
	}

	static string Ini(string section, string key)
	{
		return GameUtils.Config.GetString2(section, key, null);
	}

	int m_NextY = 100;

	/// <summary>An item with its actions, placed under the one before.</summary>
	string Item(string name, params string[] actions)
	{
		// The height goes up before it is used, so the first item of a test is at 140 and the
		// second at 180. For example, Item("A", "Log X") gives "Item A\n{\n\tPos 640
		// 140\n\tOnAction\n\t{\n\t\tLog X\n\t}\n}\n".
		m_NextY += 40;
		return "Item " + name + "\n{\n\tPos 640 " + m_NextY + "\n\tOnAction\n\t{\n" + string.Concat(actions.Select(action => "\t\t" + action + "\n")) + "\t}\n}\n";
	}

	[Fact]
	public void CfgActionsComputeAndStoreTheirTargets()
	{
		if (InFreshProgram())
			return;
		// Def $Slot Test makes the path /$Slot/H in Variable stand for /Test/H, which is what the
		// last assert reads.
		StartWith("Def $Slot Test\n"
			+ Item("Numbers", "SetCfg /Test/A 3", "MulAddMulCfg /Test/A 2 1 1", "DivCfg /Test/A 2 !Floor", "BoundCfg /Test/A 4 10")
			+ Item("Texts", "SetCfg {Test.B} \"abc\"", "CatCfg {Test.B} \"def\"", "GetStringLang /Test/C ControlsTitle 5", "Print /Test/D ControlsTitle 7")
			+ Item("Cycles", "ToggleCfg /Test/E", "NumberCfg /Test/F 1 5 9", "StringCfg /Test/G \"on\"")
			+ Item("Variable", "SetCfg /$Slot/H 7"));
		Run("Numbers");
		Run("Texts");
		// Cycles runs twice. The asserts expect ToggleCfg back at 0 and NumberCfg on 5, the second
		// value of its list 1 5 9.
		Run("Cycles");
		Run("Cycles");
		Run("Variable");
		// Numbers ends with BoundCfg 4 10, and the expected 4 is the lower end of that range.
		Assert.Equal("4", Ini("Test", "A"));
		Assert.Equal("abcdef", Ini("Test", "B"));
		Assert.Equal("Player 5", Ini("Test", "C"));
		Assert.Equal("Player 7", Ini("Test", "D"));
		Assert.Equal(new[] { "0", "5", "0" }, new[] { Ini("Test", "E"), Ini("Test", "F"), Ini("Test", "G") });
		Assert.Equal("7", Ini("Test", "H"));
	}

	[Fact]
	public void MissingTargetIsReportedAtParse()
	{
		if (InFreshProgram())
			return;
		// The log is captured around StartWith and not around a Run, because both messages are
		// expected while the menu is parsed.
		string log = CaptureLog(() => StartWith(Item("Broken", "SetCfg", "FlyAway /Test/X")));
		Assert.Contains("Warning: no Cfg specified after Action", log);
		Assert.Contains("'flyaway' is not a recognized Action command", log);
	}

	[Fact]
	public void ApplyOptionBacksUpAndRestoreCfgPutsBack()
	{
		if (InFreshProgram())
			return;
		StartWith(Item("Louder", "SetCfg /Sound/FxVolume 0.5 !Apply") + Item("Cancel", "RestoreCfg"));
		MenuManager.LinkSubmenus(MenuManager.CurrentMenu);
		Run("Louder");
		Assert.Equal("0.5", Ini("Sound", "FxVolume"));
		// !Apply is expected to set RequiresApply on RootItem, and RestoreCfg to put FxVolume back
		// to 1, its value before Louder ran.
		Assert.NotEqual((MenuItem.ItemFlag)0, MenuManager.RootItem.Flags & MenuItem.ItemFlag.RequiresApply);
		Run("Cancel");
		Assert.Equal("1", Ini("Sound", "FxVolume"));
	}

	[Fact]
	public void ConditionsGuardTheirActions()
	{
		if (InFreshProgram())
			return;
		StartWith("Item Guarded\n{\n\tOnActionIf /Sound/SoundOn 1\n\t{\n\t\tSetCfg /Test/On 1\n\t}\n\tOnActionIfNot /Sound/SoundOn 1\n\t{\n\t\tSetCfg /Test/Off 1\n\t}\n"
			+ "\tOnActionIf #{Sound.SoundOn}==0 !OnEnter\n\t{\n\t\tSetCfg /Test/Entered 1 !OnEnter\n\t}\n}\n");
		MenuItem guarded = MenuManager.FindMenu("Actions").FindItemByName("Guarded");
		Run("Guarded");
		Assert.Equal(new[] { "1", "0" }, new[] { Ini("Test", "On"), Ini("Test", "Off") });
		// SoundOn is still 1 here, so the guard #{Sound.SoundOn}==0 on the !OnEnter block is false
		// and Entered stays 0.
		MenuManager.ProcessItemActions(guarded, ItemSlot.None, 1, MenuItem.ItemFlag.OnEnter, null, 0);
		Assert.Equal("0", Ini("Test", "Entered"));
		// With SoundOn at 0 the same OnEnter call passes the guard and sets Entered to 1.
		GameUtils.Config.SetDouble("Sound", "SoundOn", 0);
		MenuManager.ProcessItemActions(guarded, ItemSlot.None, 1, MenuItem.ItemFlag.OnEnter, null, 0);
		Assert.Equal("1", Ini("Test", "Entered"));
	}

	[Fact]
	public void MenuActionsOpenAskAndLeave()
	{
		if (InFreshProgram())
			return;
		StartWith(Item("Open", "Menu Controls 2") + Item("Ask", "ConfirmBox Continue SetCfg /Test/Confirmed 1") + Item("Leave", "Exit"));
		Run("Open");
		// Both the opened menu and, further down, the confirm box are checked only after frames
		// have run.
		EngineHost.Frame();
		Assert.Contains("Player 2", Screen());
		MenuManager.MenuBack();
		Run("Ask");
		EngineHost.Frames(2);
		Assert.Contains("Continue", Screen());
		// Confirmed is still 0 while the box waits; the SetCfg given to ConfirmBox runs only once
		// Return answers it.
		Assert.Equal("0", Ini("Test", "Confirmed"));
		Press(KeyCode.Return);
		Assert.Equal("1", Ini("Test", "Confirmed"));
		Run("Leave");
		EngineHost.Frame();
		Assert.True(EngineHost.HasQuit);
	}

	[Fact]
	public void ListActionsStepThroughAFolderList()
	{
		if (InFreshProgram())
			return;
		// The files are written out of name order. The asserts expect the list sorted without
		// extensions, as 01First, 02Second, Extra, so GetListEntry 2 gives Extra and the size is
		// 3.
		foreach (string file in new[] { "02Second.txt", "01First.txt", "Extra.txt" })
			WriteUserFile("Levels/" + file, "");
		StartWith(Item("Pick", "ListCfg /Test/Level Levels /Test/Count /Test/Index") + Item("Size", "GetListSize /Test/Size Levels") + Item("Entry", "GetListEntry /Test/Entry Levels 2"));
		Run("Pick");
		Assert.Equal(new[] { "01First", "3" }, new[] { Ini("Test", "Level"), Ini("Test", "Count") });
		Run("Pick");
		Assert.Equal(new[] { "02Second", "-1" }, new[] { Ini("Test", "Level"), Ini("Test", "Index") });
		Run("Size");
		Run("Entry");
		Assert.Equal(new[] { "3", "Extra" }, new[] { Ini("Test", "Size"), Ini("Test", "Entry") });
	}

	[Fact]
	public void TextEditWaitsForTheTextAndStoresIt()
	{
		if (InFreshProgram())
			return;
		StartWith(Item("Name", "TextCfg /Test/Name 12", "SetCfg /Test/After {Intern.EditResult}"));
		// Return activates the Name item. The SetCfg after TextCfg has to wait: After is expected
		// to be 1 only after the typed text is confirmed with the second Return.
		Press(KeyCode.Return);
		Assert.Contains("Type the text, then Return", Screen());
		EngineHost.TypeText("Ann");
		EngineHost.Frames(2);
		Press(KeyCode.Return);
		Assert.Equal(new[] { "Ann", "1" }, new[] { Ini("Test", "Name"), Ini("Test", "After") });
	}

	[Fact]
	public void ProfileActionsCycleCreateAndDelete()
	{
		if (InFreshProgram())
			return;
		WriteUserFile("Profiles/Bea.ini", "[Game]\r\nProfile = Bea\r\n");
		StartWith(Item("Next", "CycleProfile /Game/Profile") + Item("Switch", "UpdateProfile") + Item("Used", "NamedUsedCfg /Test/Used Bea") + Item("Drop", "DeleteProfile Bea"));
		// CycleProfile moves /Game/Profile to Bea, the only profile file written. DeleteProfile
		// later removes Bea.ini and leaves the Default profile active.
		Run("Next");
		Assert.Equal("Bea", Ini("Game", "Profile"));
		Run("Used");
		Assert.Equal("1", Ini("Test", "Used"));
		Run("Switch");
		Assert.EndsWith("Profiles/Bea", CGameSys.m_Profile);
		Run("Drop");
		Assert.False(File.Exists(Path.Combine(UserFolder, "Profiles/Bea.ini")));
		Assert.EndsWith("Profiles/Default", CGameSys.m_Profile);
	}

	[Fact]
	public void IniActionsSaveAndLoadSections()
	{
		if (InFreshProgram())
			return;
		StartWith(Item("Save", "SetCfg /Slot/Level 4", "SaveIniSection Slot SaveGame") + Item("Change", "SetCfg /Slot/Level 9") + Item("Load", "LoadIniSection Slot SaveGame") + Item("Info", "GetIniInfo /Test/Mask Slot Saves 5"));
		// GetIniInfo takes the file mask from /Test/Mask. It is expected to list the SaveGame
		// section saved by Save under Saves, with entries numbered from 00.
		GameUtils.Config.SetString("Test", "Mask", "Profiles/Default/*.ini");
		Run("Save");
		Run("Change");
		Run("Load");
		Assert.Equal("4", Ini("Slot", "Level"));
		Run("Info");
		Assert.Equal(new[] { "SaveGame", "4" }, new[] { Ini("Saves", "File00"), Ini("Saves", "Level00") });
	}

	[Fact]
	public void SelectAndFunctionActionsReachOtherItems()
	{
		if (InFreshProgram())
			return;
		StartWith(Item("First", "Select Third") + Item("Second", "Function Helper 6") + Item("Third", "Log Third") + Item("Helper", "SetCfg /Test/Called $1"));
		Run("First");
		// Select is expected to make Third the current item. Function Helper 6 runs Helper's
		// actions with $1 set to 6.
		Assert.Same(MenuManager.FindMenu("Actions").FindItemByName("Third"), MenuManager.CurrentItem);
		Run("Second");
		Assert.Equal("6", Ini("Test", "Called"));
	}

	[Fact]
	public void VideoSoundAndInputActionsApplyTheSettings()
	{
		if (InFreshProgram())
			return;
		// The mode saved last was the sixth of another display's list.
		WriteUserFile("MyGame.ini", "[VideoMode]\r\nCurrentMode = 5\r\n");
		StartWith(Item("Video", "SetCfg /Display/Width 800", "SetCfg /Display/Height 600", "UpdateVideo") + Item("Music", "SetCfg /Sound/MusicOn 0", "RestartSound")
			+ Item("Mouse", "UpdateMouse 3 0") + Item("Mode", "FindBestMode Display") + Item("Device", "EmitVideoDevice /Test/Device VideoCard") + Item("Emit", "EmitVideoMode Display"));
		Run("Video");
		// UpdateVideo is expected to apply the Display width and height to the screen.
		Assert.Equal(new[] { 800, 600 }, new[] { UnityEngine.Screen.width, UnityEngine.Screen.height });
		// A saved mode past this display's list gives the mode closest to the screen at the start.
		Run("Emit");
		Assert.Equal("1280", Ini("Display", "Width"));
		Run("Music");
		Assert.False(CGameSys.m_MusicOn);
		Run("Mouse");
		Assert.Equal(3f, CGameSys.m_MouseSens);
		Run("Device");
		Assert.Equal(SystemInfo.graphicsDeviceName, Ini("VideoCard", "Device"));
	}

	[Fact]
	public void LooksSoundAndSystemActionsDoTheirWork()
	{
		if (InFreshProgram())
			return;
		StartWith(Item("Paint", "SetColor 0xFF00FF00 0xFFFF0000") + Item("Sound", "PlaySound MenuOut") + Item("System", "Log Hello", "CopyToClipboard Copied", "UpdateAnalytics 1", "SysOpenLang DataPrivacyUrl", "HideMouseThisFrame"));
		Run("Paint");
		// The first SetColor value, 0xFF00FF00, is expected as the item's background, equal to
		// Color.green.
		Assert.Equal(Color.green, MenuManager.FindMenu("Actions").FindItemByName("Paint").Display.BaseStyle.BackgroundColor);
		Run("Sound");
		Assert.Contains(SoundManager.Channels, channel => channel.Source.isPlaying && channel.Source.clip != null && channel.Source.clip.name.Contains("MenuOut"));
		string log = CaptureLog(() => Run("System"));
		Assert.Contains("Hello", log);
		Assert.Contains("Analytics on", log);
		Assert.Contains("OpenURL: https://www.gamesite.example/privacy", log);
		Assert.Equal("Copied", GUIUtility.systemCopyBuffer);
		Assert.True(MenuManager.HideCursorImage);
	}

	[Fact]
	public void KeyCheckActionsStayInTrial()
	{
		if (InFreshProgram())
			return;
		StartWith(Item("Trial", "CheckTrial /Test/Trial") + Item("Key", "SetCdKey /Test/KeyStatus ABCDEFGHIJKLMNOPQRSTUVWXYZ") + Item("Secret", "Encrypt /Test/Secret"));
		Run("Trial");
		Run("Key");
		Assert.Equal("1", Ini("Test", "Trial"));
		// The key is expected to fail, with the Failed status stored as its number, while the game
		// stays in trial.
		Assert.Equal(((int)MenuManager.KeyStatus.Failed).ToString(), Ini("Test", "KeyStatus"));
		Assert.True(CGameSys.m_Trial);
		Assert.Contains("not available", CaptureLog(() => Run("Secret")));
	}
}
