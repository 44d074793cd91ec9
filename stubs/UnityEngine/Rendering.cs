// Stand-in for the Unity engine: rendering objects. They hold their values and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps material properties, renderer material copies and render settings only in memory, so
    /// nothing reaches a GPU. Values set here are only read back by other code. Several engine
    /// features become fixed values or fresh objects.
    /// </summary>
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;

        /// <summary>The anisotropic filtering range of every texture; the stand-in keeps it.</summary>
        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { GlobalAnisotropicLimits = new Vector2(forcedMin, globalMax); }

        internal static Vector2 GlobalAnisotropicLimits;
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Ignores depth, so no depth buffer is described, where Unity's constructor makes one with
        /// that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }

        /// <summary>The target that drawing and ReadPixels use; null is the screen.</summary>
        public static RenderTexture active;

        /// <summary>
        /// Ignores format and readWrite and makes a new texture on every call, where Unity hands
        /// back a pooled one when a matching one is free.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return new RenderTexture(width, height, depthBuffer); }

        /// <summary>
        /// Destroys the texture, where Unity returns it to the pool for a later GetTemporary.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public class Cubemap : Texture {}

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();

        public int renderQueue = 2000;

        /// <summary>
        /// Any name gives a shader, made and kept on first request, where Unity returns null for a
        /// shader it does not have.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out Shader shader))
                s_Shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        /// <summary>One number per property name, the same each time.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_PropertyIds.TryGetValue(name, out int id))
                s_PropertyIds[name] = id = s_PropertyIds.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        Dictionary<int, object> m_Properties = new Dictionary<int, object>();

        public Shader shader;
        public int renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; name = source.name; m_Properties = new Dictionary<int, object>(source.m_Properties); }

        T Get<T>(int id) { return m_Properties.TryGetValue(id, out object v) && v is T t ? t : default(T); }

        public void SetFloat(string name, float value) { m_Properties[Shader.PropertyToID(name)] = value; }
        public float GetFloat(string name) { return Get<float>(Shader.PropertyToID(name)); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { m_Properties[nameID] = value; }
        public Color GetColor(string name) { return Get<Color>(Shader.PropertyToID(name)); }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_Properties[nameID] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(Shader.PropertyToID(name)); }
        public void SetMatrix(string name, Matrix4x4 value) { m_Properties[Shader.PropertyToID(name)] = value; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        /// <summary>Readies the material for drawing; the stand-in draws nothing, so every pass is ready.</summary>
        public bool SetPass(int pass) { return true; }

        internal override void OnCloned() { m_Properties = new Dictionary<int, object>(m_Properties); }
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        /// <summary>
        /// Taken from the screen size once, when the camera is made; Unity's pixelRect follows the
        /// screen and the viewport rect.
        /// </summary>
        public Rect pixelRect = new Rect(0f, 0f, Screen.width, Screen.height);
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume = 1f;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage = Rendering.ReflectionProbeUsage.BlendProbes;
        public Material[] sharedMaterials = new Material[0];
        bool m_OwnMaterials;

        public bool isVisible { get; internal set; }

        /// <summary>The renderer's own copies of its materials, made on first use, as the engine does.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_OwnMaterials)
                {
                    m_OwnMaterials = true;
                    sharedMaterials = System.Array.ConvertAll(sharedMaterials, m => m == null ? null : new Material(m));
                }
                return sharedMaterials;
            }
            set { sharedMaterials = value; m_OwnMaterials = true; }
        }

        public Material material
        {
            get { Material[] own = materials; return own.Length > 0 ? own[0] : null; }
            set { materials = new[] { value }; }
        }

        /// <summary>The world-space box of the mesh that the object draws.</summary>
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return WorldBounds(filter != null ? filter.sharedMesh : null);
            }
        }

        internal Bounds WorldBounds(Mesh mesh)
        {
            Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                world.Encapsulate(transform.TransformPoint(corner));
            }
            return world;
        }
    }

    public class MeshRenderer : Renderer {}

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];

        public override Bounds bounds { get { return WorldBounds(sharedMesh); } }

        /// <summary>The mesh in this renderer's space, posed by the bones' current transforms and the bind poses.</summary>
        public void BakeMesh(Mesh mesh)
        {
            Vector3[] vertices = sharedMesh.vertices;
            BoneWeight[] weights = sharedMesh.boneWeights;
            Matrix4x4[] bindposes = sharedMesh.bindposes;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            // When the mesh has no bind poses, or lacks a weight per vertex, positions are copied
            // unskinned.
            if (weights.Length == vertices.Length && bindposes.Length > 0)
                for (int i = 0; i < vertices.Length; i++)
                {
                    BoneWeight w = weights[i];
                    Vector3 v = vertices[i], sum = Vector3.zero;
                    int[] index = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                    float[] weight = { w.weight0, w.weight1, w.weight2, w.weight3 };
                    for (int k = 0; k < 4; k++)
                        if (weight[k] > 0f && index[k] < bones.Length && bones[index[k]] != null)
                            sum += (toLocal * bones[index[k]].localToWorldMatrix * bindposes[index[k]]).MultiplyPoint3x4(v) * weight[k];
                    vertices[i] = sum;
                }
            mesh.vertices = vertices;
            // Only positions are posed. Normals and UVs are copied unposed, and tangents, colors
            // and blend shapes are not copied. Unity's BakeMesh also skins normals and applies
            // blend shapes.
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++)
                mesh.SetTriangles(sharedMesh.GetTriangles(s), s);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        bool m_OwnMesh;

        /// <summary>The filter's own copy of its mesh, made on first use, as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_OwnMesh && sharedMesh != null)
                    sharedMesh = Object.Instantiate(sharedMesh);
                m_OwnMesh = true;
                return sharedMesh;
            }
            set { sharedMesh = value; m_OwnMesh = true; }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            Bounds local = sharedMesh != null ? sharedMesh.bounds : new Bounds();
            return transform.TransformPoint(local.ClosestPoint(transform.InverseTransformPoint(position)));
        }
    }

    public struct LayerMask
    {
        static readonly List<string> s_Layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>The index of a named layer; a name not yet known gets the next free index (the project's layers).</summary>
        public static int NameToLayer(string layerName)
        {
            // An unknown name is added as a new layer, where Unity returns -1.
            int index = s_Layers.IndexOf(layerName);
            if (index < 0)
            {
                s_Layers.Add(layerName);
                index = s_Layers.Count - 1;
            }
            return index;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Fixed at Tier1, where Unity reports the tier of the running device.
        /// </summary>
        public static Rendering.GraphicsTier activeTier { get { return Rendering.GraphicsTier.Tier1; } }

        /// <summary>Copies source into dest through the material's shader; the stand-in has no pixels to copy.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) {}
        public static void Blit(Texture source, RenderTexture dest) {}

        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) {}
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Material mat) {}
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color) {}
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat) {}
    }

    public static class RenderSettings
    {
        public static Material skybox;
        public static Light sun;
        public static float ambientIntensity = 1f;
        public static float reflectionIntensity = 1f;
        public static Rendering.AmbientMode ambientMode;
        public static Rendering.DefaultReflectionMode defaultReflectionMode;
        public static Cubemap customReflection;
    }

    public static class DynamicGI
    {
        /// <summary>Recomputes the ambient lighting from the render settings; the stand-in lights nothing.</summary>
        public static void UpdateEnvironment() {}
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }

    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }

    public enum GraphicsTier { Tier1 = 0, Tier2 = 1, Tier3 = 2 }
}
