using System.Collections;

/// <summary>
/// Intrusive doubly linked list of CombineSource nodes: ghe is the first node and cjb() the last; walks and
/// enumeration go from ghe along Next, in the order the nodes were added.
/// </summary>
public class NodeList : IEnumerable
{
	public CombineSource ghe { get; private set; }
	public int Count { get; private set; }
	CombineSource m_Last;

	public CombineSource cjb()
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
			ghe = node;
		m_Last = node;
		Count++;
	}

	/// <summary>
	/// Moves every node of the other list, in order, to the end of this one.
	/// </summary>
	public void Add(NodeList list)
	{
		while (list.ghe != null)
			Add(list.ghe);
	}

	public void Remove(CombineSource node)
	{
		if (node.Owner != this)
			return;
		if (node.Previous != null)
			node.Previous.Next = node.Next;
		else
			ghe = node.Next;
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
	public void cjc()
	{
		while (ghe != null)
			Remove(ghe);
	}

	public IEnumerator GetEnumerator()
	{
		for (CombineSource node = ghe; node != null; node = node.Next)
			yield return node;
	}
}
