/// <summary>
/// Node of an intrusive doubly linked list. A node sits in at most one NodeList at a time.
/// </summary>
public class CombineSource
{
	public CombineSource Next;
	public CombineSource Previous;
	internal NodeList Owner;
}
