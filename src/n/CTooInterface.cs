/*
 * Turns raw mouse, keyboard or joystick input into per-slot button states and analog values. The
 * constructor calls Configure, which picks the hardware arrays for the device kind or shares them
 * with a source interface. Bindings are set with SetBinding, SetAxisBinding or SetDefaultKeys, and
 * BuildStates must run after any binding change to build the conflict marks and masks that Poll
 * reads. Poll reads hardware only when there is no source, gathers pressed buttons and active axes
 * into per-device bit sets, then matches each slot, blocking or dropping it when other bound
 * inputs are held. GetState, GetValue and GetButtonState read the results.
 */
using System;

using Rewired;

using UnityEngine;

namespace n
{
	public partial class CTooInterface
	{
		/// <summary>
		/// bindingCount sets how many slots exist, and 14 matches SetDefaultKeys' key list.
		/// deviceCount sets how many DeviceState entries a slot can point at through deviceIndex.
		/// </summary>
		public CTooInterface(InputIndex index, int bindingCount = 14, int deviceCount = 1, CTooInterface source = null)
		{
			this.enabled = true;
			this.sensitivity = 0.5f;
			this.Index = index;
			this.bindings = new InputSlot[bindingCount];
			this.deviceStates = global::ObjectPool.CreateArray<CTooInterface.DeviceState>(deviceCount, true);
			this.Configure(source);
		}

		/// <summary>
		/// Configure can run again to re-point the interface. It replaces the input arrays but
		/// leaves the bindings alone, so BuildStates has to be rerun before the next Poll.
		/// </summary>
		public void Configure(CTooInterface source)
		{
			this.sourceInterface = source;
			switch (this.Index)
			{
			case InputIndex.Mouse:
				this.Kind = CTooInterface.DeviceKind.Mouse;
				this.axisNames = new string[]
				{
					"Mouse X",
					"Mouse Y"
				};
				// Seven mouse buttons are read as consecutive KeyCodes starting at Mouse0.
				this.buttonStates = new bool[7];
				this.buttonBase = KeyCode.Mouse0;
				break;
			case InputIndex.Keyboard1:
			case InputIndex.Keyboard2:
				this.Kind = CTooInterface.DeviceKind.Keyboard;
				if (this.sourceInterface == null)
				{
					// On a fresh interface buttonBase is 0, so each keyboard index is the KeyCode
					// value itself.
					this.buttonStates = new bool[320];
				}
				break;

			default:
			{
				// This is Index minus Joystick1, so Joystick1 gives 0.
				int joystickIndex = (int)this.Index - (int)InputIndex.Joystick1;
				this.Kind = CTooInterface.DeviceKind.Joystick;
				if (CTooInterface.JoystickEnabled && ReInput.controllers.Joysticks.Count > 0)
				{
					this.isJoystick = true;
					// An index beyond the connected count still gets its own reader on joystick 0
					// when there is no source; with a source, it shares the source's reader
					// instead.
					if (joystickIndex < ReInput.controllers.Joysticks.Count || this.sourceInterface == null)
					{
						// Dropping the source means the copy block below is skipped, so this
						// interface polls its own reader.
						this.sourceInterface = null;
						this.joystickState = new CTooInterface.JoystickState(ReInput.controllers.Joysticks[(joystickIndex >= ReInput.controllers.Joysticks.Count) ? 0 : joystickIndex]);
					}
					else
					{
						this.joystickState = source.joystickState;
					}
					// The reader's arrays are used by reference, so JoystickState.Update fills
					// buttonStates and axisValues directly.
					this.axisValues = this.joystickState.axes;
					this.buttonStates = this.joystickState.buttons;
					this.axisNames = null;
				}
				else
				{
					this.isJoystick = false;
					this.joystickState = null;
					if (this.sourceInterface == null)
					{
						this.buttonStates = new bool[20];
						// When joysticks are disabled or none are found, each joystick gets 20
						// consecutive KeyCodes: index 1 starts 20 above Joystick1Button0.
						this.buttonBase = (KeyCode)((int)KeyCode.Joystick1Button0 + joystickIndex * 20);
					}
					this.axisNames = new string[10];
					for (int i = 0; i < this.axisNames.Length; i++)
					{
						this.axisNames[i] = InputState.cuw(joystickIndex, i);
					}
				}
				break;
			}
			}
			// A source kept (not dropped for a joystick's own reader) shares its button and axis
			// arrays by reference, so only the source reads hardware in Poll.
			if (this.sourceInterface != null)
			{
				this.buttonStates = source.buttonStates;
				this.buttonBase = source.buttonBase;
				this.axisValues = source.axisValues;
				this.isJoystick = source.isJoystick;
				this.joystickState = source.joystickState;
			}
			else if (this.axisNames != null)
			{
				// Own axis values are sized to the axis names. A joystick with a reader already
				// has the reader's array, and a keyboard has no names.
				this.axisValues = new float[this.axisNames.Length];
			}
			// The limit matters because axis masks are built from 32-bit shifts.
			DebugAssert.Assert(this.axisValues == null || this.axisValues.Length <= 32, "Can't have more than 32 axis on a controller !");
		}

		/// <summary>
		/// Only a joyType of 0 triggers detection. The lower-cased DeviceName is tested against
		/// localized patterns autoPrefix03 to autoPrefix40, and the first substring match sets
		/// joyType to i, so pattern 03 gives 2. The search stops at the first missing string.
		/// </summary>
		public int DetectJoyType(int joyType, string tagPrefix = "JoyTypeTag", string autoPrefix = "JoyTypeAuto")
		{
			if (joyType == 0)
			{
				if (this.DeviceName != null)
				{
					string lowerName = this.DeviceName.ToLowerInvariant();
					for (int i = 2; i < 40; i++)
					{
						string pattern = MenuManager.GetLocalizedString(autoPrefix + (i + 1).ToString("D2"), false, false);
						if (pattern == null)
						{
							break;
						}
						if (lowerName.Contains(pattern.ToLowerInvariant()))
						{
							joyType = i;
							break;
						}
					}
				}
				// With no match and JoystickFallback above 0, type 1 is used.
				if (joyType == 0 && CTooInterface.JoystickFallback > 0)
				{
					joyType = 1;
				}
			}
			// The tag is looked up one above the type, so type 2 reads tagPrefix03. A found tag
			// gets a trailing underscore; otherwise TypeTag stays null.
			this.TypeTag = MenuManager.GetLocalizedString(tagPrefix + (joyType + 1).ToString("D2"), false, false);
			if (this.TypeTag != null)
			{
				this.TypeTag += "_";
			}
			return joyType;
		}

		/// <summary>
		/// Resets each device's marks, then walks the slots in index order, marking their buttons
		/// and axes and filling each binding's masks. Because marks depend on order, an Exclusive
		/// slot gives SharedExclusive only to slots after it.
		/// </summary>
		public void BuildStates()
		{
			for (int i = 0; i < this.deviceStates.Length; i++)
			{
				CTooInterface.DeviceState state = this.deviceStates[i];
				if (this.axisValues != null)
				{
					if (state.AxisMarks == null || state.AxisMarks.Length != this.axisValues.Length)
					{
						state.AxisMarks = new CTooInterface.ConflictMark[this.axisValues.Length];
					}
					else
					{
						global::ObjectPool.Clear<CTooInterface.ConflictMark>(state.AxisMarks);
					}
				}
				if (state.buttonBits == null || state.ButtonMarks.Length != this.buttonStates.Length)
				{
					// One int per 32 buttons, rounded up: 320 keyboard keys need 10 ints and 7
					// mouse buttons need 1.
					state.buttonBits = new int[(this.buttonStates.Length + 31) / 32];
					state.downBits = new int[state.buttonBits.Length];
					state.upBits = new int[state.buttonBits.Length];
					state.ButtonMarks = new CTooInterface.ConflictMark[this.buttonStates.Length];
				}
				else
				{
					global::ObjectPool.Clear<CTooInterface.ConflictMark>(state.ButtonMarks);
				}
				state.count = 0;
				// Resets the list of buttons claimed by Exclusive slots; it holds 8 entries, so more
				// than 8 such buttons per device overflow it.
				global::ObjectPool.Fill<int>(state.indices, -1, -1);
			}
			for (int j = 0; j < this.bindings.Length; j++)
			{
				InputSlot slot = this.bindings[j];
				if (slot != null)
				{
					// deviceIndex must be a valid index into deviceStates.
					CTooInterface.DeviceState device = this.deviceStates[slot.deviceIndex];
					InputBinding binding = slot.binding;
					// SharedExclusive is recomputed below for each slot, depending on binding order.
					slot.RemoveFlags(InputSlot.ButtonFlags.SharedExclusive);
					if (binding.keyCodes != null)
					{
						if (binding.buttonMask == null || binding.buttonMask.Length != device.buttonBits.Length)
						{
							binding.buttonMask = new int[device.buttonBits.Length];
						}
						else
						{
							global::ObjectPool.Clear<int>(binding.buttonMask);
						}
						binding.buttonMask64 = 0L;
						for (int k = 0; k < binding.keyCodes.Length; k++)
						{
							// Key codes are stored absolute, since SetBinding adds buttonBase, so
							// subtracting it gives the index into buttonStates and the marks.
							int button = binding.keyCodes[k] - (int)this.buttonBase;
							bool ignored = false;
							// Buttons past this device's range get no mark and no mask bit.
							if (button < device.ButtonMarks.Length)
							{
								// ExcludedFromDevice slots mark their buttons as Excluded and leave them out of their
								// own mask.
								if (slot.HasFlag(InputSlot.ButtonFlags.ExcludedFromDevice))
								{
									device.ButtonMarks[button] = CTooInterface.ConflictMark.Excluded;
									ignored = true;
								}
								if (slot.HasFlag(InputSlot.ButtonFlags.Exclusive))
								{
									// Exclusive claims a button as Claimed unless an ExcludedFromDevice slot already set
									// Excluded; later slots sharing a Claimed button get SharedExclusive so they are
									// matched against buttonBits.
									if (device.ButtonMarks[button] != CTooInterface.ConflictMark.Excluded)
									{
										device.ButtonMarks[button] = CTooInterface.ConflictMark.Claimed;
									}
									device.indices[device.count++] = button;
								}
								else if (device.ButtonMarks[button] == CTooInterface.ConflictMark.Claimed)
								{
									slot.Set(InputSlot.ButtonFlags.SharedExclusive);
								}
								// Only an unmarked button becomes Bound, so Excluded and Claimed
								// marks survive later slots.
								if (device.ButtonMarks[button] == 0)
								{
									device.ButtonMarks[button] = CTooInterface.ConflictMark.Bound;
								}
								if (!ignored)
								{
									// Example: button 37 sets bit 5 of buttonMask[1]. Only buttons
									// below 64 also reach buttonMask64, which Poll uses for
									// non-keyboard devices.
									binding.buttonMask[button / 32] |= 1 << (button & 31);
									if (button < 64)
									{
										binding.buttonMask64 |= 1L << button;
									}
								}
							}
						}
					}
					if (binding.axisIndices != null && this.axisValues != null)
					{
						// Axis codes follow SetAxis' encoding, so -3 means axis 2 in the negative
						// direction and sets bit 2.
						binding.axisMask = 0;
						for (int l = 0; l < binding.axisIndices.Length; l++)
						{
							int axis = Mathf.Abs(binding.axisIndices[l]) - 1;
							binding.axisMask |= 1 << axis;
							if (axis < device.AxisMarks.Length)
							{
								if (slot.HasFlag(InputSlot.ButtonFlags.ExcludedFromDevice))
								{
									device.AxisMarks[axis] = CTooInterface.ConflictMark.Excluded;
								}
								else if (device.AxisMarks[axis] != CTooInterface.ConflictMark.Excluded)
								{
									// Both directions bound by different slots make the axis BothDirections;
									// an Excluded mark is never overwritten.
									if (binding.axisIndices[l] > 0)
									{
										device.AxisMarks[axis] = ((device.AxisMarks[axis] != CTooInterface.ConflictMark.Negative) ? CTooInterface.ConflictMark.Positive : CTooInterface.ConflictMark.BothDirections);
									}
									else
									{
										device.AxisMarks[axis] = ((device.AxisMarks[axis] != CTooInterface.ConflictMark.Positive) ? CTooInterface.ConflictMark.Negative : CTooInterface.ConflictMark.BothDirections);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Assigns the fixed key list to slots 0 to 13 in order. Existing slots keep their flags,
		/// device and any axis codes; only their key codes are replaced, and later slots are left
		/// alone. BuildStates has to run afterwards.
		/// </summary>
		public void SetDefaultKeys()
		{
			KeyCode[] array = new KeyCode[]
			{
				KeyCode.Keypad8,
				KeyCode.Keypad5,
				KeyCode.Keypad4,
				KeyCode.Keypad6,
				KeyCode.A,
				KeyCode.S,
				KeyCode.D,
				KeyCode.F,
				KeyCode.Z,
				KeyCode.X,
				KeyCode.C,
				KeyCode.V,
				KeyCode.Return,
				KeyCode.Space
			};
			for (int i = 0; i < Mathf.Min(this.bindings.Length, array.Length); i++)
			{
				if (this.bindings[i] != null)
				{
					this.bindings[i].binding.Set(array[i]);
				}
				else
				{
					this.bindings[i] = new InputSlot(array[i], 0);
				}
			}
		}

		/// <summary>
		/// Finds axisName by exact match. With no names or no match it logs a warning and returns
		/// 0, so an unknown name binds axis 0.
		/// </summary>
		public int GetAxisIndex(string axisName)
		{
			if (this.axisNames == null)
			{
				Debug.LogWarningFormat("Interface {0} doesn't have any axis (asked for '{1}')\n", new object[]
				{
					this.Index,
					axisName
				});
				return 0;
			}
			for (int i = 0; i < this.axisNames.Length; i++)
			{
				if (this.axisNames[i] == axisName)
				{
					return i;
				}
			}
			Debug.LogWarningFormat("Interface {0} doesn't have the axis '{1}'\n", new object[]
			{
				this.Index,
				axisName
			});
			return 0;
		}

		/// <summary>
		/// The uint cast rejects negative and too-large indices alike. Flags are added to the
		/// slot's existing ones, never cleared, and the binding object is stored by reference.
		/// </summary>
		public void SetBinding(int index, InputBinding binding, InputSlot.ButtonFlags flags = 0, int device = 0)
		{
			if ((uint)index < (uint)this.bindings.Length)
			{
				if (this.bindings[index] == null)
				{
					this.bindings[index] = new InputSlot(0);
				}
				if ((flags & InputSlot.ButtonFlags.Mouse) != 0)
				{
					// A Mouse slot is also treated as Analog, reporting the raw axis value.
					flags |= InputSlot.ButtonFlags.Analog;
				}
				this.bindings[index].Set(flags);
				this.bindings[index].binding = binding;
				this.bindings[index].deviceIndex = device;
				if (binding.keyCodes != null)
				{
					for (int i = 0; i < binding.keyCodes.Length; i++)
					{
						// Key codes are shifted in place into absolute KeyCodes, so the binding
						// passed in must hold device-relative numbers: mouse button 1 becomes
						// Mouse0 + 1.
						binding.keyCodes[i] += (int)this.buttonBase;
					}
				}
			}
		}

		public void SetAxisBinding(int index, string axisName, bool negative = false, InputSlot.ButtonFlags flags = 0, int device = 0)
		{
			if ((uint)index < (uint)this.bindings.Length)
			{
				if (this.bindings[index] == null)
				{
					this.bindings[index] = new InputSlot(0);
				}
				if ((flags & InputSlot.ButtonFlags.Mouse) != 0)
				{
					flags |= InputSlot.ButtonFlags.Analog;
				}
				this.bindings[index].Set(flags);
				// Axis bindings carry no key codes, so nothing is shifted by buttonBase here.
				this.bindings[index].binding = new InputBinding(this.GetAxisIndex(axisName), negative);
				this.bindings[index].deviceIndex = device;
			}
		}

		/// <summary>
		/// Returns the slot's 0 or 1 from the last Poll, but 0 for a blocked slot unless
		/// includeBlocked is set. Out-of-range or empty slots give 0.
		/// </summary>
		public int GetState(int index, bool includeBlocked = false)
		{
			if ((uint)index < (uint)this.bindings.Length && this.bindings[index] != null)
			{
				return (!includeBlocked && this.bindings[index].blocked) ? 0 : this.bindings[index].state;
			}
			return 0;
		}

		/// <summary>
		/// The value is 1 for a digital match and 0 when the slot didn't match. For Analog slots it
		/// is the axis value, negated for negative-direction bindings; blocking does not hide it.
		/// </summary>
		public float GetValue(int index)
		{
			if ((uint)index < (uint)this.bindings.Length && this.bindings[index] != null)
			{
				return this.bindings[index].analogValue;
			}
			return 0f;
		}

		public InputSlot.ControlState GetButtonState(int index)
		{
			if ((uint)index >= (uint)this.bindings.Length)
			{
				return InputSlot.ControlState.Idle;
			}
			InputSlot slot = this.bindings[index];
			if (slot == null)
			{
				return InputSlot.ControlState.Idle;
			}
			DebugAssert.Assert(slot.state == 1 || slot.state == 0, string.Empty);
			// State 1 with previousState 0 gives 2 (Pressed), 1 and 1 give 3 (Held), and 0 and 1
			// give 1 (Released). Blocked slots are not hidden here.
			return (InputSlot.ControlState)((slot.state << 1) + slot.previousState);
		}

		/// <summary>
		/// Always returns true. Each call shifts every slot's state into previousState, so press
		/// and release edges span consecutive Poll calls.
		/// </summary>
		public bool Poll()
		{
			for (int i = 0; i < this.deviceStates.Length; i++)
			{
				CTooInterface.DeviceState state = this.deviceStates[i];
				global::ObjectPool.Clear<int>(state.buttonBits);
				global::ObjectPool.Clear<int>(state.downBits);
				global::ObjectPool.Clear<int>(state.upBits);
				state.axisBits = (state.allAxisBits = 0L);
				state.allButtonBits = (state.allButtonsDown = (state.heldBits = 0L));
			}
			this.isAwaitingInput = false;
			// Keyboards use int bit arrays, since 320 keys exceed 64 bits; other kinds use the
			// long fields.
			bool useMasks = this.Kind != CTooInterface.DeviceKind.Keyboard;
			// With a source, buttonStates and axisValues are the source's arrays and hold whatever
			// its last ReadRaw read.
			if (this.sourceInterface == null)
			{
				this.ReadRaw();
			}
			int buttonCount = this.buttonStates.Length;
			for (int j = 0; j < buttonCount; j++)
			{
				if (this.buttonStates[j])
				{
					for (int k = 0; k < this.deviceStates.Length; k++)
					{
						CTooInterface.DeviceState device = this.deviceStates[k];
						// A pressed button counts only for devices whose slots bind it.
						if (device.ButtonMarks[j] != 0)
						{
							// Each device gets three sets. Excluded buttons go only into the
							// all-down set, Claimed buttons skip the held set, and Bound ones go
							// into all three; each slot picks one set by its flags below.
							if (useMasks)
							{
								if (device.ButtonMarks[j] != CTooInterface.ConflictMark.Excluded)
								{
									device.allButtonBits |= 1L << j;
									if (device.ButtonMarks[j] != CTooInterface.ConflictMark.Claimed)
									{
										device.heldBits |= 1L << j;
									}
								}
								device.allButtonsDown |= 1L << j;
							}
							else
							{
								if (device.ButtonMarks[j] != CTooInterface.ConflictMark.Excluded)
								{
									device.buttonBits[j >> 5] |= 1 << (j & 31);
									if (device.ButtonMarks[j] != CTooInterface.ConflictMark.Claimed)
									{
										device.upBits[j >> 5] |= 1 << (j & 31);
									}
								}
								device.downBits[j >> 5] |= 1 << (j & 31);
							}
						}
					}
				}
			}
			if (this.axisValues != null)
			{
				for (int l = 0; l < this.axisValues.Length; l++)
				{
					// An axis is active only when its magnitude is strictly above deadZone. Axes
					// marked Excluded count only in allAxisBits.
					if (Mathf.Abs(this.axisValues[l]) > this.deadZone)
					{
						for (int m = 0; m < this.deviceStates.Length; m++)
						{
							CTooInterface.DeviceState device = this.deviceStates[m];
							if (device.AxisMarks[l] != CTooInterface.ConflictMark.Excluded)
							{
								device.axisBits |= 1L << l;
							}
							device.allAxisBits |= 1L << l;
						}
					}
				}
			}
			for (int slotIndex = 0; slotIndex < this.bindings.Length; slotIndex++)
			{
				InputSlot slot = this.bindings[slotIndex];
				if (slot != null)
				{
					// A slot that fails any test below keeps state 0, analogValue 0 and blocked
					// false for this poll.
					slot.previousState = slot.state;
					slot.state = 0;
					slot.analogValue = 0f;
					slot.blocked = false;
					InputBinding binding = slot.binding;
					CTooInterface.DeviceState device = this.deviceStates[slot.deviceIndex];
					long pressedMask = 0L;
					// AllButtons slots, which include every ExcludedFromDevice slot, also see axes
					// marked Excluded.
					long activeAxes = (!slot.HasFlag(InputSlot.ButtonFlags.AllButtons)) ? device.axisBits : device.allAxisBits;
					// An axis binding matches only if all its axes are active, unless it is analog
					// (Analog), which always passes to report its value.
					if (binding.axisIndices == null || (slot.HasFlag(InputSlot.ButtonFlags.Analog) || (binding.axisMask & activeAxes) == binding.axisMask) && this.axisValues != null)
					{
						// These slots test buttonStates directly rather than the masks, and they
						// skip the conflict counts below.
						if (slot.HasFlag(InputSlot.ButtonFlags.Mouse | InputSlot.ButtonFlags.ExcludedFromDevice))
						{
							if (binding.keyCodes != null)
							{
								int k = 0;
								// Mouse and ExcludedFromDevice slots require every bound key to be held at once.
								while (k < binding.keyCodes.Length && this.buttonStates[binding.keyCodes[k] - (int)this.buttonBase])
								{
									k++;
								}
								if (k < binding.keyCodes.Length)
								{
									continue;
								}
							}
						}
						else if (binding.buttonMask != null)
						{
							if (useMasks)
							{
								// AllButtons slots use every marked pressed button, Exclusive or
								// SharedExclusive slots add Claimed buttons, and ordinary slots
								// see only Bound ones. So a button claimed by an Exclusive slot
								// cannot fire an ordinary slot.
								pressedMask = ((!slot.HasFlag(InputSlot.ButtonFlags.AllButtons)) ? ((!slot.HasFlag(InputSlot.ButtonFlags.Exclusive | InputSlot.ButtonFlags.SharedExclusive)) ? device.heldBits : device.allButtonBits) : device.allButtonsDown);
								// Every bound button must be down, while extra ones are left to
								// the conflict count. Example: buttons 0 and 3 give mask 9, and a
								// pressed mask of 11 passes.
								if ((binding.buttonMask64 & pressedMask) != binding.buttonMask64)
								{
									continue;
								}
							}
							else
							{
								int[] array = (!slot.HasFlag(InputSlot.ButtonFlags.AllButtons)) ? ((!slot.HasFlag(InputSlot.ButtonFlags.Exclusive | InputSlot.ButtonFlags.SharedExclusive)) ? device.upBits : device.buttonBits) : device.downBits;
								// On keyboards the chosen bit array must pass
								// GameUtils.SequenceEquals against the binding's mask.
								if (!GameUtils.SequenceEquals(binding.buttonMask, array))
								{
									continue;
								}
							}
						}
						slot.conflictCount = 0;
						if (this.axisValues != null && !slot.HasFlag(InputSlot.ButtonFlags.ExcludedFromDevice))
						{
							int axisConflicts = 0;
							for (int axis = 0; axis < this.axisValues.Length; axis++)
							{
								// An axis is a conflict when it is marked Bound or above, is not
								// pushed against its marked direction, lies outside this binding's
								// axisMask and is active. Example: with axis 1 marked Positive and
								// reading 0.7 above deadZone, a slot bound only to axis 0 gets one
								// conflict.
								if (device.AxisMarks[axis] >= CTooInterface.ConflictMark.Bound && ((device.AxisMarks[axis] != CTooInterface.ConflictMark.Positive || this.axisValues[axis] >= 0f) && (device.AxisMarks[axis] != CTooInterface.ConflictMark.Negative || this.axisValues[axis] <= 0f)))
								{
									if ((binding.axisMask & (long)(1 << axis)) == 0L && (activeAxes & (long)(1 << axis)) != 0L)
									{
										axisConflicts++;
									}
								}
							}
							// More than 4 conflicting axes drop the match; 1 to 4 keep it but set
							// blocked, which GetState hides unless includeBlocked is set.
							if (axisConflicts > 4)
							{
								continue;
							}
							if (axisConflicts > 0)
							{
								slot.blocked = true;
								slot.conflictCount = axisConflicts;
							}
						}
						if (binding.keyCodes != null && !slot.HasFlag(InputSlot.ButtonFlags.Mouse | InputSlot.ButtonFlags.ExcludedFromDevice))
						{
							if (useMasks)
							{
								int buttonConflicts = 0;
								for (int button = 0; button < this.buttonStates.Length; button++)
								{
									// Counts pressed, marked buttons in the chosen set that this
									// binding doesn't use. For ordinary slots that set leaves out
									// Claimed buttons.
									if (device.ButtonMarks[button] >= CTooInterface.ConflictMark.Bound && ((binding.buttonMask64 & 1L << button) == 0L && (pressedMask & 1L << button) != 0L))
									{
										buttonConflicts++;
									}
								}
								// Above 6 extra buttons the match is dropped; fewer block it.
								if (buttonConflicts > 6)
								{
									continue;
								}
								if (buttonConflicts > 0)
								{
									slot.blocked = true;
									slot.conflictCount = buttonConflicts;
								}
							}
							else if (!slot.HasFlag(InputSlot.ButtonFlags.Exclusive | InputSlot.ButtonFlags.SharedExclusive))
							{
								int exclusiveConflicts = 0;
								// Keyboard slots instead count held buttons from the Exclusive
								// list, and a button listed by two Exclusive slots counts twice.
								for (int e = 0; e < device.count; e++)
								{
									if (this.buttonStates[device.indices[e]])
									{
										exclusiveConflicts++;
									}
								}
								// Exclusive buttons held while this slot matches: above 2
								// cancel it, fewer block it.
								if (exclusiveConflicts > 2)
								{
									continue;
								}
								if (exclusiveConflicts > 0)
								{
									slot.blocked = true;
									slot.conflictCount = exclusiveConflicts;
								}
							}
						}
						if (!slot.HasFlag(InputSlot.ButtonFlags.Mouse | InputSlot.ButtonFlags.ExcludedFromDevice) && !slot.blocked)
						{
							// This is set as soon as an ordinary slot passes matching unblocked,
							// even if its axis test below leaves state 0.
							this.isAwaitingInput = true;
						}
						if (binding.axisIndices != null)
						{
							// Only the first axis code sets the value, and an index past
							// axisValues reads 0.
							int axisCode = binding.axisIndices[0];
							int axisIndex = Mathf.Abs(axisCode) - 1;
							float axisValue = (axisIndex >= this.axisValues.Length) ? 0f : this.axisValues[axisIndex];
							if (axisCode < 0)
							{
								if (slot.HasFlag(InputSlot.ButtonFlags.Analog))
								{
									// Outside the dpz menu a Mouse analog slot stays pressed
									// regardless of the axis value.
									if (axisValue <= -this.deadZone || (slot.HasFlag(InputSlot.ButtonFlags.Mouse) && CGameSys.m_Menu != MenuScreen.None))
									{
										slot.state = 1;
									}
									// Negating makes a push in the bound negative direction read
									// positive: -0.8 gives 0.8.
									slot.analogValue = -axisValue;
								}
								else if (axisValue <= -this.deadZone)
								{
									slot.state = 1;
									// Non-Analog axis slots report a flat 1 once the axis reaches
									// deadZone.
									slot.analogValue = 1f;
								}
							}
							else if (slot.HasFlag(InputSlot.ButtonFlags.Analog))
							{
								if (axisValue >= this.deadZone || (slot.HasFlag(InputSlot.ButtonFlags.Mouse) && CGameSys.m_Menu != MenuScreen.None))
								{
									slot.state = 1;
								}
								slot.analogValue = axisValue;
							}
							else if (axisValue >= this.deadZone)
							{
								slot.state = 1;
								slot.analogValue = 1f;
							}
						}
						else
						{
							// A slot with no axis binding that got this far fires with value 1.
							slot.state = 1;
							slot.analogValue = 1f;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A Rewired reader fills the arrays itself. Otherwise each button is read as buttonBase
		/// plus its index through InputState, and each axis by its name. Keyboard index 313 is
		/// never read here, so it keeps its previous value.
		/// </summary>
		public void ReadRaw()
		{
			if (this.joystickState != null)
			{
				this.joystickState.Update();
			}
			else
			{
				int buttonCount = this.buttonStates.Length;
				for (int i = 0; i < buttonCount; i++)
				{
					if (this.Kind != CTooInterface.DeviceKind.Keyboard || i != 313)
					{
						this.buttonStates[i] = InputState.IsKeyHeld(this.buttonBase + i);
					}
				}
				if (this.axisValues != null)
				{
					for (int j = 0; j < this.axisValues.Length; j++)
					{
						this.axisValues[j] = InputState.GetAxis(this.axisNames[j]);
					}
				}
			}
		}

		/// <summary>
		/// Read only inside Configure, so a change takes effect on the next Configure.
		/// </summary>
		public static bool JoystickEnabled;

		/// <summary>
		/// Above 0, DetectJoyType falls back to type 1 when no pattern matches.
		/// </summary>
		public static int JoystickFallback = 0;

		/// <summary>
		/// DetectJoyType matches this name case-insensitively.
		/// </summary>
		public string DeviceName;

		public string TypeTag;

		public InputSlot[] bindings;

		/// <summary>
		/// Starts at 0. Poll treats an axis as active only when its magnitude is strictly above
		/// this, while axis slots fire at or beyond it.
		/// </summary>
		public float deadZone;

		public KeyCode buttonBase;

		public string[] axisNames;

		/// <summary>
		/// Indexed by KeyCode minus buttonBase. It may be the same array as a source interface's or
		/// a JoystickState's.
		/// </summary>
		public bool[] buttonStates;

		public float[] axisValues;

		public CTooInterface.JoystickState joystickState;

		public CTooInterface.DeviceState[] deviceStates;

		public bool enabled;

		/// <summary>
		/// Cleared at the start of each Poll and set when an ordinary, unblocked slot matches.
		/// </summary>
		public bool isAwaitingInput;

		public bool isJoystick;

		public float sensitivity;

		/// <summary>
		/// When set, this interface reads the source's arrays and Poll skips ReadRaw.
		/// </summary>
		private CTooInterface sourceInterface;

		public class JoystickState
		{
			/// <summary>
			/// With a template the reader exposes 8 fixed axes and 13 fixed buttons. Otherwise the
			/// arrays hold at least 10 axes and 20 buttons.
			/// </summary>
			public JoystickState(Joystick joystick)
			{
				this.joystick = joystick;
				this.gamepadTemplate = this.joystick.GetTemplate<la>();
				if (this.gamepadTemplate != null)
				{
					this.axes = new float[8];
					this.buttons = new bool[13];
					// This only logs; nothing else depends on the check.
					if (this.joystick.GetExtension<ControllerExtensions.IDualShock4Extension>() != null)
					{
						Debug.LogFormat("\t{0} is a PS4 compatible controller", new object[]
						{
							this.joystick.name
						});
					}
				}
				else
				{
					this.axes = new float[Mathf.Max(10, this.joystick.axisCount)];
					this.buttons = new bool[Mathf.Max(20, this.joystick.buttonCount)];
				}
			}

			public void Update()
			{
				if (this.gamepadTemplate != null)
				{
					// Axes 1, 3 and 5 are stored negated, and axis 4 holds the dPad's y.
					this.axes[0] = this.gamepadTemplate.leftStick.horizontal.value;
					this.axes[1] = -this.gamepadTemplate.leftStick.vertical.value;
					this.axes[2] = this.gamepadTemplate.rightStick.horizontal.value;
					this.axes[3] = -this.gamepadTemplate.rightStick.vertical.value;
					this.axes[4] = this.gamepadTemplate.dPad.value.y;
					this.axes[5] = -this.gamepadTemplate.dPad.value.x;
					this.axes[6] = this.gamepadTemplate.leftTrigger.value;
					this.axes[7] = this.gamepadTemplate.rightTrigger.value;
					this.buttons[0] = this.gamepadTemplate.actionBottomRow1.value;
					this.buttons[1] = this.gamepadTemplate.actionBottomRow2.value;
					this.buttons[2] = this.gamepadTemplate.actionTopRow1.value;
					this.buttons[3] = this.gamepadTemplate.actionTopRow2.value;
					this.buttons[4] = this.gamepadTemplate.leftBumper.value;
					this.buttons[5] = this.gamepadTemplate.rightBumper.value;
					this.buttons[6] = this.gamepadTemplate.center1.value;
					this.buttons[7] = this.gamepadTemplate.center2.value;
					this.buttons[8] = this.gamepadTemplate.leftStick.press.value;
					this.buttons[9] = this.gamepadTemplate.rightStick.press.value;
					this.buttons[10] = this.gamepadTemplate.actionBottomRow3.value;
					this.buttons[11] = this.gamepadTemplate.actionTopRow3.value;
					this.buttons[12] = this.gamepadTemplate.center3.value;
				}
				else
				{
					// Entries past the device's own counts are never written and stay false or 0.
					int buttonCount = this.joystick.buttonCount;
					for (int j = 0; j < buttonCount; j++)
					{
						this.buttons[j] = this.joystick.GetButton(j);
					}
					int axisCount = this.joystick.axisCount;
					for (int k = 0; k < axisCount; k++)
					{
						this.axes[k] = this.joystick.Axes[k].value;
					}
				}
			}

			public Joystick joystick;

			private la gamepadTemplate;

			public float[] axes;

			public bool[] buttons;
		}

		public InputIndex Index;

		public CTooInterface.DeviceKind Kind;

		public enum DeviceKind
		{
			Mouse,
			Keyboard,
			Joystick,
		}

		/// <summary>
		/// How a button or axis is marked for conflicts, in increasing order: unbound, excluded by an ExcludedFromDevice slot,
		/// bound, claimed by an Exclusive slot, bound as an axis in the positive, the negative, or both directions.
		/// </summary>
		public enum ConflictMark
		{
			Excluded = 1,
			/// <summary>
			/// Poll's &gt;= Bound tests treat Bound, Claimed and all three direction marks as
			/// bound, while 0, the unmarked default, and Excluded are not.
			/// </summary>
			Bound,
			Claimed,
			Positive,
			Negative,
			BothDirections,
		}

		public partial class DeviceState
		{
			public DeviceState()
			{
			}

			public CTooInterface.ConflictMark[] AxisMarks;

			/// <summary>
			/// Sized to buttonStates. BuildStates must have run before Poll, which indexes this for
			/// every pressed button.
			/// </summary>
			public CTooInterface.ConflictMark[] ButtonMarks;

			/// <summary>
			/// Keyboard set of pressed buttons not marked Excluded, one bit per button in 32-bit
			/// words.
			/// </summary>
			public int[] buttonBits;

			/// <summary>
			/// Keyboard set of pressed Bound buttons, leaving out Excluded and Claimed ones.
			/// </summary>
			public int[] upBits;

			/// <summary>
			/// Keyboard set of every pressed marked button, Excluded ones included.
			/// </summary>
			public int[] downBits;

			/// <summary>
			/// Active axes not marked Excluded; allAxisBits holds every active axis.
			/// </summary>
			public long axisBits;

			public long allAxisBits;

			/// <summary>
			/// These are the non-keyboard counterparts of buttonBits, downBits and upBits:
			/// allButtonBits, allButtonsDown and heldBits.
			/// </summary>
			public long allButtonBits;

			public long allButtonsDown;

			public long heldBits;

			/// <summary>
			/// Number of entries used in indices; BuildStates resets it to 0.
			/// </summary>
			public int count;

			/// <summary>
			/// Buttons claimed by Exclusive slots, one entry per slot and key.
			/// </summary>
			public int[] indices = new int[8];
		}
	}
}
