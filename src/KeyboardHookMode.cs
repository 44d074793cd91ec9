/// <summary>
/// What the keyboard hook keeps from the system while the game runs.
/// </summary>
public enum KeyboardHookMode
{
	hjp = 0,
}
