/// <summary>
/// Input actions, in the order of the name/value pairs of CGameSys.DftKeyIniString and DftJoyIniString.
/// </summary>
public enum ButtonId
{
	Up = 0,
	Down = 1,
	Left = 2,
	Right = 3,
	Confirm = 4,
	Back = 5,
	Change = 6,
	Select = 7,
}
