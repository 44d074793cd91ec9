/*
 * Builds one Mesh from a NodeList of MeshSource entries, each giving a mesh, a submesh, a local
 * matrix, a winding flag and a material list. Without a material array, Unity's CombineMeshes does
 * the work, with one CombineInstance per source. With one, the vertex attributes of every source
 * with SubMeshIndex 0 are copied into flat arrays, each in its own walk of the list. Each walk
 * advances the shared offset p through the Put helpers. The triangles are then regrouped into one
 * submesh per material.
 */
using UnityEngine;

public class MeshCombiner
{
	public static Mesh CombineToMesh( NodeList sources, string n="Mesh", Material[] mesh=null )
	{
		if (mesh==null){
			Mesh result = new Mesh();
			// The walk stops at the first entry that is not a MeshSource, so all entries are
			// expected to be MeshSources.
			CombineInstance[] cis = new CombineInstance[sources.Count];
			uint indexcount = 0;
			int p = 0;
			MeshSource ni = sources.First as MeshSource;
			while (ni != null){
				indexcount += (uint)ni.Mesh.GetIndexCount(ni.SubMeshIndex);
				cis[p].mesh = ni.Mesh;
				cis[p].subMeshIndex = ni.SubMeshIndex;
				cis[p].transform = ni.LocalMatrix;
				ni = ni.Next as MeshSource;
				p ++;
			}
			// The mesh is still combined; the count is only reported once it reaches 65536, the
			// number of values a 16-bit index can take.
			if (indexcount >= 65536){
				Debug.LogWarningFormat("Warning: Too many Indexes when combining to mesh {0} = {1}\n",n,indexcount);
			}
			result.CombineMeshes(cis);
			return result;
		} else {
			bool make_submeshes = mesh==null;
			int vertexcount = 0;
			MeshSource ni = sources.First as MeshSource;
			// Only SubMeshIndex 0 entries count, so a mesh listed once per submesh has its
			// vertices copied once.
			while (ni != null){
				if (ni.Mesh != null && ni.SubMeshIndex==0){
					vertexcount += ni.Mesh.vertexCount;
				}
				ni = ni.Next as MeshSource;
			}
			// These arrays are parallel: vertex i of every source lands at the same index in each
			// of them.
			Vector3[] m_vertices = new Vector3[vertexcount];
			Vector3[] m_normals = new Vector3[vertexcount];
			Vector4[] m_tangents = new Vector4[vertexcount];
			Vector2[] m_uv = new Vector2[vertexcount];
			Vector2[] m_uv2 = new Vector2[vertexcount];
			Color[] m_colors = new Color[vertexcount];

			int p=0;
			ni = sources.First as MeshSource;
			while (ni != null){
				if (ni.Mesh){
					if (ni.SubMeshIndex==0 || make_submeshes){
						PutVertices( ni.Mesh.vertexCount, ni.Mesh.vertices, m_vertices, ref p, ni.LocalMatrix );
					}
				}
				ni = ni.Next as MeshSource;
			}
			// Each copy walk must end with p equal to the total; a mismatch means the walks
			// skipped different sources.
			DebugAssert.Assert( p==vertexcount, "" );
			p=0;
			ni = sources.First as MeshSource;
			while (ni != null){
				if (ni.Mesh){
					if (ni.SubMeshIndex==0 || make_submeshes){
						Matrix4x4 transf = ni.LocalMatrix;
						// Normals need the inverse transpose so that non-uniform scale keeps them
						// perpendicular to the surface; tangents lie in it and take the matrix itself.
						transf = transf.inverse.transpose;
						PutNormals( ni.Mesh.vertexCount, ni.Mesh.normals, m_normals, ref p, transf );
					}
				}
				ni = ni.Next as MeshSource;
			}
			DebugAssert.Assert( p==vertexcount, "" );
			p=0;
			ni = sources.First as MeshSource;
			while (ni != null){
				if (ni.Mesh){
					if (ni.SubMeshIndex==0 || make_submeshes){
						Matrix4x4 transf = ni.LocalMatrix;
						// Tangents are directions in the surface, so the plain matrix is used, as
						// MultiplyVector without translation.
						PutTangents( ni.Mesh.vertexCount, ni.Mesh.tangents, m_tangents, ref p, transf );
					}
				}
				ni = ni.Next as MeshSource;
			}
			DebugAssert.Assert( p==vertexcount, "" );
			p=0;
			// Enumerating the list must visit sources in the same order as the First/Next walk, or
			// the UVs would land on the wrong vertices.
			foreach( MeshSource nie in sources) {
				if (nie.Mesh){
					if (nie.SubMeshIndex==0 || make_submeshes){
						PutUVs( nie.Mesh.vertexCount, nie.Mesh.uv, m_uv, ref p );
					}
				}
			}
			p=0;
			ni = sources.First as MeshSource;
			while (ni != null){
				if (ni.Mesh){
					if (ni.SubMeshIndex==0 || make_submeshes){
						PutUVs( ni.Mesh.vertexCount, ni.Mesh.uv2, m_uv2, ref p );
					}
				}
				ni = ni.Next as MeshSource;
			}
			DebugAssert.Assert( p==vertexcount, "" );
			p=0;
			ni = sources.First as MeshSource;
			while (ni != null){
				if (ni.Mesh){
					if (ni.SubMeshIndex==0 || make_submeshes){
						PutColors( ni.Mesh.vertexCount, ni.Mesh.colors, m_colors, ref p );
					}
				}
				ni = ni.Next as MeshSource;
			}
			DebugAssert.Assert( p==vertexcount, "" );

			Mesh m_mesh = new Mesh { 
				name="Combined."+n, 
				vertices = m_vertices, 
				normals = m_normals, 
				colors = m_colors, 
				uv = m_uv, 
				uv2 = m_uv2, 
				tangents = m_tangents };

			if (mesh!=null){
				// smi numbers the submeshes in material order, so submesh k uses material k of the
				// given array.
				int smi = 0;
				m_mesh.subMeshCount = mesh.Length;
				for (int mi=0;mi<mesh.Length;mi++){
					int[] triangles = null;
					Material mat = mesh[mi];
					// Pass 0 only counts matching indices so that the array can be sized exactly;
					// pass 1 fills it with the same walk.
					for (int pass=0;pass<2;pass++){
						int tc=0;
						int vc=0;
						ni = sources.First as MeshSource;
						while (ni != null){
							// This test matches the vertex copy walks, so vc here equals the
							// offset at which that source's vertices were placed.
							if (ni.Mesh && ni.SubMeshIndex==0){
								// A source without materials still advances vc below, so the
								// sources after it keep their correct vertex offsets.
								if (ni.Materials==null){
									if (pass==0) Debug.LogWarningFormat("Mesh {0} doesn't have a material list ?!",ni.Mesh.name);
								}else{
									for (int si=0;si<ni.Mesh.subMeshCount;si++){
										// Materials are compared by reference, and submeshes past
										// the end of a source's material list are ignored.
										if (si < ni.Materials.Length && ni.Materials[si] == mat){
											int[] tris = ni.Mesh.GetTriangles(si);
											if (pass==0){
												tc += tris.Length;
											}else if (ni.FlipWinding){
												// Swapping the second and third index of each
												// triangle reverses its winding, (0,1,2) to (0,2,1),
												// which changes which side faces front.
												for (int p2=0;p2<tris.Length;p2+=3){
													// Indices shift by the vertex offset: if the first
													// source had 100 vertices, index 7 of the second
													// becomes 107.
													triangles[tc++] = tris[p2]+vc;
													triangles[tc++] = tris[p2+2]+vc;
													triangles[tc++] = tris[p2+1]+vc;
												}
											}else{
												for (int p2=0;p2<tris.Length;p2++){
													triangles[tc++] = tris[p2]+vc;
												}
											}
										}
									}
								}
								vc += ni.Mesh.vertexCount;
							}
							ni = ni.Next as MeshSource;
						}
						DebugAssert.Assert( p==vertexcount, "" );
						if (pass==0){
							triangles = new int[ tc ];
						}else{
							DebugAssert.Assert( tc == triangles.Length, "" );
							// Bounds are recalculated only with the last submesh, once all
							// triangles are set.
							m_mesh.SetTriangles( triangles, smi ++, mi==mesh.Length-1 );
						}
					}
				}
			}else{
				int indexcount=0;
				ni = sources.First as MeshSource;
				while (ni != null){
					if (ni.Mesh){
						indexcount += ni.Mesh.GetTriangles(ni.SubMeshIndex).Length;
					}
					ni = ni.Next as MeshSource;
				}
				int[] triangles = new int[indexcount];
				int ti=0;
				int vo=0;
				ni = sources.First as MeshSource;
				while (ni != null){
					if (ni.Mesh){
						int[] tris = ni.Mesh.GetTriangles(ni.SubMeshIndex);
						if (!ni.FlipWinding){
							for (int i=0;i<tris.Length;i++){
								triangles[i+ti]=tris[i]+vo;
							}
						}else{
							for (int i=0;i<tris.Length;i+=3){
								triangles[i+0+ti]=tris[i]+vo;
								triangles[i+1+ti]=tris[i+2]+vo;
								triangles[i+2+ti]=tris[i+1]+vo;
							}
						}
						ti+=tris.Length;
						vo+=ni.Mesh.vertexCount;
					}
					ni = ni.Next as MeshSource;
				}

				m_mesh.SetTriangles( triangles, 0 );
			}

			return m_mesh;
		}
	}

	/// <summary>
	/// The Put helpers write at offset p and then advance p by the vertex count rather than by the
	/// array length. A mesh without normals, tangents, UVs or colors gives an empty array, so its
	/// slots keep default zero values and the offsets of later sources stay aligned.
	/// </summary>
	private static void PutVertices(int count, Vector3[] pos, Vector3[] mesh, ref int p, Matrix4x4 transform)
	{
		for (int pi=0;pi<pos.Length;pi++){
			mesh[pi+p] = transform.MultiplyPoint( pos[pi] );
		}
		p+=count;
	}
	private static void PutNormals(int count, Vector3[] pos, Vector3[] mesh, ref int p, Matrix4x4 transform)
	{
		for (int pi=0;pi<pos.Length;pi++){
			// Normalized because the inverse transpose of a scaled matrix changes vector lengths.
			mesh[pi+p] = transform.MultiplyVector( pos[pi] ).normalized;
		}
		p+=count;
	}
	private static void PutUVs(int count, Vector2[] pos, Vector2[] mesh, ref int p)
	{
		for (int pi=0;pi<pos.Length;pi++){
			mesh[pi+p] = pos[pi];
		}
		p+=count;
	}
	private static void PutColors(int count, Color[] pos, Color[] mesh, ref int p)
	{
		for (int pi=0;pi<pos.Length;pi++){
			mesh[pi+p] = pos[pi];
		}
		p+=count;
	}
	private static void PutTangents(int count, Vector4[] pos, Vector4[] mesh, ref int p, Matrix4x4 transform)
	{
		for (int pi=0;pi<pos.Length;pi++){
			Vector4 tangent = pos[pi];
			Vector3 eins = new Vector3( tangent.x, tangent.y, tangent.z );
			eins = transform.MultiplyVector( eins ).normalized;
			// Only xyz are transformed; w, the handedness sign of the tangent, is kept as it is.
			mesh[pi+p] = new Vector4(eins.x,eins.y,eins.z,tangent.w);
		}
		p+=count;
	}

	/// <summary>
	/// One entry of a combine list; the copy constructor shares the same Mesh and Materials array
	/// objects with the source entry.
	/// </summary>
	public class MeshSource : CombineSource
	{
		public Mesh Mesh;
		public int SubMeshIndex;
		public Matrix4x4 LocalMatrix;
		public bool FlipWinding;
		public Material[] Materials;
		public MeshSource(){}
		public MeshSource(MeshCombiner.MeshSource val){
			Mesh = val.Mesh;
			SubMeshIndex = val.SubMeshIndex;
			LocalMatrix = val.LocalMatrix;
			FlipWinding = val.FlipWinding;
			Materials = val.Materials;
		}
	}
}
