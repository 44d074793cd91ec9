/*
 * Lowers each heel toward a calibrated height above the root when the full body solve drops the
 * pelvis, pivoting the foot around its toe. SetupLegsCoroutine builds one Leg per side and
 * subscribes to the solver's update events; the pre-update handler records pelvis height and the
 * post-update handler hands its change to each Leg.
 */
using UnityEngine;
using System.Collections;
using RootMotion;
using RootMotion.FinalIK;

public class PlantHeels : MonoBehaviour {
	
	#region Public Methods

	public void UpdateLegs(bool isLeftHanded, float lerpAmount = 1f) {
		if (!enabled)
			return;

		if (legs [0] == null) {
			// With useDelay false the coroutine has no yield, so StartCoroutine runs it to
			// completion here and both legs exist before the next line.
			StartCoroutine (SetupLegsCoroutine (false));
		}

		// isLeftHanded is passed as the init flag, so true also re-initiates each leg's limb
		// solver.
		legs [0].CalibrateHeights (isLeftHanded, lerpAmount);
		legs [1].CalibrateHeights (isLeftHanded, lerpAmount);
	}

	#endregion Public Methods

	public Transform leftToes;
	public Transform rightToes;
	public bool m_DelayStart = true;
	public bool m_Ignore;

	[System.NonSerialized]
	public Leg[] legs = new Leg[2];
	
	FullBodyBipedIK ik;
	float lastPelvisY;
	bool regFeet;

	#region Unity Callbacks

	void Start() {
		ik = GetComponent<FullBodyBipedIK>();
		
		if (ik == null) {
			Debug.LogError("PlantHeels needs to be added to the same GameObject as FullBodyBipedIK!");
			enabled = false;
			return;
		}

		StartCoroutine(SetupLegsCoroutine());
	}

	void OnDestroy() {
		UnregFeet();
	}

	#endregion Unity Callbacks
	
	// Get the pelvis height in FBBIK.OnPreUpdate
	void OnPreUpdate() {
		lastPelvisY = ik.references.pelvis.position.y;
	}

	void OnPostUpdate() {
		if (!enabled || m_Ignore) return;
		
		// Pelvis offset from the last frame
		float pelvisOffset = ik.references.pelvis.position.y - lastPelvisY;
        
		foreach (Leg leg in legs) leg.Update(pelvisOffset);
	}
	
	// Unregister from FBBIK.OnPreUpdate and OnPostUpdate
	void UnregFeet() {
		if (ik != null) {
			ik.solver.OnPreUpdate -= OnPreUpdate;
			ik.solver.OnPostUpdate -= OnPostUpdate;
			regFeet = false;
		}
	}

	public IEnumerator SetupLegsCoroutine(bool useDelay = true) {

		// Wait for all components to Start() first
		if (m_DelayStart && useDelay) {
			yield return null;

			yield return null;
		}

		legs [0] = new Leg (GetComponent<PlantHeels> ().transform, ik.references.leftThigh, ik.references.leftCalf, ik.references.leftFoot, leftToes, AvatarIKGoal.LeftFoot);
		legs [1] = new Leg (GetComponent<PlantHeels> ().transform, ik.references.rightThigh, ik.references.rightCalf, ik.references.rightFoot, rightToes, AvatarIKGoal.RightFoot);

		// The flag stops a repeat run, as from UpdateLegs, from subscribing the handlers twice.
		if (!regFeet) {
			ik.solver.OnPreUpdate += OnPreUpdate;
			ik.solver.OnPostUpdate += OnPostUpdate;
			regFeet = true;
		}
	}

	// Leg class that simulates plant heel animation
	public class Leg {
		
		public IKSolverLimb solver;
		public Transform root;
		
		public float heelOffset = 0.06f;
		public float toeOffset;
		
		public Transform toe;
		
		public Leg(Transform r, Transform thigh, Transform calf, Transform foot, Transform toe, AvatarIKGoal goal) {
			root = r;
			this.toe = toe;
			
			solver = new IKSolverLimb(goal);
			solver.AssignBones(thigh, calf, foot, root);
			
			solver.IKPositionWeight = 1f;
			solver.IKRotationWeight = 0f;
			
			CalibrateHeights(true);
		}

		// Measures the heel and toe heights
		public void CalibrateHeights(bool init = true, float lerpAmount = 1f) {
			Transform heelBone = solver.bone3.transform;
			
			// lerpAmount blends the measurement with the stored offset: heel 0.08 above root, stored 0.04, with 0.5 stores 0.06.
			heelOffset = Mathf.Lerp(heelOffset, heelBone.position.y - root.position.y, lerpAmount);
			toeOffset = Mathf.Lerp(toeOffset, toe.position.y - root.position.y, lerpAmount);

			if (init) {
				solver.Initiate (root);
			}
			
			Debug.LogFormat ("\tPlantHeel: heelHeight = {0:0.0}cm ; toeHeight = {1:0.0}cm\n", heelOffset * 100, toeOffset * 100);
		}
		
		// Rotate the foot to interpolate between the heel position and the toe position
		public void Update(float pelvisOffsetY) {
			Vector3 toeStart = toe.position;
			float intendedHeelHeight = solver.bone3.transform.position.y - root.position.y;
			intendedHeelHeight -= heelOffset;
			// Only downward pelvis motion counts, capped so the heel stops at its calibrated
			// height: heel 0.10 above root with offset 0.06 allows 0.04, so a pelvis drop of 0.07
			// gives w = -0.04.
			float w = Mathf.Clamp(pelvisOffsetY, -intendedHeelHeight, 0f);
			
			float toeH = toe.position.y - root.position.y;
			toeH -= toeOffset;
			// As the toe rises above its calibrated height the drop fades out; the curve input is
			// 0 at toeH 0.01 and 1 at toeH 0.21.
			w = Mathf.Lerp(w, 0f, Interp.Float((toeH - 0.01f) * 5f, InterpolationMode.InOutQuintic));
			
			Vector3 heelToToe = solver.bone3.transform.position - toe.position;
			Vector3 toTarget = (solver.bone3.transform.position + Vector3.up * w);
			// Rotating the toe-to-heel vector keeps its length, so the IK target pivots around the
			// toe instead of sinking straight down.
			Quaternion rootRotation = Quaternion.FromToRotation(heelToToe, toTarget - toe.position);
			
			solver.IKPosition = toe.position + rootRotation * heelToToe;
			solver.Update();
			
			// Turns the solved foot bone so its direction toward the toe points back at the toe's
			// position from before the solve.
			Quaternion rOffset = Quaternion.FromToRotation(toe.position - solver.bone3.transform.position, toeStart - solver.bone3.transform.position);
			solver.bone3.transform.rotation = rOffset * solver.bone3.transform.rotation;
		}
	}
}
