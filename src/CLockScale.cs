/*
 * Forces local scale back to one after each frame's Update calls.
 */
using UnityEngine;

public class CLockScale : MonoBehaviour
{
	void LateUpdate()
	{
		transform.localScale = Vector3.one;
	}
}
