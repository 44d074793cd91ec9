using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The keyboard layer under the input interfaces: key names, the contextual keys of [Keys0], the modifier held,
/// key repeat, and the raw key, button and axis reads of the engine's input.
/// </summary>
public static class InputState
{
	public struct KeyDefault
	{
		public KeyCode Key;
	}

	/// <summary>
	/// Every key code, in order.
	/// </summary>
	public static readonly Array AllKeyCodes = Enum.GetValues(typeof(KeyCode));

	/// <summary>
	/// Key names as the ini files hold them: the key code names (any case; letters are written in lower case).
	/// </summary>
	public static readonly Dictionary<string, KeyCode> KeyCodesByName = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
	public static readonly Dictionary<KeyCode, string> NamesByKeyCode = new Dictionary<KeyCode, string>();

	/// <summary>
	/// The contextual keys of [Keys0]: their entry names, their defaults (key, then alternate key), and the
	/// slot of DefaultKeys each one sets.
	/// </summary>
	public static readonly string[] ContextualNames = { "Cancel", "Pause" };
	public static readonly string[] ContextualDefaults = { "Escape", "", "P", "" };
	static readonly int[] ContextualSlots = { (int)InputAction.Cancel, 25 };

	/// <summary>
	/// The contextual keys, by slot: 2 is the cancel (back) key, 25 the pause key.
	/// </summary>
	public static readonly KeyDefault[] DefaultKeys = new KeyDefault[26];

	static readonly string[] ModifierNames = { "", "Shift", "Ctrl", "Alt", "AltGr", "Cmd" };

	/// <summary>
	/// The modifier held with another key this frame: 0 none, 1 Shift, 2 Ctrl, 3 Alt, 4 AltGr, 5 Cmd. A modifier
	/// held alone is a key of its own.
	/// </summary>
	public static int ModifierKey;

	/// <summary>
	/// Frames a key is held before it repeats as pressed again each frame; 0 for no repeat.
	/// </summary>
	public static int RepeatDelay = 60;

	static readonly int[] s_HeldFrames = new int[(int)KeyCode.Joystick8Button19 + 1];
	static bool s_KeyboardActive;

	static InputState()
	{
		foreach (KeyCode key in AllKeyCodes)
		{
			string name = key >= KeyCode.A && key <= KeyCode.Z ? key.ToString().ToLowerInvariant() : key.ToString();
			KeyCodesByName[name] = key;
			if (!NamesByKeyCode.ContainsKey(key))
				NamesByKeyCode[key] = name;
		}
	}

	/// <summary>
	/// Loads the contextual keys from the config.
	/// </summary>
	public static void cue(n.IniFile config)
	{
		for (int k = 0; k < ContextualNames.Length; k++)
		{
			KeyCode key;
			KeyCodesByName.TryGetValue(config.GetString2("Keys0", ContextualNames[k], ContextualDefaults[k * 2]), out key);
			DefaultKeys[ContextualSlots[k]].Key = key;
		}
	}

	/// <summary>
	/// Applies the settings again after the input interfaces were configured: the contextual keys may have
	/// been rebound.
	/// </summary>
	public static void cuf(n.IniFile config)
	{
		cue(config);
	}

	/// <summary>
	/// Writes the contextual keys back to the config.
	/// </summary>
	public static void cug(n.IniFile config)
	{
		for (int k = 0; k < ContextualNames.Length; k++)
			config.SetString("Keys0", ContextualNames[k], NamesByKeyCode[DefaultKeys[ContextualSlots[k]].Key]);
	}

	/// <summary>
	/// Once a frame, before the interfaces are polled: how long each key has been held, whether the keyboard
	/// was used, and the modifier held.
	/// </summary>
	public static void cuk()
	{
		s_KeyboardActive = false;
		bool otherKey = false;
		for (int i = 0; i < s_HeldFrames.Length; i++)
		{
			if (Input.GetKey((KeyCode)i))
			{
				s_HeldFrames[i]++;
				if (i < (int)KeyCode.Mouse0)
				{
					s_KeyboardActive = true;
					otherKey |= !IsModifier((KeyCode)i);
				}
			}
			else
				s_HeldFrames[i] = 0;
		}
		ModifierKey = 0;
		if (!otherKey)
			return;
		if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
			ModifierKey = 1;
		else if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
			ModifierKey = 2;
		else if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
			ModifierKey = 3;
		else if (Input.GetKey(KeyCode.AltGr))
			ModifierKey = 4;
		else if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
			ModifierKey = 5;
	}

	public static bool IsKeyboardActive()
	{
		return s_KeyboardActive;
	}

	public static bool IsModifier(KeyCode key)
	{
		return key >= KeyCode.RightShift && key <= KeyCode.AltGr;
	}

	public static bool IsKeyHeld(KeyCode key)
	{
		return Input.GetKey(key);
	}

	/// <summary>
	/// The key was pressed this frame, or has been held longer than RepeatDelay frames.
	/// </summary>
	public static bool IsKeyDown(KeyCode key)
	{
		int held = (int)key >= 0 && (int)key < s_HeldFrames.Length ? s_HeldFrames[(int)key] : 0;
		return held == 1 || (RepeatDelay > 0 && held > RepeatDelay);
	}

	public static bool IsActionDown(InputAction action)
	{
		return IsKeyDown(DefaultKeys[(int)action].Key);
	}

	public static float GetAxis(string axisName)
	{
		return Input.GetAxis(axisName);
	}

	/// <summary>
	/// The engine's input axis of a joystick (both counted from 0): "Joy1Axis1" for the first axis of the first.
	/// </summary>
	public static string cuw(int joystickIndex, int axis)
	{
		return "Joy" + (joystickIndex + 1) + "Axis" + (axis + 1);
	}

	/// <summary>
	/// The key's name for display, after its modifier: "Shift+a".
	/// </summary>
	public static string DescribeKey(string name, int modifier)
	{
		return modifier > 0 && modifier < ModifierNames.Length ? ModifierNames[modifier] + "+" + name : name;
	}
}
