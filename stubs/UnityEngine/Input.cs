// Stand-in for the Unity engine: Input, the keyboard, mouse and legacy joystick state that the host sets (EngineHost.SetKey...).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_HeldBefore = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        internal static readonly List<string> s_Joysticks = new List<string>();
        internal static string s_Typed = "";
        internal static Vector2 s_ScrollDelta;
        internal static Vector3 s_MousePosition, s_MouseBefore;
        static int s_ResetFrame = -1;

        static bool Blocked { get { return s_ResetFrame == Time.frameCount; } }

        public static Vector3 mousePosition { get { return s_MousePosition; } }

        public static bool GetKey(KeyCode key) { return !Blocked && s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return GetKey(key) && !s_HeldBefore.Contains(key); }

        /// <summary>A named axis: "Mouse X"/"Mouse Y" follow the mouse, "Mouse ScrollWheel" the wheel, others the host's values.</summary>
        public static float GetAxis(string axisName)
        {
            if (Blocked)
                return 0f;
            switch (axisName)
            {
                case "Mouse X": return (s_MousePosition.x - s_MouseBefore.x) * 0.1f;
                case "Mouse Y": return (s_MousePosition.y - s_MouseBefore.y) * 0.1f;
                case "Mouse ScrollWheel": return s_ScrollDelta.y * 0.1f;
            }
            // An axis the host never set reads 0 here, while Unity throws an ArgumentException for
            // an axis name not set up in its input settings.
            return s_Axes.TryGetValue(axisName, out float value) ? value : 0f;
        }

        public static string[] GetJoystickNames() { return s_Joysticks.ToArray(); }

        /// <summary>Every key and axis reads as released for the rest of the frame.</summary>
        public static void ResetInputAxes() { s_ResetFrame = Time.frameCount; }

        internal static void EndFrame()
        {
            s_HeldBefore.Clear();
            s_HeldBefore.UnionWith(s_Held);
            s_Typed = "";
            s_ScrollDelta = Vector2.zero;
            s_MouseBefore = s_MousePosition;
        }

        internal static void Reset()
        {
            s_Held.Clear();
            s_HeldBefore.Clear();
            s_Axes.Clear();
            s_Joysticks.Clear();
            s_Typed = "";
            s_ScrollDelta = Vector2.zero;
            s_MousePosition = s_MouseBefore = Vector3.zero;
            s_ResetFrame = -1;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        /// <summary>
        /// These are plain fields here: setting them only stores the value, while Unity shows,
        /// hides, locks or confines the system cursor.
        /// </summary>
        public static bool visible = true;
        public static CursorLockMode lockState;
    }
}
