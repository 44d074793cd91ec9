/*
 * Draws a solid sphere at m_Location and a wire sphere at the closest point on this object's
 * collider, recomputed on every gizmo draw.
 */
using UnityEngine;

public class CShowClosestPoint : MonoBehaviour
{
	// ###########################################################################
	public Vector3 m_Location;
	public Vector3 m_ClosestPoint;

	// ###########################################################################
	public void OnDrawGizmos()
	{
		Collider col = GetComponent<Collider>();
		if (!col)
		{
			return;
		}

			// Kept in a public field, so the last result shows in the inspector.
			m_ClosestPoint = col.ClosestPoint(m_Location);

		// Debug
		Gizmos.DrawSphere(m_Location, 0.1f);
		Gizmos.DrawWireSphere(m_ClosestPoint, 0.1f);
	}

	// ###########################################################################
};
