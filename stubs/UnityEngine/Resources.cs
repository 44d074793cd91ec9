// Stand-in for the Unity engine: Resources, TextAsset and AssetBundle. Resources load the files under
// <data folder>/Resources by path without extension: text gives a TextAsset, an image a Texture2D, a sound an
// AudioClip, ".mat" a blank Material, ".prefab" a GameObject whose components are the type names listed in it,
// one per line ("MeshFilter Cube.fbx" gives the filter the engine's built-in unit cube).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Assets come from loose files read at run time instead of packed build data, so a file's
    /// extension alone picks the asset type. Each path and requested type stays cached until
    /// UnloadAsset.
    /// </summary>
    public class TextAsset : Object
    {
        public byte[] bytes { get; }
        public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }

        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text)) {}
        internal TextAsset(byte[] bytes) { this.bytes = bytes; }
    }

    /// <summary>A bundle file; the engine's bundle format cannot be read here, so it offers no assets.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) { return File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null; }
        public string[] GetAllAssetNames() { return new string[0]; }
        public T LoadAsset<T>(string name) where T : Object { return null; }
        public void Unload(bool unloadAllLoadedObjects) { Destroy(this); }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();
        static readonly string[] s_Text = { ".txt", ".bytes", ".json", ".xml", ".csv", ".html", ".htm", ".ini", ".def", ".menu", ".tab" };
        static readonly string[] s_Images = { ".png", ".jpg", ".jpeg", ".tga", ".bmp" };
        static readonly string[] s_Sounds = { ".wav", ".ogg" };

        static string Root { get { return Path.Combine(Application.dataPath, "Resources"); } }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        /// <summary>The same path gives the same asset each time; a path with no file of that type gives null.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = path + "|" + systemTypeInstance.Name;
            if (s_Loaded.TryGetValue(key, out Object asset) && asset)
                return asset;
            string folder = Path.GetDirectoryName(Path.Combine(Root, path));
            if (!Directory.Exists(folder))
                return null;
            foreach (string file in Directory.GetFiles(folder, Path.GetFileName(path) + ".*"))
                if (string.Equals(Path.GetFileNameWithoutExtension(file), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase))
                {
                    asset = LoadFile(file, systemTypeInstance);
                    if (asset != null)
                    {
                        s_Loaded[key] = asset;
                        return asset;
                    }
                }
            return null;
        }

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            List<Object> assets = new List<Object>();
            string folder = Path.Combine(Root, path);
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder))
                {
                    Object asset = Load(Path.Combine(path, Path.GetFileNameWithoutExtension(file)).Replace('\\', '/'), systemTypeInstance);
                    if (asset != null && !assets.Contains(asset))
                        assets.Add(asset);
                }
            return assets.ToArray();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            // Only drops the asset from the cache, so the object lives on and the next Load makes
            // a new one, where Unity frees the asset's memory.
            foreach (KeyValuePair<string, Object> pair in new List<KeyValuePair<string, Object>>(s_Loaded))
                if (ReferenceEquals(pair.Value, assetToUnload))
                    s_Loaded.Remove(pair.Key);
        }

        static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            Object asset = null;
            if (ext == ".prefab")
                asset = LoadPrefab(file);
            else if (ext == ".mat")
                asset = new Material(Shader.Find("Standard"));
            else if (Array.IndexOf(s_Images, ext) >= 0 && type != typeof(TextAsset))
            {
                Texture2D texture = new Texture2D(2, 2);
                asset = texture.LoadImage(File.ReadAllBytes(file)) ? texture : null;
            }
            else if (Array.IndexOf(s_Sounds, ext) >= 0)
                asset = AudioClip.FromFile(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file), false);
            else if (Array.IndexOf(s_Text, ext) >= 0)
                asset = new TextAsset(File.ReadAllBytes(file));
            if (asset == null || !type.IsInstanceOfType(asset))
                return null;
            asset.name = Path.GetFileNameWithoutExtension(file);
            return asset;
        }

        static GameObject LoadPrefab(string file)
        {
            GameObject prefab = new GameObject(Path.GetFileNameWithoutExtension(file), true);
            foreach (string line in File.ReadAllLines(file))
            {
                string[] words = line.Trim().Split(' ');
                string typeName = words[0];
                if (typeName.Length == 0 || typeName.StartsWith("//"))
                    continue;
                Type type = Type.GetType("UnityEngine." + typeName) ?? Type.GetType(typeName);
                if (type == null || !typeof(Component).IsAssignableFrom(type))
                    throw new InvalidDataException("Prefab " + file + ": unknown component '" + typeName + "'");
                Component component = prefab.AddComponent(type);
                if (component is MeshFilter filter && words.Length > 1 && words[1] == "Cube.fbx")
                    filter.sharedMesh = BuiltinCube();
            }
            return prefab;
        }

        /// <summary>The engine's built-in cube: eight corners at ±0.5, two triangles a face.</summary>
        static Mesh BuiltinCube()
        {
            // Eight shared corners with no normals or UVs, where Unity's built-in cube has 24
            // vertices so each face gets its own normals and UVs.
            Mesh cube = new Mesh { name = "Cube" };
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            cube.vertices = corners;
            cube.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            return cube;
        }
    }

    public static class Random
    {
        static System.Random s_Random = new System.Random();

        /// <summary>
        /// Uses System.Random, so a seed gives a different sequence than the same seed does in
        /// Unity.
        /// </summary>
        public static void InitState(int seed) { s_Random = new System.Random(seed); }

        /// <summary>0 to 1, both included.</summary>
        public static float value { get { return (float)(s_Random.Next(0, 16777217) / 16777216.0); } }

        public static float Range(float minInclusive, float maxInclusive) { return minInclusive + (maxInclusive - minInclusive) * value; }

        public static int Range(int minInclusive, int maxExclusive) { return maxExclusive <= minInclusive ? minInclusive : s_Random.Next(minInclusive, maxExclusive); }
    }
}
