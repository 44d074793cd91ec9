/// <summary>
/// The virtual screen of a menu: Normal 960x720, Wide 1280x720, Fit the whole screen width.
/// </summary>
public enum ScreenMode
{
	Unset = -1,
	Default = 0,
	Normal = 1,
	Wide = 2,
	Fit = 3,
}
