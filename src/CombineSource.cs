/// <summary>
/// Node of an intrusive doubly linked list. A node sits in at most one NodeList at a time, or in a bare chain
/// linked through Next and Previous.
/// </summary>
public class CombineSource
{
	public CombineSource Next;
	public CombineSource Previous;
	internal NodeList Owner;

	/// <summary>
	/// Unlinks the node from its neighbours, and from its list if it has one.
	/// </summary>
	public void Remove()
	{
		if (Owner != null)
		{
			Owner.Remove(this);
			return;
		}
		if (Previous != null)
			Previous.Next = Next;
		if (Next != null)
			Next.Previous = Previous;
		Next = Previous = null;
	}

	/// <summary>
	/// Stacks this node on top of another: below becomes the node under this one.
	/// </summary>
	public void PushOnto(CombineSource below)
	{
		Previous = below;
		below.Next = this;
	}

	/// <summary>
	/// Links this node just before the other one in its chain.
	/// </summary>
	public void InsertBefore(CombineSource other)
	{
		Previous = other.Previous;
		Next = other;
		if (other.Previous != null)
			other.Previous.Next = this;
		other.Previous = this;
	}

	/// <summary>
	/// Links this node just after the other one in its chain.
	/// </summary>
	public void InsertAfter(CombineSource other)
	{
		Next = other.Next;
		Previous = other;
		if (other.Next != null)
			other.Next.Previous = this;
		other.Next = this;
	}

	/// <summary>
	/// Links this node at the end of the chain that starts with head, so a chain keeps the order in which
	/// its nodes were appended.
	/// </summary>
	public void AppendTo(CombineSource head)
	{
		CombineSource last = head;
		while (last.Next != null)
			last = last.Next;
		InsertAfter(last);
	}
}
