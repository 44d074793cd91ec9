// Stand-in for the Unity engine: immediate-mode GUI and gizmos. Text drawn on a repaint is recorded on
// EngineHost.ScreenTexts with its screen rectangle and colour; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public class Font : Object {}

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() {}
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIContent
    {
        public string text;
        public Texture image;
        public GUIContent() {}
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public Font font;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset border = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();

        public GUIStyle() {}

        public GUIStyle(GUIStyle other)
        {
            name = other.name; fontSize = other.fontSize; font = other.font; alignment = other.alignment;
            // The padding, margin, border and state objects are shared with other, so changing the
            // copy's normal.textColor changes the original too; the engine's copy constructor
            // gives an independent style.
            wordWrap = other.wordWrap; padding = other.padding; margin = other.margin; border = other.border;
            normal = other.normal; hover = other.hover; active = other.active; focused = other.focused;
        }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            // Nothing is drawn: the text is recorded on a repaint in normal.textColor, and the
            // hover, active, on and focus flags are ignored, though in the engine they pick the
            // style state.
            GUI.Record(position, content.text, this);
        }

        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUI.Record(position, text, this);
        }

        public static GUIStyle none { get { return new GUIStyle(); } }
    }

    public sealed class GUISettings
    {
        public Color cursorColor = Color.white;
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { name = "label" };
        public GUIStyle box = new GUIStyle { name = "box" };
        public GUIStyle button = new GUIStyle { name = "button" };
        public GUIStyle[] customStyles = new GUIStyle[0];
        public GUISettings settings = new GUISettings();
        public Font font;

        /// <summary>The style of that name (case-insensitive); an unknown name throws.</summary>
        public GUIStyle GetStyle(string styleName)
        {
            GUIStyle style = FindStyle(styleName);
            if (style == null)
                throw new ArgumentException("Unable to find style '" + styleName + "' in skin '" + name + "'");
            return style;
        }

        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle style in customStyles)
                if (style != null && string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase))
                    return style;
            // Only label, box and button are built in, so other built-in names such as textField
            // or window give null; the engine's skin defines those styles too.
            foreach (GUIStyle style in new[] { label, box, button })
                if (string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase))
                    return style;
            return null;
        }
    }

    public class TextEditor
    {
        public string text = "";
        // Text is only typed into the stand-in's fields, never selected in them.
        public bool hasSelection { get { return false; } }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static Color contentColor = Color.white;
        public static Color backgroundColor = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static int depth;
        public static bool enabled = true;
        static GUISkin s_Skin;
        static string s_NextName, s_Focused;

        public static GUISkin skin { get { return s_Skin ?? (s_Skin = new GUISkin { name = "DefaultSkin" }); } set { s_Skin = value; } }

        /// <summary>On a repaint, adds the text with its screen rectangle (GUI.matrix applied) and colour to the screen.</summary>
        internal static void Record(Rect position, string text, GUIStyle style)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text))
                return;
            Vector3 min = matrix.MultiplyPoint3x4(new Vector3(position.x, position.y, 0f));
            Vector3 max = matrix.MultiplyPoint3x4(new Vector3(position.xMax, position.yMax, 0f));
            Color c = (style != null ? style.normal.textColor : Color.white) * color * contentColor;
            EngineHost.ScreenTexts.Add(new ScreenText { rect = new Rect(min.x, min.y, max.x - min.x, max.y - min.y), text = text, color = c });
        }

        public static void Label(Rect position, string text) { Record(position, text, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Record(position, text, style); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record(position, content.text, style); }
        public static void Box(Rect position, string text) { Record(position, text, skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { Record(position, text, style); }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) {}
        public static void DrawTexture(Rect position, Texture image) {}

        public static void SetNextControlName(string name) { s_NextName = name; }
        public static void FocusControl(string name) { s_Focused = name; }
        public static string GetNameOfFocusedControl() { return s_Focused ?? ""; }

        /// <summary>A text box: while it has the focus, typed characters are added and Backspace removes the last one.</summary>
        public static string TextArea(Rect position, string text, GUIStyle style)
        {
            string controlName = s_NextName;
            s_NextName = null;
            Event e = Event.current;
            // Editing happens only when the control was named by SetNextControlName and that name
            // matches FocusControl, and it always happens at the end of the text; the engine also
            // gives focus by click and edits at a caret.
            if (e != null && e.type == EventType.KeyDown && controlName != null && controlName == s_Focused)
            {
                if (e.keyCode == KeyCode.Backspace && text.Length > 0)
                    text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ')
                    text += e.character;
            }
            Record(position, text, style);
            return text;
        }

        public static string TextField(Rect position, string text, GUIStyle style) { return TextArea(position, text, style); }

        internal static void Reset()
        {
            color = contentColor = backgroundColor = Color.white;
            matrix = Matrix4x4.identity;
            s_NextName = s_Focused = null;
        }
    }

    public static class GUIUtility
    {
        static readonly Dictionary<int, object> s_StateObjects = new Dictionary<int, object>();

        public static int keyboardControl;
        public static string systemCopyBuffer = "";

        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_StateObjects.TryGetValue(controlID, out object state) || state.GetType() != t)
                s_StateObjects[controlID] = state = Activator.CreateInstance(t);
            return state;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            GUI.matrix = Matrix4x4.Translate(pivotPoint) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.Translate(-pivotPoint) * GUI.matrix;
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            GUI.matrix = Matrix4x4.Translate(pivotPoint) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-pivotPoint) * GUI.matrix;
        }
    }

    /// <summary>Low-level drawing: the stand-in has no pixels, so these keep nothing.</summary>
    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() {}
        public static void PopMatrix() {}
        public static void LoadOrtho() {}
        public static void MultMatrix(Matrix4x4 m) {}
        public static void Begin(int mode) {}
        public static void End() {}
        public static void Color(Color c) {}
        public static void TexCoord2(float x, float y) {}
        public static void Vertex3(float x, float y, float z) {}
    }

    public static class Gizmos
    {
        public static Color color = Color.white;

        public static void DrawSphere(Vector3 center, float radius) {}

        public static void DrawWireSphere(Vector3 center, float radius) {}
    }
}
