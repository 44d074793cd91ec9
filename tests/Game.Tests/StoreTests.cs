/*
 * Checks how the game's start reacts to files in the user folder. No key gives a trial, a bad key
 * stays a trial, a KeyStore file turns on Steam mode, and Mods folders add menus, images and
 * texts. Each test writes its files before StartGame or StartAtMainMenu, because the start reads
 * them, then checks static game state, config values or the captured log. QuitLog is not a test:
 * the order-page test runs it through RunFresh to start and quit a second time over the same user
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using Steamworks;
using UnityEngine;
using Xunit;

/// <summary>
/// The trial and the key check, Steam mode with the store's stand-in, and mods from the user folder, as the game
/// meets them at its start.
/// </summary>
public class StoreTests : GameTest
{
	[Fact]
	public void WithoutAKeyTheGameIsATrial()
	{
		// Every test here opens this way; the body runs only where InFreshProgram returns false.
		if (InFreshProgram())
			return;
		string log = CaptureLog(() => StartGame());
		Assert.Contains("Trial version", log);
		Assert.True(CGameSys.m_Trial);
		// The trial is also recorded in the config's Intern section.
		Assert.Equal("1", GameUtils.Config.GetString2("Intern", "Trial", null));
	}

	[Fact]
	public void AnInvalidKeyStaysTrialAndAShortCodeDoesNotCrash()
	{
		if (InFreshProgram())
			return;
		// This code is too short to be a key; the start must log no exception and still fall back
		// to a trial.
		WriteUserFile("Key.txt", "Ann\r\nann@mail.example\r\nABCDEFGHIJKLMNOPQR\r\n");
		string log = CaptureLog(() => StartGame());
		Assert.DoesNotContain("Exception", log);
		Assert.True(CGameSys.m_Trial);
		Assert.Equal("1", GameUtils.Config.GetString2("Intern", "InvalidKey", null));
		// A code of full length that is still invalid: the load call returns true, yet the game
		// stays a trial.
		WriteUserFile("Key.txt", "Ann\r\nann@mail.example\r\nABCDEFGHIJKLMNOPQRSTUVWXYZ012345\r\n");
		Assert.True(CGameSys.LoadKeyAndTrialState(true));
		Assert.True(CGameSys.m_Trial);
	}

	[Fact]
	public void TheOrderPageOpensOnTheFirstTrialExitOnly()
	{
		if (InFreshProgram())
			return;
		StartGame();
		Assert.Contains("OpenURL", CaptureLog(() => EngineHost.Quit()));
		// The second start and quit use the same user folder and log no OpenURL, so only the first
		// trial exit opens the page.
		Assert.DoesNotContain("OpenURL", (string)RunFresh(nameof(QuitLog), UserFolder));
	}

	public string QuitLog(string userFolder)
	{
		UserFolder = userFolder;
		StartGame();
		return CaptureLog(() => EngineHost.Quit());
	}

	[Fact]
	public void SteamModeForAGameNotOwnedQuitsForTheClient()
	{
		if (InFreshProgram())
			return;
		// Steam mode without ownership leaves Steam uninitialized and makes the game quit.
		WriteUserFile("KeyStore.txt", "Steam\nstore.steampowered.com\n0steam\n");
		StartGame();
		Assert.True(CGameSys.m_Steam);
		Assert.False(SteamManager.Initialized);
		Assert.True(EngineHost.HasQuit);
	}

	[Fact]
	public void SteamModeOwnedStoresStatsUnlocksAndListsWorkshopItems()
	{
		if (InFreshProgram())
			return;
		string workshop = Path.Combine(UserFolder, "Workshop");
		WriteUserFile("Workshop/4242/Menu/MenuList", "");
		WriteUserFile("KeyStore.txt", "Steam\nstore.steampowered.com\n0steam\n");
		// The variable belongs to the whole process, so the finally clears it even if the start
		// throws.
		Environment.SetEnvironmentVariable("STEAM_WORKSHOP_FOLDER", workshop);
		SteamAPI.Owned = true;
		try
		{
			StartGame();
		}
		finally
		{
			Environment.SetEnvironmentVariable("STEAM_WORKSHOP_FOLDER", null);
		}
		Assert.True(SteamManager.Initialized);
		Assert.Equal(480u, SteamUtils.GetAppID().m_AppId);
		// The one folder under Workshop, named 4242, becomes the single workshop item.
		Assert.Single(CSteam.m_WorkshopItem);
		Assert.NotNull(CSteam.FindWorkshopItem("4242"));
		SteamUserStats.SetStat("StatsVersion", 1);
		int oldVersion = 0;
		// The stored StatsVersion of 1 is older than the 2 passed here, so the callback receives 1
		// and the stored value ends as 2.
		SteamStats.Initialize(2, new[] { "ACH_FIRST" }, new[] { "Wins", "StatsVersion" }, new[] { SteamStats.StatType.Integer, SteamStats.StatType.Integer }, version => oldVersion = version);
		string log = CaptureLog(() =>
		{
			// Frames run before the stat and the achievement are set, and again after.
			EngineHost.Frames(4);
			SteamStats.AddIntStat((n.EAchievementStat)0, 3);
			SteamStats.UnlockAchievement((n.EAchievement)0);
			EngineHost.Frames(2);
		});
		Assert.True(SteamUserStats.GetStat("Wins", out int wins) && wins == 3);
		Assert.True(SteamUserStats.GetAchievement("ACH_FIRST", out bool unlocked) && unlocked);
		Assert.Equal(1, oldVersion);
		// Split yields one more piece than there are matches, so the message must appear exactly
		// twice.
		Assert.Equal(2, log.Split("Received stats and achievements from Steam").Length - 1);
		Assert.True(SteamUserStats.GetStat("StatsVersion", out int version) && version == 2);
	}

	[Fact]
	public void AProtectedMenuIsWithheldInTheTrial()
	{
		if (InFreshProgram())
			return;
		WriteMenu("Secret", "TooDCex and what follows");
		StartGame();
		// In the trial, a menu with this content loads with no items and carries the Protected
		// flag.
		Assert.Equal(0, MenuManager.FindMenu("Secret").ItemCount);
		Assert.NotEqual((n.CMenu.MenuFlags)0, MenuManager.FindMenu("Secret").Flags & n.CMenu.MenuFlags.Protected);
	}

	[Fact]
	public void AModFolderAddsItsMenusAndOverridesImagesAndTexts()
	{
		if (InFreshProgram())
			return;
		WriteUserFile("Mods/Extra/Menu/Bonus.menu", "Item Hello\n{\n\tText Continue\n}\n");
		WriteUserFile("Mods/Extra/Ini/Images_Mod.ini", "[RectangleBlend]\r\nTexture = ModBlend\r\n");
		WriteUserFile("Mods/Extra/Text/lang_English_Mod.Txt", "MainPlay Play the mod\n");
		WriteUserFile("Mods/Extra/Menu/Art/ModBlend.png", "");
		// File.WriteAllBytes creates no folders, so the empty write above comes first; this line
		// fills the file with a real 4×4 PNG.
		File.WriteAllBytes(Path.Combine(UserFolder, "Mods", "Extra", "Menu", "Art", "ModBlend.png"), new Texture2D(4, 4).EncodeToPNG());
		StartAtMainMenu();
		Assert.NotNull(MenuManager.FindMenu("Bonus"));
		Assert.Contains("Play the mod", Screen());
		Assert.EndsWith("ModBlend", MenuImage.GetImage("RectangleBlend").Stages[0].StageTexture.name);
		EngineHost.Quit();
		// Quitting leaves a Desc.ini in the mod's folder.
		Assert.True(File.Exists(Path.Combine(UserFolder, "Mods", "Extra", "Desc.ini")));
	}

	[Fact]
	public void FileSearchesHoldWithoutModsAndPastABadImage()
	{
		if (InFreshProgram())
			return;
		StartGame();
		WriteUserFile("Art/Broken.tga", "not a picture");
		File.WriteAllBytes(Path.Combine(UserFolder, "Art", "Broken.png"), new Texture2D(2, 2).EncodeToPNG());
		// The .tga of that name is not a picture, yet LoadTexture still returns the 2×2 PNG.
		Assert.Equal(2, ModFile.LoadTexture("Art/Broken").width);
		// '?' matches exactly one character, so "abc" fits "a?c" and "abxc" does not.
		Assert.False(WorkshopItem2.BundleFile.MatchPattern("abxc", "a?c", 1));
		Assert.True(WorkshopItem2.BundleFile.MatchPattern("abc", "a?c", 1));
		// With no mod list, FindFiles still finds the file in the user folder's Art.
		ModFile.ModList = null;
		Assert.Contains("Broken.tga", ModFile.FindFiles("Art", "*.*"));
	}
}
