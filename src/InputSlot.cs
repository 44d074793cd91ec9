using UnityEngine;

public partial class InputSlot
{
	public InputSlot(InputSlot.ButtonFlags flags = 0)
	{
		this.Set(flags);
	}

	public InputSlot(KeyCode key, InputSlot.ButtonFlags flags = 0)
	{
		this.Set(flags);
		this.binding = new InputBinding(key);
	}

	public bool HasFlag(InputSlot.ButtonFlags flags)
	{
		return (this.grf & flags) != 0;
	}

	public void Set(InputSlot.ButtonFlags flags)
	{
		// Flags only accumulate here; RemoveFlags is the only way to clear them.
		this.grf |= flags;
		// Any gxz flag also turns on gyb, so such a slot is tested against the all-buttons and
		// all-axes masks in Poll.
		if ((flags & InputSlot.ButtonFlags.gxz) != 0)
		{
			this.grf |= InputSlot.ButtonFlags.gyb;
		}
	}

	public void RemoveFlags(InputSlot.ButtonFlags flags)
	{
		this.grf = (this.grf & ~flags);
	}

	public bool IsBoundTo(KeyCode key)
	{
		if (this.binding.keyCodes != null)
		{
			for (int i = 0; i < this.binding.keyCodes.Length; i++)
			{
				if (this.binding.keyCodes[i] == (int)key)
				{
					return true;
				}
			}
		}
		return false;
	}

	public int state;

	public int previousState;

	public int conflictCount;

	public int deviceIndex;

	public float analogValue;

	public bool blocked;

	public InputBinding binding;

	public InputSlot.ButtonFlags grf;

	/// <summary>
	/// gxy: analog, reads the axis value; blo: mouse movement (implies gxy); gxz: excluded from its device's own
	/// mask (implies gyb); gyb: tested against the all-buttons masks; gyc: claims exclusive buttons; gyd: shares a
	/// gyc slot's button (worked out by BuildStates).
	/// </summary>
	[System.Flags]
	public enum ButtonFlags
	{
		gxy = 1,
		blo = 2,
		gxz = 4,
		gyb = 8,
		gyc = 16,
		gyd = 32,
	}

	/// <summary>
	/// A button's state, worked out as state * 2 + previous state: idle (gxv), released, pressed, held.
	/// </summary>
	public enum ControlState
	{
		gxv = 0,
		Released = 1,
		Pressed = 2,
		Held = 3,
	}
}
