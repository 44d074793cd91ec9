namespace n
{
	/// <summary>
	/// Steam stats, by their index in the stat names given to SteamStats.Initialize.
	/// </summary>
	public enum EAchievementStat
	{
		gnz = 0,
		goa = 1,
		gob = 2,
		goc = 3,
	}
}
