// Stand-in for the Unity engine: Mesh (vertex streams, triangles per submesh, bounds) and CombineInstance.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_Uv = new Vector2[0];
        Vector2[] m_Uv2 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Bounds bounds;

        /// <summary>A new vertex count resizes the other streams that hold data, as the engine's vertex buffer does.</summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                m_Vertices = (Vector3[])value.Clone();
                Fit(ref m_Normals); Fit(ref m_Tangents); Fit(ref m_Uv); Fit(ref m_Uv2); Fit(ref m_Colors); Fit(ref m_BoneWeights);
            }
        }

        void Fit<T>(ref T[] stream)
        {
            if (stream.Length != 0)
                System.Array.Resize(ref stream, m_Vertices.Length);
        }

        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])m_Tangents.Clone(); } set { m_Tangents = (Vector4[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_Uv.Clone(); } set { m_Uv = (Vector2[])value.Clone(); } }
        public Vector2[] uv2 { get { return (Vector2[])m_Uv2.Clone(); } set { m_Uv2 = (Vector2[])value.Clone(); } }
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = (Color[])value.Clone(); } }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])m_BoneWeights.Clone(); } set { m_BoneWeights = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])m_Bindposes.Clone(); } set { m_Bindposes = (Matrix4x4[])value.Clone(); } }
        public int vertexCount { get { return m_Vertices.Length; } }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        /// <summary>All submeshes' triangles one after the other; setting it makes a single submesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] t in m_SubMeshes) all.AddRange(t);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int[] GetTriangles(int submesh) { return (int[])m_SubMeshes[submesh].Clone(); }
        public int[] GetIndices(int submesh) { return GetTriangles(submesh); }
        public uint GetIndexCount(int submesh) { return (uint)m_SubMeshes[submesh].Length; }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // Unity logs an error and keeps the old triangles when the count is not a multiple of
            // three or an index lies outside the vertex array, while this stub stores the array as
            // given with no check.
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds)
                RecalculateBounds();
        }

        /// <summary>Only triangle lists are kept: other topologies are refused as the stand-in cannot draw them.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (topology != MeshTopology.Triangles)
                throw new System.NotSupportedException("Mesh topology " + topology);
            SetTriangles(indices, submesh);
        }

        public void RecalculateBounds()
        {
            bounds = new Bounds(m_Vertices.Length > 0 ? m_Vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in m_Vertices)
                bounds.Encapsulate(v);
        }

        /// <summary>Tangents along the U direction of each triangle, made perpendicular to the normals; w is the handedness.</summary>
        public void RecalculateTangents()
        {
            Vector3[] uDir = new Vector3[m_Vertices.Length], vDir = new Vector3[m_Vertices.Length];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                Vector2 d1 = m_Uv[b] - m_Uv[a], d2 = m_Uv[c] - m_Uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                float r = det == 0f ? 0f : 1f / det;
                Vector3 u = (e1 * d2.y - e2 * d1.y) * r, v = (e2 * d1.x - e1 * d2.x) * r;
                uDir[a] += u; uDir[b] += u; uDir[c] += u;
                vDir[a] += v; vDir[b] += v; vDir[c] += v;
            }
            m_Tangents = new Vector4[m_Vertices.Length];
            for (int i = 0; i < m_Vertices.Length; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.forward, t = uDir[i];
                Vector3.OrthoNormalize(ref n, ref t);
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), vDir[i]) < 0f ? -1f : 1f);
            }
        }

        /// <summary>Merges the given submeshes, moved by their matrices, into this mesh as one submesh.</summary>
        public void CombineMeshes(CombineInstance[] combine)
        {
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<Vector4> tangents = new List<Vector4>();
            List<Vector2> uv = new List<Vector2>(), uv2 = new List<Vector2>();
            List<Color> colors = new List<Color>();
            List<int> tris = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                Matrix4x4 normalMatrix = ci.transform.inverse.transpose;
                int start = vertices.Count;
                for (int i = 0; i < m.vertexCount; i++)
                {
                    vertices.Add(ci.transform.MultiplyPoint(m.m_Vertices[i]));
                    normals.Add(i < m.m_Normals.Length ? normalMatrix.MultiplyVector(m.m_Normals[i]).normalized : Vector3.zero);
                    Vector4 t = i < m.m_Tangents.Length ? m.m_Tangents[i] : new Vector4();
                    Vector3 td = ci.transform.MultiplyVector(t).normalized;
                    tangents.Add(new Vector4(td.x, td.y, td.z, t.w));
                    uv.Add(i < m.m_Uv.Length ? m.m_Uv[i] : Vector2.zero);
                    uv2.Add(i < m.m_Uv2.Length ? m.m_Uv2[i] : Vector2.zero);
                    colors.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
                }
                foreach (int index in m.m_SubMeshes[ci.subMeshIndex])
                    tris.Add(index + start);
            }
            m_Vertices = vertices.ToArray();
            m_Normals = normals.ToArray();
            m_Tangents = tangents.ToArray();
            m_Uv = uv.ToArray();
            m_Uv2 = uv2.ToArray();
            m_Colors = colors.ToArray();
            triangles = tris.ToArray();
        }

        internal override void OnCloned()
        {
            m_SubMeshes = new List<int[]>(m_SubMeshes);
        }
    }
}
