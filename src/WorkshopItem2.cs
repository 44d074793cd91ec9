/*
 * Represents one mod folder. It reads and writes the folder's Desc.ini for a display name and a
 * Steam published-file id, and opens the Unity asset bundles found in each subfolder named in
 * BundleFolders. BundleFile wraps one loaded bundle and lists its assets by wildcard pattern,
 * either through ModFile or by matching the bundle's own asset names. The description loads lazily
 * on the first GetName or LoadDescription call, and SaveDescription writes only after that.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using Rewired.Data;

public class WorkshopItem2 : CombineSource { 
	/// <summary>
	/// Subfolders of RootPath that LoadAllBundles scans; each index matches the same index in
	/// BundlesByFolder.
	/// </summary>
	public static string[] BundleFolders = new string[] {
		"AnimationBundles"
	};
	
	public class BundleFile {
		/// <summary>
		/// Scratch bitset shared by every BundleFile; it is grown when too small and otherwise
		/// cleared at the start of each in-bundle FindFiles search.
		/// </summary>
		public static int[] MatchBits;
		public string Path;
		public AssetBundle Bundle;
		public string[] AssetNames;

		public BundleFile(string a, bool b = true) {
			if (b) {
				a = ModFile.GetBundlePath(a);
			}
			this.Path = a;
			this.Bundle = AssetBundle.LoadFromFile(a);
			if (this.Bundle == null) {
				if (b) {
					Debug.LogWarningFormat("Warning: couldn\'t find the bundle \'{0}\'\n", new object[]{
						a
					});
				} else {
					Debug.LogWarningFormat("Warning: found the bundle \'{0}\' but couldn\'t load it !\n", new object[]{
						a
					});
				}
			} else {
				this.AssetNames = this.Bundle.GetAllAssetNames();
				for (int c = 0; c < this.AssetNames.Length; c++) {
					// Names are kept without the leading "Assets/" so they match paths given
					// relative to it; AssetNames stays null if the bundle failed to load.
					this.AssetNames[c] = this.AssetNames[c].Substring("Assets/".Length);
				}
			}
		}
		
		public string[] FindFiles(string a, string b = "*.*", bool c = false, bool d = false, bool e = false, bool f = false) {
			string[] obj = null;
			if (f) {
				if ((int)ModFile.MultiFindState == 0) {
					a = "Assets/" + a;
					string f2 = a;
					string d2 = b;
					bool d3 = false;
					bool d4 = c;
					bool c2 = e;
					obj = ModFile.FindFiles(f2, d2, d3, d4, null, ModFile.FindMode.Files, c2, false);
				} else {
					Debug.LogWarning("Warning: can\'t load for files directly in the Assets folder during a MultiFind !\n");
				}
			}
			// This is the in-bundle search. A trailing slash is added, the folder is joined to the
			// pattern, and num becomes the length of the literal prefix before the first wildcard.
			if (obj == null) {
				DebugAssert.Assert(!c, "Recursive isn\'t implemented !");
				if (a.Length > 0 && a[a.Length - 1] != '/') {
					a += '/';
				}
				b = (a + b).ToLowerInvariant();
				int num = 0;
				while (num < b.Length && b[num] != '*' && b[num] != '?') {
					num++;
				}
				int num2 = (this.AssetNames.Length + 31) / 32;
				if (MatchBits == null || MatchBits.Length < num2) {
					MatchBits = new int[num2];
				} else {
					Array.Clear(MatchBits, 0, num2);
				}
				// The first pass marks each match in MatchBits and counts them, so the result
				// array is sized exactly; the second pass copies the marked names in order. Name j
				// uses word j>>5 and bit j&31, so name 37 is bit 5 of word 1.
				for (int i = 0; i < 2; i++) {
					int num3 = 0;
					for (int j = 0; j < this.AssetNames.Length; j++) {
						int num4 = j >> 5;
						int num5 = 1 << (j & 31);
						if (i == 0) {
							if (MatchPattern(this.AssetNames[j], b, num)) {
								MatchBits[num4] |= num5;
								num3++;
							}
						} else if ((MatchBits[num4] & num5) != 0) {
							obj[num3++] = this.AssetNames[j];
						}
					}
					if (i == 0) {
						obj = new string[num3];
					} else {
						DebugAssert.Assert(num3 == obj.Length, string.Empty);
					}
				}
			}
			if (d) {
				// Strips the folder and its slash, so a of "anims/" turns "anims/run.anim" into
				// "run.anim".
				int num6 = a.Length;
				if (GameUtils.CharAtOrZero(a, a.Length - 1) != '/') {
					num6++;
				}
				for (int k = 0; k < obj.Length; k++) {
					obj[k] = obj[k].Substring(num6);
				}
			}
			if (e) {
				for (int l = 0; l < obj.Length; l++) {
					obj[l] = ModFile.EnsureExtension(obj[l], string.Empty);
				}
			}
			return obj;
		}

		public static bool MatchPattern(string a, string b, int c) {
			int pos, num;
			pos = num = c;
			if (string.CompareOrdinal(a, 0, b, 0, c) == 0) {
				while (num < b.Length) {
					int num2;
					for (num2 = num + 1; num2 < b.Length && b[num2] != '*' && b[num2] != '?'; num2++) {
					}
					if (b[num] == '?') {
						if (pos >= a.Length) {
							return false;
						}
						pos++;
						num++;
					} else {
						num++;
						if (num == b.Length) {
							return true;
						}
						pos = a.IndexOf(b.Substring(num, num2 - num), pos);
						if (pos < 0) {
							// A literal that starts with '.' and isn't found still matches if it
							// is only the dot and nothing but wildcards follows, so "*.*" accepts
							// names with no dot.
							if (b[num] != '.') {
								break;
							}
							num++;
							if (num2 > num) {
								return false;
							}
							num2 = num;
							while (num2 < b.Length) {
								if (b[num2] != '*' && b[num2] != '?') {
									return false;
								}
								num2++;
							}
							return true;
						}
					}
					if (string.CompareOrdinal(a, pos, b, num, num2 - num) == 0) {
						pos += num2 - num;
						num = num2;
					} else {
						return false;
					}
				}
				if (num >= b.Length && pos >= a.Length) {
					return true;
				}
			}
			return false;
		}
	}

	public void LoadAllBundles() {
		if (this.LoadBundles) {
			for (int c = 0; c < this.BundlesByFolder.Length; c++) {
				string[] d = ModFile.GetFilesInDirectory(this.RootPath + WorkshopItem2.BundleFolders[c] + "/", "*.", false, false, false, false);
				if (d.Length > 0) {
					Debug.LogFormat("\tFound {0} AssetBundle(s) in {1}\n", new object[]{
						d.Length,
						this.RootPath + WorkshopItem2.BundleFolders[c] + "/"
					});
				}
				// num counts only the bundles that loaded, so the next file overwrites a failed
				// slot. The trim afterwards means three files with the middle one failing leave
				// two entries.
				int num = 0;
				this.BundlesByFolder[c] = new WorkshopItem2.BundleFile[d.Length];
				for (int i = 0; i < d.Length; i++) {
					Debug.LogFormat("\t{0}- Opening {1}\n", new object[]{
						i,
						d[i]
					});
					this.BundlesByFolder[c][num] = new WorkshopItem2.BundleFile(d[i], false);
					if (this.BundlesByFolder[c][num] != null && this.BundlesByFolder[c][num].Bundle != null) {
						num++;
					}
				}
				if (num != d.Length) {
					Array.Resize<WorkshopItem2.BundleFile>(ref this.BundlesByFolder[c], num);
				}
			}
		}
	}

	public void SaveDescription() {
		if (this.DescIni != null) {   
			this.DescIni.SetString("Desc", "Name", this.Name);
			this.DescIni.SetULong("Desc", "SteamID", this.PublishedFileId.m_PublishedFileId);
			this.DescIni.Save(null);
		}
	}

	public string GetCachePath(string a) {
		// Computed once; later calls return the stored value and ignore a.
		if (this.CachedPath == null) {
			if (this.Parent == null) {
				this.CachedPath = ModFile.GetFileName(this.RootPath);
				if (GameUtils.EndsWithAt(this.CachedPath, "/")) {
					this.CachedPath = this.CachedPath.Substring(0, this.CachedPath.Length - 1);
				}
			} else {
				// For a child item, the path is the prefix a plus the parent's title, or its
				// ItemId when the title is empty.
				this.CachedPath = a + ((!string.IsNullOrEmpty(this.Parent.Title)) ? this.Parent.Title : this.Parent.ItemId.ToString());
			}
		}
		return this.CachedPath;
	}

	public void LoadDescription(bool a = false) {
		if (this.DescIni == null) {
			// Runs once; Name falls back to "NoName" and the id to 0 when the keys are absent.
			this.DescIni = new n.IniFile(this.RootPath + "Desc.ini", a, false);
			this.Name = this.DescIni.GetString2("Desc", "Name", "NoName");
			this.PublishedFileId = new Steamworks.PublishedFileId_t((ulong)this.DescIni.GetLong("Desc", "SteamID", 0L, true));
		}
	}

	public string GetName() {
		this.LoadDescription(false);
		return this.Name;
	}
	
	public WorkshopItem2(string a, bool b = true) {
		this.RootPath = a;
		this.LoadBundles = b;
	}

	public string RootPath;
	public string Name;
	public string CachedPath;
	public WorkshopItem Parent;
	public n.IniFile DescIni;
	public Steamworks.PublishedFileId_t PublishedFileId;
	public bool LoadBundles;
	public string[] AuxiliaryPaths;
	public string[] AuxiliaryNames;
	public bool[] EnabledFlags;
	/// <summary>
	/// Holds one array per BundleFolders entry, filled by LoadAllBundles.
	/// </summary>
	public WorkshopItem2.BundleFile[][] BundlesByFolder = new WorkshopItem2.BundleFile[BundleFolders.Length][];
}
