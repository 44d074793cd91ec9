using UnityEngine;

/// <summary>
/// A scene object linked to a menu item (ConnectTo3dObject): shown while its item has the focus, and counted
/// as the item when the mouse is over it.
/// </summary>
public class C3dMenuObject : MonoBehaviour
{
	public bool m_MouseIn;

	public void Activate()
	{
		gameObject.SetActive(true);
	}

	public void Deactivate()
	{
		gameObject.SetActive(false);
	}

	void OnMouseEnter()
	{
		m_MouseIn = true;
	}

	void OnMouseExit()
	{
		m_MouseIn = false;
	}
}
