/*
 * Holds one binding as key or button codes, or as signed axis codes. The mask fields are filled in
 * later from these codes.
 */
using Rewired;

using UnityEngine;

public class InputBinding
{
	public InputBinding()
	{
	}

	public InputBinding(KeyCode key)
	{
		this.Set(key);
	}

	public InputBinding(int button)
	{
		this.SetButton(button);
	}

	public InputBinding(int axis, bool negative)
	{
		this.SetAxis(axis, negative);
	}

	public void Set(KeyCode key)
	{
		this.keyCodes = new int[]
		{
			(int)key
		};
	}

	public void SetButton(int button)
	{
		this.keyCodes = new int[]
		{
			button
		};
	}

	public void SetAxis(int axis, bool negative)
	{
		// Shifting up by one lets the sign mark direction even for axis 0: axis 0 negative is
		// stored as -1, and Abs(-1) - 1 decodes back to 0.
		axis++;
		this.axisIndices = new int[]
		{
			(!negative) ? axis : (-axis)
		};
	}

	public int[] keyCodes;

	public int[] axisIndices;

	public int[] buttonMask;

	public int axisMask;

	public long buttonMask64;
}
