using System.Collections.Generic;
using UnityEngine;

public static class MeshUtility
{
	/// <summary>
	/// gives every triangle corner its own vertex (per sub-mesh), then recalculates the tangents
	/// </summary>
	/// <param name="mesh">Mesh.</param>
	public static void UnweldSubMeshes(Mesh mesh)
	{
		// Get information from the mesh
		var vertices = mesh.vertices;
		var uv = mesh.uv;
		var verticesList = new List<Vector3>();
		int[][] trianglesArrays = new int[mesh.subMeshCount][];
		var uvList = new List<Vector2>();

		// iterate over each submesh
		int triCount = 0;
		for (int i = 0; i < mesh.subMeshCount; i++)
		{
			// get the triangle array for this submesh
			var tris = mesh.GetTriangles(i);

			// create new storage 
			Vector3[] vs = new Vector3[tris.Length];
			int[] ts = new int[tris.Length];
			Vector2[] uv2 = new Vector2[vs.Length];

			// iterate over tri vertices
			for (int j = 0; j < tris.Length; j++)
			{
				// pick out the vertices this tri represents
				vs[j] = vertices[tris[j]];

				// pick corresponding UV
				uv2[j] = uv[tris[j]];

				// new tri pointing to new vertex in its list
				ts[j] = triCount;
				// Running counter across all sub-meshes so indices stay unique in the combined
				// vertex list.
				++triCount;

			}

			verticesList.AddRange(vs);
			trianglesArrays[i] = ts;
			uvList.AddRange(uv2);	// new UVs for the new verts
		}

		mesh.vertices = verticesList.ToArray();
		mesh.uv = uvList.ToArray();
		for (int i = 0; i < mesh.subMeshCount; i++)
		{
			mesh.SetTriangles(trianglesArrays[i], i, false);
		}

		CalculateTangents(mesh);
	}


	/// <summary>
	/// Quantises positions to 1e-5 units so nearly equal vertices hash and compare as the same key.
	/// </summary>
	struct VertexKey
	{
		readonly long _x, _y, _z;

		const int kEpsFactor = 100000;	// enough to generate decent hash
		const long FNV_OFFSET = 2166136261L;
		const long FNV_PRIME = 16777619L;

		public VertexKey(Vector3 another)
		{
			_x = (long) Mathf.Round(another.x * kEpsFactor);
			_y = (long) Mathf.Round(another.y * kEpsFactor);
			_z = (long) Mathf.Round(another.z * kEpsFactor);
		}

		public override bool Equals(object obj)
		{
			// Unboxing cast throws if obj is not a VertexKey.
			VertexKey other = (VertexKey) obj;
			return _x == other._x && _y == other._y && _z == other._z;
		}

		public override int GetHashCode()
		{
			long hash = FNV_OFFSET;
			hash ^= _x;
			hash *= FNV_PRIME;
			hash ^= _y;
			hash *= FNV_PRIME;
			hash ^= _z;
			hash *= FNV_PRIME;

			return hash.GetHashCode();
		}
	}


	struct TriangleVertex
	{
		public int SubMesh;
		public int TriangleIndex;
		public int VertexIndex;

		public TriangleVertex(int _subMesh, int _triangleIndex, int _vertexIndex)
		{
			SubMesh = _subMesh;
			TriangleIndex = _triangleIndex;
			VertexIndex = _vertexIndex;
		}
	}

	/// <summary>
	/// computes vertex normals by averaging the face normals of all triangles that share a vertex position,
	/// only counting faces whose normals are within the given angle of each other
	/// </summary>
	/// <param name="mesh">Mesh.</param>
	/// <param name="angle">Angle.</param>
	public static void RecalculateSmoothNormals(this Mesh mesh, float angle)
	{
		// Faces count toward each other only when their normals are at most 'angle' degrees apart;
		// 60 gives a cosine of 0.5.
		float cosAngle = Mathf.Cos(angle * Mathf.Deg2Rad);
		var vertices = mesh.vertices;

		var newvertices = new Vector3[vertices.Length];

		Vector3[][] triangleNormals = new Vector3[mesh.subMeshCount][];

		Dictionary<VertexKey, List<TriangleVertex>> vertexTriangleListHash = new Dictionary<VertexKey, List<TriangleVertex>>(vertices.Length);

		for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
		{
			int[] tris = mesh.GetTriangles(submesh);

			triangleNormals[submesh] = new Vector3[tris.Length / 3];

			for (int i = 0; i < tris.Length; i += 3)
			{
				int ind1 = tris[i];
				int ind2 = tris[i + 1];
				int ind3 = tris[i + 2];
				// calculate triangle normal
				Vector3 side1 = vertices[ind2] - vertices[ind1];
				Vector3 side2 = vertices[ind3] - vertices[ind1];
				Vector3 triangleNormal = Vector3.Cross(side1, side2);
				
				// normalize
				float magnitude = triangleNormal.magnitude;

				// Degenerate triangles keep a zero normal and add nothing to the average.
				if (magnitude > 0f)
					triangleNormal /= magnitude;

				int index = i / 3;
				triangleNormals[submesh][index] = triangleNormal;
				
				// Get existing list of tri-vertex in this hash; or create a new one.
				var listToRightIndex = vertexTriangleListHash;
				List<TriangleVertex> listTriVerts;

				VertexKey key = new VertexKey(vertices[ind1]);
				if (!listToRightIndex.TryGetValue(key, out listTriVerts))
				{
					listTriVerts = new List<TriangleVertex>(4);	// reasonable capacity, to avoid some resizes
					vertexTriangleListHash.Add(key, listTriVerts);
				}
					
				listTriVerts.Add(new TriangleVertex(submesh, index, ind1));
				
				listToRightIndex = vertexTriangleListHash;
				key = new VertexKey(vertices[ind2]);
				if (!listToRightIndex.TryGetValue(key, out listTriVerts))
				{
					listTriVerts = new List<TriangleVertex>();
					vertexTriangleListHash.Add(key, listTriVerts);
				}
					
				listTriVerts.Add(new TriangleVertex(submesh, index, ind2));

				listToRightIndex = vertexTriangleListHash;
				key = new VertexKey(vertices[ind3]);
				if (!listToRightIndex.TryGetValue(key, out listTriVerts))
				{
					listTriVerts = new List<TriangleVertex>();
					vertexTriangleListHash.Add(key, listTriVerts);
				}

				listTriVerts.Add(new TriangleVertex(submesh, index, ind3));
			}
		}
		
		// now iterate over the vertex map and process each vertex list
		foreach (List<TriangleVertex> vertList in vertexTriangleListHash.Values)
		{
			for (int i = 0; i < vertList.Count; i++)
			{
				var normal = new Vector3();
				TriangleVertex tp1 = vertList[i];

				// now compare this normal to all normals of the triangles at the same position
				for (int j = 0; j < vertList.Count; j++)
				{
					TriangleVertex tp2 = vertList[j];

					if (tp1.VertexIndex == tp2.VertexIndex)
					{
						// same vertex: its triangles always count in the average
						normal += triangleNormals[tp2.SubMesh][tp2.TriangleIndex];
					}
					else
					{
						var vertNormal = Vector3.Dot(triangleNormals[tp1.SubMesh][tp1.TriangleIndex], triangleNormals[tp2.SubMesh][tp2.TriangleIndex]);
						if (vertNormal >= cosAngle)
						{
							normal += triangleNormals[tp2.SubMesh][tp2.TriangleIndex];
						}
					}
				}
				// Each vertex gets the sum of its own faces plus neighbouring faces within the
				// angle, then normalised.
				newvertices[tp1.VertexIndex] = normal.normalized;
			}
		}

		mesh.normals = newvertices;
	}


	/// <summary>
	/// calculates per-vertex tangents from the triangles, UVs and normals
	/// </summary>
	/// <param name="mesh">Mesh.</param>
	public static void CalculateTangents(Mesh mesh)
	{
		// Needs uv and normals of the same length as vertices, otherwise indexing fails.
		int[] triangles = mesh.triangles;
		Vector3[] vertices = mesh.vertices;
		Vector2[] uv = mesh.uv;
		Vector3[] normals = mesh.normals;

		int nIndices = triangles.Length;
		int nVertices = vertices.Length;

		Vector3[] uDirections = new Vector3[nVertices];
		Vector3[] vDirections = new Vector3[nVertices];
		Vector4[] tangents = new Vector4[nVertices];

		// accumulate the UV directions of every triangle on its vertices
		for (int i = 0; i < nIndices; i += 3)
		{
			int ind1 = triangles[i];
			int ind2 = triangles[i + 1];
			int ind3 = triangles[i + 2];

			Vector3 pos1 = vertices[ind1];
			Vector3 pos2 = vertices[ind2];
			Vector3 pos3 = vertices[ind3];

			Vector2 uv1 = uv[ind1];
			Vector2 uv2 = uv[ind2];
			Vector2 uv3 = uv[ind3];

			float edge1X = pos2.x - pos1.x;
			float edge2X = pos3.x - pos1.x;
			float edge1Y = pos2.y - pos1.y;
			float edge2Y = pos3.y - pos1.y;
			float edge1Z = pos2.z - pos1.z;
			float edge2Z = pos3.z - pos1.z;

			float du1 = uv2.x - uv1.x;
			float du2 = uv3.x - uv1.x;
			float dv1 = uv2.y - uv1.y;
			float dv2 = uv3.y - uv1.y;

			float det = du1 * dv2 - du2 * dv1;
			// UVs with zero area give zero directions rather than infinities.
			float invDet = (det == 0f) ? 0f : 1f / det;

			Vector3 uDir = new Vector3((dv2 * edge1X - dv1 * edge2X) * invDet, (dv2 * edge1Y - dv1 * edge2Y) * invDet, (dv2 * edge1Z - dv1 * edge2Z) * invDet);
			Vector3 vDir = new Vector3((du1 * edge2X - du2 * edge1X) * invDet, (du1 * edge2Y - du2 * edge1Y) * invDet, (du1 * edge2Z - du2 * edge1Z) * invDet);

			uDirections[ind1] += uDir;
			uDirections[ind2] += uDir;
			uDirections[ind3] += uDir;

			vDirections[ind1] += vDir;
			vDirections[ind2] += vDir;
			vDirections[ind3] += vDir;
		}

		// orthonormalize against the normal and store handedness in w
		for (int i = 0; i < nVertices; i++)
		{
			Vector3 normal = normals[i];
			Vector3 tangent = uDirections[i];
			Vector3.OrthoNormalize(ref normal, ref tangent);

			tangents[i].x = tangent.x;
			tangents[i].y = tangent.y;
			tangents[i].z = tangent.z;
			// w is -1 when the UV map is mirrored, so the bitangent flips.
			tangents[i].w = (Vector3.Dot(Vector3.Cross(normal, tangent), vDirections[i]) < 0f) ? -1f : 1f;
		}

		mesh.tangents = tangents;
	}
}
