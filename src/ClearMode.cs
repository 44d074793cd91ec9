public enum ClearMode
{
	iht = 0,
	Error = 1,
	Exit = 2,
	ihv = 3,
}
