/*
 * Tests drive a started game through its menus by key presses, then check what it keeps in its ini
 * config, profile files, formula evaluator and language tables. Each test runs its body only when
 * InFreshProgram() returns false. One test quits and hands its user folder to RunFresh, which
 * calls SoundSettingShownAtStart by name, so that test checks what was saved at quit and read back
 * at start.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// Settings files, profiles, formulas and language: from the start, and through the ini files' and the formulas'
/// own calls.
/// </summary>
public class SettingsTests : GameTest
{
	/// <summary>
	/// Reads a value from the game's config, passing null as the default.
	/// </summary>
	static string Ini(string section, string key)
	{
		return GameUtils.Config.GetString2(section, key, null);
	}

	[Fact]
	public void ASettingChangedInAMenuIsReadBackByTheNextRun()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		// Down then Return opens the menu and focuses the first item, as SoundSettingShownAtStart
		// also does; the second Return changes that item.
		Press(KeyCode.Return);
		Press(KeyCode.Return);
		// The change must be written at quit, since the next run reads it only from the user
		// folder's files.
		EngineHost.Quit();
		// "Off" is the focused item's text in the next run, so the changed value was saved and
		// read back.
		Assert.Equal("Off", RunFresh(nameof(SoundSettingShownAtStart), UserFolder));
	}

	/// <summary>
	/// Does the same navigation as the test above without the changing Return, so it reports the
	/// item as it reads at start.
	/// </summary>
	public string SoundSettingShownAtStart(string userFolder)
	{
		UserFolder = userFolder;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		return Focused();
	}

	[Fact]
	public void AProfileIsCreatedFromTheMenuAndKeepsItsOwnValues()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		EngineHost.TypeText("Bea");
		Press(KeyCode.Return);
		// The chosen profile is the typed name under Profiles.
		Assert.EndsWith("Profiles/Bea", CGameSys.m_Profile);
		Assert.Contains("Bea", Screen());
		// Set after the profile is chosen, so at quit it lands in Profiles/Bea.ini and not in
		// MyGame.ini.
		GameUtils.Config.SetDouble("Sound", "FxVolume", 0.25);
		EngineHost.Quit();
		string profile = File.ReadAllText(Path.Combine(UserFolder, "Profiles/Bea.ini"));
		Assert.Contains("FxVolume = 0.25", profile);
		Assert.DoesNotContain("FxVolume = 0.25", File.ReadAllText(Path.Combine(UserFolder, "MyGame.ini")));
	}

	[Fact]
	public void TheLanguageItemSwitchesEveryMenuToFrench()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		for (int i = 0; i < 4; i++)
			Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		Assert.Contains("Réglages", Screen());
		Assert.Equal("Langue\u00A0: français", Focused());
		Assert.Equal("French", Ini("Menu", "Language"));
	}

	[Fact]
	public void IniFilesReadTypedValuesAndSaveKeepingTheirLayout()
	{
		if (InFreshProgram())
			return;
		StartGame();
		string path = Path.Combine(UserFolder, "Test.ini");
		// Mixes a line comment, a key with no value, a trailing comment, a hex value, a block
		// comment and a block comment inside a key.
		File.WriteAllText(path, "// settings\n[Game]\nFlag\nVolume = 0.8 // loud\nHex = 0x1F\n/* old */\nKey /* c */ = 5\n");
		n.IniFile ini = new n.IniFile(path, true, false);
		// With the game's config as parent, a key missing here, such as Profile, reads "Default"
		// from there.
		ini.Parent = GameUtils.Config;
		Assert.Equal(0.8, ini.GetDouble("Game", "Volume", 0.0), 5);
		// GetLong(true) reads "0x1F" as hex: 1*16 + 15 = 31.
		Assert.Equal(31L, ini.GetSection("Game", false, false).FindEntry("Hex", false).GetLong(true));
		Assert.Equal("5", ini.GetString2("Game", "Key", null));
		// A key with no "=" reads as an empty string.
		Assert.Equal("", ini.GetString2("Game", "Flag", null));
		Assert.Equal("Default", ini.GetString2("Game", "Profile", null));
		ini.SetDouble("Game", "Volume", 0.5);
		ini.SetDouble("Game", "Flag", 1);
		ini.SetString("Game", "Name", "Ann");
		ini.Save(null);
		string saved = File.ReadAllText(path);
		// Saving rewrites the value and keeps the trailing comment and the block comment.
		Assert.Contains("Volume = 0.5 // loud", saved);
		Assert.Contains("Flag = 1", saved);
		Assert.Contains("/* old */", saved);
		n.IniFile again = new n.IniFile(path, true, false);
		Assert.Equal(new[] { 0.5, 1.0 }, new[] { again.GetDouble("Game", "Volume", 0.0), again.GetDouble("Game", "Flag", 0.0) });
		Assert.Equal("Ann", again.GetString2("Game", "Name", null));
	}

	[Fact]
	public void FormulasComputeReadSettingsAndKeepTexts()
	{
		if (InFreshProgram())
			return;
		StartGame();
		GameUtils.Config.SetDouble("Test", "A", 4);
		Assert.Equal(5.0, Evaluator.Evaluate("3-(0-2)", null));
		// "3--2" reads as 3 - (-2) = 5, the same as "3-(0-2)".
		Assert.Equal(5.0, Evaluator.Compile("3--2", null).Evaluate());
		Assert.Equal(31.0, Evaluator.Evaluate("0x1F", null));
		// {Test.A} reads the setting set above: 4*2+1 = 9.
		Assert.Equal(9.0, Evaluator.Compile("{Test.A}*2+1", null).Evaluate());
		Assert.Equal(1.0, Evaluator.Compile("{Test.A}>3&&1", null).Evaluate());
		// The colon joins texts: "Player" and 1 give "Player1"; "1:2" evaluated as a number gives
		// 12.
		Assert.Equal("Player1", Evaluator.Compile("Player:1", null).ToText());
		Assert.Equal("Player 4", Evaluator.Compile("\"Player \":{Test.A}", null).ToText());
		Assert.Equal("", Evaluator.Compile("{}", null).ToText());
		Assert.Equal(12.0, Evaluator.Evaluate("1:2", null));
		Assert.Equal(-6.0, Evaluator.EvaluateWithVariables("x*-2", new System.Collections.Generic.Dictionary<string, double> { { "x", 3.0 } }));
		// A call inside a call keeps its own arguments; powers and comparisons group from the right, compiled or not.
		Assert.Equal(3.0, Evaluator.Compile("max(1,min(5,3))", null).Evaluate());
		// Grouped from the right, 2^3^2 is 2^9 = 512, not 8^2 = 64; 3>2>1 is 3>(2>1) = 3>1 = 1,
		// where left grouping would give 1>1 = 0.
		Assert.Equal((512.0, 1.0), (Evaluator.Compile("2^3^2", null).Evaluate(), Evaluator.Compile("3>2>1", null).Evaluate()));
		// The variables passed to EvaluateWithVariables are not kept afterwards.
		Assert.Null(Evaluator.Variables);
		// An entry has a value once it is parsed as a number; a text is not one.
		GameUtils.Config.SetString("Test", "Word", "abc");
		Assert.Equal((true, false), (new ConfigAccessor(CGameSys.GetOrCreateIniEntry("Test", "A", 0)).HasValue(), new ConfigAccessor(CGameSys.GetOrCreateIniEntry("Test", "Word", 0)).HasValue()));
		CultureInfo culture = Thread.CurrentThread.CurrentCulture;
		try
		{
			// In fr-FR the decimal separator is a comma, yet "1.5" is still read with a point:
			// 2*1.5 = 3.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
			Assert.Equal(3.0, Evaluator.Evaluate("2*(1.5)", null));
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = culture;
		}
	}

	[Fact]
	public void LanguageFilesGiveTextsVariantsAndReferences()
	{
		if (InFreshProgram())
			return;
		WriteUserFile("Text/lang_English.Txt", "LanguageCode en\nHello Hello\nBoth [:one|two]\nRef [>Hello] again\nOnlyHere Only here\n");
		WriteUserFile("Text/lang_German.Txt", "Hello Hallo\n");
		StartGame();
		MenuManager.SetLanguage("German");
		// German gives only Hello; OnlyHere and Both fall back to the English file.
		Assert.Equal("Hallo", MenuManager.GetLocalizedString("Hello"));
		Assert.Equal("Only here", MenuManager.GetLocalizedString("OnlyHere"));
		Assert.Equal("one", MenuManager.GetLocalizedString("Both"));
		Assert.Equal("two", MenuManager.GetLocalizedString("Both", true, true));
		// The reference [>Hello] takes the current language's text, "Hallo".
		Assert.Equal("Hallo again", MenuManager.GetLocalizedString("Ref"));
		// References are resolved in each variant: the second too, and each from its own text.
		LangEntry entry = new LangEntry();
		entry.AllocateTexts();
		entry.Texts[0] = "plain";
		entry.Texts[1] = "see [>Hello]";
		entry.ResolveReferences();
		Assert.Equal("see Hallo", entry.Texts[1]);
		entry.Texts[0] = "a [>Hello]";
		entry.Texts[1] = "b [>Hello]";
		entry.ResolveReferences();
		Assert.Equal(new[] { "a Hallo", "b Hallo" }, entry.Texts);
	}
}
