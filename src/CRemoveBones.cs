/*
 * Editor tool that folds bones of skinned meshes into other bones and rebuilds each mesh with a
 * smaller bone list. AutoPopulateBones fills m_Remap from m_RootBone's hierarchy in depth-first
 * order. DeleteUnusedBones drops entries that no vertex weight uses. RemapBones resolves each
 * entry's target, rewrites skin.bones, the vertex bone weights and the bind poses, and saves the
 * new mesh under m_SavePath. The steps share m_Remap and m_BoneLookup, which maps a source
 * Transform to its entry, and the internal per-entry fields carry results between passes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CRemoveBones : MonoBehaviour
{
	[Serializable]
	public class CRemapBone
	{
		/// <summary>
		/// Returns the source bone's name, or "&lt;empty&gt;" when none is set.
		/// </summary>
		public override string ToString()
		{
			return (m_From != null) ? m_From.name : "<empty>";
		}

		public Transform	m_From;
		public Transform	m_To;
		/// <summary>
		/// When true, children without their own m_To inherit this entry's target in RemapBones,
		/// and DeleteUnusedBones keeps this entry while any descendant is used; when false, the
		/// upward target search stops here.
		/// </summary>
		public bool			m_PropagateToChildren	= true;

		/// <summary>
		/// Set by DeleteUnusedBones when any vertex of any listed skin weights this bone above
		/// zero.
		/// </summary>
		internal bool		m_Used;
		/// <summary>
		/// Per-skin flag marking an entry already matched in skin.bones, so a second match counts
		/// as a duplicate.
		/// </summary>
		internal bool		m_BoneToMapped;
		/// <summary>
		/// Resolved target: m_To if set, otherwise inherited from the nearest propagating ancestor
		/// entry.
		/// </summary>
		internal Transform	m_ToAuto;
		/// <summary>
		/// Per-skin indices of this bone in the old and new bones arrays, -1 until assigned.
		/// </summary>
		internal int		m_IndexFrom;
		internal int		m_IndexTo;
		/// <summary>
		/// Set on the first occurrence of this bone within one counting pass, so later occurrences
		/// in skin.bones reuse its slot.
		/// </summary>
		internal bool		m_Found;
	}

	[Serializable]
	public class CSkinMesh
	{
		public SkinnedMeshRenderer	m_Skin;
		public Transform[]			m_OriginalBones;
		public Transform[]			m_CurrentBones;
		public Mesh					m_OriginalMesh;
	}


	public Transform	m_RootBone;
	public CRemapBone[]	m_Remap;
	public CSkinMesh[]	m_Renderer;
	public string		m_SavePath;

	/// <summary>
	/// Rebuilt from m_Remap by each step before it is read, so edits to entries in between are
	/// picked up.
	/// </summary>
	Dictionary<Transform, CRemapBone>	m_BoneLookup;


	void BuildBoneLookup()
	{
		// Build bone lookup
		m_BoneLookup = new Dictionary<Transform, CRemapBone>();

		for (int i = 0; i < m_Remap.Length; i++)
		{
			CRemapBone bone = m_Remap[i];
			// Entries without a source are skipped; two entries with the same m_From make
			// Dictionary.Add throw.
			if (bone.m_From != null)
				m_BoneLookup.Add(bone.m_From, bone);
		}
	}

	[ContextMenu("Auto-Populate Bones")]
	[Button]
	void AutoPopulateBones()
	{
		if (m_RootBone == null)
		{
			Debug.LogWarning("Warning: assign Root Bone 1st !\n");
			return;
		}

		// Keeps existing entries (and their m_To settings) for the bones they name: PopulateBones
		// takes them back from the lookup; entries of bones no longer under the root are dropped.
		BuildBoneLookup();
		// One slot per Transform: the root plus all its descendants.
		CRemapBone[] remap = ObjectPool.CreateArray<CRemapBone>(CountBones(m_RootBone), true);
		m_Remap = remap;

		// Fills slots in depth-first pre-order, so a parent always precedes its children, which
		// RemapBones' inherited targets rely on.
		PopulateBones(m_RootBone);

		Debug.LogFormat("Got {0} bones to Remap\n", m_Remap.Length);
	}


	/// <summary>
	/// Counts trans and every descendant recursively; a leaf gives 1.
	/// </summary>
	static int CountBones(Transform trans)
	{
		int count = 1;
		for (int i = 0; i < trans.childCount; i++)
			count += CountBones(trans.GetChild(i));

		return count;
	}


	/// <summary>
	/// Writes trans at slot i, then its subtree after it, and returns the next free slot. E.g. a
	/// root with children A (with child A1) and B gives root 0, A 1, A1 2, B 3, and returns 4.
	/// </summary>
	int PopulateBones(Transform trans, int i = 0)
	{
		CRemapBone kept;
		if (m_BoneLookup.TryGetValue(trans, out kept))
			m_Remap[i] = kept;
		// The post-increment moves i past this slot before the children are visited.
		m_Remap[i++].m_From = trans;
		for (int j = 0; j < trans.childCount; j++)
			i = PopulateBones(trans.GetChild(j), i);

		return i;
	}


	/// <summary>
	/// Only the first renderer's skin is checked; later null skins are skipped by the callers.
	/// </summary>
	bool HasSkinMeshes()
	{
		if (m_Renderer == null || m_Renderer.Length == 0 || m_Renderer[0].m_Skin == null)
		{
			Debug.LogWarning("Warning: should assign Skin Meshes 1st !\n");
			return false;
		}
		return true;
	}


	[ContextMenu("Delete Unused Bones")]
	[Button]
	void DeleteUnusedBones()
	{
		if (!HasSkinMeshes())
			return;

		// Usage is recomputed from scratch across all renderers.
		for (int i = 0; i < m_Remap.Length; i++)
			m_Remap[i].m_Used = false;

		for (int idxRenderer = 0; idxRenderer < m_Renderer.Length; idxRenderer++)
		{
			SkinnedMeshRenderer skin = m_Renderer[idxRenderer].m_Skin;
			if (skin == null)
				continue;

			Transform[] bones = skin.bones;
			// boneMap[i] holds the m_Remap index of skin.bones[i], or -1 when no entry has that
			// Transform.
			int[] boneMap = new int[bones.Length];

			int nDuplicated = 0;

			// check for duplicated bones in Skin.bones
			for (int i = 0; i < m_Remap.Length; i++)
			{
				m_Remap[i].m_BoneToMapped = false;
			}
			for (int i = 0; i < boneMap.Length; i++)
			{
				Transform bone = bones[i];
				boneMap[i] = -1;
				for (int j = 0; j < m_Remap.Length; j++)
				{
					// First matching entry wins; a Transform listed twice in skin.bones maps to
					// the same entry and is counted in nDuplicated.
					if (m_Remap[j].m_From == bone)
					{
						boneMap[i] = j;
						if (!m_Remap[j].m_BoneToMapped)
							m_Remap[j].m_BoneToMapped = true;
						else
							nDuplicated++;
						break;
					}
				}
				if (boneMap[i] < 0)
					Debug.LogWarningFormat("Warning: can't find bone {0} in Remap\n", bone.name);
			}

			if (nDuplicated > 0)
				Debug.LogFormat("Info: Skin.bones has {0} bones and {1} duplicates !\n", bones.Length, nDuplicated);

			// get bones used by the mesh
			Mesh mesh = skin.sharedMesh;
			BoneWeight[] weights = mesh.boneWeights;
			for (int i = 0; i < weights.Length; i++)
			{
				for (int j = 0; j < 4; j++)
				{
					// Stops at the first empty influence, so influences after a zero weight are
					// not marked.
					if (_GetWeight(ref weights[i], j) <= 0f)
						break;
					int iBone = _GetBone(ref weights[i], j);
					// Bone indices in the weights index skin.bones, so boneMap turns them into
					// entries.
					int iRemapBone = boneMap[iBone];
					if (iRemapBone >= 0)
						m_Remap[iRemapBone].m_Used = true;
				}
			}
		}


		// build lookup after .m_Used assigned
		BuildBoneLookup();


		// holes inside the hierarchy should be moved to their parent
		for (int i = 0; i < m_Remap.Length; i++)
		{
			CRemapBone remap = m_Remap[i];
			// Entries already emptied or in use stay as they are.
			if (remap.m_From == null || remap.m_Used)
				continue;

			// hole inside the hierarchy

			if (_AnyChildBoneUsed(remap.m_From))
			{
				// An unused bone that passes its target to children is kept so they can still
				// inherit through it.
				if (remap.m_PropagateToChildren)
				{
					// can't remove since one child is used
					continue;
				}

				// move all children to parent
				for (int j = remap.m_From.childCount - 1; j >= 0; j--)
				{
					Transform child = remap.m_From.GetChild(j);
					child.SetParent(remap.m_From.parent, true);
				}
			}

			// Clearing m_From marks the entry for removal below; the Transform itself is not
			// destroyed.
			remap.m_From = null;
		}


		// out with old, in with new
		int nBones = 0;
		// Two passes: count the survivors, then copy them in their original order into an
		// exact-size array.
		for (int i = 0; i < m_Remap.Length; i++)
		{
			CRemapBone remap = m_Remap[i];
			if (remap.m_From != null)
				nBones++;
		}

		CRemapBone[] newRemap = ObjectPool.CreateArray<CRemapBone>(nBones, true);
		nBones = 0;
		for (int i = 0; i < m_Remap.Length; i++)
		{
			CRemapBone remap = m_Remap[i];
			if (remap.m_From != null)
				newRemap[nBones++] = m_Remap[i];
		}

		// E.g. 40 entries with 12 cleared logs 12 removed, from 40 to 28.
		Debug.LogFormat("Removed {0} bones in Remap : from {1} to {2}\n", m_Remap.Length - newRemap.Length, m_Remap.Length, newRemap.Length);
		m_Remap = newRemap;
	}


	/// <summary>
	/// The entry a bone finally folds into: its target, followed on while that one is folded too.
	/// Null when the chain leaves the remap list or this skin's bones, or loops.
	/// </summary>
	CRemapBone _FinalTarget(CRemapBone bone, Transform[] skinBones)
	{
		// Follows m_ToAuto through the lookup, at most m_Remap.Length + 1 hops; TryGetValue sets
		// bone to null when the target has no entry, which ends the loop. E.g. A to B, B to C, and
		// C with no target gives C; A to B and B to A still has a target when the hops run out,
		// giving null.
		for (int hop = 0; hop <= m_Remap.Length && bone != null && bone.m_ToAuto != null; hop++)
			m_BoneLookup.TryGetValue(bone.m_ToAuto, out bone);

		// The chain must end on an entry with no target of its own whose bone is in this skin,
		// since only such a bone gets a slot in the new bones array.
		return (bone != null && bone.m_ToAuto == null && Array.IndexOf(skinBones, bone.m_From) >= 0) ? bone : null;
	}


	/// <summary>
	/// Depth-first search of all descendants, not just direct children; Transforms without an entry
	/// are passed through to their own children.
	/// </summary>
	bool _AnyChildBoneUsed(Transform root)
	{
		for (int i = 0; i < root.childCount; i++)
		{
			Transform child = root.GetChild(i);

			CRemapBone savedBone;
			if (m_BoneLookup.TryGetValue(child, out savedBone))
			{
				if (savedBone.m_Used)
					return true;
			}

			if (_AnyChildBoneUsed(child))
				return true;
		}

		return false;
	}


	/// <summary>
	/// Reads the bone index of one of the four influence slots; any other slot logs an error and
	/// returns -1.
	/// </summary>
	static int _GetBone(ref BoneWeight weights, int index)
	{
		switch (index)
		{
			case 0: return weights.boneIndex0;
			case 1: return weights.boneIndex1;
			case 2: return weights.boneIndex2;
			case 3: return weights.boneIndex3;
		}

		Debug.LogErrorFormat("Requested bone index {0} !\n", index);
		return -1;
	}


	/// <summary>
	/// Same for weights; an out-of-range slot gives 0.
	/// </summary>
	static float _GetWeight(ref BoneWeight weights, int index)
	{
		switch (index)
		{
			case 0: return weights.weight0;
			case 1: return weights.weight1;
			case 2: return weights.weight2;
			case 3: return weights.weight3;
		}

		Debug.LogErrorFormat("Requested bone weight {0} !\n", index);
		return 0f;
	}


	/// <summary>
	/// Writes bone and weight into one slot. With normalise, it first scales the other three so
	/// that all four sum to 1: weights 0.5, 0.3, 0.2, 0 with slot 0 set to 0.8 scale the rest by
	/// 0.2 / 0.5 to 0.12, 0.08, 0. This class only calls it with normalise false.
	/// </summary>
	void _SetWeight(ref BoneWeight weights, int bone, int index, float weight, bool normalise = true)
	{
		if (normalise)
		{
			// adjust other weights to while this one changes
			float weightOther = 0f;
			for (int i = 0; i < 4; i++)
				if (i != index)
					weightOther += _GetWeight(ref weights, i);

			for (int i = 0; i < 4; i++)
				if (i != index)
					_SetWeight(ref weights, _GetBone(ref weights, i), i, _GetWeight(ref weights, i) * (1f - weight) / weightOther, false);
		}

		switch (index)
		{
			case 0: weights.weight0 = weight; weights.boneIndex0 = bone; break;
			case 1: weights.weight1 = weight; weights.boneIndex1 = bone; break;
			case 2: weights.weight2 = weight; weights.boneIndex2 = bone; break;
			case 3: weights.weight3 = weight; weights.boneIndex3 = bone; break;
			default: Debug.LogErrorFormat("Requested to set bone weight {0} !\n", index); break;
		}
	}


	/// <summary>
	/// Changes only the bone index of a slot, leaving its weight.
	/// </summary>
	void _SetBone(ref BoneWeight weights, int bone, int index)
	{
		switch (index)
		{
			case 0: weights.boneIndex0 = bone; break;
			case 1: weights.boneIndex1 = bone; break;
			case 2: weights.boneIndex2 = bone; break;
			case 3: weights.boneIndex3 = bone; break;
			default: Debug.LogErrorFormat("Requested to set bone weight {0} !\n", index); break;
		}
	}


	[ContextMenu("Remap Bones")]
	[Button]
	void RemapBones()
	{
		if (!HasSkinMeshes())
			return;

		// build bone lookup
		BuildBoneLookup();


		// auto-assign "to" bones
		int nAutoAssigned = 0;
		// Entries are resolved in array order, so an ancestor entry earlier in m_Remap already has
		// m_ToAuto set when its descendants read it.
		for (int i = 0; i < m_Remap.Length; i++)
		{
			CRemapBone remap = m_Remap[i];
			
			// set auto first
			remap.m_ToAuto = remap.m_To;

			// if bone is null and a parent is set, search up
			if (remap.m_From != null && remap.m_To == null)
			{
				// Walks up until an ancestor with an entry gives a target or blocks propagation;
				// ancestors without an entry, or with neither target set, are passed over. E.g.
				// Hand under Arm with Arm.m_To = Shoulder gives Hand.m_ToAuto = Shoulder.
				for (Transform parent = remap.m_From.parent; parent != null; parent = parent.parent)
				{
					CRemapBone savedBone;
					if (m_BoneLookup.TryGetValue(parent, out savedBone))
					{
						if (!savedBone.m_PropagateToChildren)
							break;

						if (savedBone.m_ToAuto != null)
						{
							remap.m_ToAuto = savedBone.m_ToAuto;
							nAutoAssigned++;
							break;
						}

						if (savedBone.m_To != null)
						{
							remap.m_ToAuto = savedBone.m_To;
							nAutoAssigned++;
							break;
						}
					}
				}
			}
		}
		Debug.LogFormat("Remapping: {0} auto assigned TO bones\n", nAutoAssigned);


		// remap bone weights, etc

		for (int idxRenderer = 0; idxRenderer < m_Renderer.Length; idxRenderer++)
		{
			CSkinMesh saveRenderer = m_Renderer[idxRenderer];

			SkinnedMeshRenderer skin = m_Renderer[idxRenderer].m_Skin;
			if (skin == null)
				continue;

			// The original mesh and bones are captured on the first run only, so reruns keep the
			// unmapped originals.
			if (saveRenderer.m_OriginalMesh == null)
			{
				saveRenderer.m_OriginalMesh = skin.sharedMesh;
				saveRenderer.m_OriginalBones = skin.bones;
			}


			for (int i = 0; i < m_Remap.Length; i++)
			{
				CRemapBone remap = m_Remap[i];
				// Indices are per skin and must not carry over from the previous renderer.
				remap.m_IndexFrom = remap.m_IndexTo = -1;
			}


			// build Bone and BindPose data
			Transform[] srcBones = skin.bones;
			Transform[] newBones = null;
			int[] newBoneIndices = null;
			int[] newBonesOldIndices = null;
			bool bBakeMesh = false;

			// 3 passes: count maximum, allocate exact size, save
			for (int j = 0; j < 3; j++)
			{
				// curNewBone counts kept bones: pass 0 sizes the arrays, pass 1 fills them, and
				// pass 2 points folded bones at their target's new slot, which pass 1 has set by
				// then.
				int curNewBone = 0;

				for (int i = 0; i < m_Remap.Length; i++)
				{
					// m_Found resets each pass so that passes 0 and 1 assign the same slots.
					m_Remap[i].m_Found = false;
				}

				for (int iBone = 0; iBone < srcBones.Length; iBone++)
				{
					// A null source bone gets no slot and keeps -1 in newBoneIndices.
					if (srcBones[iBone] == null)
						continue;

					CRemapBone savedBone;
					m_BoneLookup.TryGetValue(srcBones[iBone], out savedBone);

					if (j == 2)
					{
						// assign the mapping index

						CRemapBone destBone;
						// E.g. bone 5 folding into C, which got new slot 2 in pass 1, gets
						// newBoneIndices[5] = 2.
						if (savedBone != null && savedBone.m_ToAuto != null && (destBone = _FinalTarget(savedBone, srcBones)) != null)
						{
							savedBone.m_IndexFrom = iBone;
							savedBone.m_IndexTo = destBone.m_IndexTo;

							newBoneIndices[iBone] = destBone.m_IndexTo;
						}

						continue;
					}


					// Bones with a target in this skin are left out of the new bone list; they are
					// resolved in pass 2.
					if (savedBone != null && savedBone.m_ToAuto != null && _FinalTarget(savedBone, srcBones) != null)
						continue;

					// A bone without an entry gets a slot each time it appears; a bone with an
					// entry gets one only on its first appearance.
					if (savedBone == null || !savedBone.m_Found)
					{
						// new bone
						if (j == 1)
						{
							newBones[curNewBone] = srcBones[iBone];
							newBoneIndices[iBone] = curNewBone;
							newBonesOldIndices[curNewBone] = iBone;

							if (savedBone != null)
							{
								savedBone.m_IndexFrom = iBone;
								savedBone.m_IndexTo = curNewBone;
							}
						}

						if (savedBone != null)
							savedBone.m_Found = true;

						curNewBone++;
					}
					else
					{
						// replacing a previous ones
						if (j == 1)
						{
							if (savedBone != null)
							{
								// A repeat of an already placed bone reuses that slot, and the
								// mesh is then baked.
								newBoneIndices[iBone] = savedBone.m_IndexTo;
								bBakeMesh = true;
							}
						}
					}
				}

				if (j == 0)
				{
					// Exact sizes from pass 0's count; newBoneIndices is indexed by old bone,
					// newBonesOldIndices by new bone.
					newBones = new Transform[curNewBone];
					newBoneIndices = new int[srcBones.Length];
					newBonesOldIndices = new int[curNewBone];

					// Later code treats negative entries as bones with no new slot.
					ObjectPool.Fill<int>(newBoneIndices, -1, -1);

					Debug.LogFormat("Remapping {0} : from {1} old bones to {2} new\n", skin.name, srcBones.Length, curNewBone);
				}
			}


			// change vertex bone data
			Mesh mesh = skin.sharedMesh;
			BoneWeight[] weights = mesh.boneWeights;

			for (int i = 0; i < weights.Length; i++)
			{
				bool bDupFound = false;
				for (int j = 0; j < 4; j++)
				{
					float fWeight = _GetWeight(ref weights[i], j);
					// Empty influences are skipped rather than ending the loop, so a gap between
					// filled slots is still processed.
					if (fWeight <= 0f)
						continue;

					int iBone = _GetBone(ref weights[i], j);

					int iNewBone = newBoneIndices[iBone];

					CRemapBone srcBone;
					bool bSaved = false;
					// Only influences on a folded bone look ahead for later influences that land
					// on the same new bone.
					if (m_BoneLookup.TryGetValue(srcBones[iBone], out srcBone) && srcBone.m_ToAuto != null)
					{
						for (int k = j + 1; k < 4; k++)
						{
							float fWeight2 = _GetWeight(ref weights[i], k);
							if (fWeight2 <= 0f)
								continue;

							int iBone2 = _GetBone(ref weights[i], k);

							int iNewBone2 = newBoneIndices[iBone2];
							// E.g. bone 5 with 0.6 and bone 7 with 0.4, both mapping to new slot
							// 3, become slot 3 with 1.0 plus an emptied slot.
							if (iNewBone2 == iNewBone)
							{
								// dup weight
								fWeight += fWeight2;

								_SetWeight(ref weights[i], iNewBone, j, fWeight, false);

								// clear dup weight
								_SetWeight(ref weights[i], 0, k, 0f, false);

								bDupFound = true;
								bSaved = true;
							}
						}
					}

					// Skipped after a merge, since _SetWeight above already wrote the new bone
					// index.
					if (iNewBone >= 0 && !bSaved)
						_SetBone(ref weights[i], iNewBone, j);
				}


				// Moves non-zero influences to the front in order and zeroes the rest: 0.5, 0,
				// 0.5, 0 becomes 0.5, 0.5, 0, 0.
				if (bDupFound)
				{
					// clear any bones in zero weights and slide down any filled ones
					int iFill = 0;
					for (int j = 0; j < 4; j++)
					{
						float fWeight = _GetWeight(ref weights[i], j);
						if (fWeight <= 0f)
							continue;

						if (j != iFill)
							_SetWeight(ref weights[i], _GetBone(ref weights[i], j), iFill, fWeight, false);

						iFill++;
					}
					for (int j = iFill; j < 4; j++)
						_SetWeight(ref weights[i], 0, j, 0f, false);
				}


				float fWeightTotal = 0f;
				for (int j = 0; j < 4; j++)
					fWeightTotal += _GetWeight(ref weights[i], j);

				// Merging moves weight between slots without changing the sum, so this also checks
				// the source mesh's totals.
				DebugAssert.Assert(Mathf.Approximately(fWeightTotal, 1f), "Weight total isn't 1.0f !");
			}


			// Edits go to a copy, so the shared source mesh is left unchanged.
			Mesh meshNew = UnityEngine.Object.Instantiate<Mesh>(mesh);

			meshNew.boneWeights = weights;

			// fix BindPoses

			Matrix4x4[] bindPoses = new Matrix4x4[newBones.Length];

			// Set when one Transform appeared more than once in skin.bones; those slots may carry
			// different bind poses, so the current pose is baked in instead.
			if (bBakeMesh)
			{
				Debug.LogWarningFormat("Warning: {0} has duplicated bone so the mesh was baked and the BindPoses reassigned from the current Pose\n", skin.name);

				Mesh bakedMesh = new Mesh();
				skin.BakeMesh(bakedMesh);

				// Only positions are replaced; normals and tangents are recomputed below from
				// them.
				meshNew.vertices = bakedMesh.vertices;

				for (int i = 0; i < newBones.Length; i++)
				{
					// Bind poses taken from the current pose, matching the baked vertices (in the skin's space).
					bindPoses[i] = newBones[i].worldToLocalMatrix * skin.transform.localToWorldMatrix;
				}

				// Smooths across faces within 60 degrees of each other at shared positions.
				meshNew.RecalculateSmoothNormals(60f);

				meshNew.RecalculateTangents();
			}
			else
			{
				Matrix4x4[] oldPose = mesh.bindposes;

				for (int i = 0; i < newBonesOldIndices.Length; i++)
				{
					// Each new slot takes the bind pose of the old bone it came from.
					bindPoses[i] = oldPose[newBonesOldIndices[i]];
				}
			}

			meshNew.bindposes = bindPoses;


			// assign to mesh

			skin.bones = newBones;
			// The renderer now uses the copy; the first-run mesh stays in m_OriginalMesh.
			skin.sharedMesh = meshNew;


			// save for reset

			saveRenderer.m_CurrentBones = newBones;


			// The saved name derives from the original mesh: "Body" gives "BoneRemapped_Body"
			// after the save path, and a name already carrying the prefix is not prefixed twice.
			string savePath = ModFile.EnsureTrailingSlash(m_SavePath);
			if (!saveRenderer.m_OriginalMesh.name.StartsWith("BoneRemapped_"))
				savePath += "BoneRemapped_";
			savePath += saveRenderer.m_OriginalMesh.name;
			Debug.LogFormat("Saving Bone Remapped Mesh '{0}' (from Original Mesh '{1}')\n", savePath, saveRenderer.m_OriginalMesh.name);

			CCombineChildren.SaveAsset(meshNew, savePath, "asset");
		}
	}
}
