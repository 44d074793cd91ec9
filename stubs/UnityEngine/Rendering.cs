// Stand-in for the Unity engine: rendering objects. They hold their values and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public class Cubemap : Texture {}

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out Shader shader))
                s_Shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();

        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public void SetFloat(string name, float value) { m_Floats[name] = value; }

        public float GetFloat(string name) { return m_Floats.TryGetValue(name, out float value) ? value : 0f; }

        internal override void OnCloned() { m_Floats = new Dictionary<string, float>(m_Floats); }
    }

    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public sealed class Camera : Behaviour {}

    public sealed class AudioListener : Behaviour {}

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool isVisible { get; internal set; }
    }

    public class MeshRenderer : Renderer {}

    public static class Graphics
    {
        /// <summary>Copies source into dest through the material's shader; the stand-in has no pixels to copy.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) {}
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
}
