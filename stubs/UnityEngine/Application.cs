// Stand-in for the Unity engine: Application and Screen.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string s_DataPath;

        /// <summary>The data folder: the working folder at start unless the host sets another.</summary>
        public static string dataPath
        {
            get { return s_DataPath ?? (s_DataPath = Directory.GetCurrentDirectory()); }
            internal set { s_DataPath = value; }
        }

        public static bool isPlaying { get { return true; } }

        public static void Quit() { EngineHost.s_QuitRequested = true; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
    }
}
