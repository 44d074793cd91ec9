public enum DemoMode
{
	gjt = 0,
	gjv = 1,
}
