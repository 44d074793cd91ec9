using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Parameters to optimize rendering of a group of object. Using this trick, you will be able to draw more triangle faster at the same time
/// 
/// The trick is to combine the mesh at game start to reduce 
/// rendering overhead and thus drawing faster.
/// 
/// This rendering optimization only works if the Renderer is using the same Material!
/// 
/// You need to attach this script to a parent Game Object and order all the child GameObject to combine under it.
/// The script should be attached to empty parent game object
/// 
/// 
/// Note :
/// * The Child GameObject may not have additional mesh renderers attached.
/// * Static Batching doesn't work with dynamically instantiated geometry :
///     http://unity3d.com/support/documentation/Manual/Draw%20Call%20Batching.html
/// * Only mesh with 65536 vertices and less can be combined.
///     http://forum.unity3d.com/threads/16042-Combine-children
/// </summary>
[AddComponentMenu("Mesh/Combine Children")]
public class CCombineChildren : MonoBehaviour {

	// ========================================================================== //
	// METHODS

	/// <summary>
	/// Combine the mesh at game start
	/// </summary>
	void Start() {
		// Combining is skipped entirely when combineOnStart is off, and the component disables
		// itself so Update-style callbacks never run.
		if(combineOnStart) {
			// A frameToWait of zero combines in this same Start call; any positive count defers
			// through the coroutine.
			if(frameToWait == 0) {
                CombineNow();
            }else{
                StartCoroutine(CombineWithDelay());
            }
        } else {
			this.enabled = false;
		}
	}
	/// <summary>
	/// Waits frameToWait frames before combining, e.g. 3 yields means the merge happens on the
	/// fourth frame after Start.
	/// </summary>
	System.Collections.IEnumerator CombineWithDelay() {
		for(int i = 0; i < frameToWait; i++) {
			yield return 0;
		}
		CombineNow();
	}

	GameObject[] GetChildList(bool addThisToo = false) {
		// Adds one extra slot at the end when addThisToo is set, so the array length is childCount
		// plus one.
		GameObject[] childList = new GameObject[transform.childCount + (addThisToo ? 1 : 0)];
		for(int i = 0; i < transform.childCount; i++) {
			childList[i] = transform.GetChild(i).gameObject;
		}

		if(addThisToo) {
			childList[transform.childCount] = gameObject;
		}
		return childList;
	}

	/// <summary>
	/// For each children game object, this will
	///		- Combine the children mesh
	///		- delete object once they are combined
	///		- activate the combined object with one resulting mesh per material
	/// </summary>
	[ContextMenu("Combine Now on Children")]
	[Button]
	public void CombineNowOnChildren() {

		GameObject[] childList = GetChildList(false);

		int count = childList.Length;
		for(int i = 0; i < count; i++) {
			GameObject childGO = childList[i];
			// don't include this gameobject!
			if(childGO != gameObject) {
				// A child with a combiner of its own is combined with its settings.
				var cc=childGO.GetComponent<CCombineChildren>();
				if(cc!=null && cc.enabled) {
					// Passing true marks each child as combined under its own root, so each direct
					// child gets its own merged mesh.
					cc.CombineMesh(childGO, true);
				} else {
					CombineMesh(childGO, true);
				}
			}
		}

		// deactivate this script as we don't need it anymore
		combineOnStart = this.enabled = false;
	}

	/// <summary>
	/// For each MeshRender that is a child of gameObject it will
	///		- Combine the mesh
	///		- create and activate a new GameObject per material found
	///		- delete the source objects if destroyAfterOptimized is true
	/// </summary>
	[ContextMenu("Combine Now")]
	[Button]
	public void CombineNow() {
		CombineMesh(gameObject, false);
	}

	/// <summary>
	/// Combine child mesh into one new mesh. 
	///		- Create one mesh per source material
    ///     - Delete source renderer if #DestroyAfterOptimized# is true
	///		- Otherwise, activate new mesh
    ///     
    ///Note :
    /// * The Child GameObject may not have additional mesh renderers attached.
	/// </summary>
	/// <param name="gameObject">gameObject that could contains some Mesh Filter/renderer</param>
    void CombineMesh(GameObject gameObject, bool markCombinedGameObjectAsActive) {

		// get all the mesh filter
		var meshChildes = gameObject.GetComponentsInChildren<MeshFilter>(m_AddInactiveChildren);
		// Renderers are cached in the same order as the filters so the second pass can index both
		// arrays with i.
		Renderer[] rendChildes = new Renderer[meshChildes.Length];
		int enabledCount = 0;
		for(int i = 0; i < meshChildes.Length; i++) {
			// The root's own filter gets a null renderer here so it never counts as a source.
			Renderer ren = meshChildes[i].gameObject != gameObject ? meshChildes[i].GetComponent<Renderer>() : null;
			rendChildes[i] = ren;
			if ( ren == null || ! ren.enabled)
				continue;	//only enabled ones
			enabledCount++;
		}
		// With no enabled source renderer the root keeps no stale mesh or renderer, so both are
		// removed and nothing is built.
		if ( enabledCount == 0) {
			// nothing to combine: remove mesh and renderer
			Renderer renderer = gameObject.GetComponent<Renderer>();
			if(renderer != null) {
				Destroy(renderer);
			}
			MeshFilter meshFilter = gameObject.GetComponent<MeshFilter>();
			if(meshFilter != null) {
				Destroy(meshFilter);
			}
			return;
		}
		// convert from local matrix to world matrix for the combiner
		Matrix4x4 myTransform = gameObject.transform.worldToLocalMatrix;

		// combine by material index into per-material lists
		Dictionary<Material, NodeList> matToBaseList = new Dictionary<Material, NodeList>();
		// This running total decides between one multi-material mesh and one mesh per material
		// further down.
		int totalVertexCountAfterCombine = 0;
		List<GameObject> toDestroy = new List<GameObject>();
		for(int i = 0; i < meshChildes.Length; i++) {
			MeshFilter meshFilter = meshChildes[i];
			MeshCombiner.MeshSource ci = new MeshCombiner.MeshSource();
			
			// Exclude self
			if(meshFilter.gameObject == gameObject) {
				continue;
			}

			var ren = rendChildes[i];
			// Disabled renderers are left out of the merge and their objects are switched off as
			// well.
			if ( ren != null && ! ren.enabled) {
				meshFilter.gameObject.SetActive(false);
				continue;
			}

			ci.Mesh = meshFilter.sharedMesh;

			// Sources lacking either a renderer or a mesh are skipped without being destroyed or
			// deactivated.
			if(ren != null && ci.Mesh != null) {
				totalVertexCountAfterCombine += ci.Mesh.vertexCount;
				// Brings each source from its own space into the root's local space, so the merged
				// mesh lines up under the root.
				ci.LocalMatrix = myTransform * meshFilter.transform.localToWorldMatrix;
				Vector3 scale = meshFilter.transform.localScale;
				// A negative product of scale components mirrors the mesh, which needs the
				// triangle winding flipped to keep faces pointing out; e.g. scale (-1,1,1) gives
				// -1.
				ci.FlipWinding = ((scale.x * scale.y * scale.z) < 0f);

				Material[] materialList = ci.Materials = ren.sharedMaterials;
				for(int m = 0; m < materialList.Length; m++) {
					if(m > 0) {
						// Every material after the first gets a copy of the source, so each
						// material group holds its own submesh index.
						ci = new MeshCombiner.MeshSource(ci);
					}
					// Clamps to the last submesh when a renderer lists more materials than the
					// mesh has submeshes, e.g. 3 materials on 2 submeshes maps m=2 to submesh 1.
					ci.SubMeshIndex = Mathf.Min(m, ci.Mesh.subMeshCount - 1);

					NodeList matGroup;
					Material ma = materialList[m];
					// Sources are grouped by material reference, so two different Material
					// instances with the same look still form two groups.
					if(!matToBaseList.TryGetValue(ma, out matGroup)) {
						matGroup = new NodeList();
						matToBaseList.Add(ma, matGroup);
					}
					matGroup.Add(ci);
				}

				// destroy original combined mesh
				// help next rendering frame; but instantitation may be a problem
				if(destroyAfterOptimized) {
					// Deferred Destroy is only used at play time during an automatic combine;
					// editor and manual runs destroy at once once the loop is done, as a source
					// may hold others still to be read.
					if(Application.isPlaying && combineOnStart) {
						Destroy(ren.gameObject);
					}else{
						toDestroy.Add(ren.gameObject);
					}
				}else if(m_DesactivateCombinedGameObject) {
					ren.gameObject.SetActive(false);
				}
			}
		}

		foreach(GameObject go in toDestroy) {
			if(go != null) {
				DestroyImmediate(go);
			}
		}

		// for each material in use, iterate over the list of combine sources
		// This list is then used to create a mesh to attach either to this game object or
		// to a new child game object

		// WorkAround for the 16 Bit index limit

		if ( matToBaseList.Count > 1 && totalVertexCountAfterCombine < 65536) {	//only one mesh per master at best

			MeshFilter debugGo = gameObject.GetComponent<MeshFilter>();
			if (debugGo == null) {
				debugGo = gameObject.AddComponent<MeshFilter>();
			}
			// Ensure mesh renderer is added once
			if(gameObject.GetComponent<MeshRenderer>() == null) {
				gameObject.AddComponent<MeshRenderer>();
			}
			Material[] materialList = new Material[matToBaseList.Count];
			// The material order here must match the order of the groups added below, since both
			// come from enumerating the same dictionary.
			matToBaseList.Keys.CopyTo(materialList, 0);
			NodeList combine = new NodeList();
			foreach(var kvp in matToBaseList) {
				NodeList c = kvp.Value;
				combine.Add(c);
			}

			// Create Mesh from combined points
			if(Application.isPlaying) {
				debugGo.mesh = MeshCombiner.CombineToMesh(combine, gameObject.name, materialList);
			}else{
				debugGo.sharedMesh = MeshCombiner.CombineToMesh(combine, gameObject.name, materialList);
			}

			Renderer renderer = gameObject.GetComponent<Renderer>();
			renderer.materials = materialList;
			renderer.enabled = true;

			// Another MeshCollider is added every time this runs, so repeated combines stack
			// colliders.
			if(addMeshCollider) {
				gameObject.AddComponent<MeshCollider>();
			}

			// update shadow/light info
			UpdateRendererInfo(renderer);
			// auto save mesh
			SaveMeshToAssets(gameObject);
		} else {

			// need to add original mesh and renderer on the original game object, or else the mesh
			// is slightly off (probably due to origin offset)
			MeshFilter myMeshFilter = gameObject.GetComponent<MeshFilter>();

			foreach( var kvp in matToBaseList) {
				NodeList combine = kvp.Value;
				// A single material keeps the result on the root itself instead of creating a
				// child.
				if(matToBaseList.Count == 1) {
					if(myMeshFilter == null) {
						myMeshFilter = gameObject.AddComponent<MeshFilter>();
					}
					// Ensure mesh renderer is added once
					if(gameObject.GetComponent<MeshRenderer>() == null) {
						gameObject.AddComponent<MeshRenderer>();
					}

					// Create Mesh from combined points
					if(Application.isPlaying) {
						myMeshFilter.mesh = MeshCombiner.CombineToMesh(combine, "Mesh", null);
					}else{
						myMeshFilter.sharedMesh = MeshCombiner.CombineToMesh(combine, "Mesh", null);
					}

					Renderer renderer = gameObject.GetComponent<Renderer>();
					renderer.material = kvp.Key;
					renderer.enabled = true;

					if(addMeshCollider) {
						gameObject.AddComponent<MeshCollider>();
					}

					// update shadow/light info
					UpdateRendererInfo(renderer);
					// auto save mesh
					SaveMeshToAssets(gameObject);
				} else {
					// create a new gameobject with a renderer and filter since we need
					// one per material
					Material material = kvp.Key;
					// Each extra material gets a child named after the root and the material,
					// placed at the root's local origin because worldPositionStays is false.
					GameObject child = new GameObject(gameObject.name + "." + material.name);
					if(keepLayer) {
						child.layer = gameObject.layer;
					}
					child.transform.SetParent( gameObject.transform, false);

					child.AddComponent<MeshRenderer>();
					child.GetComponent<Renderer>().material = material;
					MeshFilter meshFilter = child.AddComponent<MeshFilter>();

					if(Application.isPlaying) {
						meshFilter.mesh = MeshCombiner.CombineToMesh(combine, material.name, null);
					}else{
						meshFilter.sharedMesh = MeshCombiner.CombineToMesh(combine, material.name, null);
					}

					// update shadow/light info
					UpdateRendererInfo(child.GetComponent<Renderer>());

					if(addMeshCollider) {
						child.AddComponent<MeshCollider>();
					}

					// auto save mesh
					SaveMeshToAssets(child);
				}
			}
		}

	}

	/// <summary>
	/// Update the shadow and light info in renderer
	/// </summary>
	/// <param name="toChange">
	/// A <see cref="Renderer"/>
	/// </param>
	void UpdateRendererInfo(Renderer toChange) {
		// These three settings come from the inspector fields and overwrite whatever the new
		// renderer had.
		toChange.shadowCastingMode = m_CastShadow;
		toChange.lightProbeUsage = m_LightProbeUsage;
		toChange.receiveShadows = m_ReceiveShadow;
	}

	/// <summary>
	/// Blit a texture to another texture
	/// </summary>
	/// <param name="src"></param>
	/// <param name="dest"></param>
	/// <param name="destX"></param>
	/// <param name="destY"></param>
	private static void BlitTexture(Texture2D src, Texture2D dest,
		int destX, int destY) {

		// The temporary target has no depth buffer and matches the source size, so ReadPixels
		// copies the full source rectangle.
		var rtBlit = RenderTexture.GetTemporary(
			src.width,
			src.height,
			0,
			RenderTextureFormat.Default,
			RenderTextureReadWrite.Linear
		);

		Graphics.Blit(src, rtBlit);
		var previous = RenderTexture.active;
		RenderTexture.active = rtBlit;

		dest.ReadPixels(new Rect(0.0f, 0.0f, rtBlit.width, rtBlit.height), destX, destY);
		// The previous active render texture is restored before release so later reads are
		// unaffected.
		RenderTexture.active = previous;
		RenderTexture.ReleaseTemporary(rtBlit);
	}

	/// <summary>
	/// Write combined mesh to path
	/// </summary>
	/// <param name="gameObject"></param>
	void SaveMeshToAssets(GameObject gameObject) {
		// An empty or null save path turns off automatic saving.
		if (string.IsNullOrEmpty(m_SaveMeshPath)) {
			return;
		}
		// The asset name is the object's name appended to the folder path.
		SaveMesh(gameObject, ModFile.EnsureTrailingSlash(m_SaveMeshPath) + gameObject.name);
	}

	// ========================================================================== //
	// SAVE MESH

	/// <summary>
	/// Save mesh to path
	/// </summary>
	[ContextMenu("Save mesh as asset")]
	void SaveMeshToAssets() {
		SaveMesh(this.gameObject, null);
	}



	/// <summary>
	/// Save gameObject mesh under name
	/// </summary>
	/// <param name="gameObject"></param>
	/// <param name="newMeshName"></param>
	public static void SaveMesh(GameObject gameObject, string newMeshName = null) {
		// Throws when the object has no MeshFilter.
		Mesh m = gameObject.GetComponent<MeshFilter>().sharedMesh;
		SaveAsset(m, newMeshName);
	}

	/// <summary>
	/// Save an asset; not implemented, does nothing
	/// </summary>
	/// <param name="o"></param>
	/// <param name="newPath"></param>
	/// <param name="fileExt"></param>
	public static void SaveAsset(Object o, string newPath = null, string fileExt = "asset") {
	}

	// ========================================================================== //
	// VARIABLES

	#region GENERAL ATTRIBUTS

	/// <summary>
	/// The number of frame to wait before combining
	/// </summary>
	public int frameToWait = 0;

	/// <summary>
	/// Automatically combine the geometry at game start (or when separate children are activated)?
	/// </summary>
	public bool combineOnStart = false;

	/// <summary>
	/// Destroy the Combined Game Objects after they have been combined together.
	/// </summary>
	public bool destroyAfterOptimized = false;

	/// <summary>
	/// Should the combined object have a mesh collider
	/// </summary>
	public bool addMeshCollider = false;

	#endregion // GENERAL ATTRIBUTS

	#region OPTIONS
	

	/// <summary>
	/// Should the object receive shadow
	/// </summary>
	public bool m_ReceiveShadow = true;

	/// <summary>
	/// Should the generated children keep the layer of the combined object
	/// </summary>
	public bool keepLayer = true;

	/// <summary>
	/// The type of shadow to cast
	/// </summary>
	public UnityEngine.Rendering.ShadowCastingMode m_CastShadow = UnityEngine.Rendering.ShadowCastingMode.On;

	/// <summary>
	/// The type of light probe to use
	/// </summary>
	public UnityEngine.Rendering.LightProbeUsage m_LightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;

	/// <summary>
	/// Should inactive child elements be combined too
	/// </summary>
	public bool m_AddInactiveChildren = true;

	/// <summary>
	/// Should we generate lightmaps
	/// </summary>
	public bool m_GenerateLightmappingUVs;

	/// <summary>
	/// Should we save the generated mesh
	/// </summary>
	public string m_SaveMeshPath;

	/// <summary>
	/// Should we save the generated material
	/// </summary>
	public string m_SaveMaterialPath;

	/// <summary>
	/// Should we save the generated texture
	/// </summary>
	public string m_SaveTexturePath;

	/// <summary>
	/// Should we disable the combined child objects
	/// </summary>
	public bool m_DesactivateCombinedGameObject = true;

    #endregion
}
