/*
 * Deactivates its own GameObject in Start, hiding it from the start.
 */
using UnityEngine;

public class CDeactivateOnStart : MonoBehaviour
{
	void Start()
	{
		gameObject.SetActive(false);
	}
}
