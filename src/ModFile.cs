/*
 * Locates, opens, reads and writes game files. The lookup order is the persistent data folder
 * first, then the path as given, then each enabled mod folder in ModList order, and finally an
 * asset bundle or Unity Resources. LoadModConfig must run first: it reads the mods ini and builds
 * ModFolders and ModList, and later lookups walk ModList so that earlier mods win. An instance
 * wraps one Stream with an optional BinaryReader or BinaryWriter, or only a reader over in-memory
 * asset contents, and its typed read and write helpers must be used in matching order. Static
 * Last* fields record the outcome of the most recent open or texture lookup, and FindFiles keeps a
 * set of names across the calls of a MultiFind sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

public partial class ModFile
{
	/// <summary>
	/// Underlying file or memory stream. It is null for instances backed by a TextAsset, so
	/// stream-based members fall back to Reader or contentLength.
	/// </summary>
	public Stream Stream;

	/// <summary>
	/// Set when the file was opened with read access, or over the bytes of a TextAsset; the typed
	/// Read* methods go through it.
	/// </summary>
	public BinaryReader Reader;

	/// <summary>
	/// Set only for write or read-write access; Close flushes it before any stream is closed.
	/// </summary>
	private BinaryWriter binaryWriter;

	/// <summary>
	/// Length reported by GetLength when Stream is null: the byte count of an asset's bytes, or the
	/// character count of its text.
	/// </summary>
	private long contentLength;

	/// <summary>
	/// LastWriteTime of the file, captured when it was opened and returned by GetOpenedWriteTime;
	/// it stays at the default for created or asset-backed instances.
	/// </summary>
	private DateTime openedWriteTime;

	/// <summary>
	/// Enabled mods in search order. Every lookup that falls back to mods walks this list from
	/// First and stops at the first hit, so earlier entries override later ones. It is null until
	/// LoadModConfig builds it.
	/// </summary>
	public static NodeList ModList;

	/// <summary>
	/// Every candidate mod folder: local folders first, then Ready workshop items. AddModPath flags
	/// the enabled ones and packs them at the front.
	/// </summary>
	public static WorkshopItem2[] ModFolders;

	/// <summary>
	/// Workshop items that were requested but were not ready when LoadModConfig ran; the list is
	/// created on first use.
	/// </summary>
	public static List<WorkshopItem> PendingWorkshopMods;

	/// <summary>
	/// Settings read by LoadModConfig from Mods.ini, or from the file named after -ModsIni.
	/// </summary>
	public static n.IniFile ModConfig;

	/// <summary>
	/// Bundle searched by LoadTexture and LoadTextAsset while UseBundles is set, and only when
	/// BundleLoadFlag is false.
	/// </summary>
	public static AssetBundle ModBundle;

	/// <summary>
	/// Switches the texture and text fallbacks from Resources to ModBundle; SetAssetBundle sets it
	/// and ClearAssetBundle clears it.
	/// </summary>
	public static bool UseBundles;

	public static bool BundleLoadFlag;

	/// <summary>
	/// When false, ReadTextFile unloads a TextAsset right after taking its text.
	/// </summary>
	public static bool KeepAssetsLoaded;

	/// <summary>
	/// The order also sets search priority: LoadTextureFile tries .jpg, then .png, then .tga, and
	/// takes the first one that opens.
	/// </summary>
	public static readonly string[] TextureExtensions;

	/// <summary>
	/// Scratch list for LoadAllTextures holding mod textures with no Resources counterpart; it is
	/// emptied before that call returns.
	/// </summary>
	private static NodeList moddedTextures;

	/// <summary>
	/// Name prefix put on a Resources texture once a mod file has replaced it in LoadAllTextures,
	/// so later mods skip it; it is stripped before the array is returned.
	/// </summary>
	private const string ModdedPrefix = "#Modded#";

	/// <summary>
	/// Set by LoadTexture. It is false when the texture came from a file on disk, or when a missing
	/// normal map was replaced by white. It is true when the texture came from the bundle or
	/// Resources, or was not found at all.
	/// </summary>
	public static bool LastTextureFound;

	/// <summary>
	/// Cleared at the start of OpenFileInternal and set once a file is found on disk.
	/// </summary>
	public static bool LastOpenSucceeded;

	/// <summary>
	/// FileInfo of the disk path last probed by OpenFileInternal, or null if none existed.
	/// </summary>
	public static FileInfo LastFileInfo;

	/// <summary>
	/// Full disk path last opened, or the asset path last tried in bundle mode; it is null after a
	/// Resources text lookup.
	/// </summary>
	public static string LastOpenedPath;

	/// <summary>
	/// Write time of the last disk file opened, or DateTime.Now if the file existed but couldn't be
	/// opened.
	/// </summary>
	public static DateTime LastOpenedTime;

	/// <summary>
	/// Shared empty result that GetFilesInDirectory returns on failure; one instance serves every
	/// caller.
	/// </summary>
	private static readonly string[] emptyFileList;

	/// <summary>
	/// Lowercase names already returned during the current MultiFind sequence; duplicates of these
	/// are dropped from later results.
	/// </summary>
	private static HashSet<string> foundFiles;

	/// <summary>
	/// Seven-byte buffer for HasTrialHeader, allocated once per instance.
	/// </summary>
	private byte[] headerBuffer;

	private const int MinHeaderLength = 4;

	/// <summary>
	/// Outcome of HasTrialHeader as last checked by ReadSecureText; it is false when the file
	/// couldn't be opened.
	/// </summary>
	public static bool TrialHeaderFound;

	/// <summary>
	/// Cache entry for LoadAllTextures, linked through Next. ArrayUtil holds the texture name
	/// without extension, which is used to keep only the first mod's copy of a texture.
	/// </summary>
	public class CachedTexture : CombineSource
	{
		public string ArrayUtil;

		public Texture2D Texture;
	}

	public ModFile()
	{
		Stream = null;
		contentLength = 0L;
	}

	/// <summary>
	/// Mode of the last FindFiles call. It returns to Files once a sequence ends, and the assert at
	/// the start of each call checks it.
	/// </summary>
	public static FindMode MultiFindState;

	/// <summary>
	/// Where a FindFiles call stands in a MultiFind sequence: a single call, the first call of a sequence, a call
	/// in the middle, the call that ends it.
	/// </summary>
	public enum FindMode
	{
		Files = 0,
		iko = 1,
		ikp = 2,
		byv = 3,
	}

	/// <summary>
	/// Starts with no mods, no cached textures and no open MultiFind sequence.
	/// </summary>
	static ModFile()
	{
		ModList = null;
		ModFolders = null;
		TextureExtensions = new string[3] { ".jpg", ".png", ".tga" };
		moddedTextures = new NodeList();
		emptyFileList = new string[0];
		MultiFindState = FindMode.Files;
	}

	/// <summary>
	/// Builds a date from GameUtils.VersionYear, VersionMonth and VersionRevision as year, month
	/// and day; the DateTime constructor throws if they don't form a valid date.
	/// </summary>
	public static DateTime GetBaseDate()
	{
		return new DateTime(GameUtils.VersionYear, GameUtils.VersionMonth, GameUtils.VersionRevision);
	}

	/// <summary>
	/// True unless the path starts with "./", "/" or "~", or its second character is ':' as in a
	/// drive letter. Example: "Mods/a" is relative, while "./a", "/a" and "C:/a" are not.
	/// </summary>
	public static bool IsRelativePath(string path)
	{
		char first = GameUtils.CharAtOrZero(path, 0);
		return (first != '.' || GameUtils.CharAtOrZero(path, 1) != '/') && first != '/' && first != '~' && GameUtils.CharAtOrZero(path, 1) != ':';
	}

	/// <summary>
	/// Reads the mods ini, builds ModFolders and ModList, then loads every listed mod's bundles in
	/// list order. It returns the ini's Profile value, or null when no ini was read. A "-ModsIni"
	/// argument names the ini; the value "#None#" skips the config entirely and leaves ModList and
	/// ModFolders as they were.
	/// </summary>
	public static string LoadModConfig(string steamPrefix = "Steam->")
	{
		string[] commandLineArgs = Environment.GetCommandLineArgs();
		string iniPath = null;
		string result = null;
		int workshopCount = CSteam.RefreshWorkshopItems();
		if (commandLineArgs != null)
		{
			// The loop stops one short of the end so the value after "-ModsIni" always exists; a
			// trailing flag with no value is ignored.
			for (int i = 0; i < commandLineArgs.Length - 1; i++)
			{
				if (string.Compare(commandLineArgs[i], "-ModsIni", ignoreCase: true) == 0)
				{
					iniPath = commandLineArgs[i + 1];
					break;
				}
			}
		}
		if (iniPath == null || string.Compare(iniPath, "#None#", ignoreCase: true) != 0)
		{
			if (iniPath == null)
			{
				// This is the default ini. When none exists, one is written with BasePath Mods and
				// Load <All>, so a first run loads every local mod.
				ModConfig = new n.IniFile("Mods.ini", false, false);
				if (!FileExists("Mods.ini"))
				{
					ModConfig.SetString("Mod", "BasePath", "Mods");
					ModConfig.SetString("Mod", "Load", "<All>");
					ModConfig.Save(null);
				}
			}
			else
			{
				ModConfig = new n.IniFile(iniPath, true, false);
			}
			string basePath = ModConfig.GetString2("Mod", "BasePath", "Mods");
			string loadList = ModConfig.GetString2("Mod", "Load", "<All>");
			result = (ModConfig.GetString2("Mod", "Profile", null));
			// The base path is made absolute under persistent data and then created, so
			// GetDirectories has a folder to list even on a first run.
			basePath = ResolvePath(basePath);
			CreateDirectory(basePath);
			basePath += "/";
			string[] folders = GetDirectories(basePath, "*.*", false);
			if ((folders != null && folders.Length > 0) || workshopCount > 0)
			{
				// Local folders fill the first slots, and workshop items of kind Ready follow in the
				// order they appear.
				int folderCount = ((folders != null) ? folders.Length : 0);
				ModFolders = new WorkshopItem2[workshopCount + folderCount];
				if (folders != null)
				{
					for (int j = 0; j < folders.Length; j++)
					{
						ModFolders[j] = new WorkshopItem2(folders[j] + "/", false);
					}
				}
				if (CSteam.m_WorkshopItem != null)
				{
					int slot = folderCount;
					for (int k = 0; k < CSteam.m_WorkshopItem.Length; k++)
					{
						WorkshopItem item = CSteam.m_WorkshopItem[k];
						if (item.Kind == WorkshopItem.WorkshopItemKind.Ready)
						{
							ModFolders[slot] = new WorkshopItem2(item.Preview + "/", false);
							// Parent links the folder back to its workshop item.
							ModFolders[slot++].Parent = item;
						}
					}
				}
			}
			// Load list tokens: "<None>" adds nothing, "<All>" adds every local folder and every
			// installed workshop item, a steamPrefix token names one workshop item, and anything
			// else is a folder under basePath. Named entries move to the end of ModList, so list
			// order decides lookup priority. Example: "<All>,B" adds all mods, then moves B last.
			if (loadList != null)
			{
				ModList = new NodeList();
				string[] entries = GameUtils.SplitTokens(loadList, ',');
				foreach (string entry in entries)
				{
					if (string.Compare(entry, "<None>", ignoreCase: true) == 0)
					{
						continue;
					}
					if (string.Compare(entry, "<All>", ignoreCase: true) == 0)
					{
						if (folders != null)
						{
							for (int m = 0; m < folders.Length; m++)
							{
								// These are full folder paths from GetDirectories, so no basePath
								// is added; entries already in the list keep their place.
								AddModPath(folders[m], null, false);
							}
						}
						if (CSteam.m_WorkshopItem != null)
						{
							for (int itemIndex = 0; itemIndex < CSteam.m_WorkshopItem.Length; itemIndex++)
							{
								// Items that are installed but not Ready go to PendingWorkshopMods
								// inside AddWorkshopMod.
								if (CSteam.m_WorkshopItem[itemIndex].Kind != WorkshopItem.WorkshopItemKind.NotInstalled)
								{
									AddWorkshopMod(CSteam.m_WorkshopItem[itemIndex]);
								}
							}
						}
					}
					else if (GameUtils.StartsWithAt(entry, steamPrefix, 0))
					{
						WorkshopItem workshopItem = CSteam.FindWorkshopItem(entry.Substring(steamPrefix.Length));
						if (workshopItem != null)
						{
							if (workshopItem.Kind != WorkshopItem.WorkshopItemKind.NotInstalled)
							{
								AddWorkshopMod(workshopItem, true);
							}
							else
							{
								Debug.LogWarning("CSteam.Item " + workshopItem.ItemId + " isn't a Mod");
							}
						}
					}
					else
					{
						AddModPath(entry, basePath, true);
					}
				}
			}
		}
		// This runs after the list is final, so bundles load in final ModList order.
		if (ModList != null)
		{
			WorkshopItem2 mod = ModList.First as WorkshopItem2;
			while (mod != null)
			{
				mod.LoadAllBundles();
				mod = mod.Next as WorkshopItem2;
			}
		}
		return result;
	}

	/// <summary>
	/// Items not yet ready are parked in PendingWorkshopMods. Ready ones join ModList through
	/// AddModPath under their Preview path, with Parent linking back to the item.
	/// </summary>
	private static void AddWorkshopMod(WorkshopItem item, bool moveToEnd = false)
	{
		if (!item.IsReady())
		{
			if (PendingWorkshopMods == null)
			{
				PendingWorkshopMods = new List<WorkshopItem>();
			}
			PendingWorkshopMods.Add(item);
		}
		else
		{
			WorkshopItem2 mod = AddModPath(item.Preview, null, moveToEnd);
			mod.Parent = item;
		}
	}

	/// <summary>
	/// Returns the ModList entry for name + "/" (under basePath if given), matched
	/// case-insensitively. A new entry is created, described and appended; an existing one moves to
	/// the end only when moveToEnd is set. It also flags the matching ModFolders slot for bundle
	/// loading.
	/// </summary>
	private static WorkshopItem2 AddModPath(string name, string basePath = null, bool moveToEnd = false)
	{
		string path = name + "/";
		if (basePath != null)
		{
			path = basePath + path;
		}
		WorkshopItem2 mod = ModList.First as WorkshopItem2;
		while (mod != null && string.Compare(mod.RootPath, path, ignoreCase: true) != 0)
		{
			mod = (mod.Next as WorkshopItem2);
		}
		if (mod == null)
		{
			mod = new WorkshopItem2(path, true);
			mod.LoadDescription(false);
			ModList.Add(mod);
			Debug.LogFormat("Mod Path added : {0}", new object[1] { path });
		}
		else if (moveToEnd && mod.Next != null)
		{
			// Removing and re-adding the entry puts it last, which gives it the lowest lookup
			// priority.
			ModList.Remove(mod);
			ModList.Add(mod);
		}
		// Keeps flagged folders packed at the front in the order they were enabled. The scan walks
		// back past unflagged slots to the last flagged one, or to the start, and swaps this
		// folder into the slot right after it. Example: flags [T, F, F] with a match at 3 stop at
		// j = 0, so slots 1 and 3 are swapped.
		for (int i = 0; ModFolders != null && i < ModFolders.Length; i++)
		{
			if (ModFolders[i].RootPath == mod.RootPath)
			{
				ModFolders[i].LoadBundles = true;
				for (int j = i - 1; j >= -1; j--)
				{
					if (j >= 0 && !ModFolders[j].LoadBundles)
					{
						continue;
					}
					// j == i - 1 means the folder already sits right after a flagged slot or at
					// index 0, so nothing moves.
					if (j != i - 1)
					{
						GameUtils.Swap(ref ModFolders[j + 1], ref ModFolders[i]);
					}
					break;
				}
				break;
			}
		}
		return mod;
	}

	/// <summary>
	/// Creates an empty RGBA32 texture with bilinear filtering; LoadImage later gives it its real
	/// size.
	/// </summary>
	public static Texture2D CreateTexture(bool mipChain = false, bool linear = false)
	{
		Texture2D texture = new Texture2D(0, 0, TextureFormat.RGBA32, mipChain, linear);
		texture.filterMode = FilterMode.Bilinear;
		return texture;
	}

	/// <summary>
	/// Returns every Texture2D that Resources holds under path, with same-named mod files replacing
	/// them and mod-only textures appended. Mods are visited in ModList order, and the first mod to
	/// provide a name wins.
	/// </summary>
	public static Texture2D[] LoadAllTextures(string path)
	{
		// Kept as Object[] so replacement textures can be stored in place before the final typed
		// copy.
		UnityEngine.Object[] original = Resources.LoadAll(path, typeof(Texture2D));
		if (IsRelativePath(path) && ModList != null)
		{
			WorkshopItem2 mod = ModList.First as WorkshopItem2;
			while (mod != null)
			{
				string folder = mod.RootPath + path;
				string[] extensions = TextureExtensions;
				foreach (string extension in extensions)
				{
					// resolve is false, so mod roots are used as given rather than under
					// persistent data. Names are compared without extension: "mods/a/tex/wood.png"
					// gives "wood".
					string[] files = GetFilesInDirectory(folder, "*" + extension, false, false, false, false);
					if (files == null)
					{
						continue;
					}
					foreach (string file in files)
					{
						string textureName = EnsureExtension(GetFileName(file), string.Empty);
						string moddedName = "#Modded#" + textureName;
						int i;
						for (i = 0; i < original.Length; i++)
						{
							if (string.Compare(original[i].name, textureName, ignoreCase: true) == 0)
							{
								Texture2D texture2D = CreateTexture();
								ModFile modFile = OpenFile(file, FileAccess.Read, false);
								texture2D.LoadImage(modFile.ReadAllBytes());
								// The prefix lets later mods see this slot as already replaced,
								// through the moddedName check below, and stop without reloading
								// it.
								texture2D.name = "#Modded#" + original[i].name;
								original[i] = texture2D;
								modFile.Close();
								break;
							}
							if (string.Compare(original[i].name, moddedName, ignoreCase: true) == 0)
							{
								break;
							}
						}
						// i reaches Length only when no Resources texture has this name, whether
						// replaced or not.
						if (i >= original.Length)
						{
							CachedTexture cached = moddedTextures.First as CachedTexture;
							// A name that is already cached came from an earlier mod, which keeps
							// priority.
							while (cached != null && cached.ArrayUtil != textureName)
							{
								cached = (cached.Next as CachedTexture);
							}
							if (cached == null)
							{
								ModFile textureFile = OpenFile(file, FileAccess.Read, false);
								cached = new CachedTexture();
								cached.ArrayUtil = textureName;
								cached.Texture = CreateTexture();
								cached.Texture.LoadImage(textureFile.ReadAllBytes());
								cached.Texture.name = textureName;
								moddedTextures.Add(cached);
								textureFile.Close();
							}
						}
					}
				}
				mod = (mod.Next as WorkshopItem2);
			}
		}
		// The result holds all Resources textures (with the prefix stripped) followed by the
		// mod-only textures in cache order.
		Texture2D[] textures = new Texture2D[original.Length + moddedTextures.Count];
		for (int j = 0; j < original.Length; j++)
		{
			if (GameUtils.StartsWithAt(original[j].name, "#Modded#", 0))
			{
				original[j].name = original[j].name.Substring("#Modded#".Length);
			}
			textures[j] = (original[j] as Texture2D);
			// A Resources object that isn't a Texture2D leaves a null slot, which is logged.
			if (textures[j] == null)
			{
				Debug.LogError("Problem with " + original[j].name);
			}
		}
		if (moddedTextures.Count > 0)
		{
			int index = original.Length;
			CachedTexture entry = moddedTextures.First as CachedTexture;
			while (entry != null)
			{
				textures[index++] = entry.Texture;
				entry = (entry.Next as CachedTexture);
			}
			// Because the cache is cleared here, each call rebuilds the mod-only textures from
			// disk.
			moddedTextures.Clear();
		}
		return textures;
	}

	/// <summary>
	/// Tries path plus each of TextureExtensions through OpenFile without searching mods, and
	/// returns the first image that opens, named path and with aniso level 6. A zero-length file
	/// ends the search with null rather than trying the next extension.
	/// </summary>
	public static Texture2D LoadTextureFile(string path, bool mipChain, bool notReadable = true, bool linear = false)
	{
		int num = TextureExtensions.Length;
		for (int i = 0; i < num; i++)
		{
			string extension = TextureExtensions[i];
			ModFile file = OpenFile(path + extension, FileAccess.Read, false);
			if (file == null)
			{
				continue;
			}
			if (file.GetLength() == 0L)
			{
				file.Close();
				return null;
			}
			Texture2D texture2D = CreateTexture(mipChain, linear);
			if (extension == ".tga")
			{
				try
				{
					// A TGA that can't be read lets the search go on to the next place.
					if (!GameUtils.LoadTga(texture2D, file, path, notReadable))
					{
						file.Close();
						continue;
					}
				}
				catch (Exception ex)
				{
					// A thrown exception is only logged; the texture is still named and returned.
					Debug.LogWarningFormat("Warning: couldn't load image '{0}.tga' ({1})", new object[2] { path, ex });
				}
			}
			else
			{
				// ReadAllBytes reads GetLength bytes from the current position, which is the whole
				// file right after opening.
				texture2D.LoadImage(file.ReadAllBytes(), notReadable);
			}
			texture2D.name = path;
			file.Close();
			texture2D.anisoLevel = 6;
			return texture2D;
		}
		return null;
	}

	/// <summary>
	/// Writes content through a text file that CreateTextFile places in the persistent folder for
	/// relative paths; it returns false only if creation failed.
	/// </summary>
	public static bool WriteTextFile(string path, string content)
	{
		ModFile file = CreateTextFile(path);
		if (file == null)
		{
			Debug.LogWarningFormat("Warning: couldn't create file '{0}'\n", new object[1] { path });
			return false;
		}
		file.WriteString(content);
		Close(ref file);
		return true;
	}

	/// <summary>
	/// Returns the file's text from disk, else from the bundle or Resources, else null, or an empty
	/// string when activateLogging is set.
	/// </summary>
	public static string ReadTextFile(string path, bool activateLogging = false)
	{
		// Raising m_OnAnotherThread during the open makes OpenFileInternal skip its TextAsset
		// fallback. The fallback below runs only when the caller's own flag was false, and the
		// flag is restored right after the open.
		bool onAnotherThread = CGameSys.m_OnAnotherThread;
		CGameSys.m_OnAnotherThread = true;
		TextFileAccessor textFile = OpenTextFile(path);
		CGameSys.m_OnAnotherThread = onAnotherThread;
		if (textFile != null)
		{
			string result = textFile.ReadToEnd();
			textFile.Close();
			return result;
		}
		if (!onAnotherThread)
		{
			TextAsset textAsset = LoadTextAsset(path, true);
			if (textAsset != null)
			{
				string text = textAsset.text;
				if (!KeepAssetsLoaded)
				{
					Resources.UnloadAsset(textAsset);
				}
				return text;
			}
		}
		return activateLogging ? string.Empty : null;
	}

	/// <summary>
	/// Same as LoadTexture; isDefault receives LastTextureFound, so true means the texture didn't
	/// come from a disk file.
	/// </summary>
	public static Texture2D LoadTextureOut(string path, out bool isDefault, bool isNormalMap = false, bool mipChain = false, bool notReadable = true, bool linear = false)
	{
		Texture2D result = LoadTexture(path, isNormalMap, mipChain, notReadable, linear);
		isDefault = LastTextureFound;
		return result;
	}

	/// <summary>
	/// Search order: the path as given (persistent folder first for relative paths), then each mod
	/// root in ModList order for relative paths, then the bundle when UseBundles is set, else
	/// Resources. A missing normal map yields Texture2D.whiteTexture with a warning; any other miss
	/// returns null.
	/// </summary>
	public static Texture2D LoadTexture(string path, bool isNormalMap = false, bool mipChain = false, bool notReadable = true, bool linear = false)
	{
		Texture2D texture2D = LoadTextureFile(path, mipChain, notReadable, linear);
		if (texture2D != null)
		{
			LastTextureFound = false;
			return texture2D;
		}
		if (ModList != null && IsRelativePath(path))
		{
			WorkshopItem2 mod = ModList.First as WorkshopItem2;
			while (mod != null)
			{
				texture2D = LoadTextureFile(mod.RootPath + path, mipChain, notReadable, linear);
				if (texture2D != null)
				{
					LastTextureFound = false;
					return texture2D;
				}
				mod = (mod.Next as WorkshopItem2);
			}
		}
		if (UseBundles)
		{
			int num = TextureExtensions.Length;
			string assetPath = ToAssetPath(path);
			// In bundle mode nothing is loaded while ModBundle is null or BundleLoadFlag is set.
			// Asset names are "Assets/" + path + extension, as in "Assets/ui/icon.png".
			if (ModBundle != null && !BundleLoadFlag)
			{
				for (int i = 0; i < num; i++)
				{
					texture2D = ModBundle.LoadAsset<Texture2D>(assetPath + TextureExtensions[i]);
					if (texture2D != null)
					{
						break;
					}
				}
			}
		}
		else
		{
			texture2D = (Resources.Load(path) as Texture2D);
		}
		if (isNormalMap && texture2D == null)
		{
			Debug.LogWarningFormat("Warning: Can't find texture '{0}'\n", new object[1] { path });
			LastTextureFound = false;
			return Texture2D.whiteTexture;
		}
		LastTextureFound = true;
		return texture2D;
	}

	/// <summary>
	/// Inserts "_Mod" before the extension: "cfg/units.txt" gives "cfg/units_Mod.txt", and "readme"
	/// gives "readme_Mod".
	/// </summary>
	public static string AddModSuffix(string path)
	{
		string extension = GetExtension(path);
		string text = ((extension.Length <= 0) ? path : path.Substring(0, path.Length - extension.Length));
		return text + "_Mod" + extension;
	}

	public static void SetModAssetBundle(WorkshopItem2.BundleFile bundleFile, bool loadFlag)
	{
		SetAssetBundle(bundleFile.Bundle, loadFlag);
	}

	/// <summary>
	/// Makes later texture and text lookups use this bundle; with loadFlag true they find nothing
	/// in it until it is reset.
	/// </summary>
	public static void SetAssetBundle(AssetBundle bundle, bool loadFlag)
	{
		UseBundles = true;
		ModBundle = bundle;
		BundleLoadFlag = loadFlag;
	}

	/// <summary>
	/// BundleLoadFlag is left as it is; it only matters again after the next SetAssetBundle.
	/// </summary>
	public static void ClearAssetBundle()
	{
		UseBundles = false;
		ModBundle = null;
	}

	/// <summary>
	/// The name is lowercased: GetBundlePath("UI") gives "AssetBundles/ui".
	/// </summary>
	public static string GetBundlePath(string name)
	{
		return "AssetBundles/" + name.ToLowerInvariant();
	}

	/// <summary>
	/// Looks for the bundle relative to the working directory, then one level up, without the
	/// persistent prefix. It returns null on a miss or a load failure, and logs a miss only when
	/// logErrors is true.
	/// </summary>
	public static AssetBundle LoadAssetBundle(string name, bool logErrors = true)
	{
		string path = GetBundlePath(name);
		bool found = FileExists(path, false);
		if (!found)
		{
			string parentPath = "../" + path;
			found = FileExists(parentPath, false);
			if (found)
			{
				path = parentPath;
			}
		}
		if (!found)
		{
			if (logErrors)
			{
				Debug.LogErrorFormat("Error: couldn't find the bundle '{0}' !\n", new object[1] { path });
			}
			return null;
		}
		AssetBundle assetBundle = AssetBundle.LoadFromFile(path);
		if (assetBundle == null)
		{
			Debug.LogErrorFormat("Error: could find the bundle '{0}' but couldn't load it ?!?\n", new object[1] { path });
		}
		return assetBundle;
	}

	~ModFile()
	{
		// The stream beneath may be finalized first, so a failed flush is let go.
		try
		{
			Close();
		}
		catch
		{
		}
	}

	/// <summary>
	/// The writer is flushed before anything is closed so buffered data reaches the stream. Fields
	/// are nulled so a second call, such as one from the finalizer, does nothing. Closing Reader
	/// also closes its base stream.
	/// </summary>
	public virtual void Close()
	{
		if (binaryWriter != null)
		{
			binaryWriter.Flush();
			binaryWriter.Close();
			binaryWriter = null;
		}
		if (Reader != null)
		{
			Reader.Close();
			Reader = null;
		}
		if (Stream != null)
		{
			Stream.Close();
			Stream = null;
		}
	}

	/// <summary>
	/// Unlike Close, this only logs a failure, and the file stays open.
	/// </summary>
	public virtual void FlushWriter()
	{
		try
		{
			if (binaryWriter != null)
			{
				binaryWriter.Flush();
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarningFormat("Warning: couldn't flush the file => {0}\n", new object[1] { ex });
		}
	}

	/// <summary>
	/// Opens for binary access; with searchMods false the lookup covers only the persistent and
	/// given paths. It returns null when nothing was found or opening failed.
	/// </summary>
	public static ModFile OpenFile(string path, FileAccess access = FileAccess.Read, bool searchMods = true)
	{
		return OpenFileInternal(path, false, access, searchMods);
	}

	/// <summary>
	/// Opens through the text path; it returns null if OpenFileInternal gave nothing.
	/// </summary>
	public static TextFileAccessor OpenTextFile(string path, FileAccess access = FileAccess.Read)
	{
		return OpenFileInternal(path, true, access) as TextFileAccessor;
	}

	public static string GetPersistentPath()
	{
		return Application.persistentDataPath + '/';
	}

	/// <summary>
	/// Appends a three-digit counter before the extension and returns the first name that doesn't
	/// exist yet. Example: "shots/cap.png" gives the persistent path + "shots/cap001.png", or
	/// cap002 if that one exists; past 999 the number takes four digits.
	/// </summary>
	public static string GetUniqueFileName(string path, int maxCount = 9999)
	{
		string extension = string.Empty;
		int dotIndex = path.LastIndexOf(".");
		if (dotIndex >= 0)
		{
			extension = path.Substring(dotIndex);
			path = path.Substring(0, dotIndex);
		}
		string basePath = ResolvePath(path);
		for (int i = 1; i <= maxCount; i++)
		{
			string candidate = basePath + i.ToString("D3") + extension;
			if (!FileExists(candidate, false))
			{
				return candidate;
			}
		}
		return basePath;
	}

	/// <summary>
	/// Returns the first existing path among the resolved persistent path, the given path, and then
	/// each mod root plus path in ModList order; it returns null if none exists. The mod lookup
	/// applies only to relative paths.
	/// </summary>
	public static string FindFilePath(string path)
	{
		bool isRelative = IsRelativePath(path);
		if (isRelative)
		{
			string resolved = ResolvePath(path);
			if (FileExists(resolved))
			{
				return resolved;
			}
		}
		if (FileExists(path))
		{
			return path;
		}
		if (isRelative && ModList != null)
		{
			WorkshopItem2 mod = ModList.First as WorkshopItem2;
			while (mod != null)
			{
				string modPath = mod.RootPath + path;
				if (FileExists(modPath))
				{
					return modPath;
				}
				mod = (mod.Next as WorkshopItem2);
			}
		}
		return null;
	}

	/// <summary>
	/// Checks existence first, so a missing file gives null instead of a FileInfo whose Exists is
	/// false; errors are logged and also give null.
	/// </summary>
	public static FileInfo GetFileInfo(string path)
	{
		if (!File.Exists(path))
		{
			return null;
		}
		try
		{
			return new FileInfo(path);
		}
		catch (Exception ex)
		{
			Debug.LogWarningFormat("Warning: Couldn't get FileInfo for {0} (=> {1})", new object[2] { path, ex });
			return null;
		}
	}

	/// <summary>
	/// Every open goes through here. Disk lookup order: the persistent-resolved path for relative
	/// paths, the given path, then each mod root when searchMods is set. A found file opens with
	/// the given access and share mode, wrapped as a TextFileAccessor with stream reader and writer
	/// when asText, else as a ModFile with a BinaryReader and BinaryWriter. When no file exists and
	/// the call is not on another thread, a TextAsset is read instead; drive-letter paths never
	/// take that route.
	/// </summary>
	public static ModFile OpenFileInternal(string path, bool asText, FileAccess access, bool searchMods = true, FileShare share = FileShare.Read)
	{
		LastOpenSucceeded = false;
		bool isRelative = IsRelativePath(path);
		// Only relative paths have a persistent form; absolute ones go straight to the given path.
		LastFileInfo = ((!isRelative) ? null : GetFileInfo(ResolvePath(path)));
		if (LastFileInfo == null || !LastFileInfo.Exists)
		{
			LastFileInfo = GetFileInfo(path);
			if ((LastFileInfo == null || !LastFileInfo.Exists) && isRelative && searchMods && ModList != null)
			{
				WorkshopItem2 mod = ModList.First as WorkshopItem2;
				while (mod != null)
				{
					LastFileInfo = GetFileInfo(mod.RootPath + path);
					if (LastFileInfo != null && LastFileInfo.Exists)
					{
						break;
					}
					mod = (mod.Next as WorkshopItem2);
				}
			}
		}
		if (LastFileInfo != null && LastFileInfo.Exists)
		{
			ModFile file = null;
			LastOpenedPath = LastFileInfo.FullName;
			try
			{
				FileStream fileStream = LastFileInfo.Open(FileMode.Open, access, share);
				if (asText)
				{
					TextFileAccessor textFile = new TextFileAccessor();
					// Read access creates a reader, write access a writer, and read-write both,
					// all over the same FileStream.
					if (access == FileAccess.ReadWrite || access == FileAccess.Read)
					{
						textFile.Reader2 = new StreamReader(fileStream);
					}
					if (access == FileAccess.ReadWrite || access == FileAccess.Write)
					{
						textFile.Writer = new StreamWriter(fileStream);
					}
					file = textFile;
				}
				else
				{
					file = new ModFile();
					if (access == FileAccess.ReadWrite || access == FileAccess.Read)
					{
						file.Reader = new BinaryReader(fileStream);
					}
					if (access == FileAccess.ReadWrite || access == FileAccess.Write)
					{
						file.binaryWriter = new BinaryWriter(fileStream);
					}
				}
				file.Stream = fileStream;
				LastOpenedTime = (file.openedWriteTime = LastFileInfo.LastWriteTime);
			}
			catch (IOException ex)
			{
				Debug.Log(ex);
				file = null;
			}
			catch (Exception ex2)
			{
				Debug.Log(ex2);
				file = null;
			}
			// An open failure returns null but keeps LastOpenedPath pointing at the file that
			// failed.
			if (file == null)
			{
				LastOpenedTime = DateTime.Now;
			}
			LastOpenSucceeded = true;
			return file;
		}
		if (!CGameSys.m_OnAnotherThread && GameUtils.CharAtOrZero(path, 1) != ':')
		{
			TextAsset textAsset = LoadTextAsset(path, asText);
			if (textAsset != null)
			{
				// Asset-backed instances have no Stream: reads go through a reader over the
				// asset's contents, and GetLength uses contentLength. The asset is unloaded right
				// after its text or bytes are taken.
				ModFile assetFile = ((!asText) ? new ModFile() : new TextFileAccessor());
				if (asText)
				{
					assetFile.contentLength = textAsset.text.Length;
					(assetFile as TextFileAccessor).Reader2 = new StringReader(textAsset.text);
				}
				else
				{
					assetFile.contentLength = textAsset.bytes.Length;
					assetFile.Reader = new BinaryReader(new MemoryStream(textAsset.bytes));
				}
				Resources.UnloadAsset(textAsset);
				return assetFile;
			}
		}
		return null;
	}

	/// <summary>
	/// Example: "ui/icon" gives "Assets/ui/icon".
	/// </summary>
	public static string ToAssetPath(string path)
	{
		return "Assets/" + path;
	}

	/// <summary>
	/// In bundle mode this loads "Assets/" + path with ".txt" ensured, only while ModBundle is set
	/// and BundleLoadFlag is false, and records that asset path in LastOpenedPath. Otherwise it
	/// strips a trailing ".txt", since Resources.Load names omit extensions. Example:
	/// "cfg/units.txt" becomes "Assets/cfg/units.txt" or "cfg/units".
	/// </summary>
	public static TextAsset LoadTextAsset(string path, bool asText)
	{
		if (UseBundles)
		{
			path = ToAssetPath(path);
			if (!GameUtils.EndsWithIgnoreCase(path, ".txt"))
			{
				path += ".txt";
			}
			TextAsset result = null;
			if (ModBundle != null && !BundleLoadFlag)
			{
				result = ModBundle.LoadAsset<TextAsset>(path);
			}
			LastOpenedPath = path;
			return result;
		}
		LastOpenedPath = null;
		if (path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
		{
			path = path.Substring(0, path.Length - 4);
		}
		return Resources.Load(path, typeof(TextAsset)) as TextAsset;
	}

	/// <summary>
	/// '/' is among the characters Path.GetInvalidFileNameChars returns, so path separators are
	/// removed too.
	/// </summary>
	public static string SanitizeFileName(string name)
	{
		return GameUtils.RemoveChars(name, Path.GetInvalidFileNameChars());
	}

	/// <summary>
	/// Lists files matching pattern with '/' separators; trimPrefix makes entries relative to path,
	/// and stripExtension drops their extensions. Any failure, such as a missing folder, returns
	/// the shared empty array rather than null.
	/// </summary>
	public static string[] GetFilesInDirectory(string path, string pattern = "*.*", bool resolve = true, bool recursive = false, bool trimPrefix = false, bool stripExtension = false)
	{
		try
		{
			path = ResolvePath(path, resolve);
			string[] files = Directory.GetFiles(path, pattern, (!recursive) ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
			for (int i = 0; i < files.Length; i++)
			{
				files[i] = files[i].Replace('\\', '/');
			}
			if (trimPrefix)
			{
				TrimDirectoryPrefix(files, path);
			}
			if (stripExtension)
			{
				for (int j = 0; j < files.Length; j++)
				{
					files[j] = EnsureExtension(files[j], string.Empty);
				}
			}
			return files;
		}
		catch (Exception)
		{
			return emptyFileList;
		}
	}

	/// <summary>
	/// Cuts the directory and one separator from each entry, in place. Example: directory "a/b"
	/// (length 3, no trailing slash, so 4 characters are cut) turns "a/b/c.png" into "c.png"; with
	/// "a/b/" the cut is also 4.
	/// </summary>
	internal static string[] TrimDirectoryPrefix(string[] files, string directory)
	{
		int prefixLength = directory.Length;
		if (GameUtils.CharAtOrZero(directory, directory.Length - 1) != '/')
		{
			prefixLength++;
		}
		for (int i = 0; i < files.Length; i++)
		{
			files[i] = files[i].Substring(prefixLength);
		}
		return files;
	}

	/// <summary>
	/// Lists matching entries from bundleFile and passes them to FindFiles as extraFiles, so bundle
	/// entries come first and hide same-named disk or mod files. Absolute paths turn mod search
	/// off.
	/// </summary>
	public static string[] FindFilesInBundle(WorkshopItem2.BundleFile bundleFile, string path, string pattern = "*.*", bool searchMods = true, bool recursive = false, FindMode mode = FindMode.Files, bool stripExtension = false)
	{
		if (GameUtils.CharAtOrZero(path, 0) == '/' || GameUtils.CharAtOrZero(path, 1) == ':')
		{
			searchMods = false;
		}
		string[] bundleFiles = bundleFile.FindFiles(path, pattern, recursive, searchMods, stripExtension, BundleLoadFlag);
		return FindFiles(path, pattern, searchMods, recursive, bundleFiles, mode, stripExtension);
	}

	/// <summary>
	/// Merges entries from extraFiles, the folder at path, and path under each mod root, in that
	/// priority: a name, compared in lowercase, is kept from the first source that has it. Per-mod
	/// results are parked in each mod's AuxiliaryPaths, AuxiliaryNames and EnabledFlags, where
	/// EnabledFlags marks entries to drop; all three are cleared before return. With directories
	/// set, folders are listed instead of files.
	/// </summary>
	public static string[] FindFiles(string path, string pattern = "*.*", bool searchMods = true, bool recursive = false, string[] extraFiles = null, FindMode mode = FindMode.Files, bool stripExtension = false, bool directories = false)
	{
		if (GameUtils.CharAtOrZero(path, 0) == '/' || GameUtils.CharAtOrZero(path, 1) == ':')
		{
			searchMods = false;
		}
		// FindMode sequencing: the previous call must have ended a sequence (MultiFindState 0), or the
		// sequence must still be open in mode iko or ikp. foundFiles carries names between calls
		// until a call with mode 0 or byv clears it.
		DebugAssert.Assert((int)mode <= 1 && (int)MultiFindState == 0 || MultiFindState == FindMode.iko || MultiFindState == FindMode.ikp, "Wrong MultiFind sequencing");
		MultiFindState = mode;
		bool foundInMods = false;
		bool lookInMods = searchMods;
		if (searchMods && ModList != null)
		{
			WorkshopItem2 mod = ModList.First as WorkshopItem2;
			while (mod != null)
			{
				// With mod search on, listings are made relative to their folder (trimPrefix
				// follows lookInMods), so names from different roots compare equal; searchMods
				// also serves as the resolve flag.
				mod.AuxiliaryPaths = ((!directories) ? GetFilesInDirectory(mod.RootPath + path, pattern, searchMods, recursive, lookInMods, stripExtension) : GetDirectories(mod.RootPath + path, pattern, searchMods, recursive, lookInMods));
				if (mod.AuxiliaryPaths != null && mod.AuxiliaryPaths.Length != 0)
				{
					mod.AuxiliaryNames = GameUtils.ToLowerCopy(mod.AuxiliaryPaths);
					mod.EnabledFlags = new bool[mod.AuxiliaryPaths.Length];
					foundInMods = true;
				}
				mod = (mod.Next as WorkshopItem2);
			}
		}
		string[] localFiles = ((!directories) ? GetFilesInDirectory(path, pattern, searchMods, recursive, lookInMods, stripExtension) : GetDirectories(path, pattern, searchMods, recursive, lookInMods));
		if (extraFiles == null && !foundInMods)
		{
			// A call that ends a sequence ends it here too.
			if ((int)mode == 0 || mode == FindMode.byv)
			{
				foundFiles?.Clear();
				MultiFindState = FindMode.Files;
			}
			return localFiles;
		}
		if (foundFiles == null)
		{
			foundFiles = new HashSet<string>();
		}
		string[] localNames = ((localFiles != null) ? GameUtils.ToLowerCopy(localFiles) : null);
		string[] originalExtra = extraFiles;
		bool[] localDuplicates = ((localFiles != null) ? new bool[localFiles.Length] : null);
		// Files and iko seed the set with extraFiles, lowercased and stripped when asked. Later
		// calls in a sequence leave extraFiles as given and don't add them to the set.
		if ((int)mode <= 1)
		{
			extraFiles = GameUtils.ToLowerCopy(extraFiles);
			if (extraFiles != null)
			{
				for (int i = 0; i < extraFiles.Length; i++)
				{
					if (stripExtension)
					{
						extraFiles[i] = EnsureExtension(extraFiles[i], string.Empty);
					}
					foundFiles.Add(extraFiles[i]);
				}
			}
		}
		int duplicateCount = 0;
		int totalCount = ((extraFiles != null) ? extraFiles.Length : 0);
		// With extraFiles present, local names are checked against the set; without them, all are
		// kept and added. totalCount counts every entry, so the result size is totalCount minus
		// the marked duplicates.
		if (localNames != null && localNames.Length != 0)
		{
			if (extraFiles != null)
			{
				duplicateCount += MarkDuplicates(localNames, foundFiles, localDuplicates);
			}
			else
			{
				for (int j = 0; j < localNames.Length; j++)
				{
					foundFiles.Add(localNames[j]);
				}
			}
			totalCount += localNames.Length;
		}
		if (searchMods && ModList != null)
		{
			for (WorkshopItem2 mod2 = ModList.First as WorkshopItem2; mod2 != null; mod2 = (mod2.Next as WorkshopItem2))
			{
				if (mod2.AuxiliaryNames != null)
				{
					duplicateCount += MarkDuplicates(mod2.AuxiliaryNames, foundFiles, mod2.EnabledFlags);
					totalCount += mod2.AuxiliaryNames.Length;
				}
			}
		}
		// Example: extras ["a"], local ["A", "b"] and one mod with ["b", "c"] mark local "A" and
		// mod "b". That leaves 5 − 2 = 3 slots, giving ["a", "b", "c"].
		string[] result = new string[totalCount - duplicateCount];
		// Extras are copied in their original case from originalExtra; the lowercase copy only fed
		// the set.
		int index = ((extraFiles != null) ? extraFiles.Length : 0);
		if (originalExtra != null)
		{
			ObjectPool.CopyInto<string>(result, originalExtra, 0);
		}
		if (localFiles != null && localFiles.Length != 0)
		{
			index = CopyUnmarked(result, index, localFiles, localDuplicates);
		}
		if (searchMods && ModList != null)
		{
			for (WorkshopItem2 mod3 = ModList.First as WorkshopItem2; mod3 != null; mod3 = (mod3.Next as WorkshopItem2))
			{
				if (mod3.AuxiliaryPaths != null)
				{
					index = CopyUnmarked(result, index, mod3.AuxiliaryPaths, mod3.EnabledFlags);
				}
			}
		}
		// Every slot must be filled exactly; a mismatch means the counts and the flags disagree.
		DebugAssert.Assert(index == result.Length, string.Empty);
		if (searchMods && ModList != null)
		{
			for (WorkshopItem2 mod4 = ModList.First as WorkshopItem2; mod4 != null; mod4 = (mod4.Next as WorkshopItem2))
			{
				mod4.AuxiliaryPaths = (mod4.AuxiliaryNames = null);
				mod4.EnabledFlags = null;
			}
		}
		// Files and byv end the sequence, so the next call starts with an empty set.
		if ((int)mode == 0 || mode == FindMode.byv)
		{
			foundFiles.Clear();
			MultiFindState = FindMode.Files;
		}
		return result;
	}

	/// <summary>
	/// Marks entries already in seen and adds the rest, so repeats within names are caught too, and
	/// returns the number marked. Example: names ["a", "b", "a"] with seen {"b"} give flags [false,
	/// true, true] and a return of 2.
	/// </summary>
	private static int MarkDuplicates(string[] names, HashSet<string> seen, bool[] duplicates)
	{
		int count = 0;
		for (int i = 0; i < names.Length; i++)
		{
			if (seen.Contains(names[i]))
			{
				duplicates[i] = true;
				count++;
			}
			else
			{
				seen.Add(names[i]);
			}
		}
		return count;
	}

	/// <summary>
	/// Copies unflagged entries in order starting at index, and returns the next free index.
	/// </summary>
	private static int CopyUnmarked(string[] target, int index, string[] source, bool[] skip)
	{
		for (int i = 0; i < source.Length; i++)
		{
			if (!skip[i])
			{
				target[index++] = source[i];
			}
		}
		return index;
	}

	/// <summary>
	/// Works like GetFilesInDirectory for folders, but failure returns null, so callers must check
	/// for null.
	/// </summary>
	public static string[] GetDirectories(string path, string pattern = "*.*", bool resolve = true, bool recursive = false, bool trimPrefix = false)
	{
		try
		{
			path = ResolvePath(path, resolve);
			SearchOption searchOption = ((!recursive) ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
			string[] directories = Directory.GetDirectories(path, pattern, searchOption);
			for (int i = 0; i < directories.Length; i++)
			{
				directories[i] = directories[i].Replace('\\', '/');
			}
			if (trimPrefix)
			{
				TrimDirectoryPrefix(directories, path);
			}
			return directories;
		}
		catch (Exception)
		{
			return null;
		}
	}

	public static DirectoryInfo CreateDirectory(string path)
	{
		return Directory.CreateDirectory(path);
	}

	/// <summary>
	/// The path is used as given, not resolved to persistent data as CreateTextFile does; an
	/// existing file is truncated.
	/// </summary>
	public static ModFile CreateBinaryFile(string path)
	{
		return CreateFileStream(path, false, FileAccess.Write);
	}

	public static TextFileAccessor CreateTextFile(string path, bool resolve = true)
	{
		path = ResolvePath(path, resolve);
		return CreateFileStream(path, true, FileAccess.Write) as TextFileAccessor;
	}

	/// <summary>
	/// A memorySize above zero gives a MemoryStream with that starting capacity and ignores path;
	/// otherwise a FileStream opens in Create mode, using bufferSize when it is zero or more. Text
	/// files get a UTF-8 StreamWriter and binary files a BinaryWriter. Errors are logged and give
	/// null.
	/// </summary>
	public static ModFile CreateFileStream(string path, bool asText, FileAccess access = FileAccess.Write, int memorySize = 0, int bufferSize = -1)
	{
		ModFile file = null;
		try
		{
			Stream stream = ((memorySize <= 0) ? ((bufferSize >= 0) ? new FileStream(path, FileMode.Create, access, FileShare.Read, bufferSize) : new FileStream(path, FileMode.Create, access, FileShare.Read)) : new MemoryStream(memorySize));
			Stream target = stream;
			if (asText)
			{
				TextFileAccessor textFile = new TextFileAccessor();
				textFile.Writer = new StreamWriter(target, Encoding.UTF8);
				file = textFile;
			}
			else
			{
				file = new ModFile();
				file.binaryWriter = new BinaryWriter(target);
			}
			file.Stream = target;
		}
		catch (IOException ex)
		{
			Debug.LogWarning(ex);
			file = null;
		}
		catch (Exception ex2)
		{
			Debug.LogWarning(ex2);
			file = null;
		}
		return file;
	}

	/// <summary>
	/// Writes path + ".gz" next to the source, which is kept.
	/// </summary>
	public static void CompressFile(string path, bool resolve = true)
	{
		path = ResolvePath(path, resolve);
		ModFile target = CreateBinaryFile(path + ".gz");
		CompressStream(path, target, false);
		target.Close();
	}

	/// <summary>
	/// Compresses into memory and returns the gzip bytes; gzPath is never created. sizeKb only sets
	/// the initial capacity (1024 gives 1 MiB), and the stream grows as needed.
	/// </summary>
	public static byte[] CompressToBytes(string path, bool resolve = true, int sizeKb = 1024)
	{
		path = ResolvePath(path, resolve);
		string gzPath = path + ".gz";
		bool asText = false;
		int memorySize = 1024 * sizeKb;
		ModFile target = CreateFileStream(gzPath, asText, FileAccess.Write, memorySize);
		CompressStream(path, target, false);
		byte[] result = ((MemoryStream)target.Stream).ToArray();
		target.Close();
		return result;
	}

	/// <summary>
	/// GZip writes to target.Stream with leaveOpen true, so the target survives for ToArray or for
	/// Close by the caller. Its length is read after the GZip stream is disposed and the trailer
	/// written. Sizes are logged rounded to the nearest KB: 1536 bytes shows as 2, and 1535 as 1.
	/// </summary>
	public static void CompressStream(string path, ModFile target, bool resolve = true)
	{
		path = ResolvePath(path, resolve);
		// FileShare.ReadWrite lets the source be read while another handle has it open for
		// writing.
		FileStream source = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		long sourceLength = source.Length;
		long compressedLength = 0L;
		using (GZipStream destination = new GZipStream(target.Stream, CompressionMode.Compress, true))
		{
			StreamExtensions.CopyTo(source, destination, -1);
		}
		compressedLength = target.GetLength();
		source.Close();
		Debug.LogFormat("Compressed {0} from {1}KB to {2}KB", new object[3]
		{
			path,
			(sourceLength + 512) / 1024,
			(compressedLength + 512) / 1024
		});
	}

	/// <summary>
	/// ToArray comes after the GZip stream is closed, so the trailer is included;
	/// MemoryStream.ToArray still works on a closed stream.
	/// </summary>
	public static byte[] GzipBytes(byte[] data)
	{
		using (MemoryStream memoryStream = new MemoryStream())
		{
			using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Compress))
			{
				gZipStream.Write(data, 0, data.Length);
				gZipStream.Close();
				return memoryStream.ToArray();
			}
		}
	}

	/// <summary>
	/// Relative paths go under the persistent data folder when usePersistentPath is set;
	/// "saves/a.dat" becomes persistentDataPath + "/saves/a.dat".
	/// </summary>
	public static string ResolvePath(string path, bool usePersistentPath = true)
	{
		if (usePersistentPath && IsRelativePath(path))
		{
			return GetPersistentPath() + path;
		}
		return path;
	}

	public static bool FileExists(string path, bool resolve = true)
	{
		return File.Exists(ResolvePath(path, resolve));
	}

	public static bool DirectoryExists(string path, bool resolve = true)
	{
		return Directory.Exists(ResolvePath(path, resolve));
	}

	/// <summary>
	/// The path is not resolved, and errors are only logged.
	/// </summary>
	public static void DeleteFile(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch (Exception ex)
		{
			Debug.LogWarningFormat("Info: Couldn't delete file '{0}' => {1}", new object[2] { path, ex });
		}
	}

	public static void DeleteDirectory(string path, bool recursive)
	{
		try
		{
			Directory.Delete(path, recursive);
		}
		catch (Exception ex)
		{
			Debug.LogWarningFormat("Info: Couldn't delete directory '{0}' => {1}", new object[2] { path, ex });
		}
	}

	/// <summary>
	/// Resolves relative paths; a missing file gives a DateTime of zero ticks rather than an
	/// exception.
	/// </summary>
	public static DateTime GetLastWriteTime(string path)
	{
		FileInfo fileInfo = new FileInfo(ResolvePath(path));
		if (!fileInfo.Exists)
		{
			return new DateTime(0L);
		}
		return fileInfo.LastWriteTime;
	}

	public static string GetLastWriteTimeText(string path)
	{
		FileInfo fileInfo = new FileInfo(ResolvePath(path));
		if (!fileInfo.Exists)
		{
			return null;
		}
		return fileInfo.LastWriteTime.ToString();
	}

	public static string NormalizeSlashes(string path)
	{
		return path.Replace('\\', '/');
	}

	/// <summary>
	/// Returns the last dot suffix including the dot, or an empty string when there is none or the
	/// last dot is in a folder name. Example: "a/b.png" gives ".png", and "a.v2/b" gives "".
	/// </summary>
	public static string GetExtension(string path)
	{
		int dotIndex = path.LastIndexOf(".");
		if (dotIndex == -1)
		{
			return string.Empty;
		}
		path = NormalizeSlashes(path);
		int slashIndex = path.LastIndexOf("/");
		if (slashIndex > dotIndex)
		{
			return string.Empty;
		}
		return path.Substring(dotIndex);
	}

	public static string EnsureExtension(string path, string extension)
	{
		path = NormalizeSlashes(path);
		// The path is returned unchanged if it already ends with the extension. Otherwise the
		// extension replaces the last dot suffix in the file name. Example: "dir/file.png" with
		// ".bak" gives "dir/file.bak", and "dir.v2/file" with ".bak" gives "dir.v2/file.bak". An
		// empty extension strips the suffix (.NET finds "" at Length, where the engine found Length-1).
		int index = path.LastIndexOf(extension);
		if (extension.Length > 0 && index >= 0 && index == path.Length - extension.Length)
		{
			return path;
		}
		index = path.LastIndexOf(".");
		if (index == -1)
		{
			return path + extension;
		}
		int slashIndex = path.LastIndexOf("/");
		if (slashIndex > index)
		{
			return path + extension;
		}
		return path.Substring(0, index) + extension;
	}

	/// <summary>
	/// Keeps everything up to and including the last slash and appends fileName: "a/b.txt" with
	/// "c.txt" gives "a/c.txt".
	/// </summary>
	public static string ReplaceFileName(string path, string fileName)
	{
		path = NormalizeSlashes(path);
		int slashIndex = path.LastIndexOf("/");
		if (slashIndex == -1)
		{
			return path + fileName;
		}
		return path.Substring(0, slashIndex + 1) + fileName;
	}

	/// <summary>
	/// Returns the text after the last slash; a single trailing slash stays with the last segment,
	/// so "a/b/" gives "b/" and "a/b.png" gives "b.png".
	/// </summary>
	public static string GetFileName(string path)
	{
		path = NormalizeSlashes(path);
		int slashIndex = path.LastIndexOf("/");
		if (slashIndex == -1)
		{
			return path;
		}
		if (slashIndex == path.Length - 1 && slashIndex > 0)
		{
			slashIndex = path.LastIndexOf("/", slashIndex - 1);
		}
		return path.Substring(slashIndex + 1);
	}

	/// <summary>
	/// A null or empty path comes back unchanged; otherwise backslashes become '/' and one '/' is
	/// appended if missing.
	/// </summary>
	public static string EnsureTrailingSlash(string path)
	{
		if (!string.IsNullOrEmpty(path))
		{
			path = path.Replace('\\', '/');
			if (!GameUtils.EndsWithAt(path, "/"))
			{
				path += '/';
			}
		}
		return path;
	}

	/// <summary>
	/// Moves source onto destination, replacing it. File.Move won't overwrite, so an existing
	/// destination is first renamed to ".ToDelete" and deleted, after any leftover from an earlier
	/// attempt is cleared. Each step's failure is only logged, and the next step still runs.
	/// Nothing happens when source is missing or equals destination.
	/// </summary>
	public static void SafeMoveFile(string source, string destination)
	{
		if (source != destination && File.Exists(source))
		{
			if (File.Exists(destination))
			{
				string text = destination + ".ToDelete";
				if (File.Exists(text))
				{
					try
					{
						File.Delete(text);
					}
					catch (Exception ex)
					{
						Debug.LogWarningFormat("Couldn't delete {0} ; Error = '{1}'", new object[2] { text, ex });
					}
				}
				try
				{
					File.Move(destination, text);
				}
				catch (Exception ex2)
				{
					Debug.LogWarningFormat("Couldn't rename {0} to {1} ; Error = '{2}'", new object[3] { destination, text, ex2 });
				}
				try
				{
					File.Delete(text);
				}
				catch (Exception ex3)
				{
					Debug.LogWarningFormat("Couldn't delete {0} ; Error = '{1}'", new object[2] { text, ex3 });
				}
			}
			try
			{
				File.Move(source, destination);
			}
			catch (Exception ex4)
			{
				Debug.LogWarningFormat("Couldn't rename {0} to {1} ; Error = '{2}'", new object[3] { source, destination, ex4 });
			}
		}
	}

	/// <summary>
	/// Replaces the file's extension with ".bak", overwriting an older backup: "save.dat" becomes
	/// "save.bak".
	/// </summary>
	public static void BackupFile(string path)
	{
		path = ResolvePath(path);
		SafeMoveFile(path, EnsureExtension(path, ".bak"));
	}

	/// <summary>
	/// Without a Stream (asset-backed), reads count bytes one by one through Reader, which throws
	/// at the end of data. With a Stream, it returns how many bytes Stream.Read delivered, which
	/// may be fewer than count.
	/// </summary>
	public int ReadBytesInto(byte[] buffer, int count)
	{
		if (Stream == null)
		{
			for (int i = 0; i < count; i++)
			{
				buffer[i] = Reader.ReadByte();
			}
			return count;
		}
		DebugAssert.Assert(Stream.CanRead, "Trying to read from unreadable file!");
		if (count == 0)
		{
			return 0;
		}
		return Stream.Read(buffer, 0, count);
	}

	/// <summary>
	/// Writes an int length and then the raw bytes, the layout that ReadLengthPrefixedBytes reads
	/// back. The bytes bypass binaryWriter and go straight to Stream.
	/// </summary>
	public void WriteBytes(byte[] data)
	{
		WriteInt(data.Length);
		Stream.Write(data, 0, data.Length);
	}

	public void WriteBytesCount(byte[] data, int count)
	{
		DebugAssert.Assert(Stream.CanWrite, "Trying to write to unwriteable file!");
		Stream.Write(data, 0, count);
	}

	public byte[] ReadLengthPrefixedBytes()
	{
		int count = ReadInt();
		return ReadBytes(count);
	}

	/// <summary>
	/// Asset-backed instances read through Reader; otherwise a count-sized array is filled by one
	/// Stream.Read.
	/// </summary>
	public byte[] ReadBytes(int count)
	{
		if (Stream == null)
		{
			return Reader.ReadBytes(count);
		}
		DebugAssert.Assert(Stream.CanRead, "Trying to read from unreadable file!");
		byte[] array = new byte[count];
		if (count != 0)
		{
			Stream.Read(array, 0, count);
		}
		return array;
	}

	/// <summary>
	/// Needs a Stream; asset-backed instances have none.
	/// </summary>
	public long Seek(long offset, SeekOrigin origin = SeekOrigin.Begin)
	{
		return Stream.Seek(offset, origin);
	}

	public long GetPosition()
	{
		return Stream.Position;
	}

	/// <summary>
	/// Closes the file and nulls the caller's reference; a null file is accepted.
	/// </summary>
	public static void Close(ref ModFile file)
	{
		if (file != null)
		{
			file.Close();
		}
		file = null;
	}

	public static void Close(ref TextFileAccessor file)
	{
		if (file != null)
		{
			file.Close();
		}
		file = null;
	}

	/// <summary>
	/// Returns the Stream length when there is one, else contentLength from the asset.
	/// </summary>
	public long GetLength()
	{
		if (Stream != null)
		{
			return Stream.Length;
		}
		return contentLength;
	}

	/// <summary>
	/// Falls back to the reader's base stream for asset-backed binary files, and to 0 when neither
	/// exists, as with text assets.
	/// </summary>
	public long GetCurrentPosition()
	{
		if (Stream != null)
		{
			return Stream.Position;
		}
		if (Reader != null)
		{
			return Reader.BaseStream.Position;
		}
		return 0L;
	}

	public void SetPosition(long position)
	{
		if (Stream != null)
		{
			Stream.Position = position;
		}
		else if (Reader != null)
		{
			Reader.BaseStream.Seek(position, SeekOrigin.Begin);
		}
	}

	public static DateTime GetFileLastWriteTime(string path)
	{
		return File.GetLastWriteTime(path);
	}

	public DateTime GetOpenedWriteTime()
	{
		return openedWriteTime;
	}

	/// <summary>
	/// Reads the next seven bytes and compares them ordinally with a fixed ASCII marker. The
	/// position advances either way, so a caller that finds no marker must reopen the file or seek
	/// back.
	/// </summary>
	public bool HasTrialHeader()
	{
		if (headerBuffer == null)
		{
			headerBuffer = new byte[7];
		}
		ReadBytesInto(headerBuffer, headerBuffer.Length);
		return string.CompareOrdinal("TooDCex", Encoding.ASCII.GetString(headerBuffer)) == 0;
	}

	/// <summary>
	/// Body layout after the marker: one byte whose value minus 10 is asserted below 4, a second
	/// byte, then the encoded data. Each 8-byte block is XORed with the key's bytes from low to
	/// high. The key then grows by a value taken from the block before decoding, plus block × 77.
	/// </summary>
	public byte[] DecryptBody()
	{
		int headerSkip = ReadByte() - 10;
		DebugAssert.Assert(headerSkip < 4, string.Empty);
		ReadByte();
		ulong key = CGameSys.m_KeyCrypt ^ 4864669501481883154uL;
		int remaining = (int)(GetLength() - GetCurrentPosition());
		// Seven spare bytes let blockCount round up, so a partial last block is decoded. Example:
		// 20 remaining bytes give a 27-byte array and 3 blocks covering 24 bytes; the result drops
		// 4 leading and 7 padding bytes, leaving 16.
		byte[] array = new byte[remaining + 7];
		ReadBytesInto(array, remaining);
		int offset = 0;
		int blockCount = array.Length / 8;
		for (int block = 0; block < blockCount; block++)
		{
			// Computes the sum of bytes 0–2 XOR byte 3, plus the sum of bytes 4–6 XOR byte 7
			// shifted left 8, since + binds tighter than ^. Example: bytes 1, 2, 3, 4 give 6 ^ 4 =
			// 2 in the low part.
			int mix = (array[offset] + array[offset + 1] + array[offset + 2] ^ array[offset + 3]) + ((array[offset + 4] + array[offset + 5] + array[offset + 6] ^ array[offset + 7]) << 8);
			for (int k = 0; k < 8; k++)
			{
				byte keyByte = (byte)(key >> k * 8);
				array[offset++] ^= keyByte;
			}
			key += (ulong)(mix + block * 77);
		}
		// The first four decoded bytes are dropped, then 11 bytes are trimmed: those four plus the
		// seven padding bytes.
		Array.Copy(array, 4, array, 0, array.Length - 4);
		Array.Resize(ref array, array.Length - 11);
		return array;
	}

	/// <summary>
	/// Plain files are reread as ordinary text. Marked files are decoded as UTF-8; they give null
	/// in trial mode, and with checkCode they must end with m_TrialCheckCode. The result is also
	/// null when the file can't be opened.
	/// </summary>
	public static string ReadSecureText(string path, bool checkCode = false)
	{
		ModFile file = OpenFile(path);
		TrialHeaderFound = false;
		if (file == null)
		{
			return null;
		}
		TrialHeaderFound = file.HasTrialHeader();
		string result;
		if (!TrialHeaderFound)
		{
			file.Close();
			file = null;
			// The file is closed and reopened, so the bytes consumed by the marker check are read
			// again; activateLogging true turns a miss into an empty string.
			result = ReadTextFile(path, true);
		}
		else
		{
			if (CGameSys.m_Trial)
			{
				file.Close();
				return null;
			}
			result = Encoding.UTF8.GetString(file.DecryptBody());
			file.Close();
			if (checkCode && !GameUtils.EndsWithAt(result, CGameSys.m_TrialCheckCode))
			{
				return null;
			}
		}
		return result;
	}

	public virtual double ReadDouble()
	{
		return Reader.ReadDouble();
	}

	public virtual float ReadFloat()
	{
		return Reader.ReadSingle();
	}

	public virtual short ReadShort()
	{
		return Reader.ReadInt16();
	}

	public virtual ushort ReadUShort()
	{
		return Reader.ReadUInt16();
	}

	public virtual int ReadInt()
	{
		return Reader.ReadInt32();
	}

	public virtual uint ReadUInt()
	{
		return Reader.ReadUInt32();
	}

	public virtual bool ReadBool()
	{
		return Reader.ReadBoolean();
	}

	public virtual long ReadLong()
	{
		return Reader.ReadInt64();
	}

	public virtual ulong ReadULong()
	{
		return Reader.ReadUInt64();
	}

	/// <summary>
	/// Reads the 64-bit raw value that WriteHash stores.
	/// </summary>
	public virtual FixedPoint ReadHash()
	{
		return new FixedPoint(Reader.ReadInt64());
	}

	public virtual byte ReadByte()
	{
		return Reader.ReadByte();
	}

	public virtual sbyte ReadSByte()
	{
		return Reader.ReadSByte();
	}

	public virtual string ReadString()
	{
		return Reader.ReadString();
	}

	public virtual string ReadEmpty()
	{
		return string.Empty;
	}

	/// <summary>
	/// Reads GetLength bytes from the current position, so it yields the whole file only right
	/// after opening; the result is shorter if the data ends sooner.
	/// </summary>
	public byte[] ReadAllBytes()
	{
		return Reader.ReadBytes((int)GetLength());
	}

	public virtual Vector3 ReadVector3()
	{
		Vector3 result = default(Vector3);
		result.x = ReadFloat();
		result.y = ReadFloat();
		result.z = ReadFloat();
		return result;
	}

	/// <summary>
	/// Components are read in the order w, x, y, z, matching WriteQuaternion, just as ReadVector3
	/// pairs with WriteVector3.
	/// </summary>
	public virtual Quaternion ReadQuaternion()
	{
		Quaternion result = default(Quaternion);
		result.w = ReadFloat();
		result.x = ReadFloat();
		result.y = ReadFloat();
		result.z = ReadFloat();
		return result;
	}

	/// <summary>
	/// The Write* methods need write access; binaryWriter is null otherwise.
	/// </summary>
	public virtual void WriteDouble(double value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteFloat(float value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteShort(short value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteUShort(ushort value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteInt(int value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteUInt(uint value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteBool(bool value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteLong(long value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteULong(ulong value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteHash(FixedPoint value)
	{
		binaryWriter.Write(value.RawValue);
	}

	public virtual void WriteByte(byte value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteSByte(sbyte value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteChar(char value)
	{
		binaryWriter.Write(value);
	}

	/// <summary>
	/// Uses BinaryWriter's length-prefixed string form, which ReadString reads back.
	/// </summary>
	public virtual void WriteString(string value)
	{
		binaryWriter.Write(value);
	}

	public virtual void WriteNullString(string value)
	{
	}

	public virtual void WriteVector3(Vector3 value)
	{
		WriteFloat(value.x);
		WriteFloat(value.y);
		WriteFloat(value.z);
	}

	public virtual void WriteQuaternion(Quaternion value)
	{
		WriteFloat(value.w);
		WriteFloat(value.x);
		WriteFloat(value.y);
		WriteFloat(value.z);
	}

	/// <summary>
	/// count must match what was written, since WriteHashArray stores no length.
	/// </summary>
	public FixedPoint[] ReadHashArray(int count)
	{
		FixedPoint[] array = new FixedPoint[count];
		for (int i = 0; i < count; i++)
		{
			array[i].RawValue = Reader.ReadInt64();
		}
		return array;
	}

	public void WriteHashArray(FixedPoint[] values)
	{
		int count = values.Length;
		for (int i = 0; i < count; i++)
		{
			binaryWriter.Write(values[i].RawValue);
		}
	}

	/// <summary>
	/// Fills the given array in place and returns it.
	/// </summary>
	public int[] ReadIntArrayInto(int[] values)
	{
		int count = values.Length;
		for (int i = 0; i < count; i++)
		{
			values[i] = Reader.ReadInt32();
		}
		return values;
	}

	public int[] ReadIntArray(int count)
	{
		return ReadIntArrayInto(new int[count]);
	}

	/// <summary>
	/// Writes no count, so the reader must know it, as ReadIntArray(count) does.
	/// </summary>
	public void WriteIntArray(int[] values)
	{
		int count = values.Length;
		for (int i = 0; i < count; i++)
		{
			binaryWriter.Write(values[i]);
		}
	}

	public int[][] ReadIntJaggedInto(int[][] values)
	{
		int rows = values.Length;
		for (int i = 0; i < rows; i++)
		{
			int columns = values[i].Length;
			for (int j = 0; j < columns; j++)
			{
				values[i][j] = Reader.ReadInt32();
			}
		}
		return values;
	}

	/// <summary>
	/// Allocates rows × columns through ObjectPool.CreateJagged, then fills it row by row in the
	/// order WriteIntMatrix writes.
	/// </summary>
	public int[][] ReadIntMatrix(int rows, int columns)
	{
		return ReadIntJaggedInto(ObjectPool.CreateJagged<int>(rows, columns, true));
	}

	/// <summary>
	/// Writes row by row with no dimensions stored; rows may differ in length.
	/// </summary>
	public void WriteIntMatrix(int[][] values)
	{
		int rows = values.Length;
		for (int i = 0; i < rows; i++)
		{
			int columns = values[i].Length;
			for (int j = 0; j < columns; j++)
			{
				binaryWriter.Write(values[i][j]);
			}
		}
	}

	public int ReadPacketHeader(ushort id, int size, byte[] data)
	{
		return 0;
	}

	/// <summary>
	/// Header layout is a ushort id, an int size and a byte of flags, seven bytes in all. An id of
	/// 0 marks the end and returns false without reading further. Any exception, such as running
	/// out of data, also returns false with all outputs zero.
	/// </summary>
	public bool TryReadHeader(out ushort id, out int size, out int flags)
	{
		try
		{
			id = ReadUShort();
			if (id == 0)
			{
				size = 0;
				flags = 0;
				return false;
			}
			size = ReadInt();
			flags = ReadByte();
			return true;
		}
		catch
		{
			id = 0;
			size = 0;
			flags = 0;
			return false;
		}
	}

	public int ReadPacket(ref ushort id, ref int size, byte[] data)
	{
		return ReadPacketWithLimit(ref id, ref size, data, -1);
	}

	public int ReadPacketWithLimit(ref ushort id, ref int size, byte[] data, int limit)
	{
		return 0;
	}
}
