/*
 * Unity component that holds stadium and seat root references, plus helpers that test a side
 * letter and find a child transform by name regardless of case.
 */
using UnityEngine;
public class CGroupSeats : MonoBehaviour {
	private class SeatState {
		internal GameObject Seat;

		internal bool Selected;

		public SeatState() {
		}
	}

	private class SectionBounds {
		internal GameObject Section;

		internal GameObject Marker;

		internal Bounds Extent;

		internal Vector3 Position;

		public SectionBounds() {
		}
	}

	private static string[] sideSuffixes = new string[] { "B", "F", "L", "R" };

	public Transform m_StadiumRoot;

	public GameObject m_SeatRoot;

	public CGroupSeats() {
	}

	/// <summary>
	/// True only for exactly uppercase "L" or "R"; lowercase letters or null give false.
	/// </summary>
	private bool IsLateralSide(string side) {
		return side == "L" || side == "R";
	}

	/// <summary>
	/// Searches direct children only, in index order, and returns the first match or null.
	/// </summary>
	private Transform FindChildIgnoreCase(Transform parent, string childName) {
		childName = childName.ToLowerInvariant();
		for (int i = 0; i < parent.childCount; i++) {
			Transform child = parent.GetChild(i);
			if (child.name.ToLowerInvariant() == childName) {
				return child;
			}
		}
		return null;
	}
}
