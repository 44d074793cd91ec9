/*
 * Records what a channel's sound is attached to: a kind and a parent object. Only the kind is
 * saved and loaded, so a loaded anchor has no parent; Set copies another anchor or clears on null.
 */
using UnityEngine;

public partial class SoundAnchor
{
	public static SoundAnchor Default;

	public GameObject Parent;

	public SourceKind Kind;

	/// <summary>
	/// What a sound is attached to; saved as a byte.
	/// </summary>
	public enum SourceKind : byte
	{
		None = 0,
	}

	public SoundAnchor()
	{
		this.Kind = SourceKind.None;
		this.Parent = null;
	}

	public void SaveKind(ModFile file)
	{
		file.WriteByte((byte)this.Kind);
	}

	public bool Load(ModFile file)
	{
		bool result = true;
		this.Kind = (SourceKind)file.ReadByte();
		this.Parent = null;
		return result;
	}

	public void Set(SoundAnchor other)
	{
		if (other != null)
		{
			this.Kind = other.Kind;
			this.Parent = other.Parent;
		}
		else
		{
			this.Parent = null;
			this.Kind = SourceKind.None;
		}
	}
}
