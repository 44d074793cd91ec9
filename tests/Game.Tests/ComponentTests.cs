/*
 * Unit tests for the game's small components and editor tools. Each test builds its objects in the
 * scene that the EngineTest base class resets before every test. It then steps frames, gizmo
 * draws, audio mixes or editor context-menu calls through EngineHost, and checks the state that
 * results. Several objects are created inactive so that their fields are set before the
 * component's enable callbacks run. Piece, Bone and Skin build the meshes, bone chains and skins
 * that the combine and bone-removal tests share.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class ComponentTests : EngineTest
{
	[Fact]
	public void RotateYSpinsAtItsRate()
	{
		CRotateY rotate = new GameObject("Spinner").AddComponent<CRotateY>();
		rotate.m_DegreePerSecond = 90f;
		// The expected 90 degrees means 60 frames must add up to one second of game time for this
		// host.
		EngineHost.Frames(60);
		Assert.Equal(90f, rotate.transform.localEulerAngles.y, 2);
	}

	[Fact]
	public void LockScaleResetsScale()
	{
		CLockScale lockScale = new GameObject().AddComponent<CLockScale>();
		lockScale.transform.localScale = new Vector3(2f, 3f, 4f);
		EngineHost.Frame();
		Assert.Equal(Vector3.one, lockScale.transform.localScale);
	}

	[Fact]
	public void DeactivateOnStartHidesTheObject()
	{
		GameObject go = new GameObject();
		go.AddComponent<CDeactivateOnStart>();
		Assert.True(go.activeSelf);
		// Start only runs on the first frame, so the object is still active until this call.
		EngineHost.Frame();
		Assert.False(go.activeSelf);
	}

	[Fact]
	public void DontDestroyOnLoadSurvivesASceneLoad()
	{
		GameObject kept = new GameObject("Kept");
		kept.AddComponent<CDontDestroyOnLoad>();
		GameObject dropped = new GameObject("Dropped");
		SceneManager.LoadScene("Next");
		// The scene load only takes effect during the following frame. The asserts then rely on a
		// destroyed Unity object converting to false.
		EngineHost.Frame();
		Assert.True(kept);
		Assert.False(dropped);
	}

	[Fact]
	public void DrawFpsShowsTheRate()
	{
		new GameObject().AddComponent<CDrawFps>();
		// Seventy frames give the counter more than one second of steady frames to measure, and
		// the test expects exactly one text to be drawn.
		EngineHost.Frames(70);
		Assert.Equal("60.0Fps", Assert.Single(EngineHost.ScreenTexts).text);
	}

	class SpawnProbe : MonoBehaviour
	{
		/// <summary>
		/// This list is static and shared by every test, so the test clears it before spawning.
		/// </summary>
		public static readonly List<Vector3> Spawned = new List<Vector3>();
		void Start()
		{
			// Instantiated copies get the "(Clone)" suffix, so the template named Crowd is never
			// recorded.
			if (name == "Crowd(Clone)")
				Spawned.Add(transform.position);
		}
	}

	[Fact]
	public void SpawnManySpawnsWideningRows()
	{
		GameObject template = new GameObject("Crowd");
		template.AddComponent<SpawnProbe>();
		SpawnProbe.Spawned.Clear();
		CSpawnMany spawner = new GameObject("Spawner").AddComponent<CSpawnMany>();
		spawner.m_NbSpawn = 4;
		spawner.m_ObjectToSpawn = template;
		EngineHost.Frame();
		// Rows start one unit deeper at z=3 and each holds one more object than the row before.
		// Each row starts half a unit further left. The fourth spawn begins the third row at
		// x=-1.5.
		Assert.Equal(new[] { new Vector3(-0.5f, 0f, 3f), new Vector3(-1f, 0f, 4f), new Vector3(0f, 0f, 4f), new Vector3(-1.5f, 0f, 5f) }, SpawnProbe.Spawned);
	}

	[Fact]
	public void MirrorQuaternionMirrorsTheLocalRotationOnce()
	{
		GameObject bone = new GameObject("Bone");
		Quaternion q = Quaternion.Euler(10f, 20f, 30f);
		bone.transform.localRotation = q;
		bone.AddComponent<CMirrorQuaternion>().m_Axis = CMirrorQuaternion.MirrorAxis.X;
		// Two frames check that the mirror is applied only once, because mirroring q a second time
		// would give q back.
		EngineHost.Frames(2);
		Assert.Equal(new Quaternion(q.x, -q.y, -q.z, q.w), bone.transform.localRotation);
	}

	[Fact]
	public void MirrorQuaternionSwapsWithItsPartner()
	{
		Quaternion left = Quaternion.Euler(10f, 0f, 0f), right = Quaternion.Euler(0f, 40f, 0f);
		GameObject partner = new GameObject("Right");
		partner.transform.localRotation = right;
		GameObject bone = new GameObject("Left");
		bone.transform.localRotation = left;
		CMirrorQuaternion mirror = bone.AddComponent<CMirrorQuaternion>();
		mirror.m_SwapWith = partner.transform;
		mirror.m_Axis = CMirrorQuaternion.MirrorAxis.RY;
		EngineHost.Frame();
		// The == operator compares quaternions within a small tolerance, so rounding in the
		// multiply does not fail the check.
		Assert.True(Quaternion.Euler(0f, 180f, 0f) * right == bone.transform.localRotation);
		Assert.True(Quaternion.Euler(0f, 180f, 0f) * left == partner.transform.localRotation);
	}

	[Fact]
	public void LoopAnimationReplaysItsStateAtTheEnd()
	{
		GameObject go = new GameObject();
		Animator animator = go.AddComponent<Animator>();
		go.AddComponent<CLoopAnimation>().m_State = "Waiting";
		// The mid-range normalized time shows the state was replayed when it reached its end
		// rather than left past 1.
		EngineHost.Frames(90);
		AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
		Assert.True(state.IsName("Waiting"));
		Assert.InRange(state.normalizedTime, 0.4f, 0.6f);
		Assert.Equal(1f, animator.GetFloat("SpeedWaiting"));
	}

	[Fact]
	public void LoopAnimationAutoStopHaltsAtTheStopTime()
	{
		GameObject go = new GameObject();
		// The object is kept inactive so that the stop settings and the starting speed are in
		// place before the component is enabled.
		go.SetActive(false);
		Animator animator = go.AddComponent<Animator>();
		CLoopAnimation loop = go.AddComponent<CLoopAnimation>();
		loop.m_AutoStop = true;
		loop.m_StopTime = 0.5f;
		animator.SetFloat("SpeedWaiting", 1f);
		go.SetActive(true);
		EngineHost.Frames(20);
		Assert.Equal(1f, animator.GetFloat("SpeedWaiting"));
		EngineHost.Frames(20);
		// The change from speed 1 to 0 between frame 20 and frame 40 shows the stop happened
		// inside that window.
		Assert.Equal(0f, animator.GetFloat("SpeedWaiting"));
	}

	[Fact]
	public void RenameRenamesTheSubtreeFromItsMenu()
	{
		GameObject root = new GameObject("Seat_Root");
		new GameObject("Seat_Left").transform.SetParent(root.transform);
		new GameObject("Other").transform.SetParent(root.transform);
		CRename rename = root.AddComponent<CRename>();
		rename.m_Find = "Seat";
		rename.m_Replace = "Chair";
		string log = CaptureLog(() => EngineHost.InvokeContextMenu(rename, "Rename All"));
		Assert.Equal(new[] { "Chair_Root", "Chair_Left", "Other" }, new[] { root.name, root.transform.GetChild(0).name, root.transform.GetChild(1).name });
		// Only names that contain the search text count: the root and Seat_Left give 2, and Other
		// is left out.
		Assert.Equal("Renamed 2 GameObjects", log.Trim());
	}

	[Fact]
	public void StereoUpmixFillsCentreAndRearChannels()
	{
		GameObject listener = new GameObject();
		listener.AddComponent<AudioListener>();
		listener.AddComponent<CDspStereoUpmix>();
		float[] surround = { 1f, 1f, 0f, 0f, 0f, 0f }, quad = { 1f, 0.5f, 0f, 0f };
		EngineHost.MixAudio(surround, 6);
		EngineHost.MixAudio(quad, 4);
		// With a 1,1 input, each front is scaled to 0.9, the centre matches it, the fourth channel
		// stays 0, and the rears are 0.9 times the fronts, giving 0.81.
		Assert.Equal(new[] { 0.9f, 0.9f, 0.9f, 0f, 0.81f, 0.81f }, surround, new FloatComparer());
		// In the quad layout, the fronts 1 and 0.5 become 0.9 and 0.45, and the rears are 0.9
		// times those: 0.81 and 0.405.
		Assert.Equal(new[] { 0.9f, 0.45f, 0.81f, 0.405f }, quad, new FloatComparer());
	}

	class FloatComparer : IEqualityComparer<float>
	{
		/// <summary>
		/// A tolerance of 1e-5 absorbs the rounding from the upmix multiplies.
		/// </summary>
		public bool Equals(float a, float b) { return System.Math.Abs(a - b) < 1e-5f; }
		/// <summary>
		/// A constant hash sends every comparison to Equals. Values that are close but not
		/// identical would otherwise hash apart and never be compared.
		/// </summary>
		public int GetHashCode(float f) { return 0; }
	}

	[Fact]
	public void MenuCameraSetsRenderSettingsAndRestoresThem()
	{
		Material scene = new Material((Shader)null), sky = new Material((Shader)null);
		RenderSettings.skybox = scene;
		RenderSettings.ambientIntensity = 1f;
		RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
		GameObject go = new GameObject();
		// The object is kept inactive so that the skybox and intensity are assigned before the
		// enable handler applies them.
		go.SetActive(false);
		CMenuCamera menuCamera = go.AddComponent<CMenuCamera>();
		menuCamera.m_SkyboxMaterial = sky;
		menuCamera.m_AmbientIntensity = 0.25f;
		go.SetActive(true);
		Assert.Same(sky, RenderSettings.skybox);
		Assert.Equal(0.25f, RenderSettings.ambientIntensity);
		Assert.Equal(UnityEngine.Rendering.AmbientMode.Skybox, RenderSettings.ambientMode);
		// Disabling the component must put back the skybox, intensity and ambient mode that were
		// in force when it was enabled.
		menuCamera.enabled = false;
		Assert.Same(scene, RenderSettings.skybox);
		Assert.Equal(1f, RenderSettings.ambientIntensity);
		Assert.Equal(UnityEngine.Rendering.AmbientMode.Flat, RenderSettings.ambientMode);
	}

	[Fact]
	public void MenuObject3dHidesTheFrameAfterTheLastEnableVisible()
	{
		GameObject go = new GameObject();
		CMenuObject3d menuObject = go.AddComponent<CMenuObject3d>();
		EngineHost.Frame();
		Assert.False(go.activeSelf);
		// True here because the object was hidden. The second call returns false because it is
		// already shown.
		Assert.True(menuObject.EnableVisible());
		EngineHost.Frame();
		Assert.True(go.activeSelf);
		Assert.False(menuObject.EnableVisible());
		EngineHost.Frame();
		Assert.True(go.activeSelf);
		EngineHost.Frame();
		// Each call keeps the object shown through the next frame, and a frame with no call hides
		// it.
		Assert.False(go.activeSelf);
	}

	[Fact]
	public void GammaCorrectionPassesItsGammaToItsMaterial()
	{
		GameObject go = new GameObject();
		go.SetActive(false);
		go.AddComponent<Camera>();
		go.AddComponent<CGammaCorrection>().m_Gamma = 2.2f;
		go.SetActive(true);
		EngineHost.Frame();
		// The component is expected to write its gamma into this shared resource material, so
		// loading it here sees the value.
		Material material = (Material)Resources.Load("Materials/GammaCorrection");
		Assert.Equal(2.2f, material.GetFloat("_Gamma"));
		Assert.Equal("Hidden/GammaCorrection", material.shader.name);
	}

	[Fact]
	public void IsVisibleFollowsTheRenderer()
	{
		// A camera is needed for the renderer to count as visible at all.
		new GameObject("Camera").AddComponent<Camera>();
		GameObject go = new GameObject();
		MeshRenderer renderer = go.AddComponent<MeshRenderer>();
		CIsVisible isVisible = go.AddComponent<CIsVisible>();
		EngineHost.Frame();
		Assert.True(isVisible.m_Visible);
		renderer.enabled = false;
		EngineHost.Frame();
		Assert.False(isVisible.m_Visible);
	}

	[Fact]
	public void ShowClosestPointCopiesTheCollidersClosestPoint()
	{
		GameObject box = new GameObject();
		box.transform.position = new Vector3(0f, 1f, 0f);
		box.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
		CShowClosestPoint onBox = box.AddComponent<CShowClosestPoint>();
		onBox.m_Location = new Vector3(5f, 1.5f, 0f);
		EngineHost.DrawGizmos();
		// The 2-unit box centred at y=1 spans x from -1 to 1 and y from 0 to 2. The point (5, 1.5,
		// 0) clamps to x=1 and keeps y=1.5.
		Assert.Equal(new Vector3(1f, 1.5f, 0f), onBox.m_ClosestPoint);
	}

	/// <summary>A quad with a renderer and a material, under the parent.</summary>
	static GameObject Piece(Transform parent, Material material, float x, bool active = true)
	{
		// Each piece is one triangle of three vertices, so a merge of n pieces has 3n vertices.
		GameObject piece = new GameObject("Piece");
		piece.transform.SetParent(parent, false);
		piece.transform.localPosition = new Vector3(x, 0f, 0f);
		piece.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
		piece.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
		// The active state is set last, so an inactive piece is still fully built.
		piece.SetActive(active);
		return piece;
	}

	[Fact]
	public void CombineChildrenMergesOnStartAndEachChildKeepsItsOwnSettings()
	{
		Material wood = new Material((Shader)null) { name = "Wood" };
		CCombineChildren combiner = new GameObject("Table").AddComponent<CCombineChildren>();
		combiner.combineOnStart = true;
		Piece(combiner.transform, wood, 0f);
		Piece(combiner.transform, wood, 5f);
		EngineHost.Frame();
		Mesh table = combiner.GetComponent<MeshFilter>().sharedMesh;
		Assert.Equal(6, table.vertexCount);
		// Index 4 is the second vertex of the second piece: Vector3.right plus that piece's offset
		// of 5 gives (6, 0, 0). The offsets are baked into the combiner's space.
		Assert.Equal(new Vector3(6f, 0f, 0f), table.vertices[4]);

		// Combined from the editor's menu, child by child: a child with a combiner of its own uses its settings.
		GameObject room = new GameObject("Room");
		CCombineChildren roomCombiner = room.AddComponent<CCombineChildren>();
		GameObject shelf = new GameObject("Shelf");
		shelf.transform.SetParent(room.transform, false);
		CCombineChildren shelfCombiner = shelf.AddComponent<CCombineChildren>();
		shelfCombiner.m_AddInactiveChildren = false;
		Piece(shelf.transform, wood, 0f);
		Piece(shelf.transform, wood, 1f, false);
		EngineHost.Frame();
		shelfCombiner.enabled = true;	// its Start switched it off, as it does not combine on start
		EngineHost.InvokeContextMenu(roomCombiner, "Combine Now on Children");
		// Only the active piece is merged, because the shelf's own setting drops inactive
		// children.
		Assert.Equal(3, shelf.GetComponent<MeshFilter>().sharedMesh.vertexCount);

		// Combined now with the sources destroyed: a piece inside another piece is merged before either goes.
		CCombineChildren lamp = new GameObject("Lamp").AddComponent<CCombineChildren>();
		lamp.destroyAfterOptimized = true;
		// The inner piece is parented to the outer piece, not to the lamp.
		Piece(Piece(lamp.transform, wood, 0f).transform, wood, 1f);
		EngineHost.InvokeContextMenu(lamp, "Combine Now");
		Assert.Equal(6, lamp.GetComponent<MeshFilter>().sharedMesh.vertexCount);
		// The sources were destroyed after merging, leaving no children.
		Assert.Equal(0, lamp.transform.childCount);
	}

	static Transform Bone(string name, Transform parent, float y)
	{
		// Positions are local, so world heights add up along the chain: root 0, arm 1, hand 2.
		Transform bone = new GameObject(name).transform;
		bone.SetParent(parent, false);
		bone.localPosition = new Vector3(0f, y, 0f);
		return bone;
	}

	[Fact]
	public void RemoveBonesFoldsABoneIntoItsTargetBakesTheSkinAndDeletesUnusedBones()
	{
		CRemoveBones tool = new GameObject("Tool").AddComponent<CRemoveBones>();
		Transform root = Bone("Root", null, 0f), arm = Bone("Arm", root, 1f), hand = Bone("Hand", arm, 1f);
		SkinnedMeshRenderer skin = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
		skin.transform.position = new Vector3(5f, 0f, 0f);
		// The arm is listed twice, so the remapped mesh is baked from the current pose.
		skin.bones = new[] { root, arm, hand, arm };
		skin.sharedMesh = new Mesh
		{
			name = "Body",
			vertices = new[] { new Vector3(0f, 1.5f, 0f) },
			boneWeights = new[] { new BoneWeight { boneIndex0 = 2, weight0 = 0.5f, boneIndex1 = 1, weight1 = 0.5f } },
			bindposes = System.Array.ConvertAll(skin.bones, bone => bone.worldToLocalMatrix * skin.transform.localToWorldMatrix),
		};
		tool.m_RootBone = root;
		tool.m_Remap = new CRemoveBones.CRemapBone[0];
		tool.m_Renderer = new[] { new CRemoveBones.CSkinMesh { m_Skin = skin } };
		EngineHost.InvokeContextMenu(tool, "Auto-Populate Bones");
		// The arm listed twice in the skin gives only one remap entry.
		Assert.Equal(new[] { "Root", "Arm", "Hand" }, System.Array.ConvertAll(tool.m_Remap, bone => bone.ToString()));
		tool.m_Remap[2].m_To = arm;
		EngineHost.InvokeContextMenu(tool, "Remap Bones");
		Assert.Equal(new[] { root, arm }, skin.bones);
		BoneWeight weight = skin.sharedMesh.boneWeights[0];
		// Folding the hand into the arm merges the two 0.5 weights into a single weight of 1 on
		// the arm, at its new index 1.
		Assert.Equal((1, 1f, 0f), (weight.boneIndex0, weight.weight0, weight.weight1));
		Assert.Equal(arm.worldToLocalMatrix * skin.transform.localToWorldMatrix, skin.sharedMesh.bindposes[1]);
		Assert.Contains("Removed 1 bones in Remap : from 3 to 2", CaptureLog(() => EngineHost.InvokeContextMenu(tool, "Delete Unused Bones")));
		// Populating again after the hierarchy changed keeps each entry's settings with its own bone.
		tool.m_Remap[1].m_PropagateToChildren = false;
		arm.SetParent(Bone("Spine", root, 0.5f), true);
		EngineHost.InvokeContextMenu(tool, "Auto-Populate Bones");
		// The entry is found by its bone rather than by index, because inserting the spine shifts
		// the order of the list.
		Assert.False(System.Array.Find(tool.m_Remap, bone => bone.m_From == arm).m_PropagateToChildren);

		// Setting a weight with the others normalised keeps each slot's own bone.
		BoneWeight spread = new BoneWeight { boneIndex0 = 4, weight0 = 0.5f, boneIndex1 = 5, weight1 = 0.3f, boneIndex2 = 6, weight2 = 0.2f };
		object[] args = { spread, 7, 3, 0.5f, true };
		// Reflection is used because the method is private. Its first parameter is passed by
		// reference, so the result is read back from args[0].
		typeof(CRemoveBones).GetMethod("_SetWeight", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(tool, args);
		spread = (BoneWeight)args[0];
		Assert.Equal(new[] { 4, 5, 6, 7 }, new[] { spread.boneIndex0, spread.boneIndex1, spread.boneIndex2, spread.boneIndex3 });
		// Bone 7 goes into the fourth slot with weight 0.5. The other three weights, 0.5, 0.3 and
		// 0.2, are scaled to share the remaining 0.5, so weight0 becomes 0.25.
		Assert.Equal(0.25f, spread.weight0, 5);
	}

	static SkinnedMeshRenderer Skin(string name, params Transform[] bones)
	{
		SkinnedMeshRenderer skin = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
		skin.bones = bones;
		skin.sharedMesh = new Mesh
		{
			name = name,
			vertices = new[] { Vector3.zero },
			boneWeights = new[] { new BoneWeight { boneIndex0 = 0, weight0 = 1f } },
			bindposes = System.Array.ConvertAll(bones, bone => bone.worldToLocalMatrix),
		};
		return skin;
	}

	[Fact]
	public void RemoveBonesFollowsAFoldedTargetAndKeepsABoneWhoseTargetIsNotInTheSkin()
	{
		CRemoveBones tool = new GameObject("Tool").AddComponent<CRemoveBones>();
		Transform root = Bone("Root", null, 0f), arm = Bone("Arm", root, 1f), hand = Bone("Hand", arm, 1f), leg = Bone("Leg", root, -1f);
		SkinnedMeshRenderer body = Skin("Body", arm, hand, leg, root), glove = Skin("Glove", hand, leg);
		tool.m_RootBone = root;
		tool.m_Remap = new CRemoveBones.CRemapBone[0];
		tool.m_Renderer = new[] { new CRemoveBones.CSkinMesh { m_Skin = body }, new CRemoveBones.CSkinMesh { m_Skin = glove } };
		EngineHost.InvokeContextMenu(tool, "Auto-Populate Bones");
		// The arm folds into the hand, listed after it, which folds into the root; the glove has no root.
		tool.m_Remap[1].m_To = hand;
		tool.m_Remap[2].m_To = root;
		EngineHost.InvokeContextMenu(tool, "Remap Bones");
		// The arm and the hand both fold into the root, so the vertex, weighted to the arm, ends
		// on the root at index 1.
		Assert.Equal(new[] { leg, root }, body.bones);
		Assert.Equal(1, body.sharedMesh.boneWeights[0].boneIndex0);
		Assert.Equal(new[] { hand, leg }, glove.bones);
		// The glove has no root bone, so its hand is kept and stays at index 0.
		Assert.Equal(0, glove.sharedMesh.boneWeights[0].boneIndex0);
	}

	[Fact]
	public void TouchButtonIsPressedWhileAPointerIsDownAndIgnoresTheMouseOnHandhelds()
	{
		Rewired.Demos.TouchButtonExample button = new GameObject("Fire").AddComponent<Rewired.Demos.TouchButtonExample>();
		EngineHost.Pointer(button.gameObject, UnityEngine.EventSystems.PointerInputModule.kMouseLeftId, true);
		Assert.True(button.isPressed);
		EngineHost.Pointer(button.gameObject, UnityEngine.EventSystems.PointerInputModule.kMouseLeftId, false);
		Assert.False(button.isPressed);
		EngineHost.DeviceType = DeviceType.Handheld;
		Rewired.Demos.TouchButtonExample touch = new GameObject("Jump").AddComponent<Rewired.Demos.TouchButtonExample>();
		// On a handheld device, mouse pointer ids are ignored.
		EngineHost.Pointer(touch.gameObject, UnityEngine.EventSystems.PointerInputModule.kMouseRightId, true);
		Assert.False(touch.isPressed);
		// Id 3 is not one of PointerInputModule's negative mouse ids, so it is handled as a touch.
		EngineHost.Pointer(touch.gameObject, 3, true);
		Assert.True(touch.isPressed);
	}
}
