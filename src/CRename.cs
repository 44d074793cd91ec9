/*
 * Context-menu tool that replaces m_Find with m_Replace in the names of this object and all its
 * descendants, and logs how many changed.
 */
using UnityEngine;

public class CRename : MonoBehaviour
{
	public string	m_Find;
	public string	m_Replace;

	[ContextMenu("Rename All")]
	void RenameAll()
	{
		// An empty m_Find is skipped because string.Replace throws on it.
		if (m_Find.Length > 0)
		{
			int nRenamed = _Rename(transform);
			Debug.LogFormat("Renamed {0} GameObjects\n", nRenamed);
		}
	}


	int _Rename(Transform trans)
	{
		int nRenamed = 0;

		string name = trans.gameObject.name.Replace(m_Find, m_Replace);
		if (name != trans.gameObject.name)
		{
			trans.gameObject.name = name;
			nRenamed++;
		}

		for (int i = 0; i < trans.childCount; i++)
			nRenamed += _Rename(trans.GetChild(i));

		return nRenamed;
	}
}
