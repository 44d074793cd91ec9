/*
 * Reads INI-style text into sections and entries, lets code read and change typed values, and
 * writes the text back with the original layout kept around them. Load reads a file and Parse
 * records, for each section header and key, its offset in Content. The constructor then merges
 * same-named files from the mod list over it, and such a merged file cannot be saved. Values stay
 * as text and are parsed to numbers on demand, with the number cached in the entry. Lookups fall
 * back to a Parent file through each section's ParentSection, which GetSection refreshes on every
 * call. Save copies the untouched text between the recorded offsets, puts in current values,
 * writes new keys at the head of their section and new sections after the file's text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace n
{
	public partial class IniFile
	{
	    public partial class CEntry:CombineSource
	    {
		/// <summary>
		/// Number means NumericValue was set in code and Value is null; Text means Value is
		/// unparsed text; Parsed means Value is text whose number is cached in NumericValue.
		/// </summary>
		public enum ValueKind
		{
			Number,
			Parsed,
			Text
		}

		public ValueKind Kind;
		public string Key;	// 變數名字(去掉前面的空白)
		public string Value;	// dat内容(去掉后面的空白)
		public string RawValue;	// origin : 初始的dat内容，用于存盘时判断这一项是否改变
		public double NumericValue;
		public CSection Section;
		/// <summary>
		/// KeyStart stays -1 for entries created in code, and Save writes those as new lines; a
		/// parsed entry is put back at this offset into Content.
		/// </summary>
		public int KeyStart;
		public int ValueStart;	// KeyStart: 变量名开始的序号；ValueStart : dat开始的序号
			
		public CEntry():base()
		{
			Kind = ValueKind.Number;	// type = 0
		    KeyStart = -1;
		}
		
		public override string ToString()
		    {
			return this.Key;
		    }
		    
		public void Reset()
		{
		    // KeyStart and ValueStart are kept, so a reset entry still maps to its old place in
		    // Content.
		    RawValue = Value = Key = null;
			NumericValue = 0.0;
			Section = null;
			Kind = ValueKind.Number;	// type = 0
		}
		    
		public void CopyFrom(CEntry other)
		{
			// Key, Section, RawValue and the offsets are not copied, so this entry keeps its own
			// place in the file.
			Value = other.Value;
			NumericValue = other.NumericValue;
			Kind = other.Kind;
		}

		/// <summary>
		/// True when NumericValue holds the value: a number that was set, or a text already parsed as one.
		/// </summary>
		public bool IsParsed()
		{
			return Kind != ValueKind.Text;
		}

		/// <summary>
		/// Parses a Text value once and caches the number in NumericValue; a text that is not a number
		/// stays Text and gives 0.
		/// </summary>
		public double GetDouble(bool warn = false)
		{
			// Number and Parsed both return the stored number, so a text is parsed only once until
			// SetString makes it Text again.
			if (Kind != ValueKind.Text)
			{
				return NumericValue;
			}
			if (MathHelper.TryParseDouble(Value, out NumericValue))
			{
				Kind = ValueKind.Parsed;
				return NumericValue;
			}
			if (!string.IsNullOrEmpty(Value))
			{
				char first = this.Value[0];
				// A text starting with a digit that TryParseDouble rejects still gets a number
				// from GameUtils.ParseDouble and is cached as Parsed.
				if (first >= '0' && first <= '9')
				{
					NumericValue = GameUtils.ParseDouble(Value, 0);
					Kind = ValueKind.Parsed;
				}
				else if (warn)
				{
					Debug.LogWarningFormat("'{0}' isn't a number for /{1}/{2} in CEntry.GetValue()\n", new object[]
					{
						this.Value,
						(this.Section != null) ? this.Section.Name : "<NoSection>",
						this.Key
					});
				}
			}
			// A non-numeric text stays Text, so every later call parses it again and may warn
			// again.
			return NumericValue;
		}

		public float GetFloat()
		{
			return (float)this.GetDouble(false);
		}

		public int GetInt(bool warn = true)
		{
			// The cast truncates toward zero: "3.9" gives 3 and "-2.5" gives -2. Unlike GetFloat,
			// this warns by default.
			return (int)this.GetDouble(warn);
		}

		/// <summary>
		/// A number that was set gives its value; a text is parsed as a decimal, else a hexadecimal integer.
		/// </summary>
		public long GetLong(bool warn = true)
		{
			// Only a Number uses the stored double. Parsed and Text re-read Value, so a long past
			// double precision such as 9007199254740993 keeps its last digit.
			if (this.Kind == ValueKind.Number)
			{
				return (long)this.NumericValue;
			}
			long result;
			if (long.TryParse(Value, out result))
			{
				return result;
			}
			// A value that is not a decimal long is tried as hexadecimal through
			// GameUtils.TryParseHex before giving 0.
			if (GameUtils.TryParseHex(Value, out result, true))
			{
				return result;
			}
			if (warn)
			{
				Debug.LogWarningFormat("{0} isn't a number for /{1}/{2} in CEntry.GetLong()", new object[]
				{
					this.Value,
					(this.Section != null) ? this.Section.Name : "<NoSection>",
					this.Key
				});
			}
			return 0L;
		}

		public bool GetBool()
		{
			// This goes through the integer, so "0.5" reads as false and "-1" as true.
			return this.GetInt(true) != 0;
		}

		public string GetString3(string defaultValue = "", bool useDefaultIfEmpty = false)
		{
			// A Number has no text, so it is formatted with MathHelper.FormatInvariant; Parsed and
			// Text return Value as written.
			if (this.Kind == ValueKind.Number)
			{
				return MathHelper.FormatInvariant(NumericValue);
			}
			if (useDefaultIfEmpty && (this.Value == null || this.Value.Length == 0))
			{
				return defaultValue;
			}
			return this.Value;
		}

		public void SetString(string value)
		{
			this.Value = value;
			// NumericValue is left as it is but ignored until the text is parsed again.
			this.Kind = ValueKind.Text;
		}

		public void SetDouble(double value)
		{
			this.NumericValue = value;
			// With Value null, GetString3 and WriteValue format NumericValue instead.
			this.Value = null;
			this.Kind = ValueKind.Number;
		}

		public void SetBool(bool value)
		{
			this.SetDouble((!value) ? 0.0 : 1.0);
		}
		
		public void WriteValue(ModFile file)
		{
			if (this.Value == null)
			{
				file.WriteString(MathHelper.FormatInvariant(NumericValue));
			}
			else if (this.Value.IndexOf("//") >= 0)
			{
				// Parse ends a value at "//", so a literal "//" is written as two look-alike slash
				// characters to keep the rest of the value on reload.
				file.WriteString(this.Value.Replace("//", "∕∕"));
			}
			else
			{
				file.WriteString(this.Value);
			}
		}
		}
		
		/// <summary>
		/// A section of one file. Entries are found by name through EntriesByName and kept in a
		/// linked chain starting at FirstEntry, while ParentSection lets a lookup fall back to the
		/// same section of the parent file.
		/// </summary>
		public class CSection:CombineSource
		{
		public string Name;	// 章节名(去掉中括号及中括号前的空白)
		public int EntryCount;	// Counter
		public CEntry FirstEntry;	// CEntry首地址
		/// <summary>
		/// IsAppended marks a section made in code rather than read from Content, which Save writes
		/// after the file's own text; IsReplaced, set by GetOrAddSection, makes AddEntry prepend
		/// and makes Save leave the section out.
		/// </summary>
		public bool IsAppended;
		public bool IsReplaced;
		public CSection ParentSection;
		public int FileOffset;	// 起始文件序号，used to write to the output file
		public int InsertOrder;// 在章节链表中的位置(序号)
		
		/// <summary>
		/// This map holds the first entry of each key; a later duplicate stays in the chain but
		/// cannot be reached by name.
		/// </summary>
		public Dictionary<string, CEntry> EntriesByName = new Dictionary<string, CEntry>();

		/// <summary>
		/// The section is one of the player's own file (GameUtils.Config), not of its parent file.
		/// </summary>
		public bool ima
		{
			get
			{
				CSection own;
				return GameUtils.Config != null && GameUtils.Config.SectionsByName.TryGetValue(Name, out own) && own == this;
			}
		}

		public CSection() : base()
		{
			
		}
		
		public override string ToString()
		{
			return this.Name;
		}	
			
		    public CEntry GetNextEntry()
		{
			// This returns the entry after FirstEntry, not FirstEntry itself.
			return (this.FirstEntry != null) ? (this.FirstEntry.Next as CEntry) : null;
		}

		public CEntry FindEntry(string key, bool localOnly = false)
		{
			// Look for CEntry in Hash
			CEntry result;
			if (this.EntriesByName.TryGetValue(key, out result))
			{
			return result;
			}
			// localOnly only skips this section's parent, since the parent's own lookup uses the
			// default and continues up its chain. ParentSection is whatever the last
			// IniFile.GetSection call for this name set.
			if( ParentSection != null && !localOnly  )
				return( ParentSection.FindEntry(key) );
			return( null );
			
		}

		public string GetString4(string key, string defaultValue, bool useDefaultIfEmpty = true)
		{
			// By default a missing key and an empty value both give defaultValue here, unlike
			// IniFile.GetString2, which returns an empty value as it is.
			CEntry entry = this.FindEntry(key, false);
			if (entry == null)
			{
				return defaultValue;
			}
			return entry.GetString3(defaultValue, useDefaultIfEmpty);
		}

		public bool TryGetString(string key, string defaultValue, out string value, bool useDefaultIfEmpty = true)
		{
			CEntry entry = this.FindEntry(key, false);
			if (entry == null)
			{
				value = defaultValue;
				// The result is true whenever the key exists, even if defaultValue was used in
				// place of an empty value.
				return false;
			}
			value = entry.GetString3(defaultValue, useDefaultIfEmpty);
			return true;
		}

		public bool GetBool(string key, bool defaultValue)
		{
			// defaultValue is turned into an int through GameUtils.Index, and the stored value
			// counts as true when GetInt gives anything but 0.
			return this.GetInt(key, GameUtils.Index(defaultValue), true) != 0;
		}

		public int GetInt(string key, int defaultValue, bool warn = true)
		{
			CEntry entry = this.FindEntry(key, false);
			if (entry == null)
			{
				return defaultValue;
			}
			return entry.GetInt(warn);
		}

		public long GetLong(string key, long defaultValue, bool warn = true)
		{
			CEntry entry = this.FindEntry(key, false);
			if (entry == null)
			{
				return defaultValue;
			}
			return entry.GetLong(warn);
		}

		public float GetFloat(string key, float defaultValue, bool warn = true)
		{
			return (float)this.GetDouble(key, (double)defaultValue, warn);
		}

		public double GetDouble(string key, double defaultValue, bool warn = true)
		{
			CEntry entry = this.FindEntry(key, false);
			if (entry == null)
			{
				return defaultValue;
			}
			return entry.GetDouble(warn);
		}

		public bool SetString(string key, string value, IniFile ini)
		{
			// Can't be NULL, use Remove
			DebugAssert.Assert(!(null == value ), "Setting a NULL value");
			
			// Get Targeted Element
			CEntry entry = this.FindEntry(key, true);
			// The lookup is local, so a key inherited from the parent is left unchanged. A missing
			// key is added through ini under this section's name, which may create that section in
			// ini.
			if (entry == null)
			{
				// Create a new Element in Ini.Section List
				return( ini.SetString( this.Name, key, value ));
			}
			
			entry.SetString(value);
			return( true );
		}

		public bool SetDouble(string key, double value, IniFile ini)
		{
			// As in SetString, only this section is searched before the key is added through ini.
			CEntry entry = this.FindEntry(key, true);
			if (entry == null)
			{
				return ini.SetDouble(this.Name, key, value);
			}
			entry.SetDouble(value);
			return true;
		}

		public bool SetBool(string key, bool value, IniFile ini)
		{
			return this.SetDouble(key, (!value) ? 0.0 : 1.0, ini);
		}
		
		}
		
			
		// ================================ */
		public Dictionary<string, CSection> SectionsByName = new Dictionary<string, CSection>();
		/// <summary>
		/// This name replaces a leading "Self" part in SplitFullKey.
		/// </summary>
		public string SelfSectionName = "Self";
		/// <summary>
		/// Every added section is kept here in insertion order, including duplicates that
		/// SectionsByName does not hold, and Save walks this list to find the next section to
		/// write.
		/// </summary>
		public NodeList SectionList;
		/// <summary>
		/// This counter numbers sections created in code; its value becomes their FileOffset and
		/// sets the order in which Save appends them.
		/// </summary>
		public int SectionCounter = 0;
		/// <summary>
		/// Counts only the entries made by SetString and SetDouble.
		/// </summary>
		public int EntryCounter = 0;
		/// <summary>
		/// Set when a file was merged on top; Save refuses to write such a file.
		/// </summary>
		public bool IsModded = false;
		/// <summary>
		/// Holds the text of the last file loaded, and the offsets of parsed sections and entries
		/// index into it.
		/// </summary>
		public string Content;
		/// <summary>
		/// Set to -1 after a failed Load, which is what IsLoaded checks.
		/// </summary>
		public int ContentLength;
		public string FilePath;
		
		
		/// <summary>
		/// These characters end a section name, so an unclosed '[' takes the rest of its line.
		/// </summary>
		private static readonly char[] SectionEndChars = new char[]
		{
			']',
			'\n',
			'\r'
		};

		/// <summary>
		/// The file that lookups fall back to when a section or key is missing here.
		/// </summary>
		public IniFile Parent = null;

		public IniFile(string path = null, bool warnIfMissing = true, bool renameDuplicates = false)
		{
			this.Content = null;
			this.ContentLength = 0;
			this.SectionList = new NodeList();
			this.SectionCounter = (this.EntryCounter = 0);
			this.Parent = null;
			if (path != null)
			{
				this.Load(path, warnIfMissing, false, renameDuplicates);
				if (ModFile.ModList != null)
				{
					// Mods are visited from the last in ModList back to the first, and each merge
					// overwrites matching keys, so the first mod in the list wins: with mods A
					// then B, B loads first and A's values replace B's.
					string modPath = ModFile.AddModSuffix( path );
					for( WorkshopItem2 item = ModFile.ModList.Last() as WorkshopItem2; item != null; item = item.Previous as WorkshopItem2 )
					{
						string text = item.RootPath + modPath;
						if( ModFile.FileExists(text, false) )
						{
							Load( text, true, true, renameDuplicates );
						}
					}
				}
			}
		}

		// ************************************************************************
		// Purpose:	获得下一行的起始序号
		// ************************************************************************
		public int NextLineIndex(int index)
		{
			// Returns the index just past the next '\n' at or after index, or -1 when there is
			// none, which ends the callers' scans.
			index = this.Content.IndexOf('\n', index);
			if (index >= 0)
			{
				index++;
			}
			return index;
		}

		// ************************************************************************
		// Purpose:	从当前文件序列号，开始推进到下一个符号
		// ************************************************************************
		public char ReadChar(ref int index)
		{
			// Past the end it returns '\0' yet still advances, so callers that step back with
			// index - 1 land on the end of Content.
			if (index >= Content.Length)
			{
				index++;
			    return( '\0' );
			}
			// pick out the character of the current position and move the position to the next in File Content
			char result = Content[index++];
			if (result == '/' && index < this.Content.Length && this.Content[index] == '*')
			{
				// check if character is 1st of a comment string
				int end = this.Content.IndexOf("*/", index + 1);
				if (end >= 0)
				{
					index = end + 2;
				    return( this.ReadChar(ref index) );
				}
			}
			return result;
		}

		// ************************************************************************
		// Purpose:	查找所有的C_Section项
		// ************************************************************************
		public void Parse(bool merge, bool renameDuplicates)
		{
			// Scans Content line by line: a line whose first character is '[' opens a section, and
			// other lines outside a section are skipped. Within a section, each line that does not
			// start with whitespace or "//" holds a key with an optional '=' value.
			int pos = 0;
			while (true)
			{
				char ch = this.ReadChar(ref pos);
				if (ch != '[')
				{
					// pos is already past the character just read, so pos - 1 also catches the
					// case where that character was the '\n' of an empty line.
					pos = this.NextLineIndex(pos - 1);
					if (pos < 0)
					{
						break;
					}
				}
				else
				{
					// The name runs from after '[' to the first ']' or line end, and FileOffset
					// keeps this position so Save can find the header again.
					int endPos = this.Content.IndexOfAny(IniFile.SectionEndChars, pos);
					if (endPos < 0)
					{
						break;
					}
					string text = this.Content.Substring(pos, endPos - pos);
					CSection section;
					// When merging, a section of the same name that is already loaded is reused,
					// so its entries are updated rather than duplicated.
					if (!merge || (section = this.GetSection(text, false, false)) == null)
					{
						section = new CSection();
						section.Name = text;
						this.AddSection(section, renameDuplicates, true);
					}
					section.FileOffset = pos;
					pos = this.NextLineIndex(pos);
					
					// Scan Section Content one by one Lines
					while (pos >= 0 && pos < this.Content.Length)
					{
						char ch2 = this.Content[pos];
						// A line starting with '[' ends this section and goes back to the outer
						// loop, which reads the '[' again.
						if (ch2 == '[')
						{
							break;
						}
						// Blank lines and lines starting with a space or tab are skipped whole, so
						// an indented key is not read.
						if (ch2 != '\n' && ch2 != '\r' && ch2 != ' ' && ch2 != '\t')
						{
							if (ch2 != '/' || GameUtils.CharAtOrZero(this.Content, pos + 1) != '/')
							{
								// The first character joins the key without a test. The key ends
								// before the first space, tab, '=', line end, end of text or "//",
								// and pos ends one past that delimiter, hence pos - 1 in the key's
								// length.
								int keyStart = pos++;
								while (true)
								{
									// Key == any string before '\n' or '/' or '='
									ch2 = this.ReadChar(ref pos);
									if (ch2 == ' ' || ch2 == '\t' || ch2 == '=' || ch2 == '\n' || ch2 == '\r' || ch2 == '\0' || (ch2 == '/' && GameUtils.CharAtOrZero(this.Content, pos) == '/'))
									{
										break;
									}
								}
								// One Row key extraction
								text = this.Content.Substring(keyStart, pos - 1 - keyStart);
									
								CEntry entry;
								// When merging, an existing key keeps its original KeyStart and
								// only gets the new value. New entries are prepended, so the chain
								// holds a section's keys in reverse file order, and Save orders
								// them by KeyStart.
								if (!merge || (entry = section.FindEntry(text, false)) == null)
								{
									entry = new CEntry();
									entry.Key = text;
									entry.KeyStart = keyStart;
									entry.Kind = CEntry.ValueKind.Text;
									this.AddEntry(section, entry, true);
								}
								// If there is no '=', the next line is searched for starting from
								// the key's delimiter.
								int nextLine = pos - 1;
								while (ch2 == ' ' || ch2 == '\t')
								{
									ch2 = this.ReadChar(ref pos);
								}
								if (ch2 == '=')
								{
									do
									{
										ch2 = ReadChar(ref pos);
									}
									while (ch2 == ' ' || ch2 == '\t');
									// ValueStart is the first non-blank character after '='; for
									// "Key =" at a line end it is the line end itself, which gives
									// an empty value.
									entry.ValueStart = pos - 1;
									while (true)
									{
										// get value content till '\n' or Zero() or '/'
										if (ch2 == '\n' || ch2 == '\r' || ch2 == '\0' || (ch2 == '/' && GameUtils.CharAtOrZero(this.Content, pos) == '/'))
										{
											// pos is stepped back onto the terminator, making it
											// the value's exclusive end.
											pos--;
											break;
										}
										ch2 = this.ReadChar(ref pos);
									}
									nextLine = this.NextLineIndex(pos);
									if (pos > entry.ValueStart)
									{
										// Trailing spaces and tabs are trimmed, never going before
										// ValueStart: "Speed = 2.5  // fast" gives Value "2.5".
										while (true)
										{
											// check ending of value
											ch2 = this.Content[pos - 1];
											if (ch2 != ' ')
											{
												if (ch2 != '\t')
												{
													break;
												}
											}
											pos--;
											if (pos == entry.ValueStart)
											{
												break;
											}
										}
									}
									entry.Value = this.Content.Substring(entry.ValueStart, pos - entry.ValueStart);
									// move number forward one row
									pos = nextLine;
								}
								else
								{
									// A key with no '=' gets an empty value; when merging, it is
									// also removed from lookup, which hides a key set by an
									// earlier file. The next line starts after the key's delimiter.
									pos = this.NextLineIndex(nextLine);
									// ValueStart is left at its default of 0 for a new bare key,
									// and Save reads that as a key written without '='.
									entry.Value = string.Empty;
									if (merge)
									{
										section.EntriesByName.Remove(entry.Key);
									}
								}
								// RawValue is set after AddEntry, which clears it, and Save uses
								// its length to skip the old value text.
								entry.RawValue = entry.Value;
								continue;
							}
						}
						pos = this.NextLineIndex(pos);
					}
					// The inner loop stops at a '[' line or at the end, where -1 means no lines
					// are left.
					if (pos < 0)
					{
						break;
					}
				}
			}
		}

		public void AddSection(IniFile.CSection section, bool renameDuplicates = false, bool reset = true)
		{
			DebugAssert.Assert(!(section == null), string.Empty);
			// With reset the section starts with no entries and no parent, and with IsAppended and
			// IsReplaced cleared; callers that need those flags set them after this call.
			if (reset)
			{
				section.FirstEntry = null;
				section.EntryCount = 0;
				section.IsAppended = (section.IsReplaced = false);
				section.ParentSection = null;
			}
			// The section joins the list even when its name is taken, so it still takes part in
			// Save.
			section.InsertOrder = this.SectionList.Count;
			this.SectionList.Add(section);
			IniFile.CSection existing;
			if (this.SectionsByName.TryGetValue(section.Name, out existing))
			{
				// Renaming tries Name.000, Name.001 and so on, so a second "[Item]" becomes
				// "Item.000" unless that name exists already.
				if (renameDuplicates)
				{
					string baseName = section.Name;
					int i = 0;
					for (; i < 100000; i++)
					{
						section.Name = baseName + '.' + i.ToString("D3");
						if (!this.SectionsByName.TryGetValue(section.Name, out existing))
						{
							this.SectionsByName.Add(section.Name, section);
							break;
						}
					}
					if (i == 100000)
					{
						Debug.LogWarningFormat("Section '{0}' is already duplicated {1} times in '{2}'", new object[]
                {
						baseName,
						100000,
						this.FilePath
                });
					}
				}
				else
				{
					// Without renaming, the later section stays in the list, but lookups by name
					// keep finding the first one.
					Debug.LogWarningFormat("Section '{0}' appears more than once in '{1}'", new object[]
                {
					section.Name,
					this.FilePath
                });
				}
			}
			else
			{
				this.SectionsByName.Add(section.Name, section);
			}
		}

		public void AddEntry(IniFile.CSection section, IniFile.CEntry entry, bool prepend = false)
		{
			DebugAssert.Assert(!(section == null), string.Empty);
			DebugAssert.Assert(!(entry == null), string.Empty);
			// RawValue is cleared here, and callers that parse or set text assign it after this
			// call.
			entry.RawValue = null;
			section.EntryCount++;
			entry.Section = section;
			IniFile.CEntry existing;
			// A duplicate key gets a warning and is only linked into the chain, while the name
			// lookup keeps the earlier entry.
			if (section.EntriesByName.TryGetValue(entry.Key, out existing))
			{
				Debug.LogWarningFormat("Entry '{0}' appears more than once in Section '{1}' of '{2}'\n", new object[]
				{
					entry.Key,
					section.Name,
					FilePath
				});
			}
			else
			{
				section.EntriesByName.Add(entry.Key, entry);
			}
			// Parsed entries and those of a replaced section go to the head of the chain; all
			// others are inserted in ordinal key order.
			if (prepend || section.IsReplaced)
			{
				if (section.FirstEntry != null)
			        entry.InsertBefore(section.FirstEntry);
			    section.FirstEntry = entry;
			}
			else
			{
				IniFile.CEntry current = section.FirstEntry;
				if( current == null )
				{
					section.FirstEntry = entry;
					return;
				}
				// Walks to the first key not less than the new one: with "A" and "C" in place, "B"
				// goes before "C" and "D" goes after "C".
				while (string.CompareOrdinal(entry.Key, current.Key) > 0)
				{
					IniFile.CEntry next = (IniFile.CEntry)(current.Next);
					if (next == null)
					{
						entry.InsertAfter(current);
						return;
					}
					current = next;
				}
				entry.InsertBefore(current);
				// Inserting before the head means FirstEntry must move to the new entry.
				if (current == section.FirstEntry)
				{
					section.FirstEntry = entry;
				}
			}
		}

		public void RemoveSection(IniFile.CSection section)
		{
			DebugAssert.Assert(!(section == null), string.Empty);
			// Only an empty section may be removed, and its entries are not unlinked here.
			DebugAssert.Assert(section.EntryCount == 0, string.Empty);
			SectionList.Remove(section);
			SectionsByName.Remove(section.Name);
		}

		public void RemoveEntry(IniFile.CEntry entry)
		{
			DebugAssert.Assert(!(entry == null), string.Empty);
			DebugAssert.Assert(!(entry.Section == null), string.Empty);
			if (entry.Section != null)
			{
				// Removing the head moves FirstEntry to the next entry and clears that entry's
				// back link before this entry is unlinked.
				if (entry == entry.Section.FirstEntry)
				{
					entry.Section.FirstEntry = (entry.Next as IniFile.CEntry);
					if (entry.Section.FirstEntry != null)
					{
						entry.Section.FirstEntry.Previous = null;
					}
				}
				entry.Section.EntriesByName.Remove(entry.Key);
				IniFile.CSection section = entry.Section;
				section.EntryCount--;
				DebugAssert.Assert(entry.Section.EntryCount >= 0, string.Empty);
			}
			entry.Remove();
		}

		public int SectionCount()
		{
			return (this.SectionList != null) ? this.SectionList.Count : 0;
		}

		// ************************************************************************
		// Purpose:	查找指定名字的章节
		// ************************************************************************
		public IniFile.CSection GetSection(string name, bool create = false, bool localOnly = false)
		{
			DebugAssert.Assert(!(name == null), string.Empty);
			
			// 存在
			CSection section;
			// A local section's ParentSection is reset on every lookup, either to the parent
			// file's same-named section or to null when localOnly is set or there is no parent,
			// and later FindEntry calls on the section follow this link.
			if (SectionsByName.TryGetValue(name, out section))
			{
				if (this.Parent != null && !localOnly)
				{
					section.ParentSection = this.Parent.GetSection(name, false, false);
				}
				else
				{
					section.ParentSection = null;
				}
				return( section );
			}
			else if (this.Parent != null && !localOnly)
			{
				// recurse into the parent
				if (this.Parent != null && !localOnly)
				{
					// A section found only in the parent is returned as that same object, so
					// changes made through it reach the parent file.
					section = this.Parent.GetSection(name);
					if( section != null )
						return( section );
				}
			}
				
			// 不存在, create = 是否指定创建
			if (create)
			{
				// This is reached only when neither this file nor, unless localOnly is set, its
				// parents have the name.
				CSection newSection = new CSection();
				newSection.FileOffset = ++this.SectionCounter;
				newSection.Name = name;
				this.AddSection(newSection, false, true);
				// Set after AddSection, whose reset would clear it, so that Save writes the
				// section after the original text.
				newSection.IsAppended = true;
				return( newSection );
			}
			return( null );
		}

		public IniFile.CEntry GetEntry(string sectionName, string key, bool localOnly = false)
		{
			if (sectionName == null || key == null)
			{
				return( null );
			}
			CSection section = this.GetSection(sectionName, false, localOnly);
			if (section == null)
			{
				return( null );
			}
			// FindEntry may follow ParentSection, which the GetSection call just set; with
			// localOnly that link is null, so the search stays local.
			return section.FindEntry(key, false);
		}

		public void Clear()
		{
			// The counters, ContentLength, FilePath and IsModded are not reset here.
			this.Content = null;
			this.SectionList = new NodeList();
			this.SectionsByName.Clear();
			if (this.Parent != null)
			{
				this.Parent = null;
			}
		}

		// ************************************************************************
		// Purpose:	找到C_Section链表的第1个元素
		// ************************************************************************
		public IniFile.CSection FirstSection()
		{
			return (this.SectionList.First as IniFile.CSection);
		}

		// ************************************************************************
		// Purpose:	找到C_Section链表的最后1个元素
		// ************************************************************************
		public IniFile.CSection LastSection()
		{
			return (this.SectionList.Last() as IniFile.CSection);
		}

		// ************************************************************************
		// Purpose:	假设文件加载成功，则size >= 0
		// ************************************************************************
		public bool IsLoaded()
		{
			// This is also true for a file built without a path, whose ContentLength is 0.
			return this.ContentLength >= 0;
		}

		// ************************************************************************
		// Purpose:	加载Ini配置文件，并存储起来，以便方便后续高效的处理
		// ************************************************************************
		public bool Load(string path, bool warnIfMissing = true, bool merge = false, bool renameDuplicates = false)
		{
			DebugAssert.Assert(!(path == null), string.Empty);
			if (!merge)
			{
				FilePath = path;
				Clear();
			}
			else
			{
				this.IsModded = true;
			}
			// Content is replaced even when merging, so offsets recorded from an earlier file no
			// longer index into it.
			Content = ModFile.ReadTextFile(path, false);
			if (Content == null)
			{
				if (warnIfMissing)
				{
					UnityEngine.Debug.LogWarningFormat("Can't find Ini '{0}'\n", new object[]
					{
						path
					});
				}
				ContentLength = -1;
				return false;
			}
			ContentLength = Content.Length;
			this.Parse(merge, renameDuplicates);
			return true;
		}

		public bool Save(string path = null)
		{
			if (path == null)
				path = FilePath;
			if (this.IsModded)
			{
				DebugAssert.Assert(false, "Trying to save a Modded .ini => " + path);
				return false;
			}
			if (ModFile.IsRelativePath(path))
			{
				// A relative path is placed under the folder returned by
				// ModFile.GetPersistentPath.
				path = ModFile.GetPersistentPath() + path;
			}
			string tempPath = path;
			// Output goes to path + "-new" and is moved onto path only after every section has
			// been written.
			tempPath += "-new";
			ModFile file = ModFile.CreateTextFile(tempPath, false);
			if (file == null)
			{
				Debug.LogWarning("Warning: can't create '" + tempPath + "' (read only file ?)\n");
				return false;
			}
			char closeBracket = ']';
			char openBracket = '[';
			char tab = '\t';
			char equals = '=';
			const string newLine = "\r\n";
			// pos is the next unwritten index in Content, and text between recorded offsets is
			// copied from there unchanged, so comments and layout survive.
			int pos = 0;
			// lastAppended becomes non-null once the file's own sections are done and sections
			// made in code are being written; skipping is true after a replaced section, while its
			// original text is being left out.
			CSection lastAppended = null;
			bool skipping = false;
			bool separatorWritten = false;
			while (true)
			{
				CSection section = this.SectionList.First as CSection;
				CSection next = null;
				
				// 普通节点
				if (lastAppended == null)
				{
					// Picks the original section with the lowest FileOffset not yet passed, which
					// is the next header in file order.
					while (section != null)
					{
						if (section.FileOffset >= pos && !section.IsAppended)
						{
							if (next == null || section.FileOffset < next.FileOffset)
							{
								next = section;
							}
						}
						section = (CSection)section.Next;
					}
				}
				if (next == null)
				{	// 特殊节点（新的需要写入）
					section = this.SectionList.First as CSection;
					// With no original section left, the rest of Content is copied once, unless it
					// follows a replaced section.
					if (lastAppended == null && !skipping)
					{
						int remaining = this.ContentLength - pos;
						DebugAssert.Assert(remaining >= 0 || this.ContentLength < 0, string.Empty);
						if (remaining > 0)
						{
							file.WriteString(this.Content.Substring(pos, remaining));
						}
					}
					// Sections made in code follow in FileOffset order, which is their creation
					// order from SectionCounter.
					while (section != null)
					{
						if( section.IsAppended)
						{
							if (lastAppended == null || section.FileOffset > lastAppended.FileOffset )
							{
								if (next == null || section.FileOffset < next.FileOffset)
								{
									next = section;
								}
							}
						}
						section = (CSection)section.Next;
					}
					// Before the first appended section, two line breaks separate it from the
					// file's text, if there was any.
					if (next != null && !separatorWritten && !next.IsReplaced)
					{
						if (this.ContentLength > 0)
						{
							file.WriteString(newLine);
							file.WriteString(newLine);
						}
						separatorWritten = true;
					}
					lastAppended = next;
				}
				if (next == null)
				{
					break;
				}
				section = next;
				// A replaced section writes nothing: the text before its '[' is copied, pos moves
				// past its ']', and skipping stops the text up to the next header from being
				// copied.
				if (section.IsReplaced)
				{
					if (!section.IsAppended)
					{
						if (!skipping)
						{
							file.WriteString(this.Content.Substring(pos, section.FileOffset - pos - 1));
						}
						pos = section.FileOffset + section.Name.Length + 1;
					}
					skipping = true;
				}
				else
				{
					if (section.IsAppended)
					{
						file.WriteChar(openBracket);
					}
					else
					{
						// Copies everything from pos up to and including this section's '['; after
						// a replaced section, only a '[' is written.
						if (!skipping)
						{
							file.WriteString(this.Content.Substring(pos, section.FileOffset - pos));
						}
						else
						{
							file.WriteChar(openBracket);
						}
						// Skips the old "[Name]", since the name is written from Name below.
						pos = section.FileOffset + section.Name.Length + 1;
						skipping = false;
					}
					file.WriteString(section.Name);
					file.WriteChar(closeBracket);
					// Entries made in code (KeyStart < 0) are written first, right after the
					// header text, and parsed entries then follow in KeyStart order, each with its
					// original text before it.
					CEntry pending = section.FirstEntry;
					bool isFirst = true;
					bool fromHead = true;
					while (true)
					{
						CEntry entry;
						CEntry found = null;
						if (pending != null)
						{
							// pending walks the chain for entries with KeyStart < 0, starting from
							// the head the first time and then from after the one last written.
							if (fromHead)
							{
								entry = section.FirstEntry;
								fromHead = false;
							}
							else
							{
								entry = (CEntry)pending.Next;
							}
							while (entry != null)
							{
								if (entry.KeyStart < 0)
								{
									found = entry;
									break;
								}
								entry = (entry.Next as CEntry);
							}
							pending = found;
						}
						// The parsed-entry search also runs on the first pass, so new entries can
						// be placed just before the first original key; the new entry itself stays
						// in pending.
						if (found == null || isFirst)
						{
							entry = section.FirstEntry;
							found = null;
							// Entry Order Sorting
							while (entry != null)
							{
								// Takes the lowest KeyStart at or after pos, and since pos only
								// grows, each parsed entry is written once.
								if (entry.KeyStart >= pos && entry.KeyStart < pos + this.ContentLength)
								{
									if (found == null || entry.KeyStart < found.KeyStart)
									{
										found = entry;
									}
								}
								entry = (CEntry)entry.Next;
							}
						}
						if (pending != null)
						{
							if (isFirst)
							{
								// The original text after the header up to the first key is kept
								// before the new lines, and a section with no parsed keys gets a
								// line break instead.
								if (found != null)
								{
									file.WriteString(this.Content.Substring(pos, found.KeyStart - pos));
									pos = found.KeyStart;
								}
								else
								{
									file.WriteString(newLine);
								}
								isFirst = false;
							}
							entry = pending;
							int width = entry.Key.Length;
							file.WriteString(entry.Key);
							// Pads the key with tabs to column 16 on 8-column stops: "Hp" gets two
							// tabs, a 13-character key one, and a key of 16 or more characters
							// none.
							while (width < 16)
							{
								file.WriteChar(tab);
								width += 8;
							}
							file.WriteChar(equals);
							file.WriteChar(tab);
							entry.WriteValue(file);
							file.WriteString(newLine);
						}
						else
						{
							// Stops when neither a new nor a parsed entry is left, and the text
							// after the last value is copied along with the next section.
							if (found == null)
							{
								break;
							}
							entry = found;
							if (entry.KeyStart > pos)
							{
								file.WriteString(this.Content.Substring(pos, entry.KeyStart - pos));
								pos = entry.KeyStart;
							}
							else
							{
								DebugAssert.Assert(entry.KeyStart == pos, string.Empty);
							}
							int keyLength = entry.Key.Length;
							// gap is the original text between key and value, such as " = ", and
							// it is copied so the spacing survives.
							int gap = entry.ValueStart - entry.KeyStart - keyLength;
							file.WriteString(entry.Key);
							if (gap > 0)
							{
								file.WriteString(this.Content.Substring(entry.KeyStart + keyLength, gap));
							}
							else if (entry.ValueStart == 0)
							{
								// A bare key: a value set since follows an '='.
								if (entry.Value == null || entry.Value.Length > 0)
								{
									// An empty text keeps the key bare.
									file.WriteString(" = ");
								}
							}
							else if (gap < 0)
							{
								Debug.LogErrorFormat("Ini entry mismatch for entry '/{0}/{1}", new object[]
								{
									((entry.Section != null) ? entry.Section.Name : "<NoSection>"),
									entry.Key
								});
							}
							entry.WriteValue(file);
							DebugAssert.Assert(entry.RawValue != null, string.Empty);
							// pos skips the old value by RawValue's length, or just the key for a
							// bare key, so the new value takes the place of the original text.
							if (entry.ValueStart > entry.KeyStart)
							{
								pos = entry.ValueStart + entry.RawValue.Length;
							}
							else
							{
								pos = entry.KeyStart + entry.Key.Length;
							}
						}
					}
					// Appended sections end with two line breaks.
					if (section.IsAppended)
					{
						file.WriteString(newLine);
						file.WriteString(newLine);
					}
				}
			}

			// The temporary file is closed before the move.
			ModFile.Close(ref file);
			ModFile.SafeMoveFile(tempPath, path);
			return true;
		}

		public string GetString2(string sectionName, string key, string defaultValue)
		{
			IniFile.CEntry entry = this.GetEntry(sectionName, key, false);
			if (entry == null)
			{
				// If the key is not found, the Parent file is asked with the same arguments before
				// the default is returned.
				if (this.Parent != null)
				{
					return this.Parent.GetString2(sectionName, key, defaultValue);
				}
				return defaultValue;
			}
			// An entry with an empty value returns it empty rather than defaultValue.
			return entry.GetString3(defaultValue, false);
		}

		public bool GetBool(string sectionName, string key, bool defaultValue)
		{
	        // Any nonzero integer reads as true, while "0.7" truncates to 0 and reads as false.
	        return this.GetInt(sectionName, key, defaultValue ? 1 : 0, true) != 0;
		}

		public int GetInt(string sectionName, string key, int defaultValue = 0, bool warn = true)
		{
			CEntry entry = this.GetEntry(sectionName, key, false);
			if (entry == null)
			{
				if (this.Parent != null)
				{
					// The parent is asked with warn set to true, whatever this call received.
					return this.Parent.GetInt(sectionName, key, defaultValue, true);
				}
				return defaultValue;
			}
			return entry.GetInt(warn);
		}

		public long GetLong(string sectionName, string key, long defaultValue, bool warn = true)
		{
			IniFile.CEntry entry = this.GetEntry(sectionName, key, false);
			if (entry == null)
			{
				if (this.Parent != null)
				{
					// As in GetInt, the parent is asked with warn set to true.
					return this.Parent.GetLong(sectionName, key, defaultValue, true);
				}
				return defaultValue;
			}
			return entry.GetLong(warn);
		}

		public double GetDouble(string sectionName, string key, double defaultValue, bool warn = true)
		{
			CEntry entry = this.GetEntry(sectionName, key, false);
			if (entry == null)
			{
				// As in GetInt, the parent is asked with warn set to true.
				if (this.Parent != null)
					return this.Parent.GetDouble(sectionName, key, defaultValue, true);
				return defaultValue;
			}
			return entry.GetDouble(warn);
		}

		public float GetFloat(string sectionName, string key, float defaultValue)
		{
			// Warnings are always on here.
			return (float)this.GetDouble(sectionName, key, (double)defaultValue, true);
		}

		// ************************************************************************
		// Purpose:	写入或更新1项，返回成功与否
		// ************************************************************************
		public bool SetString(string sectionName, string key, string value)
		{
    		DebugAssert.Assert( !( value == null ), string.Empty );	// can't be NULL, use Remove

			// With localOnly, a key that exists only in Parent gets its own copy in this file, and
			// the parent is left unchanged.
			CEntry entry = this.GetEntry(sectionName, key, true);
			if (entry == null)
			{
				// Creates the section in this file if it is missing, and a section made this way
				// is marked appended.
				CSection section = this.GetSection(sectionName, true, true);
				if (section == null)
				{
					return false;
				}
				entry = new CEntry();
				++this.EntryCounter;
				entry.Key = key;
				entry.SetString(value);
				// KeyStart stays -1, so Save writes this entry as a new line, and AddEntry orders
				// it by key unless the section is replaced.
				this.AddEntry(section, entry, false);
				entry.RawValue = entry.Value;
				return true;
			}
			entry.SetString(value);
			return true;
		}

		public bool SetBool(string sectionName, string key, bool value)
		{
			return this.SetDouble(sectionName, key, value ? 1.0 : 0.0);
		}

		public bool SetULong(string sectionName, string key, ulong value)
		{
			// Stored as decimal text, so reading it back goes through GetLong's parsing.
			return this.SetString(sectionName, key, value.ToString());
		}

		public bool SetDouble(string sectionName, string key, double value)
		{
			IniFile.CEntry entry = this.GetEntry(sectionName, key, true);
			if (entry == null)
			{
				IniFile.CSection section = this.GetSection(sectionName, true, true);
				if (section == null)
				{
					return false;
				}
				entry = new IniFile.CEntry();
				this.EntryCounter++;
				entry.Key = key;
				// The entry is Number-kind before it joins the section, and its RawValue stays
				// null, which Save does not read for an entry with KeyStart -1.
				entry.SetDouble(0.0);
				this.AddEntry(section, entry, false);
			}
			entry.SetDouble(value);
			return true;
		}

		public IniFile.CSection GetOrAddSection(string name, bool replace = true, bool create = true)
		{
			// Looks only in this file and creates the section when create is set; with replace
			// true, AddEntry prepends to it and Save leaves it out.
			IniFile.CSection section = this.GetSection(name, create, true);
			if (section != null)
			{
				section.IsReplaced = replace;
			}
			return section;
		}

		public static string[] SplitKey(string key)
		{
			// key must not be empty: "{Sec.Key}" loses its first and last characters and then
			// splits on '.' into "Sec" and "Key".
			if (key[0] == '{')
			{
				key = key.Substring(1, key.Length - 2);
			}
			return key.Split(new char[]
			{
				'.'
			});
		}

		public string[] SplitFullKey(string key, out string prefix)
		{
			int start = 0;
			int length = key.Length;
			if (key[0] == '{')
			{
				start = 1;
				length -= 2;
			}
			// Text before '>' becomes prefix and the rest the key: "{Rank>Player.Level}" gives
			// prefix "Rank" and the parts "Player" and "Level"; with no '>', prefix is null.
			int arrow = key.IndexOf('>');
			if (arrow >= 0)
			{
				prefix = key.Substring(start, arrow - start);
	   			length -= arrow - start + 1;
				start = arrow + 1;
			}
			else
			{
				prefix = null;
			}			
			if (start > 0)
			{
				key = key.Substring(start, length);
			}
			string[] parts = key.Split(new char[]
			{
				'.'
			});
			// Only the first part is mapped, so "Self.Name" reads from the section named by
			// SelfSectionName.
			if (parts[0] == "Self")
			{
				parts[0] = this.SelfSectionName;
			}
			return parts;
		}

		public IniFile.CEntry FindEntry(string key, bool localOnly = false)
		{
			// The key needs at least two parts, since a key with no '.' makes parts[1] throw
			// IndexOutOfRangeException.
			string[] parts = IniFile.SplitKey(key);
			return this.GetEntry(parts[0], parts[1], localOnly);
		}

		public float GetFloatByKey(string key, float defaultValue = 0f)
		{
			string[] parts = IniFile.SplitKey(key);
			return this.GetFloat(parts[0], parts[1], defaultValue);
		}

		public double GetDoubleByKey(string key, double defaultValue = 0.0)
		{
			string[] parts = IniFile.SplitKey(key);
			// A key that does not split into two parts returns 0.0, not defaultValue.
			if (parts.Length != 2)
			{
				Debug.LogWarningFormat("Warning: '{0}' isn't an Ini{1}", new object[]
				{
					key,
					MenuItem.DescribeLocation()
				});
				return 0.0;
			}
			return this.GetDouble(parts[0], parts[1], defaultValue, true);
		}

		// ************************************************************************
		// Purpose:	支持3种格式:
		//   1) Current section, e.g. "Text"
		//   2) Other section, e.g. "{Special.Text}"
		//   3) Section from variable, e.g. "{<Name>.Text}"
		// ************************************************************************
		public string GetStringByKey(string key, string defaultValue = "", int variant = 0)
		{
			string prefix;
			string[] parts = SplitFullKey(key, out prefix);
			// With no prefix, the key names a section and an entry, and the stored text is
			// returned.
			if (prefix == null)
			{
				if (parts.Length < 2)
				{
					Debug.LogWarningFormat("'{0}' isn't a {{Section.Entry}} string. You wanted to call GetString(Section, Entry, Default), right ?\n", new object[]
					{
						key
					});
					return string.Empty;
				}
				return GetString2(parts[0], parts[1], defaultValue);
			}
			// With a prefix, the integer value is formatted with at least two digits and appended,
			// so prefix "Rank" and value 7 look up the text "Rank07".
			if (prefix.Length > 0)
			{
				return Localization.GetText(prefix + string.Format("{0:00}", GetInt(parts[0], parts[1], 0, true)), true, variant);
			}
			// An empty prefix, as in "{>...}", localizes either the single part itself or the text
			// stored under the given section and entry.
			if (parts.Length <= 1)
			{
				return Localization.GetText(parts[0], true, variant);
			}
			return Localization.GetText(GetString2(parts[0], parts[1], string.Empty), true, variant);
		}
	}

}
