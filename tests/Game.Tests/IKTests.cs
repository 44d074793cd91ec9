/*
 * Runs IK components through the engine host's frame loop, on skeletons built from bare
 * GameObjects. Bone makes each joint as a child at a local offset, and BipedLeg chains thigh,
 * calf, foot and toes and fills the matching side's references. One test records the solvers'
 * pre-update events to see the order of solving. The other checks the heel planting on a built
 * biped, both in its log and in the legs' IK targets, and again once the root is mirrored.
 */
using System.Collections.Generic;
using RootMotion.FinalIK;
using UnityEngine;
using Xunit;

public class IKTests : EngineTest
{
	/// <summary>
	/// Creates a new GameObject under the parent at the given local position and returns its
	/// transform, so a caller can nest joints.
	/// </summary>
	static Transform Bone(string name, Transform parent, float x, float y, float z)
	{
		Transform bone = new GameObject(name).transform;
		bone.SetParent(parent);
		bone.localPosition = new Vector3(x, y, z);
		return bone;
	}

	[Fact]
	public void ExecutionOrderSolvesItsComponentsInArrayOrder()
	{
		List<string> solved = new List<string>();
		FullBodyBipedIK first = new GameObject("First").AddComponent<FullBodyBipedIK>();
		FullBodyBipedIK second = new GameObject("Second").AddComponent<FullBodyBipedIK>();
		first.solver.OnPreUpdate += () => solved.Add("First");
		second.solver.OnPreUpdate += () => solved.Add("Second");
		// Second is listed before first, so the recorded order follows the array and not the order
		// of creation.
		new GameObject().AddComponent<IKExecutionOrder>().IKComponents = new IK[] { second, first };
		EngineHost.Frames(2);
		// Both components are expected to end disabled, and the two frames give four entries, so
		// each is solved once a frame, only through the order component.
		Assert.False(first.enabled || second.enabled);
		Assert.Equal(new[] { "Second", "First", "Second", "First" }, solved);
	}

	[Fact]
	public void PlantHeelsAndLeftHandedReactToTheSolver()
	{
		GameObject body = new GameObject("Body");
		// Built inactive, so the components' Awake and OnEnable run only when SetActive(true)
		// follows, after every reference is set.
		body.SetActive(false);
		FullBodyBipedIK ik = body.AddComponent<FullBodyBipedIK>();
		Transform root = body.transform;
		BipedLeg(ik, root, -0.1f, out Transform leftToes, true);
		BipedLeg(ik, root, 0.1f, out Transform rightToes, false);
		ik.references.root = root;
		ik.references.pelvis = Bone("Pelvis", root, 0f, 1f, 0f);
		PlantHeels plantHeels = body.AddComponent<PlantHeels>();
		plantHeels.leftToes = leftToes;
		plantHeels.rightToes = rightToes;
		body.AddComponent<HandleLeftHanded>();
		body.SetActive(true);

		string log = CaptureLog(() => EngineHost.Frames(3));
		// The heights follow from the bone offsets: the foot sits at 0.9 - 0.45 - 0.37 = 0.08 m,
		// and the toes 0.06 m lower, at 0.02 m.
		Assert.Contains("PlantHeel: heelHeight = 8.0cm ; toeHeight = 2.0cm", log);
		// The solver's post-update event aims each leg's IK at its heel, pivoting on the toe.
		Assert.Equal(ik.references.leftFoot.position, plantHeels.legs[0].solver.IKPosition);

		// A negative x scale mirrors the rig; the next frame still logs exactly two PlantHeel
		// lines, and the solver keeps the same root transform.
		root.localScale = new Vector3(-1f, 1f, 1f);
		log = CaptureLog(() => EngineHost.Frame());
		Assert.Equal(2, log.Split("PlantHeel:").Length - 1);
		Assert.Same(root, ik.solver.root);
	}

	static void BipedLeg(FullBodyBipedIK ik, Transform root, float x, out Transform toes, bool left)
	{
		// Every leg has the same lengths and differs only in its x offset, so both feet come out
		// at the same heights.
		Transform thigh = Bone("Thigh", root, x, 0.9f, 0f), calf = Bone("Calf", thigh, 0f, -0.45f, 0f), foot = Bone("Foot", calf, 0f, -0.37f, 0f);
		toes = Bone("Toes", foot, 0f, -0.06f, 0.12f);
		if (left)
			(ik.references.leftThigh, ik.references.leftCalf, ik.references.leftFoot) = (thigh, calf, foot);
		else
			(ik.references.rightThigh, ik.references.rightCalf, ik.references.rightFoot) = (thigh, calf, foot);
	}
}
