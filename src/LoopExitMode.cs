public enum LoopExitMode
{
	None = 0,
	Abort = 1,
	OutOfMemory = 2,
}
