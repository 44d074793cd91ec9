/// <summary>
/// Guarded loops; the value indexes the loop names of LoopGuard.
/// </summary>
public enum LoopId
{
	MenuRender = 1,
	MenuProcess = 2,
}
