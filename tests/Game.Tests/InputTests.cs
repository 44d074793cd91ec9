/*
 * Checks input in the running game: ini files are written before the start, then keys, a mouse or
 * pads are pressed through the engine host, and the tests read which item is focused, the drawn
 * texts and the log. Pads are made as Rewired joysticks and plugged in and out while the game
 * runs. Each test first returns when InFreshProgram is true. One test quits and runs
 * FocusAfterUpKey by name through RunFresh on the same user folder, so bindings saved to the ini
 * are read again at a new start.
 */
using System.Linq;
using Rewired;
using UnityEngine;
using Xunit;

/// <summary>
/// Keyboards, mouse and joysticks as the game reads them from its start: bindings from the ini, the menus driven by
/// them, rebinding from the Controls menu, pads plugged and unplugged.
/// </summary>
public class InputTests : GameTest
{
	/// <summary>From the main menu to the Controls menu of player 1.</summary>
	static void OpenControls()
	{
		// Down and Return open the main menu's second entry, Settings; three more downs and Return
		// open its fourth entry, Controls.
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		for (int i = 0; i < 3; i++)
			Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
	}

	[Fact]
	public void NineInterfacesAreBuiltAndTheBoundActionKeyConfirms()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		// Nine input interfaces are built, and interface 1 is a keyboard.
		Assert.Equal(9, CGameSys.m_pAttachedInput.Length);
		Assert.Equal(n.CTooInterface.DeviceKind.Keyboard, CGameSys.m_pAttachedInput[1].Kind);
		Press(KeyCode.DownArrow);
		// LeftAlt confirms the focused Settings entry, which shows the music volume line;
		// LeftControl then goes back to the main menu.
		Press(KeyCode.LeftAlt);
		Assert.Contains("Music volume80%", Screen());
		Press(KeyCode.LeftControl);
		Assert.Contains("Main menu", Screen());
	}

	[Fact]
	public void AKeyCombinationNeedsAllItsKeys()
	{
		if (InFreshProgram())
			return;
		// Both key sections bind Menu to Return together with x.
		WriteUserFile("MyGame.ini", "[KeysN1]\r\nMenu = Return+x\r\n[KeysN2]\r\nMenu = Return+x\r\n");
		StartGame(90);
		// Return alone still leaves the trial notice, and Play is focused; only Return held with x
		// gets past the main menu.
		Press(KeyCode.Return);
		Assert.Equal("Play", Focused());
		EngineHost.SetKey(KeyCode.X, true);
		Press(KeyCode.Return);
		EngineHost.SetKey(KeyCode.X, false);
		Assert.Equal(MenuScreen.gkg, CGameSys.m_Menu);
	}

	[Fact]
	public void AKeyReboundInTheControlsMenuWorksAtOnceAndAfterARestart()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		OpenControls();
		Assert.Equal("Up: UpArrow", Focused());
		Press(KeyCode.Return);
		Assert.Equal("Up: Press a key", Focused());
		Press(KeyCode.W);
		// The rebinding is written to the ini object at once, as the lowercase key name.
		Assert.Equal("w", GameUtils.Config.GetString2("KeysN1", "Up", null));
		Assert.Equal(60, InputState.RepeatDelay);
		// After moving off the Up entry, W now moves the focus back onto it.
		Press(KeyCode.DownArrow);
		Press(KeyCode.W);
		Assert.Equal("Up: w", Focused());
		EngineHost.Quit();
		// Quit ends this run; the fresh run then reads the saved binding from the same folder.
		Assert.Equal("Settings", RunFresh(nameof(FocusAfterUpKey), UserFolder, KeyCode.W));
	}

	/// <summary>
	/// Public and given the folder, since RunFresh calls it by name on a new instance. Focus starts
	/// on Play; two downs reach Profile, and the rebound Up key brings it back to Settings.
	/// </summary>
	public string FocusAfterUpKey(string userFolder, KeyCode up)
	{
		UserFolder = userFolder;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		Press(KeyCode.DownArrow);
		Press(up);
		return Focused();
	}

	[Fact]
	public void APluggedPadDrivesTheMenusWithItsButtonsAndStick()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Joystick pad = new Joystick("Pad", 6, 12, true);
		string log = CaptureLog(() =>
		{
			// Plugging and the frames that follow run inside the capture, so the connect message
			// is logged.
			ReInput.Plug(pad);
			EngineHost.Frames(30);
		});
		Assert.Contains("A controller was plugged in", Screen());
		// Button 0 dismisses the plugged-in notice, and focus is on Play again.
		pad.SetButton(0, true);
		EngineHost.Frame();
		pad.SetButton(0, false);
		EngineHost.Frames(30);
		Assert.Equal("Play", Focused());
		// Axis 1 held at -1 for two frames moves the focus down one item, to Settings.
		pad.SetAxis(1, -1f);
		EngineHost.Frames(2);
		pad.SetAxis(1, 0f);
		EngineHost.Frames(30);
		Assert.Equal("Settings", Focused());
		// Unplugging is logged apart and added to the earlier log, so both messages are checked in
		// one string.
		log += CaptureLog(() => ReInput.Unplug(pad));
		Assert.Contains("'Pad' was just connected", log);
		Assert.Contains("'Pad' was just disconnected", log);
	}

	[Fact]
	public void APadBindingWithNoValidTokenFallsBackToTheDefault()
	{
		if (InFreshProgram())
			return;
		// "Foo 2" has no valid token, so MenuBack keeps its default binding; pressing button 1
		// then still dismisses the notice.
		WriteUserFile("MyGame.ini", "[JoyN1]\r\nMenuBack = Foo 2\r\n");
		StartAtMainMenu();
		Joystick pad = new Joystick("Pad", 6, 12, true);
		ReInput.Plug(pad);
		EngineHost.Frames(30);
		Assert.Contains("A controller was plugged in", Screen());
		pad.SetButton(1, true);
		EngineHost.Frame();
		pad.SetButton(1, false);
		EngineHost.Frames(30);
		Assert.Equal("Play", Focused());
	}

	[Fact]
	public void EachPadReadsItsOwnButtons()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Joystick first = new Joystick("First", 6, 12, true), second = new Joystick("Second", 6, 12, true);
		ReInput.Plug(first);
		ReInput.Plug(second);
		EngineHost.Frames(2);
		second.SetButton(3, true);
		EngineHost.Frames(2);
		// The second pad plugged in reads through interface 4 and the first through interface 3,
		// so the second pad's button 3 shows only in interface 4.
		Assert.False(CGameSys.m_pAttachedInput[3].buttonStates[3]);
		Assert.True(CGameSys.m_pAttachedInput[4].buttonStates[3]);
	}

	[Fact]
	public void WithRewiredOffAPadIsReadThroughTheEngineInput()
	{
		if (InFreshProgram())
			return;
		// With Rewired off, the joystick is listed through the engine's joystick names; interface
		// 3 is then not marked as a joystick, but its button 0 still confirms Play.
		WriteUserFile("MyGame.ini", "[Controller]\r\nRewired = 0\r\n");
		EngineHost.JoystickNames.Add("Legacy Pad");
		StartAtMainMenu();
		Assert.False(CGameSys.m_pAttachedInput[3].isJoystick);
		Press(KeyCode.Joystick1Button0);
		Assert.Equal(MenuScreen.gkg, CGameSys.m_Menu);
	}
}
