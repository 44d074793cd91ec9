/*
 * Detects the character being mirrored through a sign flip of its x scale, then re-initiates the
 * full body solver and recalibrates PlantHeels. MirrorIK forces a positive x scale and negates
 * every effector's x position offset; MirrorIKfinished forces the x scale negative.
 */
using UnityEngine;
using RootMotion.FinalIK;

public class HandleLeftHanded : MonoBehaviour {

	FullBodyBipedIK ik;
	PlantHeels plantHeels;
	float rightDirection;
	
	void Start() {
		ik = GetComponent<FullBodyBipedIK>();
		if (ik == null) {
			Debug.LogError("HandleLeftHanded needs to be added to the same GameObject as FullBodyBipedIK!");
			enabled = false;
			return;
		}

		rightDirection = transform.localScale.x;
		plantHeels = GetComponent<PlantHeels> ();
	}

	void Update() {
		// The product is negative only when the signs differ, e.g. 1 × -1; a zero scale never
		// counts as a flip.
		if (rightDirection * transform.localScale.x < 0f) {
			rightDirection = transform.localScale.x;
			ik.solver.Initiate(ik.references.root);

			plantHeels.UpdateLegs (true);
		}
	}

	void MirrorIK() {
		if (!enabled) return;
		
		ForceLocalScale(true);
		
		foreach (IKEffector e in ik.solver.effectors) {
			e.positionOffset.x *= -1f;
		}
	}
	
	void MirrorIKfinished() {
		if (!enabled) return;
		
		ForceLocalScale(false);
	}
	
	void OnDestroy() {
	}
	
	// Ensures transform localscale in world orientation
	void ForceLocalScale(bool set) {
		Vector3 localScale = transform.localScale;
		
		// Move local scale to world orientation
		if ((localScale.x > 0) ^ set) {
			localScale.x *= -1f;
			transform.localScale = localScale;
		}
	}
}
