/// <summary>
/// Defines the style data for menu text widgets. WidgetStyle carries layout, colours, alignment and
/// flags, and ResetDefaults restores only a subset of them. DefaultTextStyle sets a 32 by 32
/// fixed-width cell in black on white, and BigFontStyle builds on it by clearing that flag and
/// fetching a GUIStyle from the GUI skin. TextLabel copies another label's style and keeps a
/// texture loaded from its TextKey, which ReleaseTexture frees.
/// </summary>
public class TextLabel : WidgetStyle
{
	public BigFontStyle FontStyle;
	public string ArrayFactory = string.Empty;
	public MenuImage Texture;
	public string TextKey = string.Empty;

	public TextLabel()
	{
		return;
	}

	public TextLabel(TextLabel source)
	{
		this.ArrayFactory = string.Empty;
		this.TextKey = string.Empty;
		this.CopyStyle(source);
		// The source's LineHeight acts as a factor of Height here, e.g. 1.05 with Height 32 gives
		// 33.6.
		this.LineHeight = this.LineHeight * this.Height;
		this.Alignment = WidgetStyle.FontAlign.joj;
		// Replaces the Texture reference copied by CopyStyle with a fresh lookup of the copied
		// TextKey, or with null when the key is empty.
		this.Texture = (this.TextKey.Length > 0) ? MenuImage.GetImage(this.TextKey, true, false) : null;
		return;
	}

	public void ReleaseTexture()
	{
		// Setting the field to null after Release makes a second call do nothing.
		if (this.Texture != null)
		{
			this.Texture.Release();
			this.Texture = null;
		}
		return;
	}

	public void CopyStyle(TextLabel source)
	{
		// The base call copies the shared WidgetStyle fields, and only the four label fields are
		// added here.
		base.CopyStyle(source);
		this.ArrayFactory = source.ArrayFactory;
		this.FontStyle = source.FontStyle;
		this.TextKey = source.TextKey;
		this.Texture = source.Texture;
		return;
	}

	public void Clear()
	{
		// Texture is not touched here, so a loaded image stays assigned until ReleaseTexture is
		// called.
		this.ResetDefaults();
		this.FontStyle = null;
		this.ArrayFactory = string.Empty;
		this.TextKey = this.ArrayFactory;
		return;
	}
}

public partial class WidgetStyle : CombineSource
{
	public FloatRect Layout = new FloatRect();
	public float Width;
	public float Height;
	public float LineHeight;
	public float Spacing;
	public float Padding;
	public float MaxSize;
	public UnityEngine.Color TextColor;
	public UnityEngine.Color BackgroundColor;
	public UnityEngine.Color BorderColor;
	public float Alpha;
	public bool Visible;
	public bool Disabled;
	public FontAlign Alignment;
	public FontFlags Flags;
	public GuiHelper.Alignment HorizontalAlign;
	public GuiHelper.Alignment VerticalAlign;
	public FontPosition ImageMode;
	public ClearMode kio;

	public enum FontAlign
	{
		Default = 0,
		joh,
		joj,
		Center,
	}

	[System.Flags]
	public enum FontFlags
	{
		FixedWidth = 1,
		Font3D = 2,
	}

	/// <summary>
	/// Where a font's image goes with its text.
	/// </summary>
	public enum FontPosition
	{
		None = 0,
		Image,
		jok,
	}

	public WidgetStyle()
	{
		this.ResetDefaults();
		return;
	}

	public void CopyStyle(WidgetStyle source)
	{
		this.Alignment = source.Alignment;
		this.Width = source.Width;
		this.Height = source.Height;
		this.LineHeight = source.LineHeight;
		this.Spacing = source.Spacing;
		this.Padding = source.Padding;
		this.MaxSize = source.MaxSize;
		this.Flags = source.Flags;
		this.TextColor = source.TextColor;
		this.BackgroundColor = source.BackgroundColor;
		this.BorderColor = source.BorderColor;
		this.HorizontalAlign = source.HorizontalAlign;
		this.VerticalAlign = source.VerticalAlign;
		this.ImageMode = source.ImageMode;
		this.Alpha = source.Alpha;
		this.Layout.CopyFrom(source.Layout);
		this.Visible = source.Visible;
		this.Disabled = source.Disabled;
		return;
	}

	public void ResetDefaults()
	{
		// Only these fields are reset. Sizes, colours, layout and the two alignments keep their
		// values.
		this.Spacing = 0f;
		this.Alignment = WidgetStyle.FontAlign.Default;
		this.Flags = 0;
		this.Alpha = 0f;
		this.Padding = 2f;
		this.Visible = true;
		this.Disabled = false;
		this.MaxSize = 99999f;
		return;
	}
}

public class DefaultTextStyle : WidgetStyle
{
	public DefaultTextStyle(string font)
	{
		this.kio = ClearMode.iht;
		this.BackgroundColor = UnityEngine.Color.white;
		this.TextColor = UnityEngine.Color.black;
		this.Alignment = WidgetStyle.FontAlign.joh;
		this.HorizontalAlign = GuiHelper.Alignment.Near;
		this.VerticalAlign = GuiHelper.Alignment.Near;
		this.Width = 32f;
		this.Height = 32f;
		// 32 × 1.05 gives a LineHeight of 33.6.
		this.LineHeight = this.Height * 1.05f;
		this.Spacing = 0f;
		this.Flags |= WidgetStyle.FontFlags.FixedWidth;
		return;
	}
}

public class BigFontStyle : DefaultTextStyle
{
	public float Scale;
	public const string BigFontName = "BigFont";
	public UnityEngine.GUIStyle GuiStyle;
	public MenuImage CachedTexture;

	public BigFontStyle(string font = "BigFont") : base(font)
	{
		this.Scale = 0f;
		this.Alignment = WidgetStyle.FontAlign.joj;
		this.ImageMode = WidgetStyle.FontPosition.jok;
		// Clears the lowest flag bit, which is the FontFlags.FixedWidth value set by the base constructor
		// only if that flag is 1.
		this.Flags &= (WidgetStyle.FontFlags)(-2);
		// A null font leaves GuiStyle null. If the named style lookup throws, the "BigFont" style
		// is used instead, and that second lookup is not inside the try.
		if (font != null)
		{
			try
			{
				this.GuiStyle = GuiHelper.m_GuiSkin.GetStyle(font);
			}
			catch
			{
				UnityEngine.Debug.LogWarningFormat("Can't find GuiStyle '{0}' for Font, so using default style '{1}'{2}", new object[] {font, BigFontStyle.BigFontName, MenuItem.DescribeLocation()});
				this.GuiStyle = GuiHelper.m_GuiSkin.GetStyle(BigFontStyle.BigFontName);
			}
		}
		return;
	}

	public void ReleaseCache()
	{
		if (this.CachedTexture != null)
		{
			this.CachedTexture.Release();
			this.CachedTexture = null;
		}
		return;
	}
}
