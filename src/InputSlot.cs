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
		// Any ExcludedFromDevice flag also turns on AllButtons, so such a slot is tested against the all-buttons and
		// all-axes masks in Poll.
		if ((flags & InputSlot.ButtonFlags.ExcludedFromDevice) != 0)
		{
			this.grf |= InputSlot.ButtonFlags.AllButtons;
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
	/// Analog reads the axis value; Mouse: mouse movement (implies Analog); ExcludedFromDevice: left out of its
	/// device's own mask (implies AllButtons); AllButtons: tested against the all-buttons masks; Exclusive: claims
	/// exclusive buttons; SharedExclusive: shares an Exclusive slot's button (worked out by BuildStates).
	/// </summary>
	[System.Flags]
	public enum ButtonFlags
	{
		Analog = 1,
		Mouse = 2,
		ExcludedFromDevice = 4,
		AllButtons = 8,
		Exclusive = 16,
		SharedExclusive = 32,
	}

	/// <summary>
	/// A button's state, worked out as state * 2 + previous state: idle, released, pressed, held.
	/// </summary>
	public enum ControlState
	{
		Idle = 0,
		Released = 1,
		Pressed = 2,
		Held = 3,
	}
}
