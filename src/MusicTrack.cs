/// <summary>
/// Music tracks: the values index the music folders (Game, Win, Lost, Menu, Menu_Ingame); forcemusic N in a
/// menu script gives the value N.
/// </summary>
public enum MusicTrack
{
	Unchanged = -2,
	None = -1,
	Game = 0,
	Resume = Game,
	MainTheme = 3,
	SubTheme = 4,
}
