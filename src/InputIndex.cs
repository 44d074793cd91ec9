/// <summary>
/// The nine input interfaces: the mouse, two keyboards, then six joysticks (Joystick1 and the five after it).
/// </summary>
public enum InputIndex
{
	None = -1,
	Mouse = 0,
	Keyboard1 = 1,
	Keyboard2 = 2,
	Joystick1 = 3,
}
