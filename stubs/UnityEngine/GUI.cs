// Stand-in for the Unity engine: immediate-mode GUI and gizmos. Text is recorded on EngineHost.ScreenTexts; nothing is drawn.
namespace UnityEngine
{
    public static class GUI
    {
        public static Color color = Color.white;

        public static void Box(Rect position, string text)
        {
            EngineHost.ScreenTexts.Add(new ScreenText { rect = position, text = text, color = color });
        }
    }

    public static class Gizmos
    {
        public static Color color = Color.white;

        public static void DrawSphere(Vector3 center, float radius) {}

        public static void DrawWireSphere(Vector3 center, float radius) {}
    }
}
