/// <summary>
/// Small named records. MenuVariable keeps its value as an ini entry's string, read and written
/// through Value, and ValueItem pairs a name with a number; both print "--null--" for a missing
/// name.
/// </summary>
public class NamedItem
{
	public NamedItem()
	{
		return;
	}

	public string Name;
}

public class MenuVariable : NamedItem
{
	public MenuVariable()
	{
		return;
	}

	public n.IniFile.CEntry Entry = new n.IniFile.CEntry();

	public string Value
	{
		get
		{
			return this.Entry.GetString3(string.Empty, false);
		}
		set
		{
			this.Entry.SetString(value);
			return;
		}
	}

	public override string ToString()
	{
		return (((this.Name == null) ? "--null--" : this.Name));
	}

	public void Commit()
	{
		this.Entry.Reset();
		return;
	}
}

public class ValueItem : NamedItem
{
	public ValueItem()
	{
		return;
	}

	public double Amount;

	public override string ToString()
	{
		return (((this.Name == null) ? "--null--" : this.Name));
	}

	public void Reset()
	{
		this.Name = string.Empty;
		this.Amount = 0;
		return;
	}
}
