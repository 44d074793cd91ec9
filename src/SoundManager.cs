/*
 * Runs a fixed pool of audio channels: play channels for effects, followed by a music channel and
 * a fading-out channel. An effect request goes from Play(category, key) to ResolveSound, which
 * reads Sound.ini sections and caches a SoundGroup. A weighted clip pick follows, then LoadClip
 * searches mod folders, the persistent path and Resources. Finally Play(clip) chooses a channel
 * and starts it once loading ends. Music goes through PlayMusic, which swaps sources with the
 * fading channel to crossfade. All state is static and shared: Initialize must run before any
 * other call, and Save and Load must agree on the per-channel layout.
 */
using UnityEngine;

public static partial class SoundManager
{
	/// <summary>
	/// Entry value that marks a key as deliberately silent: resolution stops, caches null and warns
	/// nothing.
	/// </summary>
	public const string NoSoundMarker = "<None>";
	public static n.IniFile SoundIni;
	/// <summary>
	/// Outer key is folder/category|variant and inner key is the sound key; values may be null for
	/// sounds that did not resolve.
	/// </summary>
	private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, SoundManager.SoundGroup>> GroupCache;

	/// <summary>
	/// Folder-specific Sound.ini files, created once per folder name and kept even when the file
	/// did not load.
	/// </summary>
	private static System.Collections.Generic.Dictionary<string, n.IniFile> IniCache;

	public static GameObject EngineObject;

	/// <summary>
	/// channelCount play channels, then the music channel and the fading-out channel; see
	/// Initialize.
	/// </summary>
	public static SoundManager.Channel[] Channels;

	/// <summary>
	/// Only Pause touches these; their indices continue after PlayChannelCount.
	/// </summary>
	public static SoundManager.Channel[] ExtraChannels;

	/// <summary>
	/// Highest index reached while searching for a free channel; it equals PlayChannelCount when
	/// all were busy.
	/// </summary>
	public static int MaxChannelsUsed;

	/// <summary>
	/// Number of play channels whose anchor has a parent; Play and StopAttachedTo keep it, and it
	/// is saved as one byte.
	/// </summary>
	public static int AttachedCount;

	/// <summary>
	/// Channels that effects may use; the last two reserved channels are excluded.
	/// </summary>
	public static int PlayChannelCount;

	public static float AmbienceVolume;

	public static float MusicVolume;

	/// <summary>
	/// Multiplier applied to AmbienceVolume, and only when MusicKind is Ambience.
	/// </summary>
	public static float AmbienceMix = 1f;

	/// <summary>
	/// Index 0 comes from [Voices] Male and index 1 from Female.
	/// </summary>
	public static string[][] VoiceNames;

	public static string MusicPath;

	/// <summary>
	/// Request for the most recent file LoadClip found; Play(clip) hands it to the chosen channel
	/// as its Loader, then clears it.
	/// </summary>
	public static WWW PendingLoad;

	public const string ChannelPrefix = "Channel#";

	public static AudioConfiguration AudioConfig;

	public static AudioSpeakerMode[] SpeakerModes;

	public const int ReservedChannelCount = 2;

	public static int SpeakerModeIndex;

	public static int DriverSpeakerIndex;

	/// <summary>
	/// The running crossfade coroutine, stopped before a new one starts and cleared when it
	/// finishes.
	/// </summary>
	private static Coroutine CrossfadeRoutine;

	/// <summary>
	/// Clip chosen by the last Play(category, key) call, set even when effects are off.
	/// </summary>
	public static AudioClip ResolvedClip;

	public static readonly string[] AudioExtensions;

	public static readonly AudioType[] AudioTypes;

	/// <summary>
	/// Chooses which volume GetCurrentVolume returns, and is saved with the music channel.
	/// </summary>
	public static SoundManager.SoundKind MusicKind;

	public enum SoundKind
	{
		Music,
		Ambience,
	}

	/// <summary>
	/// How a sound takes a channel: alongside the others, once per key, or alone on its channel.
	/// </summary>
	public enum PlayMode
	{
		Overlap,
		Unique,
		Exclusive,
	}

	/// <summary>
	/// The loose sound files tried, in this order, with their audio types; the speaker modes that [Audio]
	/// SpeakerMode indexes.
	/// </summary>
	static SoundManager()
	{
		AudioExtensions = new string[] { ".ogg", ".wav" };
		AudioTypes = new AudioType[] { AudioType.OGGVORBIS, AudioType.WAV };
		// The position in this array is the value stored in config, so reordering it changes what
		// saved settings mean.
		SpeakerModes = new AudioSpeakerMode[] { AudioSpeakerMode.Mono, AudioSpeakerMode.Stereo, AudioSpeakerMode.Quad, AudioSpeakerMode.Surround, AudioSpeakerMode.Mode5point1, AudioSpeakerMode.Mode7point1, AudioSpeakerMode.Prologic };
	}

	public static void Save(ModFile file)
	{
		// Written as the byte 254; Load reads a negative first byte as a version header, and a
		// non-negative one as an AttachedCount from the older headerless layout.
		int version = -2;
		file.WriteByte((byte)version);
		file.WriteByte((byte)AttachedCount);
		// Every channel except the last (fading-out) one is written; the music channel always gets
		// its full record, even when stopped.
		for (int index = 0; index < Channels.Length - 1; index++)
		{
			SoundManager.Channel channel = Channels[index];
			bool active = channel.IsActive();
			bool isMusic = index == GetMusicChannelIndex();
			file.WriteBool(active);
			if (active || isMusic)
			{
				if (!isMusic)
				{
					file.WriteString(channel.Category);
					file.WriteString(channel.Key);
					file.WriteString(channel.Variant ?? string.Empty);
					// Storing the loaded clip's name lets Load reload that exact clip instead of
					// rolling a new pick from the group.
					file.WriteString(channel.Source.clip != null && channel.Source.clip.name != null ? channel.Source.clip.name : string.Empty);
				}
				else
				{
					// The music channel writes only its key, from which Load reloads the track.
					file.WriteString(channel.Key ?? string.Empty);
				}
				file.WriteBool(channel.Pausable);
				file.WriteBool(channel.IsExclusive);
				file.WriteFloat(channel.Source.time);
				if (isMusic)
				{
					// Music saves its kind instead of a volume, because Load takes the volume from
					// current settings.
					file.WriteInt((int)MusicKind);
				}
				else
				{
					file.WriteFloat(channel.Source.volume);
				}
				file.WriteBool(channel.Source.loop);
			}
			// Anchor kind and local position are written for every channel, active or not.
			channel.Anchor.SaveKind(file);
			file.WriteVector3(channel.Source.transform.localPosition);
		}
	}

	public static void Load(ModFile file)
	{
		// Read as signed: -2 gives version 2, and the next byte is AttachedCount; a value such as
		// 3 is an AttachedCount from the headerless layout and counts as version 0.
		int version = (sbyte)file.ReadByte();
		if (version < 0)
		{
			version = -version;
			AttachedCount = file.ReadByte();
		}
		else
		{
			AttachedCount = version;
			version = 0;
		}
		for (int index = 0; index < Channels.Length - 1; index++)
		{
			SoundManager.Channel channel = Channels[index];
			bool active = file.ReadBool();
			bool isMusic = index == GetMusicChannelIndex();
			bool restart = true;
			if (active || isMusic)
			{
				if (!isMusic)
				{
					channel.Category = file.ReadString();
					channel.Key = file.ReadString();
					channel.Variant = file.ReadString();
					if (channel.Variant.Length == 0)
					{
						channel.Variant = null;
					}
					string clipName = string.Empty;
					// Version 0 records have no clip name, so the clip is picked afresh from the
					// group.
					if (version > 0)
					{
						clipName = file.ReadString();
					}
					if (clipName.Length > 0)
					{
						channel.Source.clip = LoadClip(clipName);
					}
					else
					{
						channel.Source.clip = GetClip(channel.Category, channel.Key, channel.Variant);
					}
				}
				else
				{
					string key = file.ReadString();
					// A key equal to the one already set leaves the current track untouched: its
					// saved time is read and dropped, and it is neither played nor stopped below.
					if (key != channel.Key)
					{
						channel.Key = key;
					}
					else
					{
						restart = false;
					}
				}
				channel.Pausable = file.ReadBool();
				// Records before version 2 lack this flag and default to exclusive.
				channel.IsExclusive = version > 1 ? file.ReadBool() : true;
				if (restart)
				{
					channel.Source.time = file.ReadFloat();
				}
				else
				{
					file.ReadFloat();
				}
				if (!isMusic)
				{
					channel.Source.volume = file.ReadFloat();
				}
				else
				{
					MusicKind = (SoundManager.SoundKind)file.ReadInt();
				}
				channel.Source.loop = file.ReadBool();
				if (isMusic)
				{
					// Music volume follows current settings; a volume of zero makes the channel
					// count as inactive.
					channel.Source.volume = GetCurrentVolume();
					active = !MathHelper.IsZero(channel.Source.volume);
					if (active && channel.Key.Length > 0 && restart)
					{
						channel.Source.clip = LoadClip(channel.Key, null, true);
					}
				}
			}
			if (!channel.Anchor.Load(file))
			{
				active = false;
			}
			// SoundAnchor.Load clears the parent, so loaded channels go back under EngineObject.
			if (channel.Anchor.Parent != null)
			{
				channel.Root.transform.parent = channel.Anchor.Parent.transform;
			}
			else
			{
				channel.Root.transform.parent = EngineObject.transform;
			}
			channel.Root.transform.localPosition = file.ReadVector3();
			if (restart)
			{
				if (active)
				{
					channel.Source.Play();
				}
				else
				{
					channel.Source.Stop();
				}
			}
		}
	}

	public static Object LoadEnginePrefab()
	{
		return Resources.Load("Specifics/Data/AudioSource", typeof(GameObject));
	}

	public static void Initialize(int channelCount = 16)
	{
		// The ini, caches and voice lists are built on the first call only; the engine object and
		// channels are rebuilt on every call.
		if (SoundManager.SoundIni == null)
		{
			SoundManager.SoundIni = new n.IniFile("Specifics/Ini/Sound.ini", true, false);
			SoundManager.GroupCache = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, SoundManager.SoundGroup>>();
			SoundManager.IniCache = new System.Collections.Generic.Dictionary<string, n.IniFile>();
			SoundManager.VoiceNames = new string[2][];
			SoundManager.VoiceNames[0] = GameUtils.SplitTokens(SoundManager.SoundIni.GetString2("Voices", "Male", "01"), ',');
			SoundManager.VoiceNames[1] = GameUtils.SplitTokens(SoundManager.SoundIni.GetString2("Voices", "Female", "01"), ',');
		}
		SoundManager.EngineObject = new GameObject("SoundEngine");
		// Keeps the channel objects alive across scene loads.
		Object.DontDestroyOnLoad(SoundManager.EngineObject);
		// Index channelCount (Length - 2, named Ambience) is the music channel, and the last index
		// is the fading-out channel.
		SoundManager.Channels = new SoundManager.Channel[channelCount + 2];
		Object prefab = SoundManager.LoadEnginePrefab();
		Debug.Log("Initializing Sound with " + channelCount + " Channels\n");
		for (int index = 0; index < SoundManager.Channels.Length; index++)
		{
			SoundManager.Channels[index] = new SoundManager.Channel();
			GameObject root = Object.Instantiate(prefab) as GameObject;
			SoundManager.Channels[index].Root = root;
			root.transform.parent = SoundManager.EngineObject.transform;
			if (index < channelCount)
			{
				root.name = ChannelPrefix + index;
			}
			else
			{
				root.name = index == SoundManager.Channels.Length - 1 ? "FadingOut" : "Ambience";
			}
			SoundManager.Channels[index].Source = root.GetComponent<AudioSource>();
			SoundManager.Channels[index].Source.priority = 50;
			SoundManager.Channels[index].Anchor = new SoundAnchor();
		}
		SoundManager.AttachedCount = 0;
		// Effects use only the first channelCount channels, so they never take the music or fading
		// channel.
		SoundManager.PlayChannelCount = SoundManager.Channels.Length - 2;
		SoundAnchor.Default = new SoundAnchor();
		AudioListener.volume = GameUtils.Config.GetFloat("Sound", "MasterVol", 1f);
		SoundManager.AmbienceVolume = GameUtils.Config.GetFloat("Sound", "AmbienceVol", 0.6f);
		SoundManager.MusicVolume = GameUtils.Config.GetFloat("Sound", "MusicVolume", 1f);
		// The trailing slash lets LoadClip put MusicPath directly in front of a track name.
		SoundManager.MusicPath = GameUtils.Config.GetString2("Sound", "MusicPath", "Music") + '/';
		SoundManager.InitSpeakerMode();
	}

	private static void InitSpeakerMode()
	{
		AudioConfig = AudioSettings.GetConfiguration();
		SpeakerModeIndex = SoundManager.IndexOfSpeakerMode(SoundManager.AudioConfig.speakerMode);
		DriverSpeakerIndex = SoundManager.IndexOfSpeakerMode(AudioSettings.driverCapabilities);
		// Without a saved setting, the driver's capability is used; persist is false, so startup
		// neither writes config nor restarts music.
		int modeIndex = GameUtils.Config.GetInt("Audio", "SpeakerMode", DriverSpeakerIndex, true);
		Debug.LogFormat("[Audio] Current Speaker Mode : {0} ; Drivers cap : {1} ; Setting to : {2}\n", SoundManager.AudioConfig.speakerMode, AudioSettings.driverCapabilities, SoundManager.SpeakerModes[modeIndex]);
		SoundManager.SetSpeakerMode(modeIndex, false);
	}

	private static int IndexOfSpeakerMode(AudioSpeakerMode mode)
	{
		for (int index = 0; index < SoundManager.SpeakerModes.Length; index++)
		{
			if (SoundManager.SpeakerModes[index] == mode)
			{
				return index;
			}
		}
		// A mode not in the list falls back to index 0, Mono, after the assert.
		DebugAssert.Assert(false, string.Format("Not a supported Speaker Mode '{0}' ?!?", mode));
		return 0;
	}

	public static void SetSpeakerMode(int modeIndex, bool persist = true)
	{
		// Compares by enum value, so Quad and every later mode get a stereo upmix component on the
		// music and fading sources; other modes have it removed.
		bool upmix = SoundManager.SpeakerModes[modeIndex] >= AudioSpeakerMode.Quad;
		for (int index = 0; index < 2; index++)
		{
			AudioSource source = (index == 0 ? SoundManager.GetMusicChannel() : SoundManager.GetFadingChannel()).Source;
			CDspStereoUpmix upmixer = source.GetComponent<CDspStereoUpmix>();
			if (upmix)
			{
				if (upmixer == null)
				{
					source.gameObject.AddComponent<CDspStereoUpmix>();
				}
			}
			else if (upmixer != null)
			{
				Object.Destroy(upmixer);
			}
		}
		// The upmix components are adjusted even when the mode is unchanged; only the audio reset
		// is skipped.
		if (modeIndex == SpeakerModeIndex)
		{
			return;
		}
		AudioConfig.speakerMode = SoundManager.SpeakerModes[modeIndex];
		SpeakerModeIndex = modeIndex;
		bool success = AudioSettings.Reset(AudioConfig);
		Debug.LogFormat("Change to Speaker Mode {0}: {1}", AudioConfig.speakerMode, success ? "Success" : "Failure");
		if (persist)
		{
			GameUtils.Config.SetDouble("Audio", "SpeakerMode", modeIndex);
			// force makes PlayMusic restart the current key after the reset instead of returning
			// because the key matches.
			SoundManager.PlayMusic(SoundManager.GetMusicChannel().Key, MusicKind, true, true, true);
		}
	}

	public static void StopAttachedTo(GameObject target)
	{
		if (AttachedCount <= 0)
		{
			return;
		}
		for (int index = 0; index < PlayChannelCount; index++)
		{
			// A null target matches every channel whose anchor has any parent, so StopUnattached
			// detaches and stops every attached sound.
			if (target == null)
			{
				if (Channels[index].Anchor.Parent == null)
				{
					continue;
				}
			}
			else if (Channels[index].Anchor.Parent != target)
			{
				continue;
			}
			SoundManager.Channel channel = Channels[index];
			channel.Anchor.Set(null);
			channel.Root.transform.parent = SoundManager.EngineObject.transform;
			if (channel.IsActive())
			{
				channel.Stop();
			}
			// Each detached channel undoes the increment Play made when it was attached.
			AttachedCount--;
		}
	}

	public static void StopUnattached()
	{
		SoundManager.StopAttachedTo(null);
	}

	public static int GetMusicChannelIndex()
	{
		return SoundManager.Channels.Length - 2;
	}

	public static SoundManager.Channel GetMusicChannel()
	{
		return SoundManager.Channels[SoundManager.GetMusicChannelIndex()];
	}

	public static SoundManager.Channel GetFadingChannel()
	{
		return SoundManager.Channels[SoundManager.Channels.Length - 1];
	}

	public static float GetCurrentVolume()
	{
		if (MusicKind == SoundManager.SoundKind.Music)
		{
			return SoundManager.MusicVolume;
		}
		// For example, AmbienceVolume 0.6 with AmbienceMix 0.5 gives 0.3.
		return SoundManager.AmbienceVolume * SoundManager.AmbienceMix;
	}

	public static bool IsMusicPlaying()
	{
		SoundManager.Channel channel = SoundManager.GetMusicChannel();
		return channel.Source.clip != null && channel.Source.isPlaying;
	}

	public static void PlayMusic(string name = "MainMenu", SoundManager.SoundKind kind = SoundManager.SoundKind.Music, bool loop = true, bool crossfade = true, bool force = false)
	{
		SoundManager.Channel channel = SoundManager.GetMusicChannel();
		MusicKind = kind;
		// If the same key is already playing, it is left alone unless force is set; MusicKind is
		// updated either way.
		if (name == channel.Key && !force && SoundManager.IsMusicPlaying())
		{
			return;
		}
		if (crossfade)
		{
			// A crossfade needs something to fade from; with nothing playing, the new track starts
			// at full volume.
			crossfade = SoundManager.IsMusicPlaying();
		}
		channel.Key = name;
		float volume = SoundManager.GetCurrentVolume();
		// The key is still recorded, but the clip is cleared, so IsMusicPlaying reports false.
		if (MathHelper.IsZero(volume))
		{
			channel.Source.clip = null;
			return;
		}
		SoundManager.Channel fading = null;
		float startVolume = 0f;
		if (crossfade)
		{
			fading = SoundManager.GetFadingChannel();
			// If the fading channel still holds the requested track, the new start picks up at
			// that source's volume: returning to a track mid-fade at 0.3 starts at 0.3 instead of
			// 0.
			if (fading.Source.clip != null && fading.Source.clip.name == name)
			{
				startVolume = fading.Source.volume;
			}
			// Swapping sources and object names moves the old, still-playing track to the fading
			// channel as the fade-out source; the music channel takes the other source for the new
			// track.
			GameUtils.Swap<AudioSource>(ref fading.Source, ref channel.Source);
			string sourceName = fading.Source.name;
			fading.Source.name = channel.Source.name;
			channel.Source.name = sourceName;
		}
		channel.Source.clip = SoundManager.LoadClip(name, null, true);
		if (channel.Source.clip == null)
		{
			Debug.LogWarningFormat("Couldn't load music '{0}'", name);
		}
		channel.Source.time = 0f;
		channel.Source.volume = crossfade ? startVolume : volume;
		channel.Source.loop = loop;
		channel.Source.spatialBlend = 0f;
		channel.Source.priority = 0;
		// Music starts as non-pausable; Pause never walks this channel in any case.
		channel.Play(false);
		if (crossfade)
		{
			if (SoundManager.CrossfadeRoutine != null)
			{
				// A fade already in progress is stopped, and its sources keep the volumes they had
				// reached.
				GameUtils.StopRoutine(SoundManager.CrossfadeRoutine);
			}
			SoundManager.CrossfadeRoutine = GameUtils.StartRoutine(SoundManager.CrossfadeMusic(volume, channel.Source, fading.Source));
		}
	}

	public static System.Collections.IEnumerator CrossfadeMusic(float volume, AudioSource to, AudioSource from)
	{
		float targetVolume = SoundManager.GetCurrentVolume();
		float fromStartVolume = from.volume;
		// The incoming level is relative to the target volume: a start of 0.3 under a target of
		// 0.6 gives 0.5.
		float level = targetVolume > 0f ? to.volume / targetVolume : 0f;
		// Both steps are per unscaled second and cover their range in three seconds: with level
		// 0.5, toStep is about 0.167, so the level reaches 1 after three seconds while the old
		// source loses its start volume. Unscaled time keeps the fade running while the game is
		// paused.
		float toStep = (1f - level) / 3f;
		float fromStep = -fromStartVolume / 3f;
		from.volume = fromStartVolume;
		while (true)
		{
			// The level rises on the normalised scale and `to` plays it at the music volume. The
			// loop ends once the level reaches 1; then the old source is stopped.
			level += Time.unscaledDeltaTime * toStep;
			if (level >= 1f)
			{
				break;
			}
			to.volume = level * targetVolume;
			from.volume += Time.unscaledDeltaTime * fromStep;
			yield return null;
		}
		// The volume is read again here, so a settings change during the fade applies when the
		// fade ends.
		to.volume = SoundManager.GetCurrentVolume();
		from.Stop();
		SoundManager.CrossfadeRoutine = null;
	}

	public static void StopMusic()
	{
		SoundManager.GetMusicChannel().Source.Stop();
	}

	public static void Play(AudioClip clip, string category, string key, string variant, Vector3 position, SoundAnchor anchor = null, float volume = 1f, bool pausable = true, SoundManager.PlayMode mode = SoundManager.PlayMode.Overlap, float pan = 0f)
	{
		SoundManager.Channel channel = null;
		// Overlap skips this search and takes the first free channel.
		if (mode != SoundManager.PlayMode.Overlap)
		{
			for (int index = 0; index < SoundManager.PlayChannelCount; index++)
			{
				SoundManager.Channel candidate = SoundManager.Channels[index];
				// Only channels with the same parent are candidates: both unattached, or both
				// anchored to the same object.
				if (anchor == null && candidate.Anchor.Parent == null || anchor != null && candidate.Anchor.Parent == anchor.Parent)
				{
					if (mode == SoundManager.PlayMode.Unique)
					{
						// Unique refuses a second copy of a clip that is still active on a channel
						// with the same parent.
						if (candidate.Source.clip == clip && candidate.IsActive())
						{
							return;
						}
					}
					else
					{
						// Exclusive reuses the first exclusive channel with the same parent; if
						// the same clip is already looping there, it keeps running and the call
						// ends.
						if (!candidate.IsExclusive)
						{
							continue;
						}
						if (candidate.Source.clip == clip && candidate.Source.loop)
						{
							return;
						}
						if (candidate.IsActive())
						{
							// A running loop is always stopped, but a one-shot is stopped only
							// when a new clip replaces it. So a null clip in Exclusive mode stops
							// that parent's loop and lets a one-shot finish.
							if (candidate.Source.loop || clip != null)
							{
								candidate.Stop();
							}
						}
						channel = candidate;
						break;
					}
				}
			}
		}
		// A null clip ends here, after any stopping above.
		if (clip == null)
		{
			return;
		}
		if (channel == null)
		{
			int index = 0;
			for (; index < SoundManager.PlayChannelCount; index++)
			{
				DebugAssert.Assert(SoundManager.Channels[index].Source != null, "AudioSource #" + index + " is null");
				if (!SoundManager.Channels[index].IsActive())
				{
					channel = SoundManager.Channels[index];
					break;
				}
			}
			// If every channel was busy, index equals PlayChannelCount, channel stays null and the
			// sound is dropped.
			SoundManager.MaxChannelsUsed = Mathf.Max(SoundManager.MaxChannelsUsed, index);
		}
		if (channel != null)
		{
			channel.Source.clip = clip;
			channel.Source.time = 0f;
			channel.Pausable = pausable;
			channel.IsExclusive = mode == SoundManager.PlayMode.Exclusive;
			// An anchor or a non-zero position makes the sound fully 3D; otherwise it plays as 2D.
			channel.Source.spatialBlend = anchor != null || position != Vector3.zero ? 1f : 0f;
			// The ! applies only to anchor == null, so this is true when the attached state
			// changes. An anchor on a channel without a parent adds one, no anchor on a channel
			// with one removes one, and reusing an attached channel changes nothing.
			if (!(anchor == null) ^ (channel.Anchor.Parent != null))
			{
				if (anchor != null)
				{
					DebugAssert.Assert(anchor.Parent != null, string.Empty);
					SoundManager.AttachedCount++;
				}
				else
				{
					SoundManager.AttachedCount--;
				}
			}
			if (anchor != null)
			{
				channel.Root.transform.parent = anchor.Parent.transform;
				channel.Root.transform.localPosition = position;
			}
			else
			{
				channel.Root.transform.parent = SoundManager.EngineObject.transform;
				channel.Root.transform.localPosition = position;
			}
			channel.Category = category;
			channel.Key = key;
			channel.Variant = variant;
			channel.Source.volume = volume;
			channel.Source.panStereo = pan;
			channel.Anchor.Set(anchor);
			// Besides the EndsWithAt check, a name loops when Loop. starts eight characters from
			// its end, as in a name ending Loop.ogg.
			int loopIndex = clip.name.IndexOf("Loop.");
			channel.Source.loop = GameUtils.EndsWithAt(clip.name, "Loop") || loopIndex >= 0 && loopIndex == clip.name.Length - 8;
			// If this clip just came from a file, the request makes IsActive and Play wait for it.
			channel.Loader = SoundManager.PendingLoad;
			channel.Play(pausable);
		}
		// Cleared even when no channel was found, so an old request never reaches a later sound.
		SoundManager.PendingLoad = null;
	}

	public static void Stop(string category, string key, string variant = null)
	{
		for (int index = 0; index < SoundManager.PlayChannelCount; index++)
		{
			// Variant must also match exactly; null matches only channels played with a null
			// variant.
			if (SoundManager.Channels[index].Category == category && SoundManager.Channels[index].Key == key && SoundManager.Channels[index].Variant == variant)
			{
				SoundManager.Channels[index].Stop();
			}
		}
	}

	public static int PlaySound(string category, string key, string variant = null, string folder = null, float volume = 1f, bool pausable = false, float pan = 0f, int index = -1, bool exclusive = true)
	{
		// The sound is always 2D and unattached, and exclusive picks the Exclusive or Unique
		// rules. The returned group index can be passed back to replay the same entry.
		return SoundManager.Play(category, key, Vector3.zero, null, variant, folder, volume, pausable, exclusive ? SoundManager.PlayMode.Exclusive : SoundManager.PlayMode.Unique, pan, index);
	}

	public static void PlayClip(AudioClip clip, string key = null, string category = null, string variant = null, float volume = 1f, bool pausable = false, float pan = 0f, int index = -1, bool exclusive = true)
	{
		// A missing key defaults to the clip's name and a missing category to empty, which
		// Stop(category, key) can then match.
		SoundManager.Play(clip, category ?? string.Empty, key ?? clip.name, variant, Vector3.zero, null, volume, pausable, exclusive ? SoundManager.PlayMode.Exclusive : SoundManager.PlayMode.Unique, pan);
	}

	public static int Play(string category, string key, Vector3 position, SoundAnchor anchor = null, string variant = null, string folder = null, float volume = 1f, bool pausable = true, SoundManager.PlayMode mode = SoundManager.PlayMode.Exclusive, float pan = 0f, int index = -1)
	{
		// Cleared first, so only a file loaded during this resolution is attached to the channel.
		SoundManager.PendingLoad = null;
		SoundManager.SoundGroup group = SoundManager.ResolveSound(category, key, variant, folder);
		if (group != null)
		{
			if (index < 0)
			{
				// A negative index rolls a weighted entry and reports it back; any other index is
				// used as given, with ClipAt clamping it to the last entry. In both cases the
				// entry's volume multiplies volume.
				SoundManager.ResolvedClip = group.PickClip(ref volume, out index);
			}
			else
			{
				SoundManager.ResolvedClip = group.ClipAt(index, ref volume);
			}
		}
		else
		{
			SoundManager.ResolvedClip = null;
		}
		// With CGameSys.m_SoundFx off, nothing plays, but ResolvedClip is still set and the index
		// returned.
		if (CGameSys.m_SoundFx)
		{
			SoundManager.Play(SoundManager.ResolvedClip, category, key, variant, position, anchor, volume, pausable, mode, pan);
		}
		return index;
	}

	public static n.IniFile GetSoundIni(string folder)
	{
		n.IniFile ini;
		if (!SoundManager.IniCache.TryGetValue(folder, out ini))
		{
			// Cached per folder even when the file is absent.
			SoundManager.IniCache[folder] = ini = new n.IniFile("Sounds/" + folder + "/Sound.ini", false, false);
		}
		return ini;
	}

	public static SoundManager.SoundGroup ResolveSound(string category, string key, string variant = null, string folder = null)
	{
		// Only the part after a caret is used, so Foo^Door resolves as Door.
		int caretIndex = category.IndexOf('^');
		if (caretIndex >= 0)
		{
			category = category.Substring(caretIndex + 1);
		}
		System.Collections.Generic.Dictionary<string, SoundManager.SoundGroup> groups;
		// For example, folder Mod, category Door and variant Wood give Mod/Door|Wood.
		string cacheKey = (folder != null ? (folder + "/" + category) : category) + ((variant != null) ? "|" + variant : string.Empty);
		if (!SoundManager.GroupCache.TryGetValue(cacheKey, out groups))
		{
			// Groups are cached per folder, category and variant, including null results, so a
			// missing sound is resolved and warned about only once.
			SoundManager.GroupCache[cacheKey] = groups = new System.Collections.Generic.Dictionary<string, SoundManager.SoundGroup>();
		}
		SoundManager.SoundGroup group;
		if (!groups.TryGetValue(key, out group))
		{
			n.IniFile ini;
			if (folder != null)
			{
				if (!SoundManager.IniCache.TryGetValue(folder, out ini))
				{
					SoundManager.IniCache[folder] = ini = new n.IniFile("Sounds/" + folder + "/Sound.ini", false, false);
				}
				// A folder without its own Sound.ini uses the main one; a folder whose file loaded
				// gets the main ini as Parent.
				if (!ini.IsLoaded())
				{
					ini = SoundManager.SoundIni;
				}
				else
				{
					ini.Parent = SoundManager.SoundIni;
				}
			}
			else
			{
				ini = SoundManager.SoundIni;
			}
			group = null;
			string clipName = null;
			string originalCategory = category;
			while (true)
			{
				// The default clip name is category plus key, so Door and Open give DoorOpen
				// unless the section maps Open to another value.
				clipName = category + key;
				n.IniFile.CSection section = ini.GetSection(category, false, false);
				if (section != null)
				{
					clipName = section.GetString4(key, clipName, true);
					if (clipName == NoSoundMarker)
					{
						break;
					}
				}
				// A value without commas or spaces is a single clip, loaded now. Anything else is
				// a weighted list whose clips load only when picked, so that group is non-null
				// even if its files are missing.
				if (clipName.IndexOf(',') < 0 && clipName.IndexOf(' ') < 0)
				{
					AudioClip clip = SoundManager.LoadClip(clipName, folder, false, false);
					if (clip != null)
					{
						group = new SoundManager.SoundGroup(clip);
					}
				}
				else
				{
					group = new SoundManager.SoundGroup(clipName, folder);
				}
				int depth = 0;
				// While nothing has resolved, each section's Redir names another section to try
				// with the same key.
				while (group == null && section != null)
				{
					string redirect = section.GetString4("Redir", null, true);
					if (redirect == null)
					{
						break;
					}
					// depth rises before the check, so at most nine redirects are followed before
					// the error ends the chain.
					if ((depth = depth + 1) == 10)
					{
						Debug.LogError(string.Format("Too much recursion to get AudioClip '{0}' (/{1}/{2}) ; Max = {3}", clipName, originalCategory, key, depth));
						break;
					}
					// A missing redirect section still tries redirect plus key as a clip name,
					// then ends the chain because section is null.
					section = ini.GetSection(redirect, false, false);
					clipName = redirect + key;
					if (section != null)
					{
						clipName = section.GetString4(key, clipName, true);
						if (clipName == NoSoundMarker)
						{
							break;
						}
					}
					if (clipName.IndexOf(',') < 0 && clipName.IndexOf(' ') < 0)
					{
						AudioClip redirectedClip = SoundManager.LoadClip(clipName, folder, false, false);
						if (redirectedClip != null)
						{
							group = new SoundManager.SoundGroup(redirectedClip);
						}
					}
					else
					{
						group = new SoundManager.SoundGroup(clipName, folder);
					}
				}
				// After a failure, the variant is tried once as the category, with no variant.
				if (group == null && variant != null)
				{
					category = variant;
					variant = null;
					continue;
				}
				break;
			}
			// Deliberate silence gets no warning, nor do keys matched by EndsWithAt with Stop, or
			// the keys Dot and DotEnd.
			if (group == null && clipName != NoSoundMarker && !GameUtils.EndsWithAt(key, "Stop") && key != "Dot" && key != "DotEnd")
			{
				Debug.LogWarningFormat("Warning: Can't find AudioClip '{0}' (/{1}/{2})\n", clipName, originalCategory, key);
			}
			groups[key] = group;
		}
		return group;
	}

	public static AudioClip GetClip(string category, string key, string variant)
	{
		SoundManager.SoundGroup group = SoundManager.ResolveSound(category, key, variant);
		float volume = 1f;
		int index;
		// Uses only the main ini and discards the entry's volume.
		return group != null ? group.PickClip(ref volume, out index) : null;
	}

	public static AudioClip LoadClip(string name, string folder = null, bool isMusic = false, bool warn = true)
	{
		if (folder != null)
		{
			name = folder + '/' + name;
		}
		// clipName keeps folder and name without the music or Sounds prefix, and becomes the
		// loaded clip's name.
		string clipName = name;
		if (isMusic)
		{
			name = SoundManager.MusicPath + name;
		}
		else
		{
			name = "Sounds/" + name;
		}
		// Search order: each mod from the first in ModList, then the persistent path, then
		// Resources.
		WorkshopItem2 mod = ModFile.ModList != null ? ModFile.ModList.First as WorkshopItem2 : null;
		while (true)
		{
			string basePath = mod != null ? mod.RootPath : ModFile.GetPersistentPath();
			// Only the URL escapes #, as %23, because a raw # would start a URL fragment; the
			// existence check uses the plain path.
			string urlPath = basePath + name.Replace("#", "%23");
			basePath += name;
			for (int index = 0; index < AudioExtensions.Length; index++)
			{
				string filePath = basePath + AudioExtensions[index];
				if (ModFile.FileExists(filePath, false))
				{
					SoundManager.PendingLoad = new WWW("file:///" + urlPath + SoundManager.AudioExtensions[index]);
					// The second argument streams music tracks, and Channel.Play does not wait on
					// streamed clips.
					AudioClip clip = SoundManager.PendingLoad.GetAudioClip(true, isMusic);
					if (clip.loadState != AudioDataLoadState.Failed)
					{
						// The clip is named as it was asked for (folder and name, no extension),
						// which Save stores and Load asks for again.
						clip.name = clipName;
						return clip;
					}
					// A failed load falls through to the next extension, then to the next
					// location.
					Debug.LogWarningFormat("Could find {0} but couldn't load it!", filePath);
				}
			}
			// When Next yields no further mod, mod becomes null, the next pass searches the
			// persistent path, and then the loop ends.
			if (mod != null)
			{
				mod = mod.Next as WorkshopItem2;
				continue;
			}
			break;
		}
		// Resources is searched by the prefixed path, without an extension.
		AudioClip resource = Resources.Load(name) as AudioClip;
		if (resource == null && warn)
		{
			Debug.LogWarningFormat("Warning: can't find AudioClip {0}\n", name);
		}
		return resource;
	}

	public static void Pause(bool pause)
	{
		int count = SoundManager.PlayChannelCount;
		if (SoundManager.ExtraChannels != null)
		{
			count += SoundManager.ExtraChannels.Length;
		}
		for (int index = 0; index < count; index++)
		{
			// Indices past PlayChannelCount continue into ExtraChannels, so the music and fading
			// channels are never reached.
			SoundManager.Channel channel = index < SoundManager.PlayChannelCount ? SoundManager.Channels[index] : SoundManager.ExtraChannels[index - SoundManager.PlayChannelCount];
			if (channel.Source.clip == null || !channel.Pausable)
			{
				continue;
			}
			if (pause)
			{
				// A pausable channel whose clip is not playing, such as one still loading or
				// already finished, loses its clip instead.
				if (!channel.Source.isPlaying)
				{
					channel.Source.clip = null;
				}
				else
				{
					channel.Source.Pause();
					channel.IsPaused = true;
				}
			}
			else
			{
				// Every pausable channel with a clip is unpaused, including ones that were never
				// paused.
				channel.Source.UnPause();
				channel.IsPaused = false;
			}
		}
	}

	public class Channel
	{
		public GameObject Root;

		public string Category;

		public string Key;

		public string Variant;

		public SoundAnchor Anchor;

		public bool Pausable;

		public bool IsPaused;

		public bool IsExclusive;

		public AudioSource Source;

		public WWW Loader;

		public bool IsActive()
		{
			// Besides playing or paused, a clip still loading or a pending file request keeps the
			// channel busy, so Play(clip) will not take it.
			return this.IsPaused || this.Source.isPlaying || this.Source.clip != null && this.Source.clip.loadState == AudioDataLoadState.Loading || this.Loader != null;
		}

		public void Stop()
		{
			this.Source.Stop();
			this.IsPaused = false;
		}

		public void Play(bool pausable = true)
		{
			if (this.Source.clip == null)
			{
				return;
			}
			// Non-streamed clips that are loading, unloaded or still tied to a request are played
			// later by WaitAndPlay; streamed clips start at once.
			if (this.Source.clip.loadType != AudioClipLoadType.Streaming && (this.Loader != null || this.Source.clip.loadState == AudioDataLoadState.Loading || this.Source.clip.loadState == AudioDataLoadState.Unloaded))
			{
				GameUtils.StartRoutine(this.WaitAndPlay(pausable));
				return;
			}
			this.Source.Play();
			this.IsPaused = false;
		}

		public System.Collections.IEnumerator WaitAndPlay(bool pausable)
		{
			do
			{
				// Waits at least one frame, then until the request is done and the clip has loaded
				// or failed.
				yield return null;
			}
			while (this.Loader != null && !this.Loader.isDone || this.Source.clip.loadState != AudioDataLoadState.Loaded && this.Source.clip.loadState != AudioDataLoadState.Failed);
			if (this.Loader != null)
			{
				// Clearing Loader frees the channel for IsActive and lets the next Play start the
				// source directly.
				this.Loader = null;
			}
			this.Play(pausable);
		}
	}

	public class SoundGroup
	{
		public SoundManager.SoundGroup.SoundEntry[] Entries;

		/// <summary>
		/// Sum of entry weights, the range PickClip rolls over; it stays 0 for a group built from
		/// one clip.
		/// </summary>
		private readonly int TotalWeight = 0;

		private readonly string Folder;

		/// <summary>
		/// Weights are kept in thousandths: a listed weight of 2 becomes 2000, and any result below
		/// 1 becomes 1.
		/// </summary>
		private const int DefaultWeight = 1000;

		public SoundGroup(string definition, string folder)
		{
			// For A 0.5 2, B, entry A gets volume 0.5 and weight 2000 and entry B gets volume 1
			// and weight 1000, totalling 3000. A dot in the volume place keeps volume 1 so a
			// weight can still follow.
			string[] parts = GameUtils.SplitTokens(definition, ',');
			this.Entries = new SoundManager.SoundGroup.SoundEntry[parts.Length];
			this.Folder = folder;
			for (int index = 0; index < parts.Length; index++)
			{
				string[] tokens = GameUtils.SplitTokens(parts[index], ' ');
				this.Entries[index] = new SoundManager.SoundGroup.SoundEntry() { ClipPath = tokens[0], Weight = SoundManager.SoundGroup.DefaultWeight, Volume = 1f };
				if (tokens.Length > 1)
				{
					if (tokens[1] != "." && !MathHelper.TryParseFloat(tokens[1], out this.Entries[index].Volume))
					{
						Debug.LogWarningFormat("'{0}' isn't a number in '{1}'", tokens[1], definition);
					}
					if (tokens.Length > 2)
					{
						float weight;
						if (MathHelper.TryParseFloat(tokens[2], out weight))
						{
							this.Entries[index].Weight = (int)Mathf.Max(1f, weight * 1000f);
						}
						else
						{
							Debug.LogWarningFormat("'{0}' isn't a number in '{1}'", tokens[2], definition);
						}
					}
				}
				this.TotalWeight += this.Entries[index].Weight;
			}
		}

		public SoundGroup(AudioClip clip)
		{
			this.Entries = new SoundManager.SoundGroup.SoundEntry[1];
			// Weight stays 0, which is harmless because PickClip never rolls for a single entry.
			this.Entries[0] = new SoundManager.SoundGroup.SoundEntry() { Clip = clip, Volume = 1f };
		}

		/// <summary>
		/// Weighted pick with weights 1000 and 3000: a roll of 0 to 999 picks entry 0 and a roll
		/// of 1000 to 3999 picks entry 1. This assumes RandomInt returns less than TotalWeight.
		/// </summary>
		public AudioClip PickClip(ref float volume, out int index)
		{
			if (this.Entries.Length == 1)
			{
				index = 0;
				return this.Entries[0].ResolveClip(ref volume, this.Folder);
			}
			int entry;
			float roll = GameUtils.RandomInt(this.TotalWeight);
			entry = 0;
			// Each passed weight is subtracted until the remainder falls inside the current entry.
			for (; roll >= this.Entries[entry].Weight; roll -= this.Entries[entry].Weight, entry++)
			{
			}
			index = entry;
			return this.Entries[entry].ResolveClip(ref volume, this.Folder);
		}

		public AudioClip ClipAt(int index, ref float volume)
		{
			// An index past the end picks the last entry.
			return this.Entries[Mathf.Min(index, this.Entries.Length - 1)].ResolveClip(ref volume, this.Folder);
		}

		public class SoundEntry
		{
			public string ClipPath;

			public int Weight;

			public float Volume;

			public AudioClip Clip = null;

			public AudioClip ResolveClip(ref float volume, string folder)
			{
				if (this.Clip == null)
				{
					// Loaded on first use and kept; a failed load stays null and is tried again on
					// the next pick.
					this.Clip = SoundManager.LoadClip(this.ClipPath, folder, false, true);
				}
				// The entry's volume scales the caller's volume: 0.8 requested on an entry of 0.5
				// plays at 0.4.
				volume = volume * this.Volume;
				return this.Clip;
			}
		}
	}
}
