/// <summary>
/// What CGameSys drives each frame: the menus, the game, or nothing yet (menus not loaded).
/// </summary>
public enum MenuScreen
{
	gkf = -1,
	None = 0,
	gkg = 1,
}
