using System.Collections;

/// <summary>
/// Intrusive doubly linked list of CombineSource nodes: First is the first node and Last() the last; walks and
/// enumeration go from First along Next, in the order the nodes were added.
/// </summary>
public class NodeList : IEnumerable
{
	public CombineSource First { get; private set; }
	public int Count { get; private set; }
	CombineSource m_Last;

	public CombineSource Last()
	{
		return m_Last;
	}

	public void Add(CombineSource node)
	{
		node.Owner?.Remove(node);
		node.Owner = this;
		node.Previous = m_Last;
		node.Next = null;
		if (m_Last != null)
			m_Last.Next = node;
		else
			First = node;
		m_Last = node;
		Count++;
	}

	/// <summary>
	/// Moves every node of the other list, in order, to the end of this one.
	/// </summary>
	public void Add(NodeList list)
	{
		while (list.First != null)
			Add(list.First);
	}

	public void Remove(CombineSource node)
	{
		if (node.Owner != this)
			return;
		if (node.Previous != null)
			node.Previous.Next = node.Next;
		else
			First = node.Next;
		if (node.Next != null)
			node.Next.Previous = node.Previous;
		else
			m_Last = node.Previous;
		node.Next = node.Previous = null;
		node.Owner = null;
		Count--;
	}

	/// <summary>
	/// Removes every node.
	/// </summary>
	public void Clear()
	{
		while (First != null)
			Remove(First);
	}

	public IEnumerator GetEnumerator()
	{
		for (CombineSource node = First; node != null; node = node.Next)
			yield return node;
	}
}
