/// <summary>
/// The nine input interfaces: the mouse, two keyboards, then six joysticks (gji and the five after it).
/// </summary>
public enum InputIndex
{
	None = -1,
	gjf = 0,
	gjg = 1,
	gjh = 2,
	gji = 3,
}
