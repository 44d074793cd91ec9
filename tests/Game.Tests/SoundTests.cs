/*
 * Tests start the game and check SoundManager's channels and music source by clip name, volume and
 * whether they play. The helpers read the music channel's source and find an effect channel by its
 * clip, and most tests call StopUnattached first so that an earlier sound is not the one found.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Sound effects and music as the game plays them from its start, on the stand-in's audio sources.
/// </summary>
public class SoundTests : GameTest
{
	static AudioSource Music()
	{
		return SoundManager.GetMusicChannel().Source;
	}

	/// <summary>The effect channel holding the clip of that name.</summary>
	static AudioSource Channel(string clip)
	{
		// Only the first PlayChannelCount channels are searched; First throws when none holds the
		// clip, which fails the test.
		return SoundManager.Channels.Take(SoundManager.PlayChannelCount).Select(channel => channel.Source).First(source => source.clip != null && source.clip.name == clip);
	}

	[Fact]
	public void ChannelsAreBuiltFromThePrefabAndMenuMovesPlayTheirSound()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Assert.Equal(18, SoundManager.Channels.Length);
		Assert.All(SoundManager.Channels, channel => Assert.NotNull(channel.Source));
		// The log written during the key press holds the line for the menu move sound.
		string log = CaptureLog(() => Press(KeyCode.DownArrow));
		Assert.Contains("plays MenuMove", log);
	}

	[Fact]
	public void SoundIniEntriesRedirectAndPickAVariant()
	{
		if (InFreshProgram())
			return;
		// [Other] Redir = Test redirects the Other category to Test, so Other's Beep plays Test's
		// MenuIn at 0.5 volume.
		WriteUserFile("Specifics/Ini/Sound.ini", "[SoundFxAc]\r\nMenuMove = MenuMove\r\n[Test]\r\nBeep = MenuIn 0.5\r\nBoth = MenuIn, MenuOut\r\nPair = MenuIn . 0.001, MenuOut . 0.001\r\n[Other]\r\nRedir = Test\r\n");
		StartGame();
		// A sound missing from its category plays nothing, or the variant's when one is given.
		SoundManager.PlaySound("Silent", "MenuMove");
		// The Silent category has no MenuMove: the first call plays nothing, the second plays it
		// from the SoundFxAc variant.
		SoundManager.PlaySound("Silent", "MenuMove", "SoundFxAc");
		Assert.Contains(SoundManager.Channels, channel => channel.Source.isPlaying && channel.Source.clip.name == "MenuMove");
		SoundManager.StopUnattached();
		SoundManager.PlaySound("Other", "Beep");
		Assert.Equal(0.5f, Channel("MenuIn").volume, 3);
		SoundManager.StopUnattached();
		SoundManager.PlaySound("Test", "Both");
		Assert.Contains(SoundManager.Channels, channel => channel.Source.isPlaying && (channel.Source.clip.name == "MenuIn" || channel.Source.clip.name == "MenuOut"));
		// Two entries of weight 1: each has its turn.
		bool second = false;
		// The choice is random. With two entries of equal weight, all 40 tries miss MenuOut only 1
		// time in 2^40.
		for (int i = 0; i < 40 && !second; i++)
		{
			SoundManager.StopUnattached();
			SoundManager.PlaySound("Test", "Pair");
			second = SoundManager.Channels.Any(channel => channel.Source.isPlaying && channel.Source.clip.name == "MenuOut");
		}
		Assert.True(second);
	}

	[Fact]
	public void MenusPlayTheMenuMusicTheGameItsOwnAndTheVolumeItemChangesIt()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		Assert.True(Music().isPlaying);
		Assert.Equal("MenuTheme", Music().clip.name);
		Press(KeyCode.DownArrow);
		// Down and Return open Settings, then two Downs and Return change the music volume item to
		// 0.9.
		Press(KeyCode.Return);
		Press(KeyCode.DownArrow);
		Press(KeyCode.DownArrow);
		Press(KeyCode.Return);
		Assert.Equal(0.9f, Music().volume, 3);
		// Escape goes back to the main menu, and Up and Return start the game, which changes the
		// music to GameTheme.
		Press(KeyCode.Escape);
		Press(KeyCode.UpArrow);
		Press(KeyCode.Return);
		Assert.Equal("GameTheme", Music().clip.name);
	}

	[Fact]
	public void ACrossfadeEndsWithTheNewMusicAtItsVolume()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		AudioSource old = Music();
		SoundManager.PlayMusic("GameTheme", SoundManager.SoundKind.Music, true, true);
		// The 240 frames let the crossfade end, so the old source has stopped and the new one is
		// at MusicVolume.
		EngineHost.Frames(240);
		Assert.False(old.isPlaying);
		Assert.Equal(SoundManager.MusicVolume, Music().volume, 3);
	}

	[Fact]
	public void SavedSoundsComeBackFromTheirLooseFiles()
	{
		if (InFreshProgram())
			return;
		StartGame();
		// Writes an empty file so the path exists, then the copy below replaces it with a real
		// wav.
		WriteUserFile("Sounds/Loose/TestClick.wav", "");
		File.Copy("Resources/Sounds/MenuIn.wav", Path.Combine(UserFolder, "Sounds", "Loose", "TestClick.wav"), true);
		SoundManager.PlaySound("Test", "Click", null, "Loose");
		// A frame runs so the loose clip is loaded and playing.
		EngineHost.Frame();
		Assert.True(Channel("Loose/TestClick").isPlaying);
		ModFile file = ModFile.CreateBinaryFile("Sound.sav");
		SoundManager.Save(file);
		ModFile.Close(ref file);
		// The clip and the music kind are changed so the load has to restore both.
		Channel("Loose/TestClick").clip = null;
		SoundManager.MusicKind = SoundManager.SoundKind.Ambience;
		file = ModFile.OpenFile("Sound.sav");
		SoundManager.Load(file);
		ModFile.Close(ref file);
		// Channel throws when no channel holds the clip, so this passes only if the load restored
		// it.
		Assert.NotNull(Channel("Loose/TestClick"));
		// The menu music comes back as music.
		Assert.Equal(SoundManager.SoundKind.Music, SoundManager.MusicKind);
	}

	[Fact]
	public void PausingTheGamePausesTheSounds()
	{
		if (InFreshProgram())
			return;
		StartAtMainMenu();
		SoundManager.StopUnattached();
		SoundManager.PlaySound("SoundFxAc", "MenuIn", null, null, 1f, true);
		// Pausing the game pauses the sound, and unpausing resumes the same channel.
		CGameSys.m_pCurrent.SetPause(true);
		Assert.False(Channel("MenuIn").isPlaying);
		CGameSys.m_pCurrent.SetPause(false);
		Assert.True(Channel("MenuIn").isPlaying);
	}
}
