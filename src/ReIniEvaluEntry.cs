/*
 * Holds a menu item's parameter values as a chain of ConfigNode objects, each wrapping an
 * Evaluator payload, next to one ini entry that ConfigAccessor addresses by section and key.
 * Accessor methods take an index: -1 means the ini entry in CurrentEntry, 0 up to NodeCount-1
 * picks a node by walking Next from RootNode, and -2 appends a new node. ParseValueText reads one
 * token of menu text, picks or creates the target node, and stores a payload chosen by the token's
 * first character. Script variables written with '$' are read again on every ini access through
 * ResolveVariables, so the entry follows their current values.
 */
using UnityEngine;
public class ConfigNode : CombineSource
{
	public Evaluator.Node Payload;

	/// <summary>
	/// When an owner is given, the first node becomes its RootNode and later ones are attached to
	/// the root's chain, which GetNode walks through Next. NodeCount is increased in both cases.
	/// </summary>
	public static ConfigNode Create(ConfigAccessor owner = null)
	{
		var node = new ConfigNode();
		new ActionContext(ref MenuItem.ContextBackup, node);
		if (owner != null)
		{
			if (owner.NodeCount == 0)
			{
				owner.RootNode = node;
			}
			else
			{
				node.AppendTo(owner.RootNode);
			}
			owner.NodeCount++;
		}
		return node;
	}

	public void CopyFrom(ConfigNode other)
	{
		this.Payload = other.Payload;
		return;
	}

	/// <summary>
	/// A node with no payload reports the Value kind, and the As methods below give 0, "0" or false
	/// for it.
	/// </summary>
	public Evaluator.NodeKind GetKind()
	{
		return ((this.Payload != null) ? this.Payload.GetKind() : Evaluator.NodeKind.Value);
	}

	public double AsDouble()
	{
		return ((this.Payload != null) ? this.Payload.Evaluate() : 0);
	}

	public float AsFloat()
	{
		return (float)((this.Payload != null) ? this.Payload.Evaluate() : 0f);
	}

	public int AsInt()
	{
		// Goes through EvaluateRounded rather than casting Evaluate, unlike GetInt(-1) on the ini
		// entry, which truncates.
		return ((this.Payload != null) ? this.Payload.EvaluateRounded() : 0);
	}

	public string AsString(ConfigAccessor owner = null)
	{
		// A text payload returns its text, and any other payload is evaluated and the number
		// formatted with ToString, so an expression gives e.g. "3.5".
		return ((this.Payload != null) ? ((!this.Payload.IsText()) ? this.Payload.Evaluate().ToString() : this.Payload.ToText()) : "0");
	}

	/// <summary>
	/// True only for a text payload. HasValue on a node index relies on this, so a numeric node
	/// counts as having no value.
	/// </summary>
	public virtual bool AsBool()
	{
		return ((this.Payload != null) ? this.Payload.IsText() : false);
	}

	/// <summary>
	/// Points the shared MenuItem.EmptyParamList at this node as its only node and parses into
	/// index 0. Start -2 makes ParseValueText take the whole text without tokenizing, so the
	/// compiled payload lands on this node.
	/// </summary>
	public int Evaluate(string text, MenuItem item, n.CMenu menu = null)
	{
		var accessor = MenuItem.EmptyParamList;
		accessor.RootNode = this;
		accessor.NodeCount = 1;
		return accessor.ParseValueText(text, -2, item, menu, 0, false);
	}

	/// <summary>
	/// Only an entry payload is written, through its Lookup at index -1. Constant, text or
	/// expression payloads are left unchanged, and SetBool follows the same rule.
	/// </summary>
	public void SetFloat(float value)
	{
		var entryNode = this.Payload as Evaluator.EntryNode;
		if (entryNode != null)
		{
			entryNode.Lookup.SetDouble(value, -1);
		}
		return;
	}

	public void SetBool(bool value)
	{
		this.SetFloat(((!value) ? 0f : 1f));
		return;
	}

	public void SetString(string value)
	{
		var entryNode = this.Payload as Evaluator.EntryNode;
		if (entryNode != null)
		{
			entryNode.Lookup.SetString(value, -1, false);
		}
		return;
	}

	public ConfigNode()
	{
		return;
	}
}

public class ConfigAccessor : CombineSource
{
	/// <summary>
	/// Set by each ParseValueText call: false when no usable token was found or a '/' path had the
	/// wrong shape, true otherwise.
	/// </summary>
	public static bool ParseSucceeded = false;

	public ConfigAccessor()
	{
		return;
	}

	/// <summary>
	/// The ini entry used by index -1. Reads and writes assert that it is no longer the
	/// MenuItem.EmptyIniEntry default.
	/// </summary>
	public n.IniFile.CEntry CurrentEntry = MenuItem.EmptyIniEntry;
	public bool IsReadOnly = true;
	/// <summary>
	/// Script variables named by a '$' section or key in ParseArgs. Their values replace the names
	/// whenever the entry is looked up.
	/// </summary>
	public MenuVariable LeftVariable;
	public MenuVariable RightVariable;
	/// <summary>
	/// Null reads the entry directly. A non-empty suffix is combined with the entry's integer to
	/// form a text code, and an empty one uses the entry's string as the text code.
	/// </summary>
	public string Suffix;
	public ConfigNode RootNode;
	public int NodeCount;
	public ConditionType Condition;
	public ConditionFlags Flags;

	/// <summary>
	/// What a parameter list decides when it is a condition: whether its item shows, or can be selected.
	/// </summary>
	public enum ConditionType
	{
		None = 0,
		ShowIf,
		SelectableIf,
	}

	/// <summary>
	/// How a condition combines: or'ed with the previous one, negated, or an expression (OnActionIf #expr)
	/// rather than a value range.
	/// </summary>
	[System.Flags]
	public enum ConditionFlags
	{
		Or = 1,
		Not = 2,
		Expression = 4,
	}

	public ConfigAccessor(n.IniFile.CEntry cfg)
	{
		this.CurrentEntry = cfg;
		return;
	}

	public ConfigAccessor(string[] chunks, string suffix, bool readOnly)
	{
		this.ParseArgs(chunks, suffix, readOnly);
		return;
	}

	/// <summary>
	/// Index -2 appends a fresh node. An index outside 0..NodeCount-1, including -1 through the
	/// unsigned cast, asserts and falls back to the root.
	/// </summary>
	public ConfigNode GetNode(int index)
	{
		if (index != -2)
		{
			if ((uint)index < this.NodeCount)
			{
				var node = this.RootNode;
				// Walks Next from the root, so index 0 is the root and each step moves one
				// node further along the chain.
				while (index != 0)
				{
					node = node.Next as ConfigNode;
					index--;
				}
				return node;
			}
			else
			{
				DebugAssert.Assert(false, string.Empty);
				return this.RootNode;
			}
		}
		else
		{
			return this.AddNode();
		}
	}

	/// <summary>
	/// chunks holds either a section and a key, or one variable name. E.g. {"$s", "Width"} looks up
	/// variable "$s" and uses its current value as the section. Returns true for the section/key
	/// form and false for the single-name form, where an unknown name falls back to the first
	/// default variable's entry. An empty section or key string throws on its [0] check.
	/// </summary>
	public bool ParseArgs(string[] chunks, string txt = null, bool ro = true)
	{
		this.Suffix = txt;
		this.IsReadOnly = ro;
		var section = chunks[0];
		if (chunks.Length != 1)
		{
			var key = chunks[1];
			if (section[0] == '$')
			{
				this.LeftVariable = n.CMenu.FindScriptVariable(section, false);
				if (this.LeftVariable == null)
				{
					Debug.LogWarningFormat("Warning: unknown Variable '{0}' {1}\n", new object[] {section, MenuItem.DescribeLocation()});
				}
			}
			if (key[0] == '$')
			{
				this.RightVariable = n.CMenu.FindScriptVariable(key, false);
				if (this.RightVariable == null)
				{
					Debug.LogWarningFormat("Warning: unknown Variable '{0}' {1}\n", new object[] {key, MenuItem.DescribeLocation()});
				}
			}
			if (this.LeftVariable != null)
			{
				section = this.LeftVariable.Value;
			}
			if (this.RightVariable != null)
			{
				key = this.RightVariable.Value;
			}
			this.CurrentEntry = CGameSys.GetOrCreateIniEntry(section, key, 0, this.IsReadOnly);
			return true;
		}
		else
		{
			var variable = n.CMenu.FindScriptVariable(section, false);
			if (variable == null)
			{
				this.CurrentEntry = n.CMenu.DefaultVariables[0].Entry;
				Debug.LogWarningFormat("Warning: unknown Variable '{0}' {1}\n", new object[] {section, MenuItem.DescribeLocation()});
			}
			else
			{
				this.CurrentEntry = variable.Entry;
			}
			return false;
		}
	}

	/// <summary>
	/// Fetches CurrentEntry again from the current variable values and takes the missing side from
	/// the present entry. E.g. with only LeftVariable set, holding "Audio", the entry becomes
	/// section Audio with the old key. Null names are replaced by "Intern" and "Bug" so that a
	/// lookup is still made.
	/// </summary>
	public void ResolveVariables()
	{
		if (this.LeftVariable != null || this.RightVariable != null)
		{
			var section = (this.LeftVariable == null) ? this.CurrentEntry.Section.Name : this.LeftVariable.Value;
			var key = (this.RightVariable == null) ? this.CurrentEntry.Key : this.RightVariable.Value;
			DebugAssert.Assert(section != null, string.Empty);
			DebugAssert.Assert(key != null, string.Empty);
			if (section == null)
			{
				section = "Intern";
			}
			if (key == null)
			{
				key = "Bug";
			}
			this.CurrentEntry = CGameSys.GetOrCreateIniEntry(MenuManager.PassThrough(section), MenuManager.PassThrough(key), 0, true);
		}
		return;
	}

	public double GetDouble(int index = -1)
	{
		if (index == -1)
		{
			DebugAssert.Assert(!object.ReferenceEquals(this.CurrentEntry, MenuItem.EmptyIniEntry), string.Empty);
			this.ResolveVariables();
			if (this.Suffix == null)
			{
				return this.CurrentEntry.GetDouble(false);
			}
			// With Suffix "Opt" and an entry integer of 3, the text code is "Opt03", and its
			// localized text is then evaluated as a number.
			if (this.Suffix.Length > 0)
			{
				return Evaluator.EvaluateLeaf(Localization.GetText(this.Suffix + string.Format("{0:00}", this.CurrentEntry.GetInt(true)), true, Evaluator.LanguageIndex));
			}
			return Evaluator.EvaluateLeaf(Localization.GetText(this.CurrentEntry.GetString3(string.Empty, false), true, Evaluator.LanguageIndex));
		}
		// The unsigned cast sends every negative index other than -1, including -2, to this
		// branch, so reads never append nodes.
		if ((uint)index >= this.NodeCount)
		{
			return 0;
		}
		return this.GetNode(index).AsDouble();
	}

	public int GetInt(int index = -1)
	{
		if (index == -1)
		{
			DebugAssert.Assert(!object.ReferenceEquals(this.CurrentEntry, MenuItem.EmptyIniEntry), string.Empty);
			this.ResolveVariables();
			// Truncates toward zero, e.g. 2.7 gives 2, and ignores Suffix, unlike GetDouble.
			return (int)this.CurrentEntry.GetDouble(false);
		}
		if ((uint)index >= this.NodeCount)
		{
			return 0;
		}
		return this.GetNode(index).AsInt();
	}

	public float GetFloat(int index = -1)
	{
		return (float)this.GetDouble(index);
	}

	public bool GetBool(int index = -1)
	{
		// Goes through GetInt, so an ini value of 0.5 reads as false.
		return this.GetInt(index) != 0;
	}

	/// <summary>
	/// Warns when the value comes from an entry with no section and a two-character key, which the
	/// message treats as a menu variable. For a node index, only entry payloads are checked.
	/// </summary>
	public void WarnIfDelayed(string action, int index = -1)
	{
		n.IniFile.CEntry entry = null;
		if (index == -1)
		{
			entry = this.CurrentEntry;
		}
		else
		{
			var node = this.GetNode(index);
			var entryNode = node.Payload as Evaluator.EntryNode;
			if (entryNode != null)
			{
				entry = entryNode.Lookup.CurrentEntry;
			}
		}
		if (entry != null && entry.Section == null && entry.Key.Length == 2)
		{
			Debug.LogWarningFormat("Action '{0}' use the Menu Variable {1} for a delayed action ; it will likely not work ! Use a standard Ini Entry instead.\n", new object[] {action, entry.Key});
		}
		return;
	}

	/// <summary>
	/// Acts only while IsReadOnly is false. It flips the flag, then fetches the same section and
	/// key again with the flag true, unless the entry has no section or its section's ima is set.
	/// Later calls do nothing until ParseArgs clears the flag.
	/// </summary>
	public void EnsureWritable()
	{
		if (!this.IsReadOnly)
		{
			this.IsReadOnly = true;
			if (this.CurrentEntry.Section != null && !this.CurrentEntry.Section.ima)
			{
				this.CurrentEntry = CGameSys.GetOrCreateIniEntry(this.CurrentEntry.Section.Name, this.CurrentEntry.Key, 0, this.IsReadOnly);
			}
		}
		return;
	}

	/// <summary>
	/// Index -1 writes the ini entry and pushes the value to the menu as a float. A node index
	/// replaces any non-number payload, such as a compiled expression, with a constant, and -2
	/// appends a node first.
	/// </summary>
	public void SetDouble(double value, int index = -1)
	{
		if (index == -1)
		{
			this.EnsureWritable();
			DebugAssert.Assert(!object.ReferenceEquals(this.CurrentEntry, MenuItem.EmptyIniEntry), string.Empty);
			this.ResolveVariables();
			this.CurrentEntry.SetDouble(value);
			float floatValue = (float)value;
			MenuManager.SetMenuValue(this.CurrentEntry, null, floatValue);
			return;
		}
		DebugAssert.Assert(this.IsReadOnly, "Trying to write to a read-only CCfg !");
		var node = this.GetNode(index);
		var numberNode = node.Payload as Evaluator.NumberNode;
		if (numberNode == null)
		{
			node.Payload = new Evaluator.NumberNode(value);
		}
		else
		{
			numberNode.Value = value;
		}
		return;
	}

	public void SetBoolAt(bool value, int index = -1)
	{
		this.SetDouble((!value) ? 0f : 1f, index);
		return;
	}

	public string GetString(int index = -1)
	{
		if (index == -1)
		{
			DebugAssert.Assert(!object.ReferenceEquals(this.CurrentEntry, MenuItem.EmptyIniEntry), string.Empty);
			this.ResolveVariables();
			if (this.Suffix == null)
			{
				return this.CurrentEntry.GetString3(string.Empty, false);
			}
			if (this.Suffix.Length > 0)
			{
				// Same text-code rules as GetDouble, but the localized text is returned without
				// evaluation.
				return Localization.GetText(this.Suffix + string.Format("{0:00}", this.CurrentEntry.GetInt(true)), true, Evaluator.LanguageIndex);
			}
			return Localization.GetText(this.CurrentEntry.GetString3(string.Empty, false), true, Evaluator.LanguageIndex);
		}
		// Out-of-range indices and negative ones other than -1 give an empty string rather than a
		// new node.
		if ((uint)index >= this.NodeCount)
		{
			return string.Empty;
		}
		return this.GetNode(index).AsString(this);
	}

	/// <summary>
	/// Same index rules as SetDouble. The ini entry's string is set and pushed to the menu, or the
	/// node gets a string payload in place of any other kind.
	/// </summary>
	public void SetString(string value, int index = -1, bool bypassRo = false)
	{
		if (index == -1)
		{
			this.EnsureWritable();
			DebugAssert.Assert(!object.ReferenceEquals(this.CurrentEntry, MenuItem.EmptyIniEntry), string.Empty);
			this.ResolveVariables();
			this.CurrentEntry.SetString(value);
			MenuManager.SetMenuValue(this.CurrentEntry, value, 0);
			return;
		}
		DebugAssert.Assert(this.IsReadOnly, "Trying to write a string to a read-only CCfg !");
		var node = this.GetNode(index);
		var stringNode = node.Payload as Evaluator.StringNode;
		if (stringNode == null)
		{
			node.Payload = new Evaluator.StringNode(value);
		}
		else
		{
			stringNode.Text = value;
		}
		return;
	}

	/// <summary>
	/// Gives the node a localized text payload keyed by code, reusing an existing one. Index -1 is
	/// not allowed because the ini entry has no node.
	/// </summary>
	public void SetCodeText(string code, int index)
	{
		DebugAssert.Assert(this.IsReadOnly, "Trying to write a CodeText to a read-only CCfg !");
		DebugAssert.Assert(index != -1, string.Empty);
		var node = this.GetNode(index);
		var textNode = node.Payload as Evaluator.LocalizedTextNode;
		if (textNode == null)
		{
			node.Payload = new Evaluator.LocalizedTextNode(code);
		}
		else
		{
			textNode.Key = code;
		}
		return;
	}

	public bool HasValue(int index = -1)
	{
		if (index == -1)
		{
			this.ResolveVariables();
			// An entry has a value once it is parsed.
			return this.CurrentEntry.IsParsed();
		}
		// On a node this is true only for a text payload. An out-of-range index asserts and checks
		// the root.
		return this.GetNode(index).AsBool();
	}

	public ConfigNode AddNode()
	{
		return ConfigNode.Create(this);
	}

	/// <summary>
	/// Appends until the index exists. E.g. NodeCount 1 and index 3 adds three nodes, leaving
	/// NodeCount 4.
	/// </summary>
	public void EnsureNodes(int index)
	{
		while (this.NodeCount <= index)
		{
			this.AddNode();
		}
		return;
	}

	public int ParseText(string text, MenuItem item, n.CMenu menu = null, int index = -2)
	{
		return this.ParseValueText(text, -2, item, menu, index, false);
	}

	/// <summary>
	/// A start of -2 or lower takes text whole as the value and returns start unchanged. A start of
	/// -1 or above reads one token from that position and returns the position after it. Index -2
	/// appends a new node, and a node index first makes sure that node exists.
	/// </summary>
	public int ParseValueText(string text, int start, MenuItem item, n.CMenu menu = null, int index = -2, bool forcePars = false)
	{
		string value;
		if (start >= -1)
		{
			int tokenStart = start = GameUtils.SkipBlanks(text, start);
			value = forcePars ? GameUtils.ReadSegment(text, ref start, false, '!', true) : GameUtils.ReadToken(text, ref start, false, false);
			// Fails and returns the token's start when the token is empty and not a quoted empty
			// string, or when it is '!' followed by a letter.
			if ((value.Length == 0 && GameUtils.CharAtOrZero(text, tokenStart) != '"') || (value.Length > 1 && value[0] == '!' && GameUtils.ToLowerChar(value[1]) >= 'a' && GameUtils.ToLowerChar(value[1]) <= 'z'))
			{
				ParseSucceeded = false;
				return tokenStart;
			}
		}
		else
		{
			value = text;
		}
		DebugAssert.Assert(index >= -2 && index < this.NodeCount, string.Empty);
		if (index != -2)
		{
			this.EnsureNodes(index);
		}
		var node = this.GetNode(index);
		ParseSucceeded = true;
		if (index == -2)
		{
			index = this.NodeCount - 1;
		}
		// An empty value gives '\0' here and goes to the general Compile branch.
		char first = GameUtils.CharAtOrZero(value, 0);
		if (first == '{')
		{
			node.Payload = Evaluator.Compile(value, null);
		}
		else if (first == '/')
		{
			// A path such as "/Video/Width" is converted first. If it still starts with '/', the
			// part after the slash must split into exactly a section and a key, here {"Video",
			// "Width"}, which gives an entry payload.
			value = GameUtils.ToBracedPath(value);
			if (value[0] == '{')
			{
				node.Payload = Evaluator.Compile(value, null);
			}
			else
			{
				var parts = GameUtils.SplitTokens(value.Substring(1), '/');
				if (parts.Length != 2)
				{
					Debug.LogWarningFormat("Warning: wrong format for '{0}' {1}\n", new object[] {value, MenuItem.DescribeLocation()});
					ParseSucceeded = false;
					node.Payload = new Evaluator.NumberNode(0);
				}
				else
				{
					node.Payload = new Evaluator.EntryNode(parts, (string)null);
				}
			}
		}
		else
		{
			// A bare "$a$b" is rewritten to "a : $b" before compiling. Values with a space, or
			// with no second '$', are compiled unchanged.
			if (first == '$' && value.IndexOf(' ') == -1)
			{
				int separator = value.IndexOf('$', 1);
				if (separator >= 0)
				{
					value = value.Substring(1, separator - 1) + " : " + value.Substring(separator);
				}
			}
			node.Payload = Evaluator.Compile(value, null);
		}
		return start;
	}
}
