/*
 * Spins the object about its local Y axis at m_DegreePerSecond, scaled by frame time so the speed
 * does not depend on frame rate.
 */
using UnityEngine;

public class CRotateY : MonoBehaviour
{
	// ###########################################################################
	// Members
	// ###########################################################################
	public float m_DegreePerSecond;

	// ###########################################################################
	// Functions
	// ###########################################################################
	void Update()
	{
		Vector3 rot = transform.localEulerAngles;
		// E.g. 90 deg/s with a 0.02 s frame adds 1.8 degrees; negative values spin the other way.
		rot.y += m_DegreePerSecond * Time.deltaTime;
		transform.localEulerAngles = rot;
	}

	// ###########################################################################
}
