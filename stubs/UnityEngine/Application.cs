// Stand-in for the Unity engine: Application, Screen, SystemInfo, QualitySettings and PlayerPrefs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8, Dutch = 9,
        English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17, Hungarian = 18,
        Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26,
        Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34,
        Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41,
        Unknown = 42
    }

    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class Application
    {
        static string s_DataPath, s_PersistentDataPath;

        /// <summary>The data folder: the working folder at start unless the host sets another.</summary>
        public static string dataPath
        {
            get { return s_DataPath ?? (s_DataPath = Directory.GetCurrentDirectory().Replace('\\', '/')); }
            internal set { s_DataPath = value; }
        }

        /// <summary>The user's folder, which the host sets; by default a folder of the user's local application data.</summary>
        public static string persistentDataPath
        {
            get
            {
                // The fallback is a fixed folder named Game under local application data, whereas
                // Unity builds the folder from the company and product names.
                s_PersistentDataPath = s_PersistentDataPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Game").Replace('\\', '/');
                Directory.CreateDirectory(s_PersistentDataPath);	// the engine makes the folder
                return s_PersistentDataPath;
            }
            internal set { s_PersistentDataPath = value; }
        }

        /// <summary>
        /// Always true here, whereas Unity gives false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        public static int targetFrameRate = -1;
        public static bool runInBackground;

        /// <summary>The machine's language, from the current UI culture.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                // Only the languages below are recognised; any other culture, Japanese or Korean
                // for instance, falls back to English, unlike Unity, which reports them.
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "fr": return SystemLanguage.French;
                    case "de": return SystemLanguage.German;
                    case "nl": return SystemLanguage.Dutch;
                    case "pl": return SystemLanguage.Polish;
                    case "hr": case "sr": return SystemLanguage.SerboCroatian;
                    case "es": return SystemLanguage.Spanish;
                    case "it": return SystemLanguage.Italian;
                    case "hu": return SystemLanguage.Hungarian;
                    case "pt": return SystemLanguage.Portuguese;
                    case "sk": return SystemLanguage.Slovak;
                    case "ro": return SystemLanguage.Romanian;
                    case "ru": return SystemLanguage.Russian;
                    case "zh": return CultureInfo.CurrentUICulture.Name.Contains("Hant") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
                }
                return SystemLanguage.English;
            }
        }

        /// <summary>Opening a URL is the host's business: the stand-in writes it to the log.</summary>
        public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }

        /// <summary>The stand-in's log lines carry no stack traces, so there is nothing to choose.</summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) {}

        /// <summary>
        /// Only sets a flag on EngineHost and returns; nothing here stops the process, unlike
        /// Unity, which closes the player.
        /// </summary>
        public static void Quit() { EngineHost.s_QuitRequested = true; }
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;

        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        // As the engine does, the last resolution set is kept between runs in the player prefs.
        public static int width { get { return PlayerPrefs.GetInt("Screenmanager Resolution Width", 1280); } }
        public static int height { get { return PlayerPrefs.GetInt("Screenmanager Resolution Height", 720); } }
        public static bool fullScreen;

        /// <summary>
        /// A fixed list of three 60 Hz modes, unlike Unity, which lists the modes the monitor
        /// supports.
        /// </summary>
        public static Resolution[] resolutions
        {
            get
            {
                return new[]
                {
                    new Resolution { width = 1280, height = 720, refreshRate = 60 },
                    new Resolution { width = 1600, height = 900, refreshRate = 60 },
                    new Resolution { width = 1920, height = 1080, refreshRate = 60 },
                };
            }
        }

        public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }

        /// <summary>
        /// Only stores the size in the player prefs and keeps the fullscreen flag; the refresh rate
        /// is ignored and no window changes.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            PlayerPrefs.SetInt("Screenmanager Resolution Width", width);
            PlayerPrefs.SetInt("Screenmanager Resolution Height", height);
            fullScreen = fullscreen;
        }

        public static void SetResolution(int width, int height, bool fullscreen) { SetResolution(width, height, fullscreen, 0); }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return Environment.MachineName; } }
        public static string operatingSystem { get { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; } }
        /// <summary>
        /// Gives the process architecture, not the processor's name as Unity does.
        /// </summary>
        public static string processorType { get { return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } }
        /// <summary>
        /// Fixed at 0, unlike Unity, which gives the clock speed in MHz.
        /// </summary>
        public static int processorFrequency { get { return 0; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
        public static DeviceType deviceType { get { return EngineHost.DeviceType; } }
        // The stand-in renders nothing: it reports the engine's null graphics device.
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static string graphicsDeviceVersion { get { return "NULL 1.0"; } }
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get { return Rendering.GraphicsDeviceType.Null; } }
        public static int graphicsMemorySize { get { return 0; } }
        public static int graphicsShaderLevel { get { return 0; } }
        public static int maxTextureSize { get { return 16384; } }
    }

    public static class QualitySettings
    {
        public static string[] names { get { return new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" }; } }
        public static int vSyncCount = 1;
        public static int maxQueuedFrames = 2;
        public static float shadowDistance = 150f;

        // The level is kept between runs in the player prefs, as the engine does.
        public static int GetQualityLevel() { return PlayerPrefs.GetInt("UnityGraphicsQuality", 3); }

        public static void SetQualityLevel(int index) { PlayerPrefs.SetInt("UnityGraphicsQuality", Mathf.Clamp(index, 0, names.Length - 1)); }
    }

    /// <summary>Kept in PlayerPrefs.txt in the persistent data folder, one "key=value" line each, written at each change.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static string s_LoadedFrom;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

        static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values == null || s_LoadedFrom != FilePath)
                {
                    s_LoadedFrom = FilePath;
                    s_Values = new Dictionary<string, string>();
                    if (File.Exists(s_LoadedFrom))
                        foreach (string line in File.ReadAllLines(s_LoadedFrom))
                        {
                            int eq = line.IndexOf('=');
                            if (eq > 0)
                                s_Values[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
                        }
                }
                return s_Values;
            }
        }

        public static string GetString(string key, string defaultValue = "") { return Values.TryGetValue(key, out string v) ? v : defaultValue; }
        public static void SetString(string key, string value) { Values[key] = value; Save(); }
        public static int GetInt(string key, int defaultValue = 0) { return int.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { SetString(key, value.ToString(CultureInfo.InvariantCulture)); }
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in Values)
                lines.Add(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
            File.WriteAllLines(FilePath, lines);
        }
    }
}
