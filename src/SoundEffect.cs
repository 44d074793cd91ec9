/// <summary>
/// Index into CGameSys.SoundNames; the values below 4 are the menu sounds.
/// </summary>
public enum SoundEffect
{
	Open = 0,
	Move = 1,
	Back = 2,
	Error = 3,
	Cancel = Error,
	gjo = 43,
}
