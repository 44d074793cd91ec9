/// <summary>
/// How a version check was asked for: at most every 3 days, every 7 days, by the player, or in the background.
/// </summary>
public enum CheckMode
{
	Auto = 0,
	Weekly = 1,
	Manual = 2,
	Background = 3,
}
