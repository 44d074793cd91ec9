/// <summary>
/// A pending directional move; MenuElement indexes its direction table with the value minus one.
/// </summary>
public enum InputAxis
{
	None = 0,
	Up = 1,
	Right = 2,
	Down = 3,
	Left = 4,
}
