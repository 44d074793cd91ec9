// Stand-in for the Unity engine: Resources, loading the assets under <data folder>/Resources by path without extension.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        /// <summary>The same path gives the same asset each time; a path with no file gives null.</summary>
        public static Object Load(string path)
        {
            if (s_Loaded.TryGetValue(path, out Object asset) && asset)
                return asset;
            string file = FindFile(path);
            if (file == null)
                return null;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".mat": asset = new Material((Shader)null); break;
                default: return null;
            }
            asset.name = Path.GetFileNameWithoutExtension(file);
            s_Loaded[path] = asset;
            return asset;
        }

        static string FindFile(string path)
        {
            string full = Path.Combine(Application.dataPath, "Resources", path);
            string folder = Path.GetDirectoryName(full);
            if (!Directory.Exists(folder))
                return null;
            foreach (string file in Directory.GetFiles(folder, Path.GetFileName(full) + ".*"))
                if (string.Equals(Path.GetFileNameWithoutExtension(file), Path.GetFileName(full), StringComparison.OrdinalIgnoreCase))
                    return file;
            return null;
        }
    }
}
