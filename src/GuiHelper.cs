using UnityEngine;

/// <summary>
/// Immediate-mode text and screen helper of the menus. Menus are laid out on a virtual screen 720 units high
/// (960 wide for Normal, 1280 for Wide, the whole screen width for Fit), centred on the real screen; text is
/// measured and printed in the current font (m_Font) at the print cursor, and drawn through UnityEngine.GUI in
/// screen pixels.
/// </summary>
public static class GuiHelper
{
	public enum Alignment
	{
		Near = 0,
		Center = 1,
		Far = 2,
	}

	/// <summary>
	/// The active virtual screen: its size, scale and offset on the real screen, the whole screen (FullRect) and
	/// the visible part that menus may use (SafeArea), both in virtual units.
	/// </summary>
	public class ScreenInfo
	{
		public ScreenMode Mode;
		public float Width;
		public float Height;
		public float Scale;
		public Vector2 Offset;
		public Rect FullRect;
		public Rect SafeArea;
		public int ScreenWidth;
		public int ScreenHeight;
		public bool gwn;
	}

	public const float VirtualHeight = 720f;

	public static GUISkin m_GuiSkin;
	public static GUIStyle m_Label;
	public static BigFontStyle m_Font;
	public static ScreenInfo m_CurrentScreen = new ScreenInfo();
	public static float m_MaxPixelPerLine;
	public static float m_ShrinkLx;
	public static float m_ShrinkRx = 1280f;
	public static bool m_AutoShrinkText = true;
	public static bool m_Captured;
	public static Rect m_TextZone;
	public static Vector2 m_TextPos;
	public static float m_LastPrintLx;
	public static float m_LastPrintRx;
	public static Vector2 m_VirtualMousePos;
	public static Matrix4x4 m_TextMatBak = Matrix4x4.identity;
	public static Color es_Color_Transparent = new Color(0f, 0f, 0f, 0f);

	/// <summary>
	/// Starts the GUI: the game's skin (CGameSys.m_MyGuiSkin, else the engine's) and the default screen.
	/// </summary>
	public static void cph()
	{
		m_GuiSkin = CGameSys.m_pCurrent.m_MyGuiSkin ?? GUI.skin;
		m_Label = new GUIStyle(m_GuiSkin.label);
		SetScreenMode(ScreenMode.Default);
	}

	public static Color cqd(float r, float g, float b, float a)
	{
		return new Color(r, g, b, a);
	}

	public static ScreenInfo SetScreenMode(ScreenMode mode)
	{
		ScreenInfo screen = m_CurrentScreen;
		screen.Mode = mode;
		screen.ScreenWidth = Screen.width;
		screen.ScreenHeight = Screen.height;
		screen.Height = VirtualHeight;
		screen.Scale = Screen.height / VirtualHeight;
		screen.Width = mode == ScreenMode.Wide ? 1280f : (mode == ScreenMode.Fit ? Screen.width / screen.Scale : 960f);
		screen.Offset = new Vector2((Screen.width - screen.Width * screen.Scale) * 0.5f, 0f);
		screen.FullRect = new Rect(-screen.Offset.x / screen.Scale, 0f, Screen.width / screen.Scale, VirtualHeight);
		screen.SafeArea = screen.FullRect;
		screen.gwn = screen.Scale == 1f;
		return screen;
	}

	/// <summary>
	/// The screen changed size (a new resolution or window): the virtual screen is laid out again.
	/// </summary>
	public static void OnPreRender()
	{
		if (m_CurrentScreen.ScreenWidth != Screen.width || m_CurrentScreen.ScreenHeight != Screen.height)
			SetScreenMode(m_CurrentScreen.Mode);
	}

	public static float cra(float x)
	{
		return x * m_CurrentScreen.Scale + m_CurrentScreen.Offset.x;
	}

	public static float crb(float y)
	{
		return y * m_CurrentScreen.Scale + m_CurrentScreen.Offset.y;
	}

	public static float cqy(float width)
	{
		return width * m_CurrentScreen.Scale;
	}

	public static float cqz(float height)
	{
		return height * m_CurrentScreen.Scale;
	}

	public static Vector2 ToScreenPoint(Vector2 point)
	{
		return new Vector2(cra(point.x), crb(point.y));
	}

	public static Rect ToScreenRect(Rect rect)
	{
		return new Rect(cra(rect.x), crb(rect.y), cqy(rect.width), cqz(rect.height));
	}

	/// <summary>
	/// Rotates what is drawn next by angle degrees around a point of the virtual screen.
	/// </summary>
	public static void cpy(float angle, Vector2 pivot)
	{
		GUIUtility.RotateAroundPivot(angle, ToScreenPoint(pivot));
	}

	/// <summary>
	/// The mouse on the virtual screen.
	/// </summary>
	public static void UpdateVirtualMouse()
	{
		Vector3 mouse = Input.mousePosition;
		m_VirtualMousePos = new Vector2((mouse.x - m_CurrentScreen.Offset.x) / m_CurrentScreen.Scale, (Screen.height - mouse.y - m_CurrentScreen.Offset.y) / m_CurrentScreen.Scale);
	}

	public static void SetCaptured(bool captured)
	{
		m_Captured = captured;
	}

	/// <summary>
	/// Paints the whole screen black with the given opacity.
	/// </summary>
	public static void ClearBackground(bool force, float alpha)
	{
		Color saved = GUI.color;
		GUI.color = new Color(0f, 0f, 0f, alpha);
		GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture, ScaleMode.StretchToFill, alpha < 1f);
		GUI.color = saved;
	}

	/// <summary>
	/// Makes the style the current font; the label style takes its GUI style and its size on the screen.
	/// </summary>
	public static void SetFont(BigFontStyle style)
	{
		m_Font = style;
		if (style.GuiStyle != null)
			m_Label = style.GuiStyle;
		m_Label.fontSize = Mathf.RoundToInt(cqz(style.Height));
	}

	static float Advance()
	{
		return m_Font.Width + m_Font.Spacing;
	}

	/// <summary>
	/// The text's lines: its own line breaks, and with wrap, breaks between words so that no line is wider than
	/// m_MaxPixelPerLine (when it is set).
	/// </summary>
	static string[] Lines(string text, bool wrap)
	{
		string[] lines = (text ?? string.Empty).Split('\n');
		if (!wrap || m_MaxPixelPerLine <= 0f)
			return lines;
		int perLine = Mathf.Max(1, (int)(m_MaxPixelPerLine / Advance()));
		System.Collections.Generic.List<string> wrapped = new System.Collections.Generic.List<string>();
		foreach (string line in lines)
		{
			string rest = line;
			while (rest.Length > perLine)
			{
				int cut = rest.LastIndexOf(' ', perLine);
				if (cut <= 0)
					cut = perLine;
				wrapped.Add(rest.Substring(0, cut).TrimEnd());
				rest = rest.Substring(cut).TrimStart();
			}
			wrapped.Add(rest);
		}
		return wrapped.ToArray();
	}

	static Vector2 Size(string[] lines)
	{
		int longest = 0;
		foreach (string line in lines)
			longest = Mathf.Max(longest, line.Length);
		return new Vector2(longest * Advance(), m_Font.Height + (lines.Length - 1) * m_Font.LineHeight);
	}

	public static void MeasureText(out Vector2 size, string text)
	{
		size = Size(Lines(text, false));
	}

	public static void MeasureText(out Vector2 size, bool wordWrap, string text)
	{
		size = Size(Lines(text, wordWrap));
	}

	public static void SetCursor(Vector2 position)
	{
		m_TextPos = position;
	}

	/// <summary>
	/// Prints the text at the cursor in the current font: its colour is the font's BackgroundColor, on a box of
	/// its TextColor when that is not transparent. With auto-shrink, a text wider than maxWidth, or reaching out
	/// of m_ShrinkLx..m_ShrinkRx, is squeezed to fit. The printed zone is kept in m_TextZone (and, with
	/// trackBounds, its left and right edges in m_LastPrintLx/Rx); the cursor ends after the last character.
	/// </summary>
	public static void Print(string text, bool wordWrap, bool trackBounds, float maxWidth)
	{
		string[] lines = Lines(text, wordWrap);
		Vector2 size = Size(lines);
		float squeeze = 1f;
		if (m_AutoShrinkText && size.x > 0f)
		{
			if (maxWidth > 0f && size.x > maxWidth)
				squeeze = maxWidth / size.x;
			float room = m_ShrinkRx - Mathf.Max(m_ShrinkLx, m_TextPos.x);
			if (m_ShrinkRx > m_ShrinkLx && size.x * squeeze > room && room > 0f)
				squeeze = room / size.x;
		}
		size.x *= squeeze;
		m_TextZone = new Rect(m_TextPos, size);
		if (m_Font.TextColor.a > 0f)
		{
			Color saved = GUI.color;
			GUI.color = m_Font.TextColor;
			GUI.DrawTexture(ToScreenRect(m_TextZone), Texture2D.whiteTexture);
			GUI.color = saved;
		}
		m_Label.normal.textColor = m_Font.BackgroundColor;
		for (int i = 0; i < lines.Length; i++)
		{
			float width = lines[i].Length * Advance() * squeeze;
			float x = m_TextPos.x + MenuElement.ApplyAlignment(size.x - width, m_Font.HorizontalAlign);
			GUI.Label(ToScreenRect(new Rect(x, m_TextPos.y + i * m_Font.LineHeight, width, m_Font.Height)), lines[i], m_Label);
		}
		if (trackBounds)
		{
			m_LastPrintLx = m_TextPos.x;
			m_LastPrintRx = m_TextPos.x + size.x;
		}
		m_TextPos = new Vector2(m_TextPos.x + lines[lines.Length - 1].Length * Advance() * squeeze, m_TextPos.y + (lines.Length - 1) * m_Font.LineHeight);
	}

	/// <summary>
	/// A one-line text field at a rectangle of the virtual screen; a maxLength above 0 cuts what is typed.
	/// </summary>
	public static string DrawTextField(Rect rect, string text, GUIStyle style, int maxLength)
	{
		string typed = GUI.TextField(ToScreenRect(rect), text, style);
		return maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
	}
}
