namespace n
{
	/// <summary>
	/// Steam achievements, by their index in the achievement names given to SteamStats.Initialize.
	/// </summary>
	public enum EAchievement
	{
	}
}
