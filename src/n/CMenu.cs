/*
 * Reads a line-based menu script into a CMenu's items, fonts, variables, background and flags, and
 * then runs the loaded menu each frame: drawing, input, enter and exit actions, focus passed down
 * through submenus, and a 3D background quad. LoadMenu clears the static font table, variable pool
 * and dictionaries, borrows a MenuSlot from a shared ring, then calls ParseMenuScript.
 * ParseMenuScript handles preprocessor lines, includes and loop macros by recursion and sends
 * every other keyword to its own branch. During parsing, items and their actions build up as
 * newest-first linked chains, and LoadMenu then reverses them into arrays in script order. Fonts,
 * variables, the slot ring and the 3D layer bookkeeping are static and shared by every menu, so
 * each load starts by resetting them. Because of that, only one menu can be parsed at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace n
{
	public partial class CMenu : CombineSource
	{
		/// <summary>
		/// The defaults ShrinkLeft 0 and ShrinkRight 1280 are exactly the pair ProcessFrame treats
		/// as "no ShrinkTo given", so changing either value changes how a horizontal offset is
		/// applied.
		/// </summary>
		public CMenu()
		{
			this.BackgroundImage = (this.GameBackgroundImage = null);
			this.HoverItem = null;
			this.ShrinkLeft = 0f;
			this.ShrinkRight = 1280f;
			this.SymbolScale = 1f;
			this.GenerationSeen = 0;
		}

		/// <summary>
		/// Builds the five default script variables, then the slot ring. Each MenuSlot's
		/// constructor reads DefaultVariables[i].Name to key its entries, so this order must be
		/// kept.
		/// </summary>
		public void InitializeMenuSystem()
		{
			// One owner entry per 3D background object, so ProcessFrame can tell when a layer must
			// be rebuilt for a different menu.
			CMenu.Background3DOwners = new CMenu[CGameSys.m_pCurrent.m_Background3D.Length];
			for (int i = 0; i < 5; i++)
			{
				// (char)(49 + i) gives '1' to '5', so the parsed lines are "$1 0" through "$5 0".
				// Each one defines a '$' script variable whose value is "0".
				string text = string.Format("${0} 0", (char)(49 + i));
				int position = 0;
				CMenu.DefaultVariables[i] = (this.ReadVariable(text, ref position) as MenuVariable);
			}
			// The ring size comes from the config key /Menu/MaxStacked, 35 when unset. That count
			// limits how many menus can hold a slot at once before AcquireSlot starts taking slots
			// over.
			CMenu.MenuSlots = ObjectPool.CreateArray<CMenu.MenuSlot>(GameUtils.Config.GetInt("Menu", "MaxStacked", 35, true), true);
		}

		/// <summary>
		/// Keeps the current slot while this menu still owns it; otherwise it scans the shared ring
		/// from NextSlot. A slot counts as free when it has no owner, or when its owner is unlinked
		/// (no Next or Previous), is not MenuManager.CurrentMenu, and was last stamped before the
		/// previous frame.
		/// </summary>
		public void AcquireSlot()
		{
			if (this.CurrentSlot == null || this.CurrentSlot.Owner != this)
			{
				// Remembers where the scan began so that one full lap can be detected.
				int start = CMenu.NextSlot;
				for (;;)
				{
					CMenu.MenuSlot slot = CMenu.MenuSlots[CMenu.NextSlot];
					if (slot.Owner == null)
					{
						this.CurrentSlot = slot;
						break;
					}
					// Age test: on frame 100, a slot stamped at frame 98 passes (98 < 99) but one
					// stamped at 99 does not. This means a menu drawn last frame keeps its slot.
					if (slot.Owner.Next == null && slot.Owner.Previous == null && slot.Owner != MenuManager.CurrentMenu && slot.LastUsedFrame < CGameSys.m_NbFrame - 1L)
					{
						this.CurrentSlot = slot;
						break;
					}
					// NextSlot is not advanced after a slot is taken, so the next scan starts at
					// the slot just claimed and skips it until it becomes free again.
					if (++CMenu.NextSlot >= CMenu.MenuSlots.Length)
					{
						CMenu.NextSlot = 0;
					}
					// After a full lap with nothing free, the error is logged and the last slot
					// examined is taken anyway. The old owner's CurrentSlot then fails the Owner
					// check, so it reacquires a slot on its next call.
					if (CMenu.NextSlot == start)
					{
						Debug.LogErrorFormat("Error: not enough /Menu/MaxStacked ! (Current = {0})\n", new object[]
						{
							CMenu.MenuSlots.Length
						});
						this.CurrentSlot = slot;
						break;
					}
				}
			}
			// The stamp is refreshed on every call, including for a slot that was kept. A menu
			// that calls this every frame therefore never passes the age test.
			this.CurrentSlot.Owner = this;
			this.CurrentSlot.LastUsedFrame = CGameSys.m_NbFrame;
		}

		/// <summary>
		/// Requires CurrentSlot to be non-null. Clearing Owner makes the slot immediately free for
		/// the next AcquireSlot scan.
		/// </summary>
		public void ReleaseSlot()
		{
			this.CurrentSlot.Owner = null;
			this.CurrentSlot = null;
		}

		public override string ToString()
		{
			// ArrayFactory is the menu name stored by LoadMenu; an unnamed menu prints as
			// "--null--".
			return this.ArrayFactory ?? "--null--";
		}

		/// <summary>
		/// Only drops the items and images; the slot and the static font and variable tables are
		/// left as they are.
		/// </summary>
		public void Unload()
		{
			this.ReleaseContents();
		}

		/// <summary>
		/// FitScreen is tested first, so it wins if both bits are set. The WideScreen, FullScreen
		/// and FitScreen keywords always leave at most one of them set.
		/// </summary>
		public ScreenMode GetScreenMode()
		{
			if ((this.Flags & MenuFlags.FitScreen) != 0)
			{
				return ScreenMode.Fit;
			}
			if ((this.Flags & MenuFlags.WideScreen) != 0)
			{
				return ScreenMode.Wide;
			}
			return ScreenMode.Normal;
		}

		/// <summary>
		/// Handles the name part of a 'def'. MenuManager.Instance.CreateItemBinding gets the first
		/// chance, and a non-null result is returned unchanged. Otherwise a name starting with '$'
		/// becomes a script variable and takes its value from the next token. Any other name claims
		/// the next ValueItem from the static pool and is returned without a value.
		/// ReadVariableAssignment parses that value afterwards.
		/// </summary>
		public NamedItem ReadVariable(string line, ref int position)
		{
			ValueItem value = MenuManager.Instance.CreateItemBinding(this, line, ref position);
			if (value != null)
			{
				return value;
			}
			string text = GameUtils.ReadToken(line, ref position, true, false);
			if (text.Length == 0)
			{
				Debug.LogWarningFormat("Warning: no name specified after keyword 'def' in menu '{0}'\n", new object[]
				{
					this.ArrayFactory
				});
				return null;
			}
			// A '$' name that is already registered is reused, so a second "def $x ..." only
			// overwrites its value.
			if (text[0] == '$')
			{
				MenuVariable variable = CMenu.FindScriptVariable(text, false);
				if (variable == null)
				{
					variable = new MenuVariable
					{
						Name = text
					};
					IniFile.CEntry entry = variable.Entry;
					entry.Key = variable.Name;
					// Keys are stored lower-cased so that lookups ignore case.
					// ScriptVariablesByName is never cleared by LoadMenu, so '$' variables outlive
					// the menu that defined them.
					CMenu.ScriptVariablesByName.Add(text.ToLowerInvariant(), variable);
					CMenu.NamedVariableCount++;
				}
				// The raw token is stored in both Value and the entry's RawValue. A missing value
				// stores whatever ReadToken returns for an empty line remainder.
				variable.Value = (variable.Entry.RawValue = GameUtils.ReadToken(line, ref position, true, false));
				return variable;
			}
			// The pool holds exactly 256 items and VariableCount is reset by each LoadMenu, so the
			// limit applies per menu load.
			if (CMenu.VariableCount >= 256)
			{
				Debug.LogWarningFormat("Warning: too much InitVariables defined in menu '{0}' (Max = {1:D})\n", new object[]
				{
					this.ArrayFactory,
					256
				});
				DebugAssert.Assert(false, string.Empty);
				return null;
			}
			value = CMenu.VariablePool[CMenu.VariableCount++];
			value.Name = text;
			// ReadVariableAssignment looks the name up with FindAnyVariable before calling here,
			// so a 'def' of a name that already exists goes to the existing item instead of being
			// added again.
			CMenu.VariablesByName.Add(text.ToLowerInvariant(), value);
			return value;
		}

		/// <summary>
		/// Dictionary keys are lower-case invariant. Callers holding an already lowered name pass
		/// isLowerCase true to skip the conversion. Returns null when the name is absent.
		/// </summary>
		public static MenuVariable FindScriptVariable(string name, bool isLowerCase = false)
		{
			if (!isLowerCase)
			{
				name = name.ToLowerInvariant();
			}
			MenuVariable result;
			if (CMenu.ScriptVariablesByName.TryGetValue(name, out result))
			{
				return result;
			}
			return null;
		}

		/// <summary>
		/// Same lookup as FindScriptVariable, but over the pooled numeric variables of the current
		/// menu load.
		/// </summary>
		public static ValueItem FindVariable(string name, bool isLowerCase = false)
		{
			if (!isLowerCase)
			{
				name = name.ToLowerInvariant();
			}
			ValueItem result;
			if (CMenu.VariablesByName.TryGetValue(name, out result))
			{
				return result;
			}
			return null;
		}

		/// <summary>
		/// Script variables are searched first, so if both tables hold the same name the '$' entry
		/// is the one returned.
		/// </summary>
		public static NamedItem FindAnyVariable(string name)
		{
			name = name.ToLowerInvariant();
			MenuVariable result;
			if (CMenu.ScriptVariablesByName.TryGetValue(name, out result))
			{
				return result;
			}
			ValueItem result2;
			if (CMenu.VariablesByName.TryGetValue(name, out result2))
			{
				return result2;
			}
			return null;
		}

		/// <summary>
		/// Empty text returns 0 without calling the evaluator. Any other text is first passed
		/// through GameUtils.ToBracedPath and then evaluated as an expression.
		/// </summary>
		public double ParseNumber(string text)
		{
			if (text.Length == 0)
			{
				return 0.0;
			}
			return Evaluator.Evaluate(GameUtils.ToBracedPath(text), null);
		}

		/// <summary>
		/// Float form of ParseNumber, used for sizes, rectangles and scales. It keeps the same
		/// empty-text rule of returning 0.
		/// </summary>
		public float ParseFloat(string text)
		{
			if (text.Length == 0)
			{
				return 0f;
			}
			return (float)Evaluator.Evaluate(GameUtils.ToBracedPath(text), null);
		}

		/// <summary>
		/// The expression result is cast to uint and unpacked with the byte layout described at
		/// UnpackColor.
		/// </summary>
		public static Color ParseColorValue(string text)
		{
			return CMenu.UnpackColor((uint)Evaluator.Evaluate(text, null));
		}

		/// <summary>
		/// The text is first tried as an unsigned integer through GameUtils.TryParseUInt. If that
		/// fails, the literal "0" still gives fully transparent black. Any other text logs a
		/// warning and gives opaque white.
		/// </summary>
		public static Color ParseHexColor(string text)
		{
			uint color;
			if (GameUtils.TryParseUInt(text, out color, true))
			{
				return CMenu.UnpackColor(color);
			}
			if (text == "0")
			{
				return new Color(0f, 0f, 0f, 0f);
			}
			Debug.LogWarningFormat("Warning: {0} isn't a Hex color{1}", new object[]
			{
				text,
				MenuItem.DescribeLocation()
			});
			return Color.white;
		}

		/// <summary>
		/// Splits the value into bytes from lowest to highest, each divided by 255, and reads them
		/// as 0xAARRGGBB. For example, 0x80FF0000 gives components [0, 0, 1, 0.502] and returns
		/// Color(1, 0, 0, 0.502).
		/// </summary>
		public static Color UnpackColor(uint color)
		{
			for (int i = 0; i < 4; i++)
			{
				// ColorComponents is one static scratch array that every call overwrites.
				CMenu.ColorComponents[i] = (float)(color & 255u) / 255f;
				color >>= 8;
			}
			return new Color(CMenu.ColorComponents[2], CMenu.ColorComponents[1], CMenu.ColorComponents[0], CMenu.ColorComponents[3]);
		}

		/// <summary>
		/// Linear, case-insensitive search over the first FontCount entries of the static Fonts
		/// table. It needs Fonts to exist, which LoadMenu ensures, and returns null when no font
		/// matches.
		/// </summary>
		public TextLabel FindFont(string name)
		{
			for (int i = 0; i < CMenu.FontCount; i++)
			{
				if (CMenu.Fonts[i].ArrayFactory.Equals(name, StringComparison.OrdinalIgnoreCase))
				{
					return CMenu.Fonts[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Reads up to four numbers into x, y, width and height in that order. At the first missing
		/// token it logs and stops, leaving the remaining fields unchanged. With isSize false, the
		/// last two numbers are right and bottom coordinates and are turned into a size. For
		/// example, "100 50 300 250" gives x 100, y 50, width 200, height 200. The position is
		/// passed by value and returned, so callers must store the result.
		/// </summary>
		public int ReadRect(string line, int position, ref Rect rect, string keyword, string owner, bool isSize = true)
		{
			for (int i = 0; i < 4; i++)
			{
				string text = GameUtils.ReadToken(line, ref position, true, false);
				if (text.Length == 0)
				{
					Debug.LogWarningFormat("Warning: no '{0}' specified for rectangle after '{1}' in '{2}'\n", new object[]
					{
						isSize ? CMenu.SizeLabels[i] : CMenu.CornerLabels[i],
						keyword,
						owner
					});
					break;
				}
				float value = this.ParseFloat(text);
				switch (i)
				{
				case 0:
					rect.x = value;
					break;
				case 1:
					rect.y = value;
					break;
				case 2:
					rect.width = value;
					break;
				case 3:
					rect.height = value;
					break;
				}
			}
			// The subtraction also runs after an early stop, using whatever width and height the
			// rect already held.
			if (!isSize)
			{
				rect.width -= rect.x;
				rect.height -= rect.y;
			}
			return position;
		}

		/// <summary>
		/// Serves both 'def' (isAdd false) and 'add' (isAdd true). The name is first peeked into a
		/// copy of the position so that an existing variable can be found without consuming
		/// anything. Only a 'def' of an unknown name goes through ReadVariable to create one. The
		/// return value is where the caller resumes reading the line.
		/// </summary>
		public int ReadVariableAssignment(string line, int position = 0, bool isAdd = false)
		{
			int start = position;
			string token = GameUtils.ReadToken(line, ref start, true, false);
			NamedItem variable = CMenu.FindAnyVariable(token);
			if (variable == null && !isAdd)
			{
				variable = this.ReadVariable(line, ref position);
			}
			else
			{
				// A known name, or any 'add', resumes just after the name token.
				position = start;
			}
			if (variable == null)
			{
				if (isAdd)
				{
					if (token.Length == 0)
					{
						Debug.LogWarningFormat("Warning: no Variable specified after 'Add' {0}\n", new object[]
						{
							MenuItem.DescribeLocation()
						});
					}
					else
					{
						Debug.LogWarningFormat("Warning: Variable '{0}' is not defined (in 'Add' {1})\n", new object[]
						{
							token,
							MenuItem.DescribeLocation()
						});
					}
				}
				return position;
			}
			// '$' variables hold strings. 'add' leaves them untouched. 'def' re-reads the value
			// only when the name already existed (position still equals start); a new '$' variable
			// has already taken its value inside ReadVariable.
			MenuVariable scriptVariable = variable as MenuVariable;
			if (scriptVariable != null)
			{
				if (!isAdd && position == start)
				{
					token = GameUtils.ReadToken(line, ref position, true, false);
					scriptVariable.Entry.SetString(token);
				}
				return position;
			}
			position = GameUtils.SkipBlanks(line, position);
			start = position;
			// The first token of a numeric value is kept, together with its offset in start, in
			// case the whole rest of the line turns out to be an expression.
			token = GameUtils.ReadToken(line, ref position, false, false);
			if (token.Length == 0)
			{
				Debug.LogWarningFormat("Warning: no Variable/Value specified after 'Add {0}' {1}\n", new object[]
				{
					variable.Name,
					MenuItem.DescribeLocation()
				});
			}
			bool isExpression = false;
			string text = GameUtils.ReadToken(line, ref position, true, false);
			// Two plain tokens that end the line are multiplied: "def Speed 2 3" gives 6. A second
			// token starting with another character, as in "def X 1 + 2", or more tokens after the
			// second, makes the rest of the line from the first token an expression, so the result
			// here is 3.
			if (text.Length > 0)
			{
				char first = text[0];
				if ((first >= 'a' && first <= 'z') || (first >= 'A' && first <= 'Z') || (first >= '0' && first <= '9') || first == '-')
				{
					position = GameUtils.SkipBlanks(line, position);
					char next = GameUtils.CharAtOrZero(line, position);
					if (next != '\r' && next != '\n' && next != '\0')
					{
						isExpression = true;
					}
				}
				else
				{
					isExpression = true;
				}
			}
			double amount;
			if (!isExpression)
			{
				// A single token is parsed alone, and a missing token gives 0 through
				// ParseNumber's empty rule.
				amount = this.ParseNumber(token);
				if (text.Length > 0)
				{
					amount *= this.ParseNumber(text);
				}
			}
			else
			{
				// The expression runs to the end of the current line, excluding a trailing '\r'.
				// Position is left at that line end.
				position = line.IndexOf('\n', position);
				if (position < 0)
				{
					position = line.Length;
				}
				else if (line[position - 1] == '\r')
				{
					position--;
				}
				amount = Evaluator.Evaluate(line.Substring(start, position - start), null);
			}
			// ReadVariable and the two lookups return only MenuVariable or ValueItem here, and the
			// MenuVariable case has already returned, so this cast finds the numeric item.
			ValueItem value = variable as ValueItem;
			if (isAdd)
			{
				value.Amount += amount;
			}
			else
			{
				value.Amount = amount;
			}
			return position;
		}

		/// <summary>
		/// Reads padding values until ReadToken returns an empty token, filling Layout MinX, MinY,
		/// MaxX and MaxY in that order. A "." counts as a position but keeps the old value, and
		/// tokens past the fourth are consumed and ignored.
		/// </summary>
		public int ReadPadding(string line, int position, WidgetStyle style, string owner)
		{
			int count = 0;
			for (;;)
			{
				int next = position;
				string text = GameUtils.ReadToken(line, ref next, true, false);
				if (text.Length == 0)
				{
					break;
				}
				position = next;
				count++;
				if (!(text == "."))
				{
					float value = this.ParseFloat(text);
					switch (count)
					{
					case 1:
						style.Layout.MinX = value;
						break;
					case 2:
						style.Layout.MinY = value;
						break;
					case 3:
						style.Layout.MaxX = value;
						break;
					case 4:
						style.Layout.MaxY = value;
						break;
					}
				}
			}
			// Missing trailing values are mirrored. One value sets all four sides. With two, MaxX
			// copies MinX and MaxY copies MinY, so "Pad 4 2" gives 4, 2, 4, 2. With three, only
			// MaxY copies MinY.
			if (count > 0)
			{
				if (count < 2)
				{
					style.Layout.MinY = style.Layout.MinX;
				}
				if (count < 3)
				{
					style.Layout.MaxX = style.Layout.MinX;
				}
				if (count < 4)
				{
					style.Layout.MaxY = style.Layout.MinY;
				}
			}
			else
			{
				Debug.LogWarningFormat("Warning: no padding value specified after 'Pad' for '{0}' in menu '{1}'\n", new object[]
				{
					owner,
					this.ArrayFactory
				});
			}
			return position;
		}

		/// <summary>
		/// Does nothing unless CGameSys.m_Trial is set and the 'NeverGetFullVersion' keyword has
		/// not set MenuManager.OptionFlagE. It then parses "GetFullVersion.def" from the same
		/// folder as path, one include level deeper, still limited to 10 levels. When called from a
		/// script line that has more tokens, it also adds one item positioned from that line.
		/// </summary>
		public int IncludeFullVersionFile(MenuOptions options, string path, int depth = 0, string line = null, int position = 0)
		{
			if (CGameSys.m_Trial && !MenuManager.OptionFlagE)
			{
				if (depth < 10)
				{
					string includePath = ModFile.ReplaceFileName(path, "GetFullVersion.def");
					if (this.ParseMenuScript(includePath, depth + 1, false, options, 0) == 0)
					{
						Debug.LogWarningFormat("Warning: can't open include file '{0}' in menu '{1}' ?!?\n", new object[]
						{
							includePath,
							this.ArrayFactory
						});
					}
				}
				else
				{
					Debug.LogWarning("Warning: too much include file depth !! (Max = 10)\n");
				}
				if (line != null)
				{
					string text = GameUtils.ReadToken(line, ref position, true, false);
					if (text.Length != 0)
					{
						MenuItem item = this.CreateItem(options);
						// The item is counted here directly, which is why the 'GetFullVersion'
						// branch of ParseMenuScript does not increment ItemCount itself.
						item.ItemIndex = this.ItemCount++;
						item.Display.BaseStyle.CopyStyle(CMenu.Fonts[0]);
						item.Display.ActiveStyle = CMenu.Fonts[0].FontStyle;
						item.ParsePosition(line, ref position, this, false, "GetFullVersion");
						item.Display.TextExtent = Vector2.zero;
						item.Finish(true);
					}
				}
			}
			return position;
		}

		/// <summary>
		/// A negative ScrollOffset means the value is taken from entry 0 of the menu's slot, so in
		/// that case a slot must be held.
		/// </summary>
		public float GetPreferredHeight()
		{
			if (this.ScrollOffset < 0f)
			{
				return this.CurrentSlot.Entries[0].GetFloat();
			}
			return this.ScrollOffset;
		}

		/// <summary>
		/// Without KeepItems, a new item is pushed on the front of the PreviousItem chain, so
		/// FirstItem is always the newest one. LoadMenu reverses the chain into Items after
		/// parsing. With KeepItems, the item already at Items[ItemCount] is reset and reused, so
		/// the script must produce the same items in the same order.
		/// </summary>
		public MenuItem CreateItem(MenuOptions options)
		{
			MenuItem item;
			if ((options & MenuOptions.KeepItems) == 0)
			{
				item = new MenuItem(this)
				{
					PreviousItem = this.FirstItem
				};
				this.FirstItem = item;
				item.AddActionList(3);
			}
			else
			{
				item = this.Items[this.ItemCount];
				item.Reset();
			}
			return item;
		}

		/// <summary>
		/// Evaluates the condition of '#if', '#ifnot', '#elif' or '#elifnot' and returns where
		/// parsing continues. With two operands the condition is "equal". With one it is
		/// "non-zero". invert flips the result. For example, "#if 1 2" skips the block, while
		/// "#ifnot 0" keeps it and returns nextLine so the following lines are parsed normally.
		/// </summary>
		public int SkipConditionalBlock(string script, ref int position, int nextLine, bool invert = false)
		{
			string text = GameUtils.ReadToken(script, ref position, true, false);
			float left = this.ParseFloat(text);
			text = GameUtils.ReadToken(script, ref position, true, false);
			bool skip;
			if (text.Length > 0)
			{
				float right = this.ParseFloat(text);
				skip = (left != right) ^ invert;
			}
			else
			{
				skip = (left == 0f) ^ invert;
			}
			if (skip)
			{
				// A skipped block ends at the next line that starts with '#'. The search uses
				// "\n#", so a '#' later in a line is not matched.
				int index = script.IndexOf("\n#", position);
				if (index >= 0)
				{
					position = index + 1;
					text = GameUtils.ReadTokenLower(script, ref position, true, false);
					if (text == "#endif" || text == "#else")
					{
						// '#endif' or '#else' resumes on the line after that directive, so an
						// '#else' body is parsed.
						return GameUtils.NextLineStart(script, index + 1);
					}
					if (text == "#elif" || text == "#elifnot")
					{
						// A kept '#elif' branch starts on the line after it.
						return this.SkipConditionalBlock(script, ref position, GameUtils.NextLineStart(script, index + 1), text == "#elifnot");
					}
					// Any other directive found here, including a nested '#if', logs a warning and
					// returns -1. The parse loop stops on a start below zero.
					Debug.LogWarningFormat("Warning: Unknown preprocessor command{0}", new object[]
					{
						MenuItem.DescribeLocation()
					});
					return -1;
				}
				else
				{
					// Without a later directive the warning is logged and parsing resumes at
					// nextLine, inside the block.
					Debug.LogWarningFormat("No #endif found {0}", new object[]
					{
						MenuItem.DescribeLocation()
					});
				}
			}
			return nextLine;
		}

		/// <summary>
		/// Reads the first word of a line, lower-cased. Directives update nextLine and return null
		/// so the caller moves on. '#endif' reached in normal flow also returns null and needs no
		/// action. Any other word is returned as the keyword for ParseMenuScript to dispatch.
		/// </summary>
		public string ReadPreprocessorLine(string script, ref int position, ref int nextLine)
		{
			string text = GameUtils.ReadTokenLower(script, ref position, true, false);
			if (text == "#if")
			{
				nextLine = this.SkipConditionalBlock(script, ref position, nextLine, false);
			}
			else if (text == "#ifnot")
			{
				nextLine = this.SkipConditionalBlock(script, ref position, nextLine, true);
			}
			else if (text == "#else" || text == "#elif" || text == "#elifnot")
			{
				// The '#else' or '#elif' reached after a kept branch jumps straight to the line after
				// '#endif'. If there is none, nextLine becomes -1 and parsing stops.
				nextLine = script.IndexOf("\n#endif", position, StringComparison.OrdinalIgnoreCase);
				if (nextLine >= 0)
				{
					// The increment skips the '\n', so nextLine points at the '#endif' line
					// itself. The loop reads it next and ignores it.
					nextLine++;
				}
				else
				{
					Debug.LogWarningFormat("Warning: no '#endif' after '#else' in menu {0}", new object[]
					{
						this.ArrayFactory
					});
				}
			}
			else
			{
				if (!(text == "#endif"))
				{
					return text;
				}
			}
			return null;
		}

		/// <summary>
		/// Runs in two modes. In file mode (isMacro false) source is a file name: it returns 0 when
		/// the file is not found and 1 otherwise. In macro mode source is text already loaded and
		/// start is the offset of a 'LoopMacro' body: it returns the offset after 'LoopEnd', or -2
		/// when the text ends first. Includes and loop bodies re-enter this method with depth + 1.
		/// </summary>
		public int ParseMenuScript(string source, int depth = 0, bool isMacro = false, MenuOptions options = 0, int start = 0)
		{
			string text = null;
			// CurrentFilePath is changed only after the early returns below, so only the normal
			// end of a file parse has to restore it.
			string previousFilePath = CMenu.CurrentFilePath;
			int macroStart = start;
			if (!isMacro)
			{
				string path = string.Empty;
				// The first pass uses MenuManager.ExtraMenuPath, or the root path when that is
				// unset. A second pass, made only when an extra path exists, falls back to
				// MenuManager.MenuRootPath. GetFileName drops any folder part of source, so
				// lookups always happen inside these two folders.
				for (int i = 0; i < 2; i++)
				{
					if (i != 0)
					{
						if (MenuManager.ExtraMenuPath == null)
						{
							break;
						}
						path = MenuManager.MenuRootPath;
					}
					else
					{
						path = (MenuManager.ExtraMenuPath ?? MenuManager.MenuRootPath);
					}
					path += ModFile.GetFileName(source);
					text = ModFile.ReadSecureText(path, false);
					if (ModFile.TrialHeaderFound && text == null)
					{
						break;
					}
					if (text != null)
					{
						source = path;
						break;
					}
				}
				// A text starting with either of two fixed prefixes, or ModFile.TrialHeaderFound
				// with no text, marks the menu Protected. It then returns 1 without parsing
				// anything.
				if ((ModFile.TrialHeaderFound && text == null) || (text != null && (GameUtils.StartsWithAt(text, "TooDc", 0) || GameUtils.StartsWithAt(text, "TooDCeX", 0))))
				{
					this.Flags |= MenuFlags.Protected;
					return 1;
				}
				if (text == null)
				{
					return 0;
				}
				// Only the top-level file is recorded. The path and time let LoadMenu's IfChanged
				// option detect edits, and the length is taken before comments are stripped.
				if (depth == 0)
				{
					this.SourceFilePath = ModFile.LastOpenedPath;
					this.SourceFileTimestamp = ModFile.LastOpenedTime;
					this.SourceFileLength = text.Length;
				}
				text = GameUtils.StripComments(text, true, true, true, false);
				if (text.Length == 0)
				{
					return 1;
				}
				// Sets this menu as the static parse context, with no item yet.
				MenuItem.CurrentMenu = this;
				MenuItem.CurrentItem = null;
				CMenu.CurrentFilePath = source;
			}
			else
			{
				text = source;
			}
			// Each pass reads one line. next is computed before the keyword is handled, and
			// branches may overwrite it to jump ahead or to stop (any value below zero).
			for (int next = start;;)
			{
				start = next;
				next = GameUtils.NextLineStart(text, start);
				if (start < 0)
				{
					break;
				}
				string word = this.ReadPreprocessorLine(text, ref start, ref next);
				// Blank lines and handled directives give null or an empty word and are skipped.
				if (word == null || word.Length == 0)
				{
					continue;
				}
				if (word == "include")
				{
					if (depth >= 10)
					{
						Debug.LogWarning("Warning: too much include file depth !! (Max = 10)\n");
						DebugAssert.Assert(false, string.Empty);
					}
					else
					{
						word = GameUtils.ReadToken(text, ref start, true, false);
						if (word.Length <= 0)
						{
							Debug.LogWarningFormat("Warning: no file name specified after Include in menu '{0}' ?!?\n", new object[]
							{
								this.ArrayFactory
							});
						}
						else
						{
							// source is reassigned, so later includes and the final GetFullVersion
							// include in this call resolve against the last included path.
							source = ModFile.ReplaceFileName(source, word);
							if (this.ParseMenuScript(source, depth + 1, false, options, 0) == 0)
							{
								Debug.LogWarningFormat("Warning: can't open include file '{0}' in menu '{1}' ?!?\n", new object[]
								{
									source,
									this.ArrayFactory
								});
							}
						}
					}
				}
				else if (word == "break")
				{
					// 'Break' only logs where it was reached; parsing continues with the next
					// line.
					Debug.LogWarningFormat("Break from '{0}'{1} [For Debugging]\n", new object[]
					{
						word,
						MenuItem.DescribeLocation()
					});
				}
				else if (word == "def")
				{
					// The returned position goes into start, but next was already computed, so
					// anything left on the line is ignored.
					start = this.ReadVariableAssignment(text, start, false);
				}
				else if (word == "add")
				{
					start = this.ReadVariableAssignment(text, start, true);
				}
				else if (word == "rungame")
				{
					this.Flags |= MenuFlags.RunGame;
				}
				else if (word == "onlyinputfrommouse")
				{
					this.Flags |= MenuFlags.OnlyInputFromMouse;
				}
				else if (word == "defaultfontjustifies")
				{
					// These two option flags live on MenuManager and are never cleared here, so
					// they stay set for menus loaded later.
					MenuManager.OptionFlagD = true;
				}
				else if (word == "nevergetfullversion")
				{
					MenuManager.OptionFlagE = true;
				}
				else if (word == "background")
				{
					// Syntax: Background [#3d | #scene Name] (#previousmenu | #game [image] |
					// #none | image) [rect | .] [color | .] [Rounded | .] [game image]. Images
					// from an earlier Background line are released first, so the last line wins.
					// The tint is reset to white each time.
					if (this.BackgroundImage != null)
					{
						this.BackgroundImage.Release();
						this.BackgroundImage = null;
					}
					if (this.GameBackgroundImage != null)
					{
						this.GameBackgroundImage.Release();
						this.GameBackgroundImage = null;
					}
					this.SceneName = null;
					word = GameUtils.ReadToken(text, ref start, true, false);
					string lower = word.ToLower();
					this.BackgroundColor = Color.white;
					// '#3d' and '#scene' are prefixes: after them, the next token is read as the
					// real background specifier.
					if (lower == "#3d")
					{
						this.Flags |= MenuFlags.Background3D;
						word = GameUtils.ReadToken(text, ref start, true, false);
						lower = word.ToLower();
					}
					else if (lower == "#scene")
					{
						this.SceneName = GameUtils.ReadToken(text, ref start, true, false);
						word = GameUtils.ReadToken(text, ref start, true, false);
						lower = word.ToLower();
					}
					if (word.Length > 0)
					{
						bool hasImage = false;
						bool isGame = false;
						if (lower == "#previousmenu")
						{
							this.ReturnToPrevious = false;
							this.Flags |= MenuFlags.NoGetFullVersion;
						}
						else if (lower == "#game")
						{
							this.ReturnToPrevious = false;
							this.Flags |= (MenuFlags.NoGetFullVersion | MenuFlags.GameBackground);
							isGame = true;
							// With '#game' an image name is optional; without one, hasImage stays
							// false and the rest of the line is not read.
							word = GameUtils.ReadToken(text, ref start, true, false);
							hasImage = (word.Length != 0);
						}
						else if (lower == "#none")
						{
							this.ReturnToPrevious = true;
						}
						else
						{
							this.ReturnToPrevious = true;
							hasImage = true;
						}
						if (hasImage)
						{
							string imageName = word;
							// The token after the image is only peeked at through lookahead. If it
							// starts a rect, ReadRect re-reads it from start as the x value, while
							// "." consumes it and keeps the previous BackgroundRect.
							int lookahead = start;
							word = GameUtils.ReadToken(text, ref lookahead, true, false);
							// Any token after the image, including ".", sets NoGetFullVersion,
							// which turns off the automatic include at the end of the file.
							if (word.Length > 0)
							{
								this.Flags |= MenuFlags.NoGetFullVersion;
								if (word != ".")
								{
									start = this.ReadRect(text, start, ref this.BackgroundRect, "Background", this.ArrayFactory, true);
									this.ReturnToPrevious = false;
								}
								else
								{
									start = lookahead;
								}
								word = GameUtils.ReadToken(text, ref start, true, false);
								if (word.Length > 0)
								{
									if (word != ".")
									{
										this.BackgroundColor = CMenu.ParseHexColor(word);
									}
									word = GameUtils.ReadToken(text, ref start, true, false);
									if (word.Length > 0)
									{
										if (word == ".")
										{
										}
										else if (word.Equals("Rounded", StringComparison.OrdinalIgnoreCase))
										{
											this.Flags |= MenuFlags.Rounded;
										}
										else
										{
											Debug.LogWarningFormat("Warning: unknown parameter '{0}' specified after 'Background' in menu '{1}'\n", new object[]
											{
												word,
												this.ArrayFactory
											});
										}
										// The extra game image is read only when the
										// Rounded-or-"." position was present, so "Background
										// #game img 0 0 960 720 . . other" would be needed to
										// reach it.
										if (isGame)
										{
											word = GameUtils.ReadToken(text, ref start, true, false);
											if (word.Length > 0)
											{
												this.GameBackgroundImage = MenuImage.GetImage(word, true, false);
											}
										}
									}
								}
							}
							else
							{
								// The default width depends on whether WideScreen is set at this
								// point: either LoadMenu's initial flag or a WideScreen keyword
								// placed before Background. The result is 1280 by 720 when set and
								// 960 by 720 otherwise.
								this.BackgroundRect = new Rect(0f, 0f, ((this.Flags & MenuFlags.WideScreen) != 0) ? 1280f : 960f, 720f);
								this.Flags |= MenuFlags.DefaultRect;
								if (!isGame)
								{
									this.ReturnToPrevious = true;
								}
							}
							if (imageName != ".")
							{
								this.BackgroundImage = MenuImage.GetImage(imageName, true, (this.Flags & MenuFlags.Background3D) != 0);
							}
							// Rounded is also forced on when either image reports round corners,
							// whatever the script said.
							if ((this.BackgroundImage != null && this.BackgroundImage.HasRoundCorners()) || (this.GameBackgroundImage != null && this.GameBackgroundImage.HasRoundCorners()))
							{
								this.Flags |= MenuFlags.Rounded;
							}
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: nothing specified after 'Background' in menu '{0}'\n", new object[]
						{
							this.ArrayFactory
						});
					}
				}
				else if (word == "cursorzone")
				{
					// CursorZone writes the global MenuManager.PanelRect in corner form, so its
					// last two numbers are right and bottom coordinates.
					start = this.ReadRect(text, start, ref MenuManager.PanelRect, word, this.ArrayFactory, false);
				}
				else if (word == "imageselected")
				{
					// ImageSelected is global and is accepted only once. Later occurrences warn
					// and leave the image name unread.
					if (MenuManager.ExtraTexture != null)
					{
						Debug.LogWarningFormat("Warning: 'ImageSelected' globally specified more than 1 time (from menu '{0}')\n", new object[]
						{
							this.ArrayFactory
						});
					}
					else
					{
						word = GameUtils.ReadToken(text, ref start, true, false);
						MenuManager.ExtraTexture = MenuImage.GetImage(word, true, false);
					}
				}
				else if (word == "item")
				{
					// Each item starts from the Default font as it is defined at this point in the
					// script, so Font Default must come before the items that should use it. The
					// first token is the label, and parsing resumes wherever ParseItem stops.
					MenuItem item = this.CreateItem(options);
					item.ItemIndex = this.ItemCount;
					item.Display.BaseStyle.CopyStyle(CMenu.Fonts[0]);
					item.Display.ActiveStyle = CMenu.Fonts[0].FontStyle;
					item.Display.BaseBackground = ((CMenu.Fonts[0].TextKey.Length <= 0) ? null : MenuImage.GetImage(CMenu.Fonts[0].TextKey, true, false));
					item.Display.Label = GameUtils.ReadToken(text, ref start, true, false);
					next = (start = item.ParseItem(text, start, this));
					// The first item that has at least one action gets the focus and sets
					// FocusedItemIndex.
					if (this.ItemSlots[0] == null && item.ActionCount != 0)
					{
						this.ItemSlots[0] = item;
						this.FocusedItemIndex = this.ItemCount;
					}
					CMenu.TotalItemCount++;
					this.ItemCount++;
					MenuManager.Instance.OnMenuChanged(this);
				}
				else if (word == "font")
				{
					// Syntax: Font Name Shader Width Height BgColor TextColor [options...]. A name
					// already defined is reused and silently redefined for Default and Selected;
					// for other names an info line is logged. A new name takes the next of the 32
					// table entries. When the table is full, font stays null and the rest of the
					// line is ignored.
					word = GameUtils.ReadToken(text, ref start, true, false);
					if (word.Length > 0)
					{
						TextLabel font = this.FindFont(word);
						if (font == null)
						{
							if (CMenu.FontCount < 32)
							{
								font = CMenu.Fonts[CMenu.FontCount++];
							}
							else
							{
								Debug.LogWarningFormat("Warning: too much fonts defined in menu '{0}' (Max = {1:D})\n", new object[]
								{
									this.ArrayFactory,
									32
								});
							}
						}
						else if (!word.Equals("Default", StringComparison.OrdinalIgnoreCase) && !word.Equals("Selected", StringComparison.OrdinalIgnoreCase))
						{
							Debug.LogFormat("Info: font '{0}' defined more than once in menu '{1}'\n", new object[]
							{
								font.ArrayFactory,
								this.ArrayFactory
							});
						}
						if (font != null)
						{
							// Other fonts inherit every field of Default as it currently stands.
							// Redefining Default itself instead resets a few fields to fixed
							// values.
							if (font != CMenu.Fonts[0])
							{
								font.CopyStyle(CMenu.Fonts[0]);
							}
							else
							{
								font.TextKey = "RectangleBlend";
								font.ImageMode = WidgetStyle.FontPosition.Image;
								font.LineHeight = 1.15f;
								font.Padding = 3f;
							}
							font.ArrayFactory = word;
							word = GameUtils.ReadToken(text, ref start, true, false);
							if (word.Length > 0)
							{
								font.FontStyle = MenuManager.GetOrCreateStyle(word);
								word = GameUtils.ReadToken(text, ref start, true, false);
								if (word.Length > 0)
								{
									font.Width = this.ParseFloat(word);
									word = GameUtils.ReadToken(text, ref start, true, false);
									if (word.Length > 0)
									{
										font.Height = this.ParseFloat(word);
										word = GameUtils.ReadToken(text, ref start, true, false);
										if (word.Length > 0)
										{
											// The first color fills both background and border;
											// the second is the text color.
											font.BorderColor = (font.BackgroundColor = CMenu.ParseColorValue(word));
											word = GameUtils.ReadToken(text, ref start, true, false);
											if (word.Length > 0)
											{
												bool horizontalSet = false;
												font.TextColor = CMenu.ParseColorValue(word);
												// Options may come in any order. "FixedWidth20" sets
												// MaxSize 20, while a bare "FixedWidth" parses "" as
												// 0 and keeps MaxSize. "Shadow2" gives Alpha 0.085 ×
												// 2 = 0.17. "AS" and "LH" prefixes set padding and
												// line height.
												for (;;)
												{
													word = GameUtils.ReadToken(text, ref start, true, false);
													if (word.Length == 0)
													{
														break;
													}
													bool isImage = false;
													if (word.Equals("NoSymbolSelected", StringComparison.OrdinalIgnoreCase))
													{
														font.Disabled = true;
													}
													else if (word.Equals("NoAutoShrink", StringComparison.OrdinalIgnoreCase))
													{
														font.Visible = false;
													}
													else if (word.Equals("#NoBg", StringComparison.OrdinalIgnoreCase))
													{
														// #NoBg moves the text color into BorderColor, makes
														// the text transparent and removes the background
														// image.
														font.BorderColor = font.TextColor;
														font.TextColor = GuiHelper.es_Color_Transparent;
														font.TextKey = string.Empty;
														font.ImageMode = WidgetStyle.FontPosition.None;
													}
													else if (word.Equals("Pad", StringComparison.OrdinalIgnoreCase))
													{
														start = this.ReadPadding(text, start, font, font.ArrayFactory);
													}
													else if (word.Equals("ImgColor", StringComparison.OrdinalIgnoreCase))
													{
														word = GameUtils.ReadToken(text, ref start, true, false);
														font.BorderColor = CMenu.ParseColorValue(word);
													}
													else if (word.Equals("PropWidth", StringComparison.OrdinalIgnoreCase))
													{
														font.Flags &= ~WidgetStyle.FontFlags.FixedWidth;
													}
													else if (GameUtils.StartsWithIgnoreCase(word, "FixedWidth", 0))
													{
														font.Flags |= WidgetStyle.FontFlags.FixedWidth;
														float maxSize = this.ParseFloat(word.Substring("FixedWidth".Length));
														if (maxSize != 0f)
														{
															font.MaxSize = maxSize;
														}
													}
													else if (GameUtils.StartsWithIgnoreCase(word, "AS", 0))
													{
														font.Padding = this.ParseFloat(word.Substring(2));
													}
													else if (GameUtils.StartsWithIgnoreCase(word, "LH", 0))
													{
														font.LineHeight = this.ParseFloat(word.Substring(2));
													}
													else if (GameUtils.StartsWithIgnoreCase(word, "Shadow", 0))
													{
														font.Alpha = 0.085f;
														if (word.Length > 6)
														{
															font.Alpha *= this.ParseFloat(word.Substring(6));
														}
													}
													else if (!horizontalSet)
													{
														if (word.Equals("Center", StringComparison.OrdinalIgnoreCase))
														{
															font.HorizontalAlign = GuiHelper.Alignment.Center;
														}
														else if (word.Equals("Left", StringComparison.OrdinalIgnoreCase))
														{
															font.HorizontalAlign = GuiHelper.Alignment.Near;
														}
														else if (word.Equals("Right", StringComparison.OrdinalIgnoreCase))
														{
															font.HorizontalAlign = GuiHelper.Alignment.Far;
														}
														else
														{
															isImage = true;
														}
														if (!isImage)
														{
															horizontalSet = true;
														}
													}
													else if (word.Equals("Center", StringComparison.OrdinalIgnoreCase))
													{
														font.VerticalAlign = GuiHelper.Alignment.Center;
													}
													else if (word.Equals("Up", StringComparison.OrdinalIgnoreCase) || word.Equals("Top", StringComparison.OrdinalIgnoreCase))
													{
														font.VerticalAlign = GuiHelper.Alignment.Near;
													}
													else if (word.Equals("Down", StringComparison.OrdinalIgnoreCase) || word.Equals("Bottom", StringComparison.OrdinalIgnoreCase))
													{
														font.VerticalAlign = GuiHelper.Alignment.Far;
													}
													else
													{
														isImage = true;
													}
													// Any word that is not recognised becomes the font's
													// background image key.
													if (isImage)
													{
														font.TextKey = word;
														font.ImageMode = WidgetStyle.FontPosition.Image;
													}
												}
											}
											else
											{
												Debug.LogWarningFormat("Warning: no background color specified for 'Font {0}' in menu '{1}'\n", new object[]
												{
													font.ArrayFactory,
													this.ArrayFactory
												});
											}
										}
										else
										{
											Debug.LogWarningFormat("Warning: no color specified for 'Font {0}' in menu '{1}'\n", new object[]
											{
												font.ArrayFactory,
												this.ArrayFactory
											});
										}
									}
									else
									{
										Debug.LogWarningFormat("Warning: no height specified for 'Font {0}' in menu '{1}'\n", new object[]
										{
											font.ArrayFactory,
											this.ArrayFactory
										});
									}
								}
								else
								{
									Debug.LogWarningFormat("Warning: no width specified for 'Font {0}' in menu '{1}'\n", new object[]
									{
										font.ArrayFactory,
										this.ArrayFactory
									});
								}
							}
							else
							{
								Debug.LogWarningFormat("Warning: no shader specified for 'Font {0}' in menu '{1}'\n", new object[]
								{
									font.ArrayFactory,
									this.ArrayFactory
								});
							}
							// A font named Font3D is copied into the global
							// MenuManager.SecondaryBuffer, flagged Font3D and centered. A second
							// definition warns but still overwrites.
							if (font.ArrayFactory.Equals("Font3D", StringComparison.OrdinalIgnoreCase))
							{
								if ((MenuManager.SecondaryBuffer.Flags & WidgetStyle.FontFlags.Font3D) != 0)
								{
									Debug.LogWarningFormat("Warning: '{0}' specified more than once (in {1})\n", new object[]
									{
										font.ArrayFactory,
										this.ArrayFactory
									});
								}
								MenuManager.HighlightStyle = font.FontStyle;
								MenuManager.SecondaryBuffer.CopyStyle(font);
								MenuManager.SecondaryBuffer.Flags |= WidgetStyle.FontFlags.Font3D;
								MenuManager.SecondaryBuffer.Alignment = WidgetStyle.FontAlign.Center;
							}
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: no name specified after keyword 'Font' in menu '{0}'\n", new object[]
						{
							this.ArrayFactory
						});
					}
				}
				else if (word == "fontsize")
				{
					// FontSize Name Width Height changes only the size of an existing font. One
					// more token is read after the height and discarded.
					word = GameUtils.ReadToken(text, ref start, true, false);
					if (word.Length > 0)
					{
						TextLabel font2 = this.FindFont(word);
						if (font2 != null)
						{
							word = GameUtils.ReadToken(text, ref start, true, false);
							if (word.Length == 0)
							{
								Debug.LogWarningFormat("Warning: no width specified for 'Font {0}' in menu '{1}'\n", new object[]
								{
									font2.ArrayFactory,
									this.ArrayFactory
								});
							}
							else
							{
								font2.Width = this.ParseFloat(word);
								word = GameUtils.ReadToken(text, ref start, true, false);
								if (word.Length == 0)
								{
									Debug.LogWarningFormat("Warning: no height specified for 'Font {0}' in menu '{1}'\n", new object[]
									{
										font2.ArrayFactory,
										this.ArrayFactory
									});
								}
								else
								{
									font2.Height = this.ParseFloat(word);
									word = GameUtils.ReadToken(text, ref start, true, false);
								}
							}
						}
						else
						{
							Debug.LogWarningFormat("Warning: Font '{0}' specified after 'FontSize' doesn't exist in menu '{1}'\n", new object[]
							{
								word,
								this.ArrayFactory
							});
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: no name specified after keyword 'FontSize' in menu '{0}'\n", new object[]
						{
							this.ArrayFactory
						});
					}
				}
				else if (word == "fontcolor")
				{
					// FontColor Name Bg [Text [Border]], where "." keeps a value. When no third
					// color is given, the border copies the background color.
					word = GameUtils.ReadToken(text, ref start, true, false);
					if (word.Length > 0)
					{
						TextLabel font3 = this.FindFont(word);
						if (font3 != null)
						{
							bool hasBorder = false;
							word = GameUtils.ReadToken(text, ref start, true, false);
							if (word != ".")
							{
								font3.BackgroundColor = CMenu.ParseColorValue(word);
							}
							word = GameUtils.ReadToken(text, ref start, true, false);
							if (word.Length > 0)
							{
								if (word != ".")
								{
									font3.TextColor = CMenu.ParseColorValue(word);
								}
								word = GameUtils.ReadToken(text, ref start, true, false);
								if (word.Length > 0)
								{
									if (word != ".")
									{
										font3.BorderColor = CMenu.ParseColorValue(word);
									}
									hasBorder = true;
								}
							}
							if (!hasBorder)
							{
								font3.BorderColor = font3.BackgroundColor;
							}
						}
						else
						{
							Debug.LogWarningFormat("Warning: Font '{0}' specified after 'FontColor' doesn't exist in menu '{1}'\n", new object[]
							{
								word,
								this.ArrayFactory
							});
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: no name specified after keyword 'FontColor' in menu '{0}'\n", new object[]
						{
							this.ArrayFactory
						});
					}
				}
				else if (word == "blockrant")
				{
					this.Flags |= MenuFlags.BlockRant;
				}
				else if (word == "rantprevious")
				{
					this.Flags |= MenuFlags.RantPrevious;
				}
				else if (word == "allowpreview")
				{
					this.Flags |= MenuFlags.AllowPreview;
				}
				else if (word == "camnorotation")
				{
					this.Flags |= MenuFlags.CamNoRotation;
				}
				else if (word == "getfullversion")
				{
					// The include happens here with the line's remaining tokens. NoGetFullVersion
					// then stops the automatic include at the end of the file.
					start = this.IncludeFullVersionFile(options, source, depth, text, start);
					this.Flags |= MenuFlags.NoGetFullVersion;
				}
				else if (word == "nogetfullversion")
				{
					this.Flags |= MenuFlags.NoGetFullVersion;
				}
				else if (word == "selectsymbolscale")
				{
					word = GameUtils.ReadToken(text, ref start, true, false);
					this.SymbolScale = this.ParseFloat(word);
				}
				else if (word == "silentmode")
				{
					this.Flags |= MenuFlags.SilentMode;
				}
				else if (word == "shrinkto")
				{
					// ShrinkTo LeftX RightX sets the horizontal range ProcessFrame uses, in the
					// same units as the default 0 to 1280.
					word = GameUtils.ReadToken(text, ref start, true, false);
					if (word.Length > 0)
					{
						this.ShrinkLeft = this.ParseFloat(word);
						word = GameUtils.ReadToken(text, ref start, true, false);
						if (word.Length <= 0)
						{
							Debug.LogWarningFormat("Warning: no RightX specified after keyword 'ShrinkTo' in menu '{0}'\n", new object[]
							{
								this.ArrayFactory
							});
						}
						else
						{
							this.ShrinkRight = this.ParseFloat(word);
							word = GameUtils.ReadToken(text, ref start, true, false);
						}
					}
					else
					{
						Debug.LogWarningFormat("Warning: no LeftX specified after keyword 'ShrinkTo' in menu '{0}'\n", new object[]
						{
							this.ArrayFactory
						});
					}
				}
				else if (word == "loopmacro")
				{
					// LoopMacro N: the body starts on the next line and is parsed N times in macro
					// mode. Each pass returns the offset after LoopEnd, and parsing resumes there.
					// For example, "LoopMacro 3" runs the body three times.
					word = GameUtils.ReadToken(text, ref start, true, false);
					int count = (int)this.ParseNumber(word);
					int bodyStart = next;
					if (count <= 0)
					{
						// No pass: the body is skipped up to the line after its 'LoopEnd'.
						int end = text.IndexOf("loopend", bodyStart, StringComparison.OrdinalIgnoreCase);
						next = end < 0 ? -2 : GameUtils.NextLineStart(text, end);
					}
					for (int k = 0; k < count; k++)
					{
						next = this.ParseMenuScript(text, depth + 1, true, options, bodyStart);
					}
					// -2 means a pass hit the end of the text without a LoopEnd. The warning is
					// logged and next becomes -1, which ends the parse.
					if (next == -2)
					{
						Debug.LogWarningFormat("Warning: 'LoopEnd' not found in menu '{0}' after 'LoopMacro'\n", new object[]
						{
							this.ArrayFactory
						});
						next = -1;
					}
				}
				else if (word == "loopend")
				{
					// macroStart is non-zero only inside a macro pass, so a LoopEnd at file level
					// is only reported.
					if (macroStart == 0)
					{
						Debug.LogWarningFormat("Warning: 'LoopEnd' without a starting 'LoopMacro' found in menu '{0}'\n", new object[]
						{
							this.ArrayFactory
						});
					}
					else
					{
						return next;
					}
				}
				else if (word == "menuenterparam")
				{
					word = GameUtils.ReadToken(text, ref start, true, false);
					if (word.Length > 0)
					{
						// The leading integer is clamped to 0..5, so "MenuEnterParam 9" gives 5,
						// the same value LoadMenu sets by default.
						this.EnterParam = Mathf.Clamp(GameUtils.ParseLeadingInt(word, 0), 0, 5);
					}
					else
					{
						Debug.LogWarningFormat("Warning: no number specified after keyword 'MenuEnterParam' in menu '{0}'\n", new object[]
						{
							this.ArrayFactory
						});
					}
				}
				else if (word == "widescreen")
				{
					// WideScreen, FullScreen and FitScreen always leave at most one screen bit
					// set.
					this.Flags |= MenuFlags.WideScreen;
					this.Flags &= ~MenuFlags.FitScreen;
				}
				else if (word == "fullscreen")
				{
					this.Flags &= ~MenuFlags.WideScreen;
					this.Flags &= ~MenuFlags.FitScreen;
				}
				else if (word == "fitscreen")
				{
					this.Flags &= ~MenuFlags.WideScreen;
					this.Flags |= MenuFlags.FitScreen;
				}
				else if (word == "forcemusic")
				{
					word = GameUtils.ReadToken(text, ref start, true, false);
					// The leading integer is cast straight to MusicTrack.
					this.ForcedMusic = (MusicTrack)GameUtils.ParseLeadingInt(word, 0);
				}
				else
				{
					// The rest of the line is included in the warning to show where the unknown
					// word occurred.
					Debug.LogWarningFormat("Warning: Unknown global keyword '{0}' in menu '{1}' (line = '{2}')\n", new object[]
					{
						word,
						this.ArrayFactory,
						GameUtils.ReadSegment(text, ref start, true, '\uffff', false)
					});
				}
			}
			// At top level the GetFullVersion file is added automatically unless a keyword set
			// NoGetFullVersion. IncludeFullVersionFile still applies its own trial check.
			if (depth == 0 && (this.Flags & MenuFlags.NoGetFullVersion) == 0)
			{
				this.IncludeFullVersionFile(options, source, 0, null, 0);
			}
			if (!isMacro)
			{
				CMenu.CurrentFilePath = previousFilePath;
				return 1;
			}
			// A macro pass that reaches the end of the text returns -2 so that its caller reports
			// the missing LoopEnd.
			return -2;
		}

		/// <summary>
		/// Copies the item in slot source into slot slot, then repeats the step down through any
		/// submenu of that item. With apply false it is a query: false as soon as a level differs,
		/// true when every level already matches. With apply true it assigns, records owner in
		/// SlotOwners, and returns true if any level changed. The recursive call passes this menu
		/// as owner and false for immediate.
		/// </summary>
		public bool SetFocusedItem(ItemSlot slot, bool apply, ItemSlot source = ItemSlot.Current, CMenu owner = null, bool immediate = false)
		{
			bool result = false;
			if (this.ItemSlots[(int)source] == null)
			{
				// An empty source slot defaults to the first item. A menu that has not built Items
				// yet returns false.
				if (this.Items == null)
				{
					return result;
				}
				this.ItemSlots[(int)source] = this.Items[0];
			}
			if (this.ItemSlots[(int)slot] != this.ItemSlots[(int)source])
			{
				if (!apply)
				{
					return false;
				}
				this.ItemSlots[(int)slot] = this.ItemSlots[(int)source];
				if (slot == ItemSlot.Current)
				{
					this.FocusedItemIndex = this.ItemSlots[(int)slot].ItemIndex;
				}
				result = true;
			}
			DebugAssert.Assert(slot != ItemSlot.Current || this.FocusedItemIndex == this.ItemSlots[(int)slot].ItemIndex, string.Empty);
			if (apply)
			{
				this.SlotOwners[(int)slot] = owner;
			}
			if (this.ItemSlots[(int)slot].SubMenu == null)
			{
				if (!apply)
				{
					return true;
				}
				// Only at the last non-submenu level, and only for the current slot, does the
				// change reach MenuManager's navigation menu and current item.
				if (slot == ItemSlot.Current)
				{
					MenuManager.NavigationMenu = this;
					MenuManager.CurrentItem = this.ItemSlots[(int)slot];
					MenuManager.UpdateMenuObject(immediate);
				}
				return result;
			}
			else
			{
				result |= this.ItemSlots[(int)slot].SubMenu.SetFocusedItem(slot, apply, source, this, false);
			}
			return result;
		}

		/// <summary>
		/// Loads or reloads the menu file. The sequence is: clear per-menu state, take a slot,
		/// reset the static fonts and variables, parse, then turn the linked item and action chains
		/// into arrays. Reload, Recursive and IfChanged can each end the call early, so a menu
		/// changes only when a parse really happens.
		/// </summary>
		public void LoadMenu(string fileName, MenuOptions options = 0)
		{
			if ((options & MenuOptions.Reload) != 0)
			{
				// ReloadGeneration is compared to GenerationSeen so that one Reload pass visits
				// each menu once, even when submenus are shared.
				if (this.GenerationSeen == CMenu.ReloadGeneration)
				{
					return;
				}
				this.GenerationSeen = CMenu.ReloadGeneration;
				fileName = ModFile.EnsureExtension(this.ArrayFactory, ".menu");
			}
			else
			{
				this.ArrayFactory = ModFile.EnsureExtension(fileName, string.Empty);
			}
			string path = MenuManager.MenuRootPath + fileName;
			if ((options & MenuOptions.Recursive) != 0)
			{
				// Submenus are reloaded first, with the same options and a null file name. This
				// happens before this menu resets the shared font and variable tables.
				for (int i = 0; i < this.ItemCount; i++)
				{
					MenuItem item = this.Items[i];
					if (item.ControlType == MenuItem.ItemType.SubMenu && item.SubMenu != null && item.SubMenu.GenerationSeen != CMenu.ReloadGeneration)
					{
						item.SubMenu.LoadMenu(null, options);
					}
				}
			}
			if ((options & MenuOptions.IfChanged) != 0)
			{
				bool changed = false;
				// A reload happens only when the recorded file is newer than the recorded time and
				// can still be read.
				if (this.SourceFilePath != null && ModFile.GetFileLastWriteTime(this.SourceFilePath) > this.SourceFileTimestamp)
				{
					string content = ModFile.ReadTextFile(this.SourceFilePath, false);
					if (content != null)
					{
						changed = true;
					}
				}
				if (!changed)
				{
					return;
				}
			}
			int previousCount = this.ItemCount;
			// Flags start from WideScreen when MenuManager.IsReady and are otherwise cleared, so
			// every flag comes from this parse.
			this.Flags = (MenuManager.IsReady ? MenuFlags.WideScreen : 0);
			this.EnterParam = 5;
			// True when an earlier AcquireSlot left this menu owning its slot.
			bool heldSlot = this.CurrentSlot != null && this.CurrentSlot.Owner == this;
			this.AcquireSlot();
			if ((options & MenuOptions.Reload) != 0)
			{
				Debug.LogFormat("Reloading menu '{0}'\n", new object[]
				{
					this.ArrayFactory
				});
				this.ReleaseContents();
			}
			else
			{
				this.ItemSlots[3] = null;
				// A fresh load clears the hover slot and sets all five slot entries to 0. A Reload
				// keeps the slot entries but releases items and images.
				this.CurrentSlot.ResetEntries();
			}
			if ((options & MenuOptions.KeepItems) == 0)
			{
				this.Items = null;
				this.FirstItem = null;
				this.ItemSlots[0] = null;
			}
			this.ItemCount = 0;
			this.SelectedStyle = null;
			this.ReturnToPrevious = false;
			this.ScrollOffset = 0f;
			this.ReturnItem = null;
			this.ForcedMusic = MusicTrack.None;
			MenuManager.CurrentMenu = this;
			MenuManager.SetDisplayedMenu(this);
			if (CMenu.Fonts != null)
			{
				// All 32 labels are cleared, but only the Default entry is set up again below.
				// FontCount 1 hides the rest until a Font keyword claims them.
				for (int j = 0; j < CMenu.Fonts.Length; j++)
				{
					CMenu.Fonts[j].Clear();
				}
			}
			else
			{
				CMenu.Fonts = ObjectPool.CreateTextLabels(32);
			}
			TextLabel[] fonts = CMenu.Fonts;
			fonts[0].ArrayFactory = "Default";
			fonts[0].Width = 28f;
			fonts[0].Height = 32f;
			// All three colors start white, and then only the text color is made transparent.
			fonts[0].BackgroundColor = (fonts[0].BorderColor = (fonts[0].TextColor = Color.white));
			fonts[0].TextColor = GuiHelper.es_Color_Transparent;
			fonts[0].HorizontalAlign = GuiHelper.Alignment.Center;
			fonts[0].VerticalAlign = GuiHelper.Alignment.Near;
			fonts[0].FontStyle = CGameSys.m_DefaultFont;
			fonts[0].TextKey = "#white";
			CMenu.VariableCount = 0;
			CMenu.VariablesByName.Clear();
			if (CMenu.VariablePool != null)
			{
				for (int k = 0; k < CMenu.VariablePool.Length; k++)
				{
					CMenu.VariablePool[k].Reset();
				}
			}
			else
			{
				CMenu.VariablePool = ObjectPool.CreateArray<ValueItem>(256, true);
			}
			CMenu.FontCount = 1;
			CMenu.Fonts = fonts;
			if (this.ParseMenuScript(path, 0, false, options, 0) == 0)
			{
				Debug.LogWarningFormat("Warning: can't open menu file '{0}' ?!?\n", new object[]
				{
					path
				});
			}
			if ((options & MenuOptions.KeepItems) == 0)
			{
				// Reverses the newest-first chain. For items A, B, C parsed in that order,
				// FirstItem is C, so C goes to Items[2], B to Items[1] and A to Items[0]. Each
				// item's actions are reversed the same way, starting from LastAction and following
				// Next.
				this.Items = new MenuItem[this.ItemCount];
				MenuItem item2 = this.FirstItem;
				for (int l = 0; l < this.ItemCount; l++)
				{
					this.Items[this.ItemCount - 1 - l] = item2;
					item2.Actions = new MenuItem.MenuAction[item2.ActionCount];
					MenuItem.MenuAction action = item2.LastAction;
					for (int m = 0; m < item2.ActionCount; m++)
					{
						item2.Actions[item2.ActionCount - 1 - m] = action;
						action = action.Next;
					}
					item2 = item2.PreviousItem;
				}
			}
			else
			{
				// KeepItems reuses the previous objects, so the script must have produced exactly
				// as many items as before. Only the action arrays are rebuilt.
				DebugAssert.Assert(this.ItemCount == previousCount, string.Empty);
				for (int index = 0; index < this.ItemCount; index++)
				{
					MenuItem item3 = this.Items[index];
					item3.Actions = new MenuItem.MenuAction[item3.ActionCount];
					MenuItem.MenuAction action2 = item3.LastAction;
					for (int actionIndex = 0; actionIndex < item3.ActionCount; actionIndex++)
					{
						item3.Actions[item3.ActionCount - 1 - actionIndex] = action2;
						action2 = action2.Next;
					}
				}
			}
			// A font named Selected, if defined, is copied into a separate TextLabel, so later
			// changes to the static table do not affect it.
			for (int fontIndex = 0; fontIndex < CMenu.FontCount; fontIndex++)
			{
				if (fonts[fontIndex].ArrayFactory.Equals("Selected", StringComparison.OrdinalIgnoreCase))
				{
					this.SelectedStyle = new TextLabel(fonts[fontIndex]);
					break;
				}
			}
			if ((options & MenuOptions.Reload) != 0)
			{
				// After a reload, a focus index that is beyond the new item count goes back to the
				// first item, or to null when the menu is empty.
				if (this.ItemSlots[0] == null || this.ItemSlots[0].ItemIndex >= this.ItemCount)
				{
					this.ItemSlots[0] = ((this.Items.Length > 0) ? this.Items[0] : null);
				}
				this.UpdateBackground3D(0, false);
			}
			// A slot taken for the load is held only while parsing, so other menus can reuse it; one
			// the menu already held keeps its values.
			if (!heldSlot)
			{
				this.ReleaseSlot();
			}
		}

		/// <summary>
		/// Clears every item and releases both background images and the Selected style's texture.
		/// The Items array, FirstItem and the slot are left in place.
		/// </summary>
		public void ReleaseContents()
		{
			for (int i = 0; i < this.ItemCount; i++)
			{
				this.Items[i].Clear();
			}
			this.ItemCount = 0;
			if (this.BackgroundImage != null)
			{
				this.BackgroundImage.Release();
				this.BackgroundImage = null;
			}
			if (this.GameBackgroundImage != null)
			{
				this.GameBackgroundImage.Release();
				this.GameBackgroundImage = null;
			}
			if (this.SelectedStyle != null)
			{
				this.SelectedStyle.ReleaseTexture();
				this.SelectedStyle = null;
			}
		}

		/// <summary>
		/// Places a 3D background object so that it covers BackgroundRect on screen in front of the
		/// background camera. Index 0 is the main layer: handling it also hides every other layer
		/// and, with reset, forgets their owners. Without a 3D-flagged menu, an image, an object
		/// and a camera, it only hides a 3D background left active.
		/// </summary>
		public void UpdateBackground3D(int index = 0, bool reset = false)
		{
			GameObject gameObject = CGameSys.m_pCurrent.m_Background3D[index];
			Camera cameraBackground = CGameSys.m_pCurrent.m_CameraBackground;
			if (index == 0)
			{
				for (int i = 1; i < CGameSys.m_pCurrent.m_Background3D.Length; i++)
				{
					CGameSys.m_pCurrent.m_Background3D[i].SetActive(false);
					if (reset)
					{
						CMenu.Background3DOwners[i] = null;
					}
				}
				if (!reset && CGameSys.m_pCurrent.m_CameraMenu3D != null)
				{
					CGameSys.m_VisibilityCameraMenu3D.Update();
				}
			}
			if ((this.Flags & MenuFlags.Background3D) != 0 && gameObject != null && cameraBackground != null)
			{
				MenuImage image = this.GetActiveBackground();
				if (image != null)
				{
					GuiHelper.SetScreenMode(this.GetScreenMode());
					// Positions are converted to units of screen height. center.x becomes (cx −
					// W/2)/H and center.y becomes cy/H − 0.5. On a 1920×1080 screen, a rect
					// centered at (1440, 270) gives (0.444, −0.25). y is negated below because
					// screen y grows downward.
					Rect rect = GuiHelper.ToScreenRect(this.BackgroundRect);
					float scale = 1f / (float)Screen.height;
					Vector2 center = rect.center;
					center.x = (center.x / (float)Screen.width - 0.5f) * (float)Screen.width * scale;
					center.y = center.y * scale - 0.5f;
					rect.width *= scale;
					rect.height *= scale;
					Transform transform = gameObject.transform;
					// 0.017453292 converts degrees to radians. At distance z = 0.5 / tan(fov/2), a
					// plane one unit high exactly fills the vertical view; for a 60° field of
					// view, z ≈ 0.866.
					float z = 0.5f / Mathf.Tan(cameraBackground.fieldOfView * 0.5f * 0.017453292f);
					// Each higher layer sits 0.1 closer. Position and scale are both multiplied by
					// the distance, so the size on screen stays the same. The 1.001 factor makes
					// the quad slightly larger than the rect.
					float distance = 10f - (float)index * 0.1f;
					transform.position = cameraBackground.transform.position + new Vector3(center.x, -center.y, z) * distance;
					center = rect.size;
					transform.localScale = new Vector3(center.x, center.y, 1f) * distance * 1.001f;
					MeshRenderer component = gameObject.GetComponent<MeshRenderer>();
					Material material = component.material;
					Material baseMaterial = image.Material;
					// The image material's shader is used, or the Menu/Materials/Blend resource
					// when the image has no material.
					material.shader = ((baseMaterial != null) ? baseMaterial.shader : (Resources.Load("Menu/Materials/Blend") as Material).shader);
					image.DrawWithMaterial(material, this.BackgroundColor, null);
					Texture2D texture = image.GetTexture();
					material.SetTexture(MenuImage.TextureIds[0], texture);
					// renderQueue 1000 + index draws higher layers after lower ones.
					material.renderQueue = 1000 + index;
					MeshFilter meshFilter = gameObject.GetComponent<MeshFilter>();
					if (image.HasRoundCorners())
					{
						Mesh mesh = meshFilter.mesh;
						Vector3[] vertices;
						Vector2[] uvs;
						// A mesh named like the shared quad is replaced with this object's own
						// 4×4-vertex mesh of 3×3 cells, so the shared quad is never edited. A mesh
						// built earlier is reused, and only its positions and UVs are rewritten.
						if (GameUtils.StartsWithAt(mesh.name, "Quad", 0))
						{
							mesh = new Mesh();
							vertices = new Vector3[16];
							uvs = new Vector2[16];
							int[] triangles = new int[54];
							int triangleIndex = 0;
							int vertex = 0;
							// For cell (row r, column c), the vertex counter is 4r + c. It steps
							// by one per cell plus one more after each third cell. Each cell gets
							// the two triangles (v, v+1, v+4) and (v+1, v+5, v+4), which gives 9 ×
							// 6 = 54 indices.
							for (int cell = 0; cell < 9; cell++)
							{
								triangles[triangleIndex++] = vertex;
								triangles[triangleIndex++] = vertex + 1;
								triangles[triangleIndex++] = vertex + 4;
								vertex++;
								triangles[triangleIndex++] = vertex;
								triangles[triangleIndex++] = vertex + 4;
								triangles[triangleIndex++] = vertex + 3;
								if ((cell + 1) % 3 == 0)
								{
									vertex++;
								}
							}
							for (int row = 0; row < 4; row++)
							{
								float y = -0.5f + 1f * (float)row / 3f;
								float v = (float)row / 3f;
								for (int column = 0; column < 4; column++)
								{
									vertices[row * 4 + column] = new Vector3(-0.5f + 1f * (float)column / 3f, y, 0f);
									uvs[row * 4 + column] = new Vector2((float)column / 3f, v);
								}
							}
							mesh.vertices = vertices;
							mesh.uv = uvs;
							mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
							mesh.name = "9-cell-" + index;
							meshFilter.mesh = mesh;
						}
						else
						{
							vertices = mesh.vertices;
							uvs = mesh.uv;
						}
						Rect cellRect = default(Rect);
						Rect uvRect = default(Rect);
						// Corner cells keep a fixed size in menu units, divided by the rect size,
						// and the middle cells take the rest. For a rect 400 wide with RoundSize
						// 16 and RoundScale 1, the column edges are −0.5, −0.46, 0.46 and 0.5.
						// Corner UVs cover RoundSize texels of the texture.
						float cornerWidth = image.RoundSize * image.RoundScale;
						float cornerHeight = image.RoundSizeV * image.RoundScaleV;
						float uvWidth = image.RoundSize / (float)texture.width;
						float uvHeight = image.RoundSizeV / (float)texture.height;
						cellRect.y = -0.5f;
						uvRect.y = 0f;
						for (int j = 0; j < 4; j++)
						{
							switch (j)
							{
							case 0:
								cellRect.height = cornerHeight / this.BackgroundRect.height;
								uvRect.height = uvHeight;
								break;
							case 1:
								cellRect.height = 1f - 2f * cornerHeight / this.BackgroundRect.height;
								uvRect.height = 1f - 2f * uvHeight;
								break;
							case 2:
								cellRect.height = cornerHeight / this.BackgroundRect.height;
								uvRect.height = uvHeight;
								break;
							}
							cellRect.x = -0.5f;
							uvRect.x = 0f;
							for (int k = 0; k < 4; k++)
							{
								switch (k)
								{
								case 0:
									cellRect.width = cornerWidth / this.BackgroundRect.width;
									uvRect.width = uvWidth;
									break;
								case 1:
									cellRect.width = 1f - 2f * cornerWidth / this.BackgroundRect.width;
									uvRect.width = 1f - 2f * uvWidth;
									break;
								case 2:
									cellRect.width = cornerWidth / this.BackgroundRect.width;
									uvRect.width = uvWidth;
									break;
								}
								// After the third cell the width is not changed, so the fourth
								// vertex of each row lands exactly on the far edge.
								vertices[j * 4 + k] = cellRect.position;
								uvs[j * 4 + k] = uvRect.position;
								cellRect.x += cellRect.width;
								uvRect.x += uvRect.width;
							}
							cellRect.y += cellRect.height;
							uvRect.y += uvRect.height;
						}
						mesh.vertices = vertices;
						mesh.uv = uvs;
					}
					else
					{
						// Square backgrounds switch back to the shared quad.
						meshFilter.mesh = CGameSys.m_Quad;
					}
					gameObject.SetActive(true);
					cameraBackground.gameObject.SetActive(true);
					CMenu.IsBackground3DActive = true;
					return;
				}
			}
			if (CMenu.IsBackground3DActive)
			{
				gameObject.SetActive(false);
				cameraBackground.gameObject.SetActive(false);
				CMenu.IsBackground3DActive = false;
			}
		}

		public MenuImage GetActiveBackground()
		{
			// The game background is preferred unless MenuManager.HasSoftMenu is set.
			if (this.GameBackgroundImage != null && !MenuManager.HasSoftMenu)
			{
				return this.GameBackgroundImage;
			}
			return this.BackgroundImage;
		}

		/// <summary>
		/// Draws the menu and runs its items for one frame. It sets the global shrink range for the
		/// items, draws the background in 2D or 3D, then activates each item in order until one
		/// returns false. Only the top menu of the stack, after a full pass, draws the global
		/// overlays. Returns true when every item was processed.
		/// </summary>
		public bool ProcessFrame(Vector2 offset, bool allowInput = false, bool draw = true, bool isChild = false)
		{
			MenuManager.SetDisplayedMenu(this);
			if (draw)
			{
				MenuManager.ApplyMenuScreen(this, false);
			}
			float shrinkLx = GuiHelper.m_ShrinkLx;
			float shrinkRx = GuiHelper.m_ShrinkRx;
			float x;
			// A menu still using the default range of 0 to 1280 ignores a horizontal offset. For
			// example, with offset.x 50, a menu with ShrinkTo 100 600 uses 150 to 650, while a
			// default menu keeps 0 to 1280.
			if (offset.x != 0f && this.ShrinkLeft == 0f && this.ShrinkRight == 1280f)
			{
				x = 0f;
			}
			else
			{
				x = offset.x;
			}
			GuiHelper.m_ShrinkLx = this.ShrinkLeft + x;
			GuiHelper.m_ShrinkRx = this.ShrinkRight + x;
			if ((this.Flags & MenuFlags.ClearHover) != 0)
			{
				this.ItemSlots[3] = null;
			}
			MenuImage image = this.GetActiveBackground();
			if (image != null && draw)
			{
				if ((this.Flags & MenuFlags.Background3D) == 0 || !CMenu.IsBackground3DActive)
				{
					// A game background given no rect is stretched over the full screen, except in
					// Fit mode or when the image being drawn is the game image itself.
					if ((this.Flags & MenuFlags.GameBackground) != 0 && (this.Flags & MenuFlags.DefaultRect) != 0 && image != this.GameBackgroundImage && MenuManager.CurrentScreenMode != ScreenMode.Fit)
					{
						image.Draw(GuiHelper.m_CurrentScreen.FullRect, this.BackgroundColor, null, false);
					}
					else
					{
						image.Draw(this.BackgroundRect, this.BackgroundColor, null, false);
					}
				}
				else if (CMenu.Background3DIndex < CGameSys.m_pCurrent.m_Background3D.Length)
				{
					// Background3DIndex counts the 3D layers used so far this frame. A layer above
					// 0 is rebuilt only when another menu built it last. Otherwise the layer is
					// activated if needed and its material redrawn.
					if (CMenu.Background3DIndex > 0 && this != CMenu.Background3DOwners[CMenu.Background3DIndex])
					{
						CMenu.Background3DOwners[CMenu.Background3DIndex] = this;
						this.UpdateBackground3D(CMenu.Background3DIndex, false);
					}
					else
					{
						GameObject gameObject = CGameSys.m_pCurrent.m_Background3D[CMenu.Background3DIndex];
						if (!gameObject.activeSelf)
						{
							CGameSys.m_pCurrent.m_Background3D[CMenu.Background3DIndex].SetActive(true);
						}
						image.DrawWithMaterial(gameObject.GetComponent<MeshRenderer>().material, this.BackgroundColor, null);
					}
					CMenu.Background3DIndex++;
				}
			}
			// Sets the lock only, never clears it; the menu must return to the previous menu and
			// its background is missing or not opaque.
			if (draw && this.ReturnToPrevious && (image == null || !image.HasFlag(MenuImage.ImageFlags.Opaque)))
			{
				MenuManager.IsMenuLocked = true;
			}
			int i;
			for (i = 0; i < this.ItemCount; i++)
			{
				// Slot 1 holds the item being processed, so item code can find it. It is cleared
				// after the loop.
				this.ItemSlots[1] = this.Items[i];
				this.AllowInput = allowInput;
				bool isFocused = this.Items[i] == this.ItemSlots[0] && allowInput;
				// While a retry countdown runs, the focused non-submenu item looks back at up to
				// three earlier visible items. Hidden items extend the window, and a Barrier item
				// stops it. For example, at i = 5 the limit is 2, and a hidden item 3 lowers it to
				// 1. Each item with secondary text is applied to MenuManager.EditorItem.
				if (MenuManager.RetryCountdown > 0 && MenuManager.EditorItem != null && isFocused && this.Items[i].ControlType != MenuItem.ItemType.SubMenu)
				{
					int limit = i - 3;
					int k = i - 1;
					while (k >= 0 && k >= limit)
					{
						MenuItem item = this.Items[k];
						if ((item.Flags & MenuItem.ItemFlag.Hidden) != 0)
						{
							limit--;
						}
						else
						{
							if ((item.Flags & MenuItem.ItemFlag.Barrier) != 0)
							{
								break;
							}
							if (item.Display.HasSecondaryText())
							{
								MenuManager.DisplayedMenu = this;
								MenuManager.EditorItem.ApplyDisplay(item.Display, item);
								MenuElement.ActionConsumed = true;
							}
						}
						k--;
					}
				}
				if (!this.Items[i].Activate(this, offset, isFocused, draw))
				{
					break;
				}
			}
			this.ItemSlots[1] = null;
			GuiHelper.m_ShrinkLx = shrinkLx;
			GuiHelper.m_ShrinkRx = shrinkRx;
			float menuWidth = MenuManager.GetMenuWidth();
			// The overlays are drawn only by the last menu in the stack, while drawing, when not
			// called as a child and after every item ran.
			if (i == this.ItemCount && this.Next == null && draw && !isChild)
			{
				GuiHelper.m_ShrinkLx = 0f;
				GuiHelper.m_ShrinkRx = menuWidth;
				// The two stored selection strings are printed once with the PrimaryBuffer style.
				// The main style's GUIStyle is restored afterwards.
				if (MenuManager.IsMouseHeld)
				{
					GUIStyle guiStyle = MenuManager.MainStyle.GuiStyle;
					MenuManager.IsMouseHeld = false;
					MenuManager.MainStyle.CopyStyle(MenuManager.PrimaryBuffer);
					MenuManager.MainStyle.GuiStyle = MenuManager.MenuGuiStyle;
					GuiHelper.SetFont(MenuManager.MainStyle);
					GuiHelper.SetCursor(MenuManager.FirstSelection.Pos);
					GuiHelper.Print(MenuManager.FirstSelection.String, false, false, 0f);
					GuiHelper.SetCursor(MenuManager.SecondSelection.Pos);
					GuiHelper.Print(MenuManager.SecondSelection.String, false, false, 0f);
					MenuManager.MainStyle.GuiStyle = guiStyle;
				}
				if (MenuManager.SecondaryItem != null && !MenuManager.IsWaitingInput)
				{
					if (MenuManager.EditorItem == MenuManager.SecondaryItem)
					{
						MenuElement display = MenuManager.SecondaryItem.Display;
						bool hasText = false;
						if (display.TextOverride != null)
						{
							if (display.TextOverride.Length > 0)
							{
								hasText = true;
							}
						}
						else if (display.TextSource != null && (display.TextSource.GetText() != null || (display.TextSource.Texts[0] != null && display.TextSource.Texts[0].Length > 0)))
						{
							hasText = true;
						}
						if (hasText)
						{
							// The tooltip is placed half the cursor zone away from the mouse. With
							// a 32×32 zone and the mouse at (1200, 100), it starts at (1216, 116).
							// If a 200-wide box would pass menuWidth 1280, it moves to x = 1216 −
							// 216 = 1000.
							Vector2 halfZone = new Vector2(MenuManager.PanelRect.width * 0.5f, MenuManager.PanelRect.height * 0.5f);
							display.Origin = MenuManager.LastMousePos + halfZone;
							display.ActiveStyle.CopyStyle(display.BaseStyle);
							display.ActiveStyle.CachedTexture = display.BaseBackground;
							GuiHelper.SetFont(display.ActiveStyle);
							GuiHelper.m_MaxPixelPerLine = display.MaxLineWidth;
							Vector2 size;
							GuiHelper.MeasureText(out size, (display.Flags & MenuElement.MenuFlags.WordWrap) != 0, display.GetFormattedText());
							if (display.PrimaryLink != null)
							{
								display.PrimaryLink.ContentSize = size;
								size += display.PrimaryLink.Padding;
							}
							else
							{
								size.x += display.BaseStyle.Layout.MinX;
								size.y += display.BaseStyle.Layout.MinY;
							}
							Vector2 direction = new Vector2(1f, 1f);
							if (display.Origin.x + size.x > menuWidth)
							{
								display.Origin.x -= size.x + halfZone.x;
								direction.x = 0f;
							}
							if (display.Origin.y + size.y > 720f)
							{
								display.Origin.y -= size.y + halfZone.y;
								direction.y = 0f;
							}
							// Padding is added only along axes that were not flipped, so a flipped
							// tooltip is not pushed back toward the cursor.
							if (display.PrimaryLink != null)
							{
								display.Origin.x += display.PrimaryLink.Padding.x * direction.x;
								display.Origin.y += display.PrimaryLink.Padding.y * direction.y;
							}
							else
							{
								display.Origin.x += display.BaseStyle.Layout.MinX * direction.x;
								display.Origin.y += display.BaseStyle.Layout.MinY * direction.y;
							}
							// The tooltip item is activated only once MenuManager.HoverTime has
							// passed.
							if (MenuManager.HoverTime < GameUtils.TotalTime)
							{
								MenuManager.SecondaryItem.Activate(this, Vector2.zero, false, true);
							}
							GuiHelper.m_MaxPixelPerLine = 0f;
						}
					}
					else if (MenuManager.EditorItem == null)
					{
						// With no editor item set, the hovered secondary item becomes the editor
						// item, and its tooltip can then show on a later frame.
						MenuManager.EditorItem = MenuManager.SecondaryItem;
					}
				}
				// The shrink range is cleared after the overlays; the menu keeps its ShrinkTo for the
				// next frame.
				GuiHelper.m_ShrinkLx = (GuiHelper.m_ShrinkRx = 0f);
				if (MenuManager.DrawFpsItem != null)
				{
					MenuManager.DrawFpsItem.Activate(this, Vector2.zero, false, true);
				}
				if (MenuManager.InputTipItem != null)
				{
					MenuManager.InputTipItem.Activate(this, Vector2.zero, false, true);
				}
			}
			return i == this.ItemCount;
		}

		/// <summary>
		/// Runs each item's on-enter work: the MenuManager notification, OnEnter actions and a
		/// visibility update. The result is false if any OnEnter action processing returned false,
		/// but every item is still visited. The Entering flag stops a nested call on the same menu,
		/// which returns true at once.
		/// </summary>
		public bool OnEnter(bool reentering = false)
		{
			bool result = true;
			if ((this.Flags & MenuFlags.Entering) != 0)
			{
				return result;
			}
			this.Flags |= MenuFlags.Entering;
			bool isProcessing = MenuManager.IsProcessing;
			MenuManager.SetDisplayedMenu(this);
			// A stored return item is focused again before the items run. The asserts check that
			// the trigger made it both the current and the focused item.
			if (this.ReturnItem != null)
			{
				this.ItemSlots[1] = this.ReturnItem;
				MenuManager.TriggerMenuAction(ItemSlot.Current, true, ItemSlot.Any, false);
				DebugAssert.Assert(MenuManager.CurrentItem == this.ReturnItem, string.Empty);
				DebugAssert.Assert(this.ItemSlots[0] == this.ReturnItem, string.Empty);
				this.FocusedItemIndex = this.ReturnItem.ItemIndex;
			}
			MenuManager.IsProcessing = true;
			for (int i = 0; i < this.ItemCount; i++)
			{
				MenuItem item = this.ItemSlots[1] = this.Items[i];
				// Items flagged OnEnterRealOnly are skipped while returning from a submenu into
				// the current menu. When reentering, only items flagged OnEnterAlways run.
				if (((item.Flags & MenuItem.ItemFlag.OnEnterRealOnly) == 0 || !MenuManager.IsExitingSubmenu || this != MenuManager.CurrentMenu) && (!reentering || (item.Flags & MenuItem.ItemFlag.OnEnterAlways) != 0))
				{
					MenuManager.Instance.OnEnter(this, item);
					if ((item.Flags & MenuItem.ItemFlag.OnEnter) != 0)
					{
						result &= MenuManager.ProcessItemActions(item, ItemSlot.Any, 0, MenuItem.ItemFlag.OnEnter | MenuItem.ItemFlag.Triggered, null, 0);
					}
					if (item.ControlType == MenuItem.ItemType.SubMenu)
					{
						item.ActionList.SetDouble(0.0, 3);
					}
					item.UpdateVisibility();
				}
			}
			this.ItemSlots[1] = null;
			// The caller's IsProcessing value is restored instead of cleared, so nested menu
			// processing keeps working.
			MenuManager.IsProcessing = isProcessing;
			this.Flags &= ~MenuFlags.Entering;
			return result;
		}

		/// <summary>
		/// Runs OnExit actions for each item and recurses into visible submenus. Items flagged
		/// OnExitRealOnly take part only when leaving is true. HideAfterExit hides an item whether
		/// or not its actions ran.
		/// </summary>
		public void OnExit(bool leaving = false)
		{
			bool isProcessing = MenuManager.IsProcessing;
			MenuManager.SetDisplayedMenu(this);
			MenuManager.IsProcessing = true;
			for (int i = 0; i < this.ItemCount; i++)
			{
				MenuItem item = this.Items[i];
				this.ItemSlots[1] = item;
				if ((item.Flags & MenuItem.ItemFlag.OnExitRealOnly) == 0 || leaving)
				{
					if ((item.Flags & MenuItem.ItemFlag.OnExit) != 0)
					{
						MenuManager.ProcessItemActions(item, ItemSlot.Any, 0, MenuItem.ItemFlag.Triggered | MenuItem.ItemFlag.OnExit, null, 0);
					}
					if (item.ControlType == MenuItem.ItemType.SubMenu && item.SubMenu != null && (item.Flags & MenuItem.ItemFlag.Hidden) == 0)
					{
						item.SubMenu.OnExit(leaving);
						// The recursion changed the displayed menu, so it is set back before the
						// next item.
						MenuManager.SetDisplayedMenu(this);
					}
				}
				if ((item.Flags & MenuItem.ItemFlag.HideAfterExit) != 0)
				{
					item.Flags |= MenuItem.ItemFlag.Hidden;
				}
			}
			this.ItemSlots[1] = null;
			MenuManager.IsProcessing = isProcessing;
			if (this.SceneName != null && leaving)
			{
				// A scene name from "Background #scene" is applied only when the menu is really
				// being left.
				CGameSys.m_pCurrent.OnSceneChanged(this.SceneName);
			}
		}

		/// <summary>
		/// Runs the actions of every visible item that has flag, and walks into submenus regardless
		/// of the flag. Processing stops at the first item whose actions return false. The result
		/// is true only if an item of this menu, not of a submenu, matched.
		/// </summary>
		public bool ProcessItemsWithFlag(MenuItem.ItemFlag flag, int param = 0, bool recursive = true, bool updateVisibility = true)
		{
			bool result = false;
			MenuManager.AnalogStrength = -1f;
			for (int i = 0; i < this.ItemCount; i++)
			{
				MenuItem item = this.Items[i];
				if (updateVisibility)
				{
					item.UpdateVisibility();
					if ((item.Flags & MenuItem.ItemFlag.Hidden) != 0)
					{
						continue;
					}
				}
				if (item.ControlType == MenuItem.ItemType.SubMenu)
				{
					if (recursive && item.SubMenu != null)
					{
						item.UpdateSubMenu(false, this);
						item.SubMenu.ProcessItemsWithFlag(flag, param, recursive, updateVisibility);
						MenuManager.SetDisplayedMenu(this);
					}
				}
				else if ((item.Flags & flag) != 0)
				{
					result = true;
					if (!MenuManager.ProcessItemActions(item, ItemSlot.Any, param, 0, null, 0))
					{
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Finds an item's display by label, ignoring case. The given menu is searched first, then
		/// MenuManager's global lookup. The warning is logged only when a caller is passed.
		/// </summary>
		public static MenuElement FindGraphItem(string name, CMenu menu = null, MenuItem caller = null)
		{
			if (menu != null)
			{
				// While a menu is being parsed its Items is null, so the newest-first chain is
				// walked. A duplicate label then resolves to the item parsed last, whereas after
				// loading it resolves to the first one in script order.
				if (menu.Items == null)
				{
					for (MenuItem item = menu.FirstItem; item != null; item = item.PreviousItem)
					{
						if (item.Display.Label.Equals(name, StringComparison.OrdinalIgnoreCase))
						{
							return item.Display;
						}
					}
				}
				else
				{
					for (int i = 0; i < menu.ItemCount; i++)
					{
						if (menu.Items[i].Display.Label.Equals(name, StringComparison.OrdinalIgnoreCase))
						{
							return menu.Items[i].Display;
						}
					}
				}
			}
			MenuItem found = MenuManager.FindItemByName(name);
			if (found != null)
			{
				return found.Display;
			}
			if (caller != null)
			{
				Debug.LogWarningFormat("Warning: can't find graphItem '{0}'{1}\n", new object[]
				{
					name,
					MenuItem.DescribeLocation()
				});
			}
			return null;
		}

		/// <summary>
		/// Searches this menu by label, ignoring case, and otherwise hands the whole search to
		/// MenuManager.AllMenus[0]. That menu then applies searchAll and orFirst, so orFirst
		/// returns AllMenus[0]'s first item, not this menu's.
		/// </summary>
		public MenuItem FindItemByName(string name, bool orFirst = false, bool searchAll = false)
		{
			if (this.Items == null)
			{
				for (MenuItem item = this.FirstItem; item != null; item = item.PreviousItem)
				{
					if (item.Display.Label.Equals(name, StringComparison.OrdinalIgnoreCase))
					{
						return item;
					}
				}
			}
			else
			{
				for (int i = 0; i < this.ItemCount; i++)
				{
					MenuItem item2 = this.Items[i];
					if (item2.Display.Label.Equals(name, StringComparison.OrdinalIgnoreCase))
					{
						return item2;
					}
				}
			}
			if (this != MenuManager.AllMenus[0])
			{
				return MenuManager.AllMenus[0].FindItemByName(name, orFirst, searchAll);
			}
			if (searchAll)
			{
				MenuItem found = MenuManager.FindItemByName(name);
				if (found != null)
				{
					return found;
				}
			}
			if (orFirst)
			{
				return this.Items[0];
			}
			return null;
		}

		/// <summary>
		/// Ring index where AcquireSlot resumes scanning.
		/// </summary>
		private static int NextSlot = 0;

		/// <summary>
		/// Number of VariablePool entries used in the current load; LoadMenu resets it to 0.
		/// </summary>
		public static int VariableCount = 0;

		/// <summary>
		/// Number of used entries in Fonts; LoadMenu sets it to 1 so that only Default exists.
		/// </summary>
		public static int FontCount = 0;

		/// <summary>
		/// Counts '$' variables ever created; it is not reset, matching ScriptVariablesByName.
		/// </summary>
		public static int NamedVariableCount = 0;

		/// <summary>
		/// 256 ValueItems allocated up front and reused by every load after Reset.
		/// </summary>
		public static ValueItem[] VariablePool = ObjectPool.CreateArray<ValueItem>(256, true);

		/// <summary>
		/// The $1 to $5 variables made by InitializeMenuSystem. Their names key the entries of
		/// every MenuSlot.
		/// </summary>
		public static MenuVariable[] DefaultVariables = ObjectPool.CreateArray<MenuVariable>(5, true);

		/// <summary>
		/// Keys are lower-cased; it is cleared on every LoadMenu.
		/// </summary>
		public static Dictionary<string, ValueItem> VariablesByName = new Dictionary<string, ValueItem>();

		/// <summary>
		/// Keys are lower-cased and never cleared here, so '$' variables are shared across menus.
		/// </summary>
		public static Dictionary<string, MenuVariable> ScriptVariablesByName = new Dictionary<string, MenuVariable>();

		/// <summary>
		/// Created with 32 labels by the first LoadMenu and cleared by each later one.
		/// </summary>
		public static TextLabel[] Fonts = null;

		/// <summary>
		/// Same value as the 256 bound used by ReadVariable and the pool size.
		/// </summary>
		public const int MaxVariables = 256;

		public const int MaxFonts = 32;

		/// <summary>
		/// Same value as the five entries of each MenuSlot and the five default variables.
		/// </summary>
		public const int SlotCount = 5;

		/// <summary>
		/// Same value as the -2 that ParseMenuScript returns from a macro pass that found no
		/// LoopEnd.
		/// </summary>
		private const int LoopEndNotFound = -2;

		/// <summary>
		/// Sized from /Menu/MaxStacked in InitializeMenuSystem.
		/// </summary>
		public static CMenu.MenuSlot[] MenuSlots;

		/// <summary>
		/// Incremented for each 'Item' keyword in any menu; it is not reset here.
		/// </summary>
		public static int TotalItemCount;

		/// <summary>
		/// Compared against each menu's GenerationSeen during Reload passes.
		/// </summary>
		public static int ReloadGeneration;

		public string ArrayFactory;

		public string SourceFilePath;

		/// <summary>
		/// Null while parsing, unless KeepItems is used. After LoadMenu it is filled in script
		/// order.
		/// </summary>
		public MenuItem[] Items;

		/// <summary>
		/// Newest item parsed; each item links to the one before it through PreviousItem.
		/// </summary>
		public MenuItem FirstItem;

		/// <summary>
		/// Refocused by OnEnter when set.
		/// </summary>
		public MenuItem ReturnItem;

		/// <summary>
		/// Indexed by ItemSlot. Index 0 holds the focused item and index 1 the item being
		/// processed; index 3 is cleared by ClearHover and by a fresh load.
		/// </summary>
		public MenuItem[] ItemSlots = new MenuItem[6];

		public MenuItem HoverItem;

		/// <summary>
		/// For each slot, the parent menu that last set focus through SetFocusedItem, or null at
		/// the top.
		/// </summary>
		public CMenu[] SlotOwners = new CMenu[6];

		public Color BackgroundColor;

		/// <summary>
		/// Rebuilt from scratch on every load; the script's keywords add bits to it.
		/// </summary>
		public MenuFlags Flags;

		public MusicTrack ForcedMusic;

		/// <summary>
		/// Menu option bits, set by the script's keywords and by the menu stack.
		/// </summary>
		[Flags]
		public enum MenuFlags
		{
			FitScreen = 1 << 0,
			WideScreen = 1 << 1,
			Protected = 1 << 2,
			RunGame = 1 << 3,
			OnlyInputFromMouse = 1 << 4,
			Background3D = 1 << 5,
			NoGetFullVersion = 1 << 6,
			GameBackground = 1 << 7,
			Rounded = 1 << 8,
			/// <summary>
			/// Set when Background gave no rect, so the 960 or 1280 by 720 default applied.
			/// </summary>
			DefaultRect = 1 << 9,
			BlockRant = 1 << 10,
			RantPrevious = 1 << 11,
			AllowPreview = 1 << 12,
			CamNoRotation = 1 << 13,
			SilentMode = 1 << 14,
			ClearHover = 1 << 15,
			/// <summary>
			/// Set only while OnEnter runs on this menu.
			/// </summary>
			Entering = 1 << 16,
			InGame = 1 << 17,
			FirstOpen = 1 << 18,
			Inherit = 1 << 19,
			InheritedMask = InGame,
			KeyDependent = 1 << 20,
			Overlay = 1 << 21,
			HasBack = 1 << 22,
			OnEnterAlways = 1 << 23,
		}

		/// <summary>
		/// How LoadMenu loads: a reload of the menu's own file, keeping its items, through its submenus, only if
		/// the file changed.
		/// </summary>
		[Flags]
		public enum MenuOptions
		{
			Reload = 1,
			/// <summary>
			/// Reuses the existing item objects and needs the script to produce the same item
			/// count.
			/// </summary>
			KeepItems = 2,
			Recursive = 4,
			IfChanged = 8,
		}

		public int ItemCount;

		/// <summary>
		/// Kept equal to the focused item's ItemIndex; SetFocusedItem asserts this.
		/// </summary>
		public int FocusedItemIndex;

		public int GenerationSeen;

		/// <summary>
		/// Range 0..5, set to 5 by every load.
		/// </summary>
		public int EnterParam;

		/// <summary>
		/// Length of the top-level file text before comments were stripped.
		/// </summary>
		public int SourceFileLength;

		/// <summary>
		/// A negative value makes GetPreferredHeight read slot entry 0 instead.
		/// </summary>
		public float ScrollOffset;

		public float ShrinkLeft;

		public float ShrinkRight;

		public float SymbolScale;

		/// <summary>
		/// May still point to a slot another menu has taken over; compare Owner with this before
		/// trusting it.
		/// </summary>
		public CMenu.MenuSlot CurrentSlot;

		public DateTime SourceFileTimestamp;

		/// <summary>
		/// Private copy of the Selected font, made after parsing.
		/// </summary>
		public TextLabel SelectedStyle;

		public MenuImage BackgroundImage;

		public MenuImage GameBackgroundImage;

		public string SceneName;

		/// <summary>
		/// Set by Background; when the background is missing or not opaque, ProcessFrame locks the
		/// menu.
		/// </summary>
		public bool ReturnToPrevious;

		/// <summary>
		/// Set from the caller's argument for each item during ProcessFrame.
		/// </summary>
		public bool AllowInput;

		private static readonly float[] ColorComponents = new float[4];

		private static readonly string[] CornerLabels = new string[]
		{
			"left x",
			"up y",
			"right x",
			"down y"
		};

		private static readonly string[] SizeLabels = new string[]
		{
			"x",
			"y",
			"width",
			"height"
		};

		/// <summary>
		/// Path of the file being parsed, restored when an include finishes.
		/// </summary>
		public static string CurrentFilePath;

		/// <summary>
		/// Tracks whether a 3D background is shown, so UpdateBackground3D hides it only when
		/// needed.
		/// </summary>
		public static bool IsBackground3DActive;

		/// <summary>
		/// Next 3D layer for the current frame; ProcessFrame increments it for each 3D background
		/// drawn.
		/// </summary>
		public static int Background3DIndex;

		/// <summary>
		/// Menu that last built each 3D layer, so that a layer is rebuilt only when its owner
		/// changes.
		/// </summary>
		public static CMenu[] Background3DOwners;

		/// <summary>
		/// Background placement in menu units. By default it is 960 or 1280 wide and 720 high.
		/// </summary>
		public Rect BackgroundRect;

		/// <summary>
		/// A block of five entries, keyed by the default variable names, that AcquireSlot lends to
		/// one menu at a time.
		/// </summary>
		public class MenuSlot
		{
			/// <summary>
			/// Reads DefaultVariables, so slots must be created after InitializeMenuSystem has
			/// built them.
			/// </summary>
			public MenuSlot()
			{
				for (int i = 0; i < 5; i++)
				{
					this.Entries[i].Key = CMenu.DefaultVariables[i].Name;
				}
			}

			public override string ToString()
			{
				CMenu owner = this.Owner;
				if (owner == null)
				{
					return "--null--";
				}
				return owner.ArrayFactory;
			}

			public void SetEntryNumber(int index, double value)
			{
				this.Entries[index].SetDouble(value);
			}

			public void SetEntryText(int index, string value)
			{
				this.Entries[index].SetString(value);
			}

			/// <summary>
			/// When value.AsBool() is true the entry gets the string form; otherwise it gets the
			/// number.
			/// </summary>
			public void SetEntryFromValue(int index, ConfigNode value)
			{
				if (value.AsBool())
				{
					this.Entries[index].SetString(value.AsString(null));
					return;
				}
				this.Entries[index].SetDouble(value.AsDouble());
			}

			/// <summary>
			/// Writes only on change and reports whether it wrote. The string path also rewrites
			/// when entry.IsParsed() is true, even if the text is equal.
			/// </summary>
			public bool UpdateEntryFromValue(int index, ConfigNode value)
			{
				IniFile.CEntry entry = this.Entries[index];
				if (value.AsBool())
				{
					string text = value.AsString(null);
					if (entry.IsParsed() || entry.Value != text)
					{
						entry.SetString(text);
						return true;
					}
				}
				else
				{
					double number = value.AsDouble();
					if (entry.GetDouble(false) != number)
					{
						entry.SetDouble(number);
						return true;
					}
				}
				return false;
			}

			public void ResetEntries()
			{
				for (int i = 0; i < 5; i++)
				{
					this.Entries[i].SetDouble(0.0);
				}
			}

			public CMenu Owner;

			/// <summary>
			/// Starts at -2, which passes AcquireSlot's age test on any frame from 0 on.
			/// </summary>
			public long LastUsedFrame = -2L;

			public IniFile.CEntry[] Entries = ObjectPool.CreateArray<IniFile.CEntry>(5, true);
		}
	}
}
