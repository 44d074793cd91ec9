/// <summary>
/// Result of a version check, kept as a number in the status entry, where 2 marks a request in flight.
/// </summary>
public enum UpdateState
{
	UpToDate = 0,
	NewBuild = 1,
	Invalid = 3,
	Failed = 4,
}
