/*
 * Mirrors whether any camera renders this object into m_Visible.
 */
using UnityEngine;

public class CIsVisible : MonoBehaviour
{
	public bool	m_Visible;

	void OnBecameVisible()
	{
		m_Visible = true;
	}


	void OnBecameInvisible()
	{
		m_Visible = false;
	}
}
