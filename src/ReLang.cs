/*
 * Loads localized texts from "lang_<name>.Txt" files into LangEntry objects that each hold two
 * text slots. The English file is parsed first as the code pass, which sizes the Entries array
 * from its lines and fills EnglishTexts. A translation then overwrites Texts after ResetAll has
 * copied English into them, so untranslated codes show English. Mod files named
 * "lang_<name>_Mod.Txt" are read the same way with parseModded set and may add entries kept in
 * ModdedEntries. LoadLanguage runs the parse and then expands "[>code]" references in every entry,
 * and lookups go through a dictionary that BuildLookup builds once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
public class LangEntry : CombineSource
{
	/// <summary>
	/// Number of text slots per entry. A "[:a|b]" group puts a in slot 0 and b in slot 1.
	/// </summary>
	public const int SlotCount = 2;
	public string Code;
	public string[] Texts;
	/// <summary>
	/// Texts holds what is shown at runtime, and EnglishTexts holds the code pass's values, which
	/// Reset copies back.
	/// </summary>
	public string[] EnglishTexts;
	public bool Dirty;
	public bool IsFormatted;

	public LangEntry()
	{
		return;
	}

	public void AllocateTexts()
	{
		this.Texts = new string[2];
		this.EnglishTexts = new string[2];
		return;
	}

	public void ClearTexts()
	{
		for (int slot = 0; slot < 2; slot++)
		{
			this.Texts[slot] = null;
		}
		return;
	}

	/// <summary>
	/// Takes the Texts array itself, so both entries share it. EnglishTexts and IsFormatted are not
	/// copied.
	/// </summary>
	public void Set(LangEntry other)
	{
		this.Code = other.Code;
		this.Texts = other.Texts;
		this.Dirty = other.Dirty;
		return;
	}

	public void Reset()
	{
		// Copies references, which the dev-mode check in ParseLanguageFile compares with
		// ReferenceEquals to find untranslated codes.
		for (int slot = 0; slot < this.Texts.Length; slot++)
		{
			this.Texts[slot] = this.EnglishTexts[slot];
		}
		this.Dirty = false;
		return;
	}

	public void ResolveReferences()
	{
		for (int slot = 0; slot < 2; slot++)
		{
			string text = this.Texts[slot];
			// Throws if a slot text is null. A slot without references is left as it is.
			int start = text.IndexOf("[>");
			if (start < 0)
			{
				continue;
			}
			string result = string.Empty;
			int end = 0;
			LangEntry referenced = null;
			while (true)
			{
				// E.g. "Go [>Yes] now", where Yes has the text "OK", becomes "Go OK now". A code
				// that FindEntry cannot find gives the text of placeholder entry 0 and a warning.
				result += text.Substring(end, start - end);
				end = ((start >= text.Length - 2) ? -1 : text.IndexOf(']', start + 2));
				// Without a closing ']' the loop stops, and the text from the unmatched "[>"
				// onward is not kept in the result.
				if (end < 0)
				{
					Debug.LogWarningFormat("Found '[>' but not ']' in '{0}' (in Language file)", new object[] {text});
					break;
				}
				start += 2;
				string code = text.Substring(start, end - start);
				referenced = Localization.FindEntry(code, true);
				result += ((referenced == null) ? code : referenced.Texts[slot]);
				start = text.IndexOf("[>", end);
				end++;
				if (start < 0)
				{
					if (end < text.Length)
					{
						result += text.Substring(end);
					}
					break;
				}
			}
			int firstSlot = slot;
			if (referenced != null)
			{
				// When the referenced entry's two slots are the same string, and so are this text's own,
				// slot 1 receives the same result and is skipped.
				while (slot < 1 && object.ReferenceEquals(referenced.Texts[slot], referenced.Texts[slot + 1]) && this.Texts[slot] == this.Texts[slot + 1])
				{
					slot++;
					this.Texts[slot] = result;
				}
			}
			this.Texts[firstSlot] = result;
		}
		return;
	}

	public string GetText(bool engIfNoText = false)
	{
		// true selects slot 1 and false selects slot 0.
		return this.Texts[(!engIfNoText) ? 0 : 1];
	}
}

public class Localization
{
	internal static LangEntry[] Entries;

	public Localization()
	{
		return;
	}

	/// <summary>
	/// References are expanded only after all files are parsed. AlternateIndex is stored last, so
	/// the next call can tell whether a different alternate block is asked for and the English pass
	/// must run again.
	/// </summary>
	public static void LoadLanguage(string baseDir, string lanName, int altVersion)
	{
		double startTime = GameUtils.Data.ElapsedMilliseconds();
		Localization.CurrentLanguage = lanName;
		Localization.ParseLanguageFile(baseDir, lanName, altVersion, false, false);
		for (int i = 0; i < Localization.Entries.Length; i++)
		{
			Localization.Entries[i].ResolveReferences();
		}
		if (Localization.ModdedEntries != null)
		{
			var entry = Localization.ModdedEntries.First as LangEntry;
			while (entry != null)
			{
				entry.ResolveReferences();
				entry = entry.Next as LangEntry;
			}
		}
		Localization.AlternateIndex = altVersion;
		Debug.LogFormat("TotalParseLang {0} codes = {1}ms (Alt = {2})\n", new object[] {Localization.Entries.Length, (GameUtils.Data.ElapsedMilliseconds() - startTime).ToString("f1"), altVersion});
		if (Localization.ModdedEntries != null && Localization.ModdedEntries.Count > 0)
		{
			Debug.Log("Modded ParseLang : " + Localization.ModdedEntries.Count + " new codes");
		}
		return;
	}

	/// <summary>
	/// parseTextCodes marks the English code pass, which creates entries and fills EnglishTexts.
	/// parseModded marks a mod file, which skips the English and mod steps and may add new codes.
	/// </summary>
	public static void ParseLanguageFile(string baseDir, string lanName, int altVersion, bool parseTextCodes, bool parseModded = false)
	{
		string content;
		bool loaded = Localization.Entries != null;
		if (!parseModded)
		{
			if (!parseTextCodes)
			{
				// The code pass runs again when nothing is loaded yet or a different alternate
				// block is asked for.
				if (!loaded || altVersion != Localization.AlternateIndex)
				{
					Localization.ParseLanguageFile(baseDir, "English", altVersion, true, false);
				}
			}
			// For English nothing else is read: ResetAll copies EnglishTexts into Texts, and mod
			// files are not visited on this path.
			if (!parseTextCodes && string.Compare(lanName, "English", true) == 0)
			{
				Localization.ResetAll();
				return;
			}
		}
		string path = baseDir + "/lang_" + lanName + ".Txt";
		content = ModFile.ReadTextFile(path, true);
		if (content.Length == 0)
		{
			Debug.LogWarning("Can't find language file '" + path + "' ! (or it's empty)");
		}
		else
		{
			content = GameUtils.StripComments(content, true, true, true, true);
		}
		int alternate = -1;
		int firstLine = 0;
		string[] lines = content.Length > 0 ? content.Split(new char[] {'\n'}) : new string[0];
		if (parseTextCodes)
		{
			// One more than the line count because entry 0 is the placeholder. E.g. "#alternate"
			// at index 10 gives 11 entries. With entries already loaded and an alternate block
			// asked for, parsing starts at that line, so only the block is read.
			int codeCount = lines.Length + 1;
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				if (GameUtils.StartsWithIgnoreCase(line, "#alternate", 0))
				{
					codeCount = i + 1;
					if (loaded && altVersion > 0)
					{
						firstLine = i;
					}
					break;
				}
			}
			if (!loaded)
			{
				Localization.Entries = ObjectPool.CreateArray<LangEntry>(codeCount);
				for (int i = 0; i < codeCount; i++)
				{
					Localization.Entries[i].AllocateTexts();
				}
				// Entry 0 has an empty code and the text "Unknown Code!", and FindEntry returns it
				// for unknown codes when reporting errors.
				Localization.Entries[0].Code = string.Empty;
				for (int slot = 0; slot < 2; slot++)
				{
					Localization.Entries[0].EnglishTexts[slot] = "Unknown Code!";
				}
			}
		}
		// ResetAll runs before the lines are applied, so a translation overwrites texts that
		// already hold English.
		if (!parseTextCodes || loaded)
		{
			if (!parseModded)
			{
				Localization.ResetAll();
			}
		}
		var builder = new StringBuilder();
		for (int lineIndex = firstLine; lineIndex < lines.Length; lineIndex++)
		{
			int pos = 0;
			string line = lines[lineIndex].TrimEnd(new char[0]);
			string code = GameUtils.ReadToken(line, ref pos, true, false);
			if (string.Compare(code, "#Alternate", true) == 0)
			{
				string number = GameUtils.ReadToken(line, ref pos, true, false);
				// In the code pass, the lookup is built when the first alternate header is met. It
				// then holds the main codes before the block's lines look them up.
				if (parseTextCodes && alternate == -1)
				{
					Localization.BuildLookup();
				}
				// A missing or non-numeric number is treated as 1.
				if (!int.TryParse(number, out alternate))
				{
					Debug.LogWarningFormat("Warning: should have a number after '#Alternate' but got '{0}'", new object[] {number});
					alternate = 1;
				}
				continue;
			}
			// Lines inside an alternate block other than altVersion are skipped. Lines before any
			// header have alternate -1 and are kept.
			if (alternate >= 0 && alternate != altVersion)
			{
				continue;
			}
			LangEntry entry = null;
			bool formatted = false;
			// A "_F" suffix marks the entry as formatted and is removed from the code, so
			// "Score_F" looks up "Score".
			if (GameUtils.EndsWithAt(code, "_F"))
			{
				formatted = true;
				code = code.Substring(0, code.Length - 2);
			}
			if (!parseTextCodes || parseModded || alternate == altVersion)
			{
				entry = Localization.FindEntry(code, false);
				if (entry == null)
				{
					// Only a mod's code pass may add codes. They go into the lookup and
					// ModdedEntries, not into Entries.
					if (parseTextCodes && parseModded && code.Length > 0)
					{
						entry = new LangEntry();
						entry.AllocateTexts();
						entry.Code = code;
						Localization.EntryLookup.Add(entry.Code, entry);
						Localization.ModdedEntries.Add(entry);
					}
					else
					{
						Debug.LogWarning("Cannot find code '" + code + "' on " + ((alternate == altVersion) ? "alternate" : lanName) + " (InAlt = " + alternate + ") ! (full line = " + line + ")\n");
						continue;
					}
				}
			}
			else
			{
				// In the main part of the code pass, line i fills entry i+1 because entry 0 is the
				// placeholder. Blank lines still use up an entry.
				entry = Localization.Entries[lineIndex + 1];
			}
			entry.IsFormatted = formatted;
			if (code.Length > 0)
			{
				if (parseTextCodes)
				{
					entry.Code = code;
				}
				pos = GameUtils.SkipBlanks(line, pos);
				string text = (pos < 0) ? string.Empty : line.Substring(pos);
				// "\n" gives a newline, "\\" a backslash, and a backslash followed by decimal
				// digits the character of that code, e.g. "\65" gives 'A'. Any other backslash is
				// kept as it is.
				int escape = text.IndexOf('\\');
				if (escape >= 0)
				{
					builder.Length = 0;
					builder.Append(text.Substring(0, escape));
					for (int charIndex = escape; charIndex < text.Length; charIndex++)
					{
						bool handled = false;
						char current = text[charIndex];
						char next = (charIndex < text.Length - 1) ? text[charIndex + 1] : '\0';
						if (current == '\\')
						{
							handled = true;
							if (next == 'n')
							{
								builder.Append('\n');
								charIndex++;
							}
							else if (next == '\\')
							{
								builder.Append('\\');
								charIndex++;
							}
							else if (next >= '0' && next <= '9')
							{
								int charCode = 0;
								do
								{
									charIndex++;
									charCode *= 10;
									charCode += text[charIndex] - '0';
								}
								while (charIndex + 1 < text.Length && text[charIndex + 1] >= '0' && text[charIndex + 1] <= '9');
								builder.Append((char)charCode);
							}
							else
							{
								handled = false;
							}
						}
						if (!handled)
						{
							builder.Append(current);
						}
					}
					text = builder.ToString();
				}
				// An empty text falls back to the entry's code.
				if (text.Length == 0)
				{
					text = entry.Code;
				}
				// Each "[:...]" group keeps its slot's alternative. E.g. "Hit [:him|her]!" gives
				// "Hit him!" in slot 0 and "Hit her!" in slot 1. A group with no alternative for
				// the slot adds nothing, so "[:x]" is empty in slot 1.
				int variantStart = text.IndexOf("[:");
				for (int slot = 0; slot < 2; slot++)
				{
					string variant;
					if (variantStart >= 0)
					{
						int copyFrom = 0;
						int cursor = variantStart;
						variant = string.Empty;
						while (true)
						{
							variant += text.Substring(copyFrom, cursor - copyFrom);
							cursor += 2;
							int close = text.IndexOf("]", cursor);
							for (int skip = 0; skip < slot && cursor > 0; skip++)
							{
								// The +1 turns a not-found -1 into 0, which stops the skipping and
								// the append below.
								cursor = text.IndexOf("|", cursor, close - cursor) + 1;
							}
							if (cursor > 0)
							{
								int bar = text.IndexOf("|", cursor, close - cursor);
								if (bar >= 0)
								{
									variant += text.Substring(cursor, bar - cursor);
								}
								else
								{
									variant += text.Substring(cursor, close - cursor);
								}
							}
							copyFrom = close + 1;
							cursor = text.IndexOf("[:", copyFrom);
							if (cursor < 0)
							{
								variant += text.Substring(copyFrom);
								break;
							}
						}
					}
					else
					{
						variant = text;
					}
					if (parseTextCodes)
					{
						entry.EnglishTexts[slot] = variant;
					}
					else
					{
						entry.Texts[slot] = variant;
					}
				}
			}
		}
		if (parseTextCodes)
		{
			if (alternate == -1)
			{
				Localization.BuildLookup();
			}
		}
		else if (CGameSys.m_pDevMode.GetBool())
		{
			// In dev mode, every entry whose slot 0 still holds the English reference is logged.
			for (int i = 0; i < Localization.Entries.Length; i++)
			{
				if (object.ReferenceEquals(Localization.Entries[i].Texts[0], Localization.Entries[i].EnglishTexts[0]))
				{
					Debug.Log("Info: TextCode '" + Localization.Entries[i].Code + "' is only in EnglishText\n");
				}
			}
			if (Localization.ModdedEntries != null)
			{
				var modded = Localization.ModdedEntries.First as LangEntry;
				while (modded != null)
				{
					if (object.ReferenceEquals(modded.Texts[0], modded.EnglishTexts[0]))
					{
						Debug.Log("Info: Modded TextCode '" + modded.Code + "' is only in EnglishText\n");
					}
					modded = modded.Next as LangEntry;
				}
			}
		}
		if (!parseModded && ModFile.ModList != null)
		{
			// Mods are visited from the last in ModList back to the first, and each overwrites
			// earlier texts for shared codes, so the first mod's file has the final say.
			lanName += "_Mod";
			string modFile = baseDir + "/lang_" + lanName + ".Txt";
			var mod = ModFile.ModList.Last() as WorkshopItem2;
			while (mod != null)
			{
				string modPath = mod.RootPath + modFile;
				if (ModFile.FileExists(modPath, false))
				{
					if (Localization.ModdedEntries == null)
					{
						Localization.ModdedEntries = new NodeList();
					}
					Localization.ParseLanguageFile(mod.RootPath + baseDir, lanName, altVersion, parseTextCodes, true);
				}
				mod = mod.Previous as WorkshopItem2;
			}
		}
		return;
	}

	private static void ResetAll()
	{
		for (int i = 0; i < Localization.Entries.Length; i++)
		{
			Localization.Entries[i].Reset();
		}
		if (Localization.ModdedEntries != null)
		{
			var entry = Localization.ModdedEntries.First as LangEntry;
			while (entry != null)
			{
				entry.Reset();
				entry = entry.Next as LangEntry;
			}
		}
		return;
	}

	public static void BuildLookup()
	{
		// Built once. Later calls keep the existing dictionary, including any modded codes added
		// to it.
		if (Localization.EntryLookup != null)
		{
			return;
		}
		Localization.EntryLookup = new Dictionary<string, LangEntry>(Localization.Entries.Length);
		for (int i = 0; i < Localization.Entries.Length; i++)
		{
			try
			{
				// Dictionary.Add throws for a repeated code. The first entry with that code stays
				// in the lookup, and each later duplicate is logged.
				Localization.EntryLookup.Add(Localization.Entries[i].Code, Localization.Entries[i]);
			}
			catch (Exception)
			{
				Debug.LogError(string.Format("Code '{0}' is duplicated in Language file!", Localization.Entries[i].Code));
			}
		}
		return;
	}

	public static string GetTextAlt(string textCode, bool reportErrors, bool engIfNoText)
	{
		return Localization.GetText(textCode, reportErrors, (!engIfNoText) ? 0 : 1);
	}

	/// <summary>
	/// engIfNoText is the slot index, 0 or 1. An unknown code returns the code itself when
	/// reportErrors is set, and null otherwise.
	/// </summary>
	public static string GetText(string textCode, bool reportErrors = true, int engIfNoText = 0)
	{
		var entry = Localization.FindEntry(textCode, false);
		if (entry != null)
		{
			return entry.Texts[engIfNoText];
		}
		return ((!reportErrors) ? null : textCode);
	}

	/// <summary>
	/// Needs EntryLookup to exist, so the code pass must have run. An unknown code gives
	/// placeholder entry 0 with a warning when reportErrors is set, and null otherwise.
	/// </summary>
	public static LangEntry FindEntry(string textCode, bool reportErrors = true)
	{
		LangEntry entry;
		if (Localization.EntryLookup.TryGetValue(textCode, out entry))
		{
			return entry;
		}
		if (reportErrors)
		{
			Debug.LogWarningFormat("Unknown TextCode '{0}'{1}", new object[] {textCode, MenuItem.DescribeLocation()});
			return Localization.Entries[0];
		}
		return null;
	}

	/// <summary>
	/// -1 until LoadLanguage stores the first alternate version.
	/// </summary>
	public static int AlternateIndex = -1;
	private static NodeList ModdedEntries;
	private static Dictionary<string, LangEntry> EntryLookup;
	public static string CurrentLanguage;
}
