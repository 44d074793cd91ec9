/*
 * Describes rules for matching seat objects by parent name, object name and material name, builds
 * flat seat-row quads, and counts seats in a mesh from its UV layout. CRecreate's filters are
 * lowercased by NormalizeNames before Match compares them. SeatPlaneSource makes one quad per row
 * size, and its Match lets a near-identical row reuse that quad. CountSeatsWithUvRange reads the
 * seat count from how far the bottom edge of each triangle spans in U.
 */
using UnityEngine;

public class CCreateSeats : MonoBehaviour {
    [System.Serializable]
    public class CReplace {
        public string m_IfParentNameContains;
        public string m_IfNameContains;
        [Tooltip("If zero, then it's loaded from the linked prefab rotation, if any")]
        public Vector3 m_AngleAdd;
        [Tooltip(
            "If on, then AngleAdd is used as quaternion to transform the original seat rotation, then the resulting Euler angles are used\n" +
            "If off, then AngleAdd is added to the original seat Euler angles."
        )]
        public bool m_QuaternionMultiplyInsteadOfEulerAdd;
        public Mesh m_NewMesh;
        public Material m_NewMaterial;
        public GameObject m_NewObject;

        internal Quaternion m_RotationToGetUpAxis = Quaternion.identity;

        public float m_MaxY = -1;
    }

    [System.Serializable]
    public class CRecreate {
        public string m_IfParentNameContains;
        public string m_IfNameContains;
        public int m_NewSeatWidthInMm;
        public int m_SeatIndexInTexture;
        public Material m_NewMaterial;
        public string m_IfMaterialContains = "ChairFake-";
        public int m_NbChairPerRow = 6;

        /// <summary>
        /// Lowercases only the two name filters, so Match finds names only when they are passed in
        /// lowercase. The material filter keeps its case. A null name filter throws here. A
        /// non-positive chairs-per-row value is reset to 6 with a warning.
        /// </summary>
        public void NormalizeNames() {
            m_IfParentNameContains = m_IfParentNameContains.ToLowerInvariant();
            m_IfNameContains = m_IfNameContains.ToLowerInvariant();
            if ( m_NbChairPerRow <= 0) {
                Debug.LogWarningFormat("Invalid NbChairPerRow '{0}' ; changing it to 6", m_NbChairPerRow);
                m_NbChairPerRow = 6;
            }
        }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as (parent filter and name filter)
        /// or material filter. An empty name filter accepts any name, so with both name filters
        /// empty every seat matches. An empty material filter never matches on its own. With the
        /// default "ChairFake-", a material named "ChairFake-Blue" matches whatever the names are.
        /// </summary>
        public bool Match(string parentName, string name, string materialName) {
            return (m_IfParentNameContains.Length==0 || parentName.Contains(m_IfParentNameContains))
                && (m_IfNameContains.Length == 0 || name.Contains(m_IfNameContains))
                || (m_IfMaterialContains.Length != 0 && materialName.Contains(m_IfMaterialContains))
                ;
        }
    }

    private class SeatPlaneSource : CombineSource {
        public Mesh planeMesh;
        public int seatWidthMm;
        public int seatCount;
        public int depthMm;
        public float uvTop;
        public float uvBottom;

        /// <summary>
        /// Builds a two-triangle quad in the XY plane facing +Z, with sizes converted from
        /// millimetres to metres. Vertices 0 and 1 are the top edge and 2 and 3 the bottom edge.
        /// For example, 500 mm seats × 4 with a depth of 800 mm give halfWidth 1.0 and halfDepth
        /// 0.4.
        /// </summary>
        public SeatPlaneSource(int seatWidthMm, int seatCount, int depthMm, float uvTop, float uvBottom) {
            this.seatWidthMm = seatWidthMm;
            this.seatCount = seatCount;
            this.depthMm = depthMm;
            this.uvTop = uvTop;
            this.uvBottom = uvBottom;

            Vector3[] vertices = new Vector3[4];
            Vector3[] normals = new Vector3[4];
            Vector2[] uv = new Vector2[4];
            float halfWidth = 0.5f * this.seatWidthMm * this.seatCount * 0.001f;
            float halfDepth = 0.5f * this.depthMm * 0.001f;

            vertices[0].x = vertices[3].x = -halfWidth;
            vertices[1].x = vertices[2].x = halfWidth;
            // The U coordinate runs from 0 to seatCount across the plane: one texture repeat a seat.
            uv[1].x = uv[2].x = seatCount;
            vertices[0].y = vertices[1].y = halfDepth;
            uv[0].y = uv[1].y = uvTop;
            vertices[2].y = vertices[3].y = -halfDepth;
            uv[2].y = uv[3].y = uvBottom;

            for (int i = 0; i < normals.Length; ++i) {
                normals[i].z = 1;
                normals[i].Normalize();
            }

            // The name encodes the parameters, with the UV bounds as rounded hundredths. For
            // example, a uvTop of 0.25 appears as 25.
            planeMesh = new Mesh {
                name = string.Format("MultiSeatPlane.{0}x{1}x{2}.{3}-{4}",
                    seatWidthMm, seatCount, depthMm,
                    Mathf.RoundToInt(uvTop * 100), Mathf.RoundToInt(uvBottom * 100)),
                vertices = vertices,
                normals = normals,
                uv = uv,
                triangles = new int[] { 0, 3, 1, 1, 3, 2 }
            };
            planeMesh.RecalculateTangents();
        }

        /// <summary>
        /// Width and seat count must be equal, but depth may differ by under 5 mm and each UV bound
        /// by under 0.05. For example, a depth of 800 matches 804 but not 805.
        /// </summary>
        public bool Match(int seatWidthMm, int seatCount, int depthMm, float uvTop, float uvBottom) {
            return seatWidthMm == this.seatWidthMm
                && seatCount == this.seatCount
                && Mathf.Abs(depthMm - this.depthMm) < 5
                && Mathf.Abs(uvTop - this.uvTop) < 0.05f
                && Mathf.Abs(uvBottom - this.uvBottom) < 0.05f;
        }
    }

    private class SeatObjectSource : CombineSource {
        public GameObject seatObject;
        public int seatIndex;

        public SeatObjectSource(GameObject seatObject, int seatIndex) {
            this.seatObject = seatObject;
            this.seatIndex = seatIndex;
        }
    }

    public GameObject m_Source;

    public Vector3 m_SeatForward = new Vector3(0,0,-1);
    public float m_PlaneSeatRotY = 180;
    public float m_FindDistance = 1;
    [Tooltip("Max angle from the court center before a seat is not considered anymore to be looking in the correct direction")]
    public float m_AngleSeatBack = 30;




    public string m_SaveMeshPath;
    public CReplace[] m_Replace;
    public CRecreate[] m_Recreate;

    private NodeList v_world_of_pln;
    private NodeList v_world_of_pnt;
    private NodeList v_world_of_wap;

    public float m_Density = 1;
    public float m_DistanceForDensityCheck = 1;
    public int m_MaxSeatPerGroup = 80;

    private float v_MaxApproximation;



    /// <summary>
    /// Returns the same count as CountSeatsWithUvRange and discards the V range.
    /// </summary>
    public static int CountSeats(Transform fromTransform, Mesh mesh, int perUvUnit=1) {
        float unused1, unused2;
        return CountSeatsWithUvRange(fromTransform, mesh, out unused1, out unused2, perUvUnit);
    }
    /// <summary>
    /// Expects a triangle list, since indices are read three at a time. For each triangle, it takes
    /// the vertices below the world-space center of the mesh bounds. When exactly two are below, it
    /// adds round(|U difference| × perUvUnit) seats. For example, low U values of 0.5 and 3.5 with
    /// perUvUnit 1 add 3. minUv and maxUv track the V range over every visited vertex and stay 0
    /// when there are no triangles.
    /// </summary>
    public static int CountSeatsWithUvRange(Transform fromTransform, Mesh mesh, out float minUv, out float maxUv, int perUvUnit=1, int[] dontMatchIndices=null) {
        Vector2[] uv = mesh.uv;
        Vector3[] meshVertices = mesh.vertices;
        int seatCountForLines = 0;

        Vector3 globalMeshCenter = fromTransform.TransformPoint(mesh.bounds.center);

        bool first = true;

        minUv = maxUv = 0;
        // When dontMatchIndices is given, that array is walked once in place of the indices of
        // every submesh.
        for (int submeshIndex = dontMatchIndices != null ? 1 : mesh.subMeshCount, i = 0; i < submeshIndex; ++i) {
            var indices = dontMatchIndices ?? mesh.GetIndices(i);
            for (int j = 0; j < indices.Length; j+=3) {
                int nb_high = 0;
                float low_points_uv_x_left=0;
                float low_points_uv_x_right=0;

                for (int k=0; k<3; ++k) {
                    int index=indices[j+k];
                    if ( fromTransform.TransformPoint(meshVertices[index]).y < globalMeshCenter.y) {
                        switch (nb_high) {
                        case 0: low_points_uv_x_left = uv[index].x; break;
                        case 1: low_points_uv_x_right = uv[index].x; break;
                        default: Debug.LogWarning("All points are under the center of the seat mesh ?!? (is it a quad topo and thus the indices aren't correct ?)"); break;
                        }
                        nb_high++;
                    }

                    float y = uv[index].y;
                    if ( first) {
                        first = false;
                        minUv = maxUv = y;
                    } else if ( minUv > y) {
                        minUv = y;
                    } else if ( maxUv < y) {
                        maxUv = y;
                    }
                }
                if ( nb_high == 2) {
                    seatCountForLines += Mathf.RoundToInt(Mathf.Abs(low_points_uv_x_left - low_points_uv_x_right) * perUvUnit);
                }
            }
        }
        return seatCountForLines;
    }
}
