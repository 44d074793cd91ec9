/*
 * Tests mesh building: merging mesh sources into one submesh per material, counting seats across a
 * mesh's bottom edge in UV space, smooth normals limited by an angle, and splitting shared
 * vertices per submesh. Quad and Sources build the inputs: a unit square with corners (0,0),
 * (1,0), (1,1), (0,1), and the NodeList that MeshCombiner.CombineToMesh reads. Each test then
 * traces the expected vertex positions, triangle indices, normals or tangents by hand.
 */
using UnityEngine;
using Xunit;

public class MeshTests : EngineTest
{
	/// <summary>
	/// Any count other than 1 gives two submeshes of one triangle each, which share vertices 0 and
	/// 2.
	/// </summary>
	static Mesh Quad(int submeshes)
	{
		Mesh mesh = new Mesh { vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(1f, 1f, 0f), new Vector3(0f, 1f, 0f) } };
		if (submeshes == 1)
			mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
		else
		{
			// Unity rejects SetTriangles for a submesh index past subMeshCount, so the count is
			// raised first.
			mesh.subMeshCount = 2;
			mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
			mesh.SetTriangles(new[] { 0, 2, 3 }, 1);
		}
		return mesh;
	}

	static NodeList Sources(params MeshCombiner.MeshSource[] sources)
	{
		NodeList list = new NodeList();
		foreach (MeshCombiner.MeshSource source in sources)
			list.Add(source);
		return list;
	}

	[Fact]
	public void CombinerMergesMeshesIntoOneSubmeshPerMaterial()
	{
		Material red = new Material((Shader)null), blue = new Material((Shader)null);
		NodeList list = Sources(
			new MeshCombiner.MeshSource { Mesh = Quad(2), LocalMatrix = Matrix4x4.identity, Materials = new[] { red, blue } },
			new MeshCombiner.MeshSource { Mesh = Quad(1), LocalMatrix = Matrix4x4.Translate(new Vector3(10f, 0f, 0f)), Materials = new[] { red }, FlipWinding = true });
		// The first source's vertices are 0–3, so red gets 0,1,2 and blue gets 0,2,3. The second
		// source's indices are raised by 4 and its winding flipped, so 0,1,2,0,2,3 becomes
		// 4,6,5,4,7,6.
		Mesh combined = MeshCombiner.CombineToMesh(list, "Stand", new[] { red, blue });
		Assert.Equal("Combined.Stand", combined.name);
		Assert.Equal(8, combined.vertexCount);
		// Vertex 6 is the second quad's corner (1,1,0) moved 10 along x.
		Assert.Equal(new Vector3(11f, 1f, 0f), combined.vertices[6]);
		Assert.Equal(new[] { 0, 1, 2, 4, 6, 5, 4, 7, 6 }, combined.GetTriangles(0));
		Assert.Equal(new[] { 0, 2, 3 }, combined.GetTriangles(1));
		// A tangent lies in the surface, so a stretch along x turns it toward x.
		Mesh slanted = Quad(1);
		Vector4 diagonal = new Vector4(1f, 1f, 0f, 1f);
		slanted.tangents = new[] { diagonal, diagonal, diagonal, diagonal };
		// The diagonal tangent (1,1,0) stretched by (2,1,1) points along (2,1,0), so x is twice y
		// at any length.
		Vector4 tangent = MeshCombiner.CombineToMesh(Sources(new MeshCombiner.MeshSource { Mesh = slanted, LocalMatrix = Matrix4x4.Scale(new Vector3(2f, 1f, 1f)), Materials = new[] { red } }), "Wide", new[] { red }).tangents[0];
		Assert.Equal(2f * tangent.y, tangent.x, 4);
	}

	[Fact]
	public void CombinerWithoutMaterialsMergesEverySourceIntoOneSubmesh()
	{
		NodeList list = Sources(
			new MeshCombiner.MeshSource { Mesh = Quad(2), SubMeshIndex = 1, LocalMatrix = Matrix4x4.identity },
			new MeshCombiner.MeshSource { Mesh = Quad(1), LocalMatrix = Matrix4x4.Translate(new Vector3(0f, 5f, 0f)) });
		// With no materials, SubMeshIndex 1 takes only the first quad's 0,2,3. All four of its
		// vertices still count, so the second quad's indices start at 4, and vertex 7 is (0,1,0)
		// raised 5.
		Mesh combined = MeshCombiner.CombineToMesh(list);
		Assert.Equal(1, combined.subMeshCount);
		Assert.Equal(new[] { 0, 2, 3, 4, 5, 6, 4, 6, 7 }, combined.triangles);
		Assert.Equal(new Vector3(0f, 6f, 0f), combined.vertices[7]);
	}

	[Fact]
	public void CombinerOffsetsPastSourcesWithoutOrWithTooFewMaterials()
	{
		Material red = new Material((Shader)null);
		string log = "";
		Mesh combined = null;
		NodeList list = Sources(
			new MeshCombiner.MeshSource { Mesh = Quad(1), LocalMatrix = Matrix4x4.identity },
			new MeshCombiner.MeshSource { Mesh = Quad(2), LocalMatrix = Matrix4x4.identity, Materials = new[] { red } });
		// The first source has no material list, so a message is logged and it adds no triangles.
		// Its four vertices still shift the second source, whose first submesh lands in red's
		// submesh as 4,5,6.
		log = CaptureLog(() => combined = MeshCombiner.CombineToMesh(list, "Mixed", new[] { red }));
		Assert.Contains("doesn't have a material list", log);
		Assert.Equal(new[] { 4, 5, 6 }, combined.GetTriangles(0));
	}

	[Fact]
	public void CountSeatsCountsTheUSpanOfBottomEdges()
	{
		Mesh mesh = new Mesh { vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(3f, 0f, 0f), new Vector3(3f, 1f, 0f), new Vector3(0f, 1f, 0f) } };
		mesh.uv = new[] { new Vector2(0f, 0.2f), new Vector2(3f, 0.2f), new Vector2(3f, 0.8f), new Vector2(0f, 0.8f) };
		mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
		Transform at = new GameObject().transform;
		// U spans 0 to 3 along the bottom edge, giving 3 seats. With 2 as the last argument the
		// count doubles to 6, and the reported range is the V span 0.2 to 0.8.
		Assert.Equal(3, CCreateSeats.CountSeats(at, mesh));
		Assert.Equal(6, CCreateSeats.CountSeatsWithUvRange(at, mesh, out float minUv, out float maxUv, 2));
		Assert.Equal((0.2f, 0.8f), (minUv, maxUv));
	}

	[Fact]
	public void SmoothNormalsBlendFacesWithinTheAngle()
	{
		// Two faces folded 90 degrees along the edge x = 0, each with its own copy of the edge's vertices.
		Mesh folded = new Mesh { vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f) } };
		folded.triangles = new[] { 0, 1, 2, 3, 4, 5 };
		// The faces' normals are (0,0,-1) and (-1,0,0), 90 degrees apart. At 60 they stay
		// unblended; at 100 the coincident vertices 0 and 3 share their normalized sum.
		folded.RecalculateSmoothNormals(60f);
		Assert.Equal(new Vector3(0f, 0f, -1f), folded.normals[0]);
		folded.RecalculateSmoothNormals(100f);
		Assert.Equal(new Vector3(-1f, 0f, -1f).normalized, folded.normals[0]);
		Assert.Equal(new Vector3(-1f, 0f, -1f).normalized, folded.normals[3]);
	}

	[Fact]
	public void UnweldGivesEachCornerItsOwnVertexAndTangent()
	{
		Mesh mesh = Quad(2);
		mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
		mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
		// The two submeshes shared vertices 0 and 2; after splitting, each submesh has three
		// vertices of its own. Submesh 1's 0,2,3 becomes 3,4,5, and vertex 5 is the old corner
		// (0,1,0).
		MeshUtility.UnweldSubMeshes(mesh);
		Assert.Equal(6, mesh.vertexCount);
		Assert.Equal(new[] { 3, 4, 5 }, mesh.GetTriangles(1));
		Assert.Equal(new Vector3(0f, 1f, 0f), mesh.vertices[5]);
		// U grows along +x, so the tangent points along x; the test fixes w at -1.
		Assert.Equal(new Vector4(1f, 0f, 0f, -1f), mesh.tangents[0]);
	}
}
