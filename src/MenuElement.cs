/*
 * Lays out, draws and hit-tests one menu element through GuiHelper's immediate-mode calls, and
 * runs the pad and keyboard directional search between elements. UpdateAnchors and UpdateLayout
 * turn config-driven offsets, sizes and measured text into Origin, Bounds and TextExtent. Render
 * then uses these to draw the skin, an optional child link, the text, the selection symbols and
 * the arrow sub-elements, and finally resolves mouse hover. Text comes from GetFormattedText,
 * which merges the primary text with bound config values through a small cache. During a render
 * pass, focused elements grow the static SearchBounds, while other selectable elements call
 * SeekNeighbor, which scores each against it and keeps the winner in the static Best fields that
 * every element shares.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

public partial class MenuElement
{
	public static float SharedScale;

	/// <summary>
	/// Set when hover has pushed this element's secondary text to the editor item. ResolveHover
	/// reads it so that a later element's hover does not clear that pending text.
	/// </summary>
	public static bool ActionConsumed;

	/// <summary>
	/// Set by GetBoundText just before a bound config value is read, so the value's evaluation can
	/// see which element asked for it.
	/// </summary>
	public static MenuElement ActiveMenu;

	public LangEntry TextSource;

	public LangEntry SecondaryTextSource;

	public string TextOverride;

	public string SecondaryTextOverride;

	public float MaxLineWidth;

	public float ContentWidth;

	public float Rotation;

	public float AspectRatio;

	/// <summary>
	/// Offset added to the render position. UpdateAnchors moves it by anchor changes, and
	/// UpdateLayout shifts it by the aligned text extent.
	/// </summary>
	public Vector2 Origin;

	/// <summary>
	/// Anchor applied on the last UpdateAnchors call. Keeping it lets the next call move Origin by
	/// the difference instead of adding the full anchor again.
	/// </summary>
	public Vector2 PreviousAnchor;

	/// <summary>
	/// Aligned extent from the last UpdateLayout. UpdateLayout adds it back to Origin before
	/// remeasuring, which undoes the previous shift.
	/// </summary>
	public Vector2 TextExtent;

	public BigFontStyle ActiveStyle;

	public TextLabel MenuContext;

	public MenuImage BaseBackground;

	public ConfigAccessor AnimationTimer;

	public ConfigNode ValueSource;

	public ConfigNode FormatValue;

	public ConfigNode[] OffsetSources;

	public ConfigNode[] SizeSources;

	public float Spacing;

	public ChildLink PrimaryLink;

	public ChildLink SecondaryLink;

	public MenuImage Skin;

	public MenuImage HoverSkin;

	public Rect Bounds;

	public CMenuObject3d Model3d;

	public Evaluator.Node NameSource;

	public ResourceCache ResourceLoader;

	/// <summary>
	/// Four entries: the three format arguments last used, then the formatted result in index 3.
	/// </summary>
	public string[] FormatCache;

	/// <summary>
	/// BestRect, BestCandidate, BestPoint and BestScore hold the current winner of the directional
	/// search, written only by RecordBest.
	/// </summary>
	public static Rect BestRect;

	/// <summary>
	/// Union of the focused elements' rects in the current pass. HasSearchBounds tells whether it
	/// has been started.
	/// </summary>
	public static Rect SearchBounds;

	public static bool HasSearchBounds;

	public static MenuElement BestCandidate;

	public static Vector2 BestPoint;

	public static float BestScore;

	public string Label = string.Empty;

	public WidgetStyle BaseStyle = new WidgetStyle();

	/// <summary>
	/// Last rect found under the mouse by ResolveHover.
	/// </summary>
	public static Rect HitRect = default(Rect);

	/// <summary>
	/// Unit step per axis, indexed by the axis value minus one, so the InputAxis order must match
	/// this table.
	/// </summary>
	public static Vector2[] Directions = new Vector2[]
	{
		new Vector2(0f, -1f),
		new Vector2(1f, 0f),
		new Vector2(0f, 1f),
		new Vector2(-1f, 0f)
	};

	/// <summary>
	/// Static scratch array shared by all elements for GetFormattedText's three arguments.
	/// </summary>
	private static readonly string[] FormatArgs = new string[3];

	private static TextBuilder NameBuilder = new TextBuilder();

	public override string ToString()
	{
		return Label ?? "--null--";
	}

	/// <summary>
	/// Copies only the layout and style state. BaseStyle is updated through CopyStyle rather than
	/// reassigned, so this element keeps its own WidgetStyle instance.
	/// </summary>
	public void CopyFrom(MenuElement source)
	{
		MaxLineWidth = source.MaxLineWidth;
		ContentWidth = source.ContentWidth;
		Origin = source.Origin;
		ActiveStyle = source.ActiveStyle;
		BaseStyle.CopyStyle(source.BaseStyle);
		BaseBackground = source.BaseBackground;
		TextExtent = source.TextExtent;
	}

	/// <summary>
	/// Converts a size into the offset that alignment needs. Center gives half the size, Near gives
	/// zero, and any other value gives the full size. For example, 80 with Center gives 40.
	/// </summary>
	public static float ApplyAlignment(float size, GuiHelper.Alignment alignment)
	{
		switch (alignment)
		{
		case GuiHelper.Alignment.Center:
			return size * 0.5f;
		case GuiHelper.Alignment.Near:
			return 0f;
		default:
			return size;
		}
	}

	/// <summary>
	/// Remeasures the content and re-derives TextExtent, Origin and, for text drawn over an image,
	/// the image's Bounds position. An explicit text wins; otherwise an image's Bounds size is
	/// used, then the element's own text, then Bounds again.
	/// </summary>
	public void UpdateLayout(string text = null, bool refreshAnchors = true)
	{
		if (refreshAnchors)
		{
			UpdateAnchors();
		}
		// Undoes the shift applied by the previous call at the end of this method, so Origin
		// returns to its unaligned value before the new extent is subtracted.
		Origin += TextExtent;
		// The line width limit applies only while measuring and is reset to 0 at the end.
		GuiHelper.m_MaxPixelPerLine = MaxLineWidth;
		bool hasText = HasText();
		bool hasImage = Skin != null || NameSource != null;
		if (text != null)
		{
			GuiHelper.MeasureText(out TextExtent, text);
		}
		else if (hasImage)
		{
			TextExtent = Bounds.size;
		}
		else if (hasText)
		{
			// FormatText measures the raw override string, without word wrap or value formatting.
			if ((Flags & MenuFlags.FormatText) != 0)
			{
				GuiHelper.MeasureText(out TextExtent, TextOverride);
			}
			else
			{
				GuiHelper.MeasureText(out TextExtent, (Flags & MenuFlags.WordWrap) != 0, GetFormattedText());
			}
		}
		else
		{
			TextExtent = Bounds.size;
		}
		// Links receive the unaligned measured size, before alignment halves or zeroes it.
		if (PrimaryLink != null)
		{
			PrimaryLink.ContentSize = TextExtent;
		}
		if (SecondaryLink != null)
		{
			SecondaryLink.ContentSize = TextExtent;
		}
		// Turns the size into an alignment offset. For example, centered 100x20 text gives
		// (50,10), and Origin later moves by (-50,-10).
		TextExtent.x = ApplyAlignment(TextExtent.x, GuiHelper.m_Font.HorizontalAlign);
		TextExtent.y = ApplyAlignment(TextExtent.y, GuiHelper.m_Font.VerticalAlign);
		// With both text and image, the image is placed relative to the text: the image's aligned
		// offset is removed and the text's aligned offset is added. TextExtent then follows the
		// text, not the image.
		if (hasText && hasImage && text == null)
		{
			Bounds.position = -TextExtent;
			GuiHelper.MeasureText(out TextExtent, (Flags & MenuFlags.WordWrap) != 0, GetFormattedText());
			TextExtent.x = ApplyAlignment(TextExtent.x, GuiHelper.m_Font.HorizontalAlign);
			TextExtent.y = ApplyAlignment(TextExtent.y, GuiHelper.m_Font.VerticalAlign);
			Bounds.position += TextExtent;
		}
		// Padding comes from the style layout margin on the side the text aligns to. Center
		// alignment adds none.
		if (hasText)
		{
			Vector2 padding = Vector2.zero;
			switch (GuiHelper.m_Font.HorizontalAlign)
			{
			case GuiHelper.Alignment.Near:
				padding.x = BaseStyle.Layout.MinX;
				break;
			case GuiHelper.Alignment.Far:
				padding.x = 0f - BaseStyle.Layout.MaxX;
				break;
			}
			switch (GuiHelper.m_Font.VerticalAlign)
			{
			case GuiHelper.Alignment.Near:
				padding.y = BaseStyle.Layout.MinY;
				break;
			case GuiHelper.Alignment.Far:
				padding.y = 0f - BaseStyle.Layout.MaxY;
				break;
			}
			TextExtent -= padding;
			if (hasImage)
			{
				Bounds.position -= padding;
			}
		}
		Origin -= TextExtent;
		GuiHelper.m_MaxPixelPerLine = 0f;
	}

	/// <summary>
	/// Index 0 reads ValueSource itself, and any other index reads its Next node. A missing source
	/// or Next gives an empty string.
	/// </summary>
	public string GetBoundText(int index = 0)
	{
		if (ValueSource != null)
		{
			ActiveMenu = this;
			if (index != 0)
			{
				if (ValueSource.Next != null)
				{
					return (ValueSource.Next as ConfigNode).AsString();
				}
			}
			else
			{
				return ValueSource.AsString();
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Turns a '+'-joined binding into localized names joined by " + ". With a negative player
	/// index the prefix is null, so the lookup keys are used unprefixed.
	/// </summary>
	public static string DescribeInputBinding(string binding, int playerIndex)
	{
		string[] tokens = GameUtils.SplitTokens(binding, '+');
		string result = string.Empty;
		// Input slots are offset by 3 from the player index.
		string prefix = ((playerIndex >= 0) ? CGameSys.m_pAttachedInput[playerIndex + 3].TypeTag : null);
		for (int i = 0; i < tokens.Length; i++)
		{
			string token = tokens[i];
			if (i > 0)
			{
				result += " + ";
			}
			// Analog tokens are looked up as "Axe" plus the text after the first space plus '<'
			// for negative or '>' otherwise. Without a translation they fall back to "Axe", the
			// axis name and the sign.
			if (GameUtils.StartsWithAt(token, "Analog"))
			{
				string key = "Axe";
				string axisName = string.Empty;
				int space = token.IndexOf(' ');
				if (space >= 0)
				{
					axisName = token.Substring(space + 1);
					key += axisName;
				}
				char sign = (GameUtils.StartsWithAt(token, "AnalogAxeNeg") ? '<' : '>');
				key += sign;
				string localized = MenuManager.GetLocalizedString(prefix + key);
				result += ((localized != null) ? localized : ("Axe " + axisName + ' ' + sign));
				continue;
			}
			// Other tokens try the control and its suffix joined without a space. Next they try
			// the control alone, followed by a space and the suffix. Last, they use the raw token.
			// For example, "Button A" tries "ButtonA", then "Button" followed by " A".
			string control = token;
			string suffix = string.Empty;
			int separator = token.IndexOf(' ');
			if (separator >= 0)
			{
				control = token.Substring(0, separator);
				suffix = token.Substring(separator + 1);
			}
			string text = MenuManager.GetLocalizedString(prefix + control + suffix);
			if (text != null)
			{
				result += text;
				continue;
			}
			text = MenuManager.GetLocalizedString(prefix + control);
			result += ((text != null) ? (text + ' ' + suffix) : token);
		}
		return result;
	}

	/// <summary>
	/// A focused element uses the secondary link when one exists; otherwise it uses the primary
	/// link.
	/// </summary>
	public ChildLink SelectLink(bool selected)
	{
		return (selected && SecondaryLink != null) ? SecondaryLink : PrimaryLink;
	}

	/// <summary>
	/// With a ResourceLoader the skin comes from that cache. Otherwise the previous skin is
	/// released before a new image is fetched.
	/// </summary>
	public void LoadSkin(string name)
	{
		if (ResourceLoader != null)
		{
			Skin = ResourceLoader.Load(name, true);
		}
		else
		{
			Skin?.Release();
			Skin = MenuImage.GetImage(name, true);
		}
		// The Rounded flag mirrors the new skin. -65 is every bit except bit 6, so it clears only
		// Rounded.
		if (Skin.HasRoundCorners())
		{
			Flags |= MenuFlags.Rounded;
		}
		else
		{
			Flags &= (MenuFlags)(-65);
		}
	}

	/// <summary>
	/// Fires the search menu action, then records this element as the best neighbor so far.
	/// </summary>
	public void RecordBest(Rect rect, Vector2 point, float score)
	{
		MenuManager.TriggerMenuAction(ItemSlot.Search, true, ItemSlot.Any, false);
		BestCandidate = this;
		BestRect = rect;
		BestPoint = point;
		BestScore = score;
	}

	/// <summary>
	/// Scores this element's rect as a move target from SearchBounds along PendingAxis, and
	/// replaces the best candidate when it scores lower or when its block rules shield the current
	/// best.
	/// </summary>
	public void SeekNeighbor(Rect rect)
	{
		// A rect counts as lying in the move direction only when both its near edge and its center
		// lie more than 1 pixel beyond SearchBounds on that side.
		bool inDirection;
		switch (PendingAxis)
		{
		case InputAxis.Up:
			inDirection = rect.yMin < SearchBounds.yMin - 1f && rect.center.y < SearchBounds.center.y - 1f;
			break;
		case InputAxis.Down:
			inDirection = rect.yMax > SearchBounds.yMax + 1f && rect.center.y > SearchBounds.center.y + 1f;
			break;
		case InputAxis.Left:
			inDirection = rect.xMin < SearchBounds.xMin - 1f && rect.center.x < SearchBounds.center.x - 1f;
			break;
		default:
			inDirection = rect.xMax > SearchBounds.xMax + 1f && rect.center.x > SearchBounds.center.x + 1f;
			break;
		}
		// Elements flagged Blocks may still be considered off-axis, but only if a block rule applies
		// to them (checked below).
		if (!inDirection && (Flags & MenuFlags.Blocks) == 0)
		{
			return;
		}
		Vector2 direction = Directions[(int)PendingAxis - 1];
		Vector2 origin;
		Vector2 target;
		// The origin is the middle of SearchBounds' leading edge. The target is the point on the
		// rect's facing edge nearest the search center line: the center coordinate clamped into
		// the rect's span.
		switch (PendingAxis)
		{
		case InputAxis.Up:
			origin = new Vector2(SearchBounds.center.x, SearchBounds.yMin);
			target = new Vector2((rect.xMax < SearchBounds.center.x) ? rect.xMax : ((rect.xMin > SearchBounds.center.x) ? rect.xMin : SearchBounds.center.x), rect.yMax);
			break;
		case InputAxis.Down:
			origin = new Vector2(SearchBounds.center.x, SearchBounds.yMax);
			target = new Vector2((rect.xMax < SearchBounds.center.x) ? rect.xMax : ((rect.xMin > SearchBounds.center.x) ? rect.xMin : SearchBounds.center.x), rect.yMin);
			break;
		case InputAxis.Left:
			origin = new Vector2(SearchBounds.xMin, SearchBounds.center.y);
			target = new Vector2(rect.xMax, (rect.yMax < SearchBounds.center.y) ? rect.yMax : ((rect.yMin > SearchBounds.center.y) ? rect.yMin : SearchBounds.center.y));
			break;
		default:
			origin = new Vector2(SearchBounds.xMax, SearchBounds.center.y);
			target = new Vector2(rect.xMin, (rect.yMax < SearchBounds.center.y) ? rect.yMax : ((rect.yMin > SearchBounds.center.y) ? rect.yMin : SearchBounds.center.y));
			break;
		}
		// An off-axis element is kept only if its own block bit stops the move from the origin to
		// its target.
		if (!inDirection && !IsBlocked(origin, target))
		{
			return;
		}
		// A candidate is dropped when the current best's block rules stop the move from the best
		// point to this target.
		if (BestCandidate != null && BestCandidate.IsBlocked(BestPoint, target))
		{
			return;
		}
		// The cosine between the center-to-center vector and the move direction. Above 0.9975 the
		// rect lies almost straight ahead.
		float alignment = Vector2.Dot((rect.center - SearchBounds.center).normalized, direction);
		bool straight = alignment > 0.9975f;
		float score;
		switch (PendingAxis)
		{
		case InputAxis.Up:
		case InputAxis.Down:
		{
			// Vertical moves weigh sideways distance at 0.475. For example, delta (20,-100) scores
			// 100 + 9.5 = 109.5.
			Vector2 delta = target - origin;
			score = Mathf.Abs(delta.y) + Mathf.Abs(delta.x) * 0.475f;
			break;
		}
		default:
		{
			// Horizontal moves weigh vertical distance at 1.5, and nearly straight targets cost a
			// third. For example, delta (-100,20) scores 130, or 42.9 when straight.
			Vector2 delta = target - origin;
			score = Mathf.Abs(delta.x) + Mathf.Abs(delta.y) * 1.5f;
			if (straight)
			{
				score *= 0.33f;
			}
			break;
		}
		}
		// Lerp clamps alignment to 0..1, so the penalty runs from 1x when dead ahead to 2x at or
		// beyond a right angle. For example, alignment 0.98 multiplies by 1.02.
		score *= Mathf.Lerp(2f, 1f, alignment);
		if (BestCandidate == null || score < BestScore || IsBlocked(target, BestPoint))
		{
			if (BestCandidate != null)
			{
				// The outgoing best's block bit for this axis is carried onto the new winner
				// before it is recorded.
				PropagateBlock(BestCandidate);
			}
			RecordBest(rect, target, score);
		}
	}

	/// <summary>
	/// True only when this element has the block bit for the pending axis and the move from 'from'
	/// to 'to' goes more than 0.5 pixels in that axis' direction.
	/// </summary>
	public bool IsBlocked(Vector2 from, Vector2 to)
	{
		if ((Flags & MenuFlags.Blocks) != 0)
		{
			switch (PendingAxis)
			{
			case InputAxis.Up:
				if ((Flags & MenuFlags.BlockUp) != 0 && to.y < from.y - 0.5f)
				{
					return true;
				}
				break;
			case InputAxis.Down:
				if ((Flags & MenuFlags.BlockDown) != 0 && to.y > from.y + 0.5f)
				{
					return true;
				}
				break;
			case InputAxis.Left:
				if ((Flags & MenuFlags.BlockLeft) != 0 && to.x < from.x - 0.5f)
				{
					return true;
				}
				break;
			default:
				if ((Flags & MenuFlags.BlockRight) != 0 && to.x > from.x + 0.5f)
				{
					return true;
				}
				break;
			}
		}
		return false;
	}

	/// <summary>
	/// Copies the block flag for the current axis from the other element onto this one. It only
	/// applies when the other element takes part in blocking (Blocks).
	/// </summary>
	public void PropagateBlock(MenuElement other)
	{
		if ((other.Flags & MenuFlags.Blocks) == 0)
		{
			return;
		}
		switch (PendingAxis)
		{
		case InputAxis.Up:
			if ((other.Flags & MenuFlags.BlockUp) != 0)
			{
				Flags |= MenuFlags.BlockUp;
			}
			break;
		case InputAxis.Down:
			if ((other.Flags & MenuFlags.BlockDown) != 0)
			{
				Flags |= MenuFlags.BlockDown;
			}
			break;
		case InputAxis.Left:
			if ((other.Flags & MenuFlags.BlockLeft) != 0)
			{
				Flags |= MenuFlags.BlockLeft;
			}
			break;
		default:
			if ((other.Flags & MenuFlags.BlockRight) != 0)
			{
				Flags |= MenuFlags.BlockRight;
			}
			break;
		}
	}

	/// <summary>
	/// Draws the element at position plus Origin and returns the hover result, or the child link's
	/// result when hover gave 0. Focus bits in flags select the focused style, the hover skin and
	/// the selection symbols. Statics such as GuiHelper's font state are temporarily changed and
	/// restored.
	/// </summary>
	public int Render(n.CMenu menu, Vector2 position, MenuFlags flags = default(MenuFlags))
	{
		Vector2 start = position;
		bool restoreLayout = false;
		bool usesHoverTexture = false;
		int result = 0;
		int childResult = 0;
		MenuImage image = null;
		// -1 marks that no alpha fade was applied, so the restore step at the end is skipped.
		float savedBaseAlpha = -1f;
		float savedFontAlpha = 0f;
		float savedTextAlpha = 0f;
		// With ImageEx, NameSource names the skin; a changed name reloads it, and the layout is
		// restored afterwards.
		if (NameSource != null && (Flags & MenuFlags.ImageEx) != 0)
		{
			string skinName = NameSource.ToText();
			if (Skin == null || Skin.ImageName != skinName)
			{
				LoadSkin(skinName);
				restoreLayout = true;
			}
		}
		UpdateAnchors();
		ChildLink link = SelectLink((flags & MenuFlags.AnyFocus) != 0);
		if (link != null)
		{
			MenuElement child = link.Element;
			// The child is pulled out by the padding and sized to the content plus padding on both
			// sides. For example, content (100,20) with padding (4,2) gives (108,24).
			child.Origin = Origin;
			child.Origin -= link.Padding;
			child.Bounds.size = link.ContentSize + link.Padding * 2f;
			// The child receives the focus bits (the mask 3) only when a secondary link exists,
			// plus bit 19, which marks a child-link render.
			childResult = child.Render(menu, position, (MenuFlags)(((SecondaryLink != null) ? ((int)flags & 3) : 0) | 0x80000));
		}
		TextLabel selectedLabel = MenuContext ?? (menu?.SelectedStyle);
		// The focused font path copies the selected label's style and temporarily swaps in this
		// element's GuiStyle while setting the font. NoFontSizeChange, or no TextSource, keeps the
		// base sizes. The changed font means a relayout, which is undone at the end.
		if ((flags & MenuFlags.AnyFocus) != 0 && selectedLabel != null && (Flags & (MenuFlags.NoFontChange | MenuFlags.OnlyBgChange)) == 0 && (flags & MenuFlags.gpl) == 0)
		{
			selectedLabel.FontStyle.CopyStyle(selectedLabel);
			selectedLabel.FontStyle.CachedTexture = selectedLabel.Texture;
			GUIStyle savedGuiStyle = selectedLabel.FontStyle.GuiStyle;
			selectedLabel.FontStyle.GuiStyle = ActiveStyle.GuiStyle;
			if ((Flags & MenuFlags.NoFontSizeChange) != 0 || TextSource == null)
			{
				selectedLabel.FontStyle.Width = BaseStyle.Width;
				selectedLabel.FontStyle.Height = BaseStyle.Height;
				selectedLabel.FontStyle.LineHeight = BaseStyle.LineHeight;
				selectedLabel.FontStyle.Spacing = BaseStyle.Spacing;
				selectedLabel.FontStyle.Padding = BaseStyle.Padding;
				selectedLabel.FontStyle.MaxSize = BaseStyle.MaxSize;
			}
			GuiHelper.SetFont(selectedLabel.FontStyle);
			GuiHelper.m_Font.HorizontalAlign = BaseStyle.HorizontalAlign;
			GuiHelper.m_Font.VerticalAlign = BaseStyle.VerticalAlign;
			selectedLabel.FontStyle.GuiStyle = savedGuiStyle;
			UpdateLayout(null, false);
			restoreLayout = true;
		}
		else
		{
			// The unfocused path, also taken when font changes are suppressed, starts from the
			// base style. OnlyBgChange focus swaps in only the selected label's texture.
			ActiveStyle.CopyStyle(BaseStyle);
			if ((flags & MenuFlags.AnyFocus) != 0 && (Flags & MenuFlags.OnlyBgChange) != 0 && selectedLabel != null && selectedLabel.Texture != null)
			{
				ActiveStyle.CachedTexture = selectedLabel.Texture;
			}
			else
			{
				ActiveStyle.CachedTexture = BaseBackground;
			}
			GuiHelper.SetFont(ActiveStyle);
			// Text bound to a value is remeasured when the horizontal alignment is not the enum's
			// zero value, and Forced always remeasures.
			if ((ValueSource != null && 0 != (int)GuiHelper.m_Font.HorizontalAlign) || (flags & MenuFlags.Forced) != 0)
			{
				UpdateLayout(null, false);
			}
		}
		position += Origin;
		if ((Flags & MenuFlags.TimeAlpha) != 0 && AnimationTimer != null)
		{
			// The timer holds a start time at 0 and a duration at 1. Once start + duration has
			// passed, nothing is drawn and 0 is returned.
			float duration = (float)AnimationTimer.GetFloat(1);
			float remaining = (float)(AnimationTimer.GetDouble(0) + duration - GameUtils.ScaledTime);
			if (remaining < 0f)
			{
				return result;
			}
			if (remaining < duration)
			{
				// Alpha scales by the remaining fraction. For example, 0.5 s left of 2 s
				// multiplies alphas by 0.25. The originals are saved for the restore step.
				float fade = remaining / duration;
				savedBaseAlpha = BaseStyle.BackgroundColor.a;
				savedFontAlpha = GuiHelper.m_Font.BackgroundColor.a;
				savedTextAlpha = GuiHelper.m_Font.TextColor.a;
				GuiHelper.m_Font.BackgroundColor.a *= fade;
				BaseStyle.BackgroundColor.a *= fade;
				GuiHelper.m_Font.TextColor.a *= fade;
			}
		}
		Rect rect = Bounds;
		rect.position += position;
		// Without ImageEx, NameSource names a 3D model shown through the menu camera instead.
		if (NameSource != null && 0 == (Flags & MenuFlags.ImageEx))
		{
			UpdateModelView(position);
		}
		if (Skin != null)
		{
			image = Skin;
			// The hover skin is used when the element is focused, or when the mouse is over a
			// non-selectable element during the current render and gpr is not set.
			if ((flags & MenuFlags.AnyFocus) != 0 || (HoverSkin != null && MenuManager.IsCurrentRender && 0 == (flags & MenuFlags.Selectable) && 0 == (Flags & MenuFlags.gpr) && rect.Contains(MenuManager.LastMousePos)))
			{
				if (HoverSkin != null)
				{
					image = HoverSkin;
				}
				else if (0 == (Flags & MenuFlags.NoImageSelected) && MenuManager.ExtraTexture != null && 0 == (Flags & MenuFlags.Rounded))
				{
					usesHoverTexture = true;
					image = MenuManager.ExtraTexture;
					image.SetTexture(Skin.GetTexture());
				}
			}
			if (!image.HasFlag(MenuImage.ImageFlags.jhh))
			{
				image.Draw(rect, this);
			}
			if (link == null && 0 == (Flags & MenuFlags.NoRenderPosUpdate))
			{
				// Records the drawn far corner relative to the start position, unless a link or
				// NoRenderPosUpdate takes over.
				MenuManager.ItemOffsetXEntry.SetDouble(rect.xMax - start.x);
				MenuManager.ItemOffsetYEntry.SetDouble(rect.yMax - start.y);
			}
			if (usesHoverTexture)
			{
				MenuManager.ExtraTexture.SetTexture(null);
			}
			// Normalizes negative sizes so later Contains and union tests see a positive rect.
			if (0f > rect.width)
			{
				float xMax = rect.xMax;
				rect.width = 0f - rect.width;
				rect.x = xMax;
			}
			if (0f > rect.height)
			{
				float yMax = rect.yMax;
				rect.height = 0f - rect.height;
				rect.y = yMax;
				position.y -= rect.height;
			}
		}
		if ((flags & MenuFlags.AnyFocus) != 0 && 0 == (flags & MenuFlags.gpq))
		{
			// The mouse position along the rect becomes a 0..1 strength. Values outside that range
			// are stored as -1.
			if ((Flags & MenuFlags.Vertical) != 0)
			{
				if (MenuManager.LastMousePos.y >= rect.y && MenuManager.LastMousePos.y <= rect.yMax)
				{
					MenuManager.AnalogStrength = (MenuManager.LastMousePos.y - rect.y) / rect.height;
				}
			}
			else if (MenuManager.LastMousePos.x >= rect.x && MenuManager.LastMousePos.x <= rect.xMax)
			{
				MenuManager.AnalogStrength = (MenuManager.LastMousePos.x - rect.x) / rect.width;
			}
			if (0f > MenuManager.AnalogStrength || 1f < MenuManager.AnalogStrength)
			{
				MenuManager.AnalogStrength = -1f;
			}
		}
		bool hasText = HasText();
		if (hasText || ((flags & MenuFlags.AnyFocus) != 0 && (Skin != null || (!hasText && (Flags & MenuFlags.NoImageSelected) != 0))))
		{
			float fontWidth = GuiHelper.m_Font.Width;
			bool autoShrink = GuiHelper.m_AutoShrinkText;
			ActiveStyle.Scale = Spacing;
			if (hasText)
			{
				GuiHelper.m_MaxPixelPerLine = MaxLineWidth;
				// For the field being edited, its background colour is handed to MenuManager and
				// made transparent here.
				if (this == MenuManager.EditField)
				{
					MenuManager.TextColor = GuiHelper.m_Font.BackgroundColor;
					MenuManager.EditTextOffset = position;
					GuiHelper.m_Font.BackgroundColor.a = 0f;
				}
				GuiHelper.SetCursor(position);
				GuiHelper.Print(GetFormattedText(), (Flags & MenuFlags.WordWrap) != 0, true, ContentWidth);
				Vector2 textSize = GuiHelper.m_TextZone.size;
				MenuManager.CaretXEntry.SetDouble(GuiHelper.m_TextPos.x - start.x);
				MenuManager.CaretYEntry.SetDouble(GuiHelper.m_TextPos.y - start.y);
				if (link == null && image == null && 0 == (Flags & MenuFlags.NoRenderPosUpdate))
				{
					MenuManager.ItemOffsetXEntry.SetDouble(position.x + textSize.x + GuiHelper.m_Font.Layout.MaxX - start.x);
					MenuManager.ItemOffsetYEntry.SetDouble(position.y + textSize.y + GuiHelper.m_Font.Layout.MaxY - start.y);
				}
				// Without an image, the rect shrinks to the printed span plus layout margins, so
				// hover and search use the text's bounds.
				if (image == null)
				{
					rect.x = GuiHelper.m_LastPrintLx - GuiHelper.m_Font.Layout.MinX;
					rect.xMax = GuiHelper.m_LastPrintRx + GuiHelper.m_Font.Layout.MaxX;
					rect.y = position.y - GuiHelper.m_Font.Layout.MinY;
					rect.yMax = position.y + textSize.y + GuiHelper.m_Font.Layout.MaxY;
				}
			}
			// Selection symbols are handed to MenuManager only for focused elements with no
			// secondary link and without NoSymbolSelected.
			if ((flags & MenuFlags.AnyFocus) != 0 && (hasText || !usesHoverTexture || (flags & MenuFlags.FocusedAlt) != 0) && SecondaryLink == null && 0 == (Flags & MenuFlags.NoSymbolSelected))
			{
				float fontHeight = GuiHelper.m_Font.Height;
				float left = rect.x;
				float top = rect.y;
				GuiHelper.m_AutoShrinkText = false;
				Vector2 areaSize = ((image != null || hasText) ? rect.size : Bounds.size);
				float symbolScale = ((menu != null) ? menu.SymbolScale : 1f);
				GuiHelper.m_Font.Width = fontWidth * symbolScale;
				GuiHelper.m_Font.Height *= symbolScale;
				string firstArrow;
				string secondArrow;
				if (0 != (Flags & MenuFlags.Vertical))
				{
					if ((flags & MenuFlags.FocusedAlt) != 0)
					{
						secondArrow = MenuManager.ArrowDownText;
						firstArrow = MenuManager.ArrowUpText;
					}
					else
					{
						firstArrow = MenuManager.ArrowDownText;
						secondArrow = MenuManager.ArrowUpText;
					}
					GuiHelper.MeasureText(out var arrowSize, firstArrow);
					float arrowHeight = arrowSize.y;
					GuiHelper.m_Font.TextColor = GuiHelper.es_Color_Transparent;
					// The pulse swings between 0.1 and 0.5 of the arrow height, and reach equals
					// its maximum. For example, a 20-pixel arrow pulses 2 to 10 pixels, and the
					// rect grows by 10 plus the arrow size.
					float pulse = arrowHeight * 0.2f * (Mathf.Sin((float)(GameUtils.ScaledTime * 10.0)) + 1.5f);
					float reach = arrowHeight * 0.2f * 2.5f;
					rect.y = position.y - arrowSize.y - reach;
					MenuManager.FirstSelection.Pos.y = position.y - pulse - arrowSize.y;
					GuiHelper.MeasureText(out arrowSize, secondArrow);
					rect.yMax = top + areaSize.y + reach + arrowSize.y;
					MenuManager.FirstSelection.Pos.x = position.x + areaSize.x * 0.5f - arrowSize.x * 0.5f * symbolScale;
					MenuManager.SecondSelection.Pos.x = MenuManager.FirstSelection.Pos.x;
					MenuManager.SecondSelection.Pos.y = top + pulse + areaSize.y;
				}
				else
				{
					if ((flags & MenuFlags.FocusedAlt) != 0)
					{
						secondArrow = MenuManager.ArrowRightText;
						firstArrow = MenuManager.ArrowLeftText;
					}
					else
					{
						firstArrow = MenuManager.ArrowRightText;
						secondArrow = MenuManager.ArrowLeftText;
					}
					GuiHelper.MeasureText(out var arrowSize, firstArrow);
					float arrowWidth = arrowSize.x;
					GuiHelper.m_Font.TextColor = GuiHelper.es_Color_Transparent;
					// Horizontal symbols use a quarter of the arrow width, so the pulse runs 0.125
					// to 0.625 of the width and reach equals the maximum.
					float pulse = arrowWidth * 0.25f * (Mathf.Sin((float)GameUtils.ScaledTime * 10f) + 1.5f);
					float reach = arrowWidth * 0.25f * 2.5f;
					rect.x = left - arrowSize.x - reach;
					MenuManager.FirstSelection.Pos.x = left - arrowSize.x - pulse;
					GuiHelper.MeasureText(out arrowSize, secondArrow);
					rect.xMax = left + areaSize.x + reach + arrowSize.x;
					MenuManager.FirstSelection.Pos.y = top + areaSize.y * 0.5f - arrowSize.y * 0.5f * symbolScale;
					MenuManager.SecondSelection.Pos.x = left + areaSize.x + pulse;
					MenuManager.SecondSelection.Pos.y = MenuManager.FirstSelection.Pos.y;
				}
				MenuManager.IsMouseHeld = true;
				MenuManager.FirstSelection.String = firstArrow;
				MenuManager.SecondSelection.String = secondArrow;
				MenuManager.MainStyle = GuiHelper.m_Font;
				MenuManager.PrimaryBuffer.CopyStyle(GuiHelper.m_Font);
				MenuManager.MenuGuiStyle = ActiveStyle.GuiStyle;
				GuiHelper.m_Font.Height = fontHeight;
			}
			// Restores the auto-shrink setting and font width changed for the symbols; the height
			// was restored above.
			GuiHelper.m_AutoShrinkText = autoShrink;
			GuiHelper.m_Font.Width = fontWidth;
		}
		if ((Flags & MenuFlags.Arrows) != 0 && (flags & MenuFlags.Selectable) != 0)
		{
			// -8 clears Focused, FocusedAlt and Forced, and the arrows always render with gpq.
			MenuFlags arrowFlags = (flags & (MenuFlags)(-8)) | MenuFlags.gpq;
			if ((Flags & MenuFlags.Vertical) != 0)
			{
				MenuElement upArrow = MenuManager.ArrowUpItem.Display;
				MenuElement downArrow = MenuManager.ArrowDownItem.Display;
				Vector2 upAnchor;
				upAnchor.x = rect.x + rect.width * 0.5f;
				upAnchor.y = rect.y;
				Vector2 downAnchor;
				downAnchor.x = upAnchor.x;
				downAnchor.y = rect.yMax;
				float width = rect.width;
				// Vertical arrows take the element's width and the height that their aspect ratio
				// gives, and the rect grows to include them for the mouse test.
				if ((Flags & MenuFlags.ArrowBack) != 0)
				{
					upArrow.Bounds.height = width / upArrow.AspectRatio;
					upArrow.Bounds.width = width;
					rect.yMin -= upArrow.Bounds.height;
				}
				if ((Flags & MenuFlags.ArrowForward) != 0)
				{
					downArrow.Bounds.height = width / downArrow.AspectRatio;
					downArrow.Bounds.width = width;
					rect.height += downArrow.Bounds.height;
				}
				bool insideRect = rect.Contains(MenuManager.LastMousePos);
				if ((Flags & MenuFlags.ArrowBack) != 0)
				{
					upArrow.ActiveStyle.CopyStyle(upArrow.BaseStyle);
					GuiHelper.SetFont(upArrow.ActiveStyle);
					upArrow.UpdateLayout();
					Rect upRect = upArrow.Bounds;
					upRect.position += upAnchor + upArrow.Origin;
					// An arrow gets focus when the mouse is on it, or inside the grown rect on its
					// half. With only one arrow, the whole rect counts. A focused element's arrows
					// stay focused while the mouse is outside.
					if (upRect.Contains(MenuManager.LastMousePos) || (insideRect && ((Flags & MenuFlags.ArrowForward) == 0 || MenuManager.LastMousePos.y < rect.y + rect.height * 0.5f)))
					{
						MenuManager.HoverRect = upRect;
						arrowFlags |= MenuFlags.AnyFocus;
					}
					else if (!insideRect && (flags & MenuFlags.AnyFocus) != 0)
					{
						arrowFlags |= MenuFlags.AnyFocus;
					}
					upArrow.Render(menu, upAnchor, arrowFlags);
				}
				if ((Flags & MenuFlags.ArrowForward) != 0)
				{
					downArrow.ActiveStyle.CopyStyle(downArrow.BaseStyle);
					GuiHelper.SetFont(downArrow.ActiveStyle);
					downArrow.UpdateLayout();
					Rect downRect = downArrow.Bounds;
					downRect.position += downAnchor + downArrow.Origin;
					if (downRect.Contains(MenuManager.LastMousePos) || (insideRect && ((Flags & MenuFlags.ArrowBack) == 0 || MenuManager.LastMousePos.y > rect.y + rect.height * 0.5f)))
					{
						MenuManager.FocusRect = downRect;
						arrowFlags |= MenuFlags.AnyFocus;
					}
					else if (!insideRect && (flags & MenuFlags.AnyFocus) != 0)
					{
						arrowFlags |= MenuFlags.AnyFocus;
					}
					else
					{
						// -4 clears both focus bits.
						arrowFlags &= (MenuFlags)(-4);
					}
					downArrow.Render(menu, downAnchor, arrowFlags);
				}
			}
			else
			{
				MenuElement leftArrow = MenuManager.ArrowLeftItem.Display;
				MenuElement rightArrow = MenuManager.ArrowRightItem.Display;
				Vector2 leftAnchor;
				leftAnchor.x = rect.x;
				leftAnchor.y = rect.y + rect.height * 0.5f;
				Vector2 rightAnchor;
				rightAnchor.x = rect.xMax;
				rightAnchor.y = leftAnchor.y;
				float height = rect.height;
				// Horizontal arrows take the element's height and the width that their aspect
				// ratio gives.
				if ((Flags & MenuFlags.ArrowBack) != 0)
				{
					leftArrow.Bounds.height = height;
					leftArrow.Bounds.width = height * leftArrow.AspectRatio;
					rect.xMin -= leftArrow.Bounds.width;
				}
				if ((Flags & MenuFlags.ArrowForward) != 0)
				{
					rightArrow.Bounds.height = height;
					rightArrow.Bounds.width = height * rightArrow.AspectRatio;
					rect.width += rightArrow.Bounds.width;
				}
				bool insideRect = rect.Contains(MenuManager.LastMousePos);
				if ((Flags & MenuFlags.ArrowBack) != 0)
				{
					leftArrow.ActiveStyle.CopyStyle(leftArrow.BaseStyle);
					GuiHelper.SetFont(leftArrow.ActiveStyle);
					leftArrow.UpdateLayout();
					Rect leftRect = leftArrow.Bounds;
					leftRect.position += leftAnchor + leftArrow.Origin;
					if (leftRect.Contains(MenuManager.LastMousePos) || (insideRect && ((Flags & MenuFlags.ArrowForward) == 0 || MenuManager.LastMousePos.x < rect.x + rect.width * 0.5f)))
					{
						MenuManager.HoverRect = leftRect;
						arrowFlags |= MenuFlags.AnyFocus;
					}
					else if (!insideRect && (flags & MenuFlags.AnyFocus) != 0)
					{
						arrowFlags |= MenuFlags.AnyFocus;
					}
					// PendingAxis is cleared while an arrow renders, so the arrow does not run the
					// neighbor search. It is restored afterwards.
					InputAxis savedAxis = PendingAxis;
					PendingAxis = InputAxis.None;
					leftArrow.Render(menu, leftAnchor, arrowFlags);
					PendingAxis = savedAxis;
				}
				if ((Flags & MenuFlags.ArrowForward) != 0)
				{
					rightArrow.ActiveStyle.CopyStyle(rightArrow.BaseStyle);
					GuiHelper.SetFont(rightArrow.ActiveStyle);
					rightArrow.UpdateLayout();
					Rect rightRect = rightArrow.Bounds;
					rightRect.position += rightAnchor + rightArrow.Origin;
					if (rightRect.Contains(MenuManager.LastMousePos) || (insideRect && ((Flags & MenuFlags.ArrowBack) == 0 || MenuManager.LastMousePos.x > rect.x + rect.width * 0.5f)))
					{
						MenuManager.FocusRect = rightRect;
						arrowFlags |= MenuFlags.AnyFocus;
					}
					else if (!insideRect && (flags & MenuFlags.AnyFocus) != 0)
					{
						arrowFlags |= MenuFlags.AnyFocus;
					}
					else
					{
						arrowFlags &= (MenuFlags)(-4);
					}
					InputAxis savedAxis = PendingAxis;
					PendingAxis = InputAxis.None;
					rightArrow.Render(menu, rightAnchor, arrowFlags);
					PendingAxis = savedAxis;
				}
			}
		}
		if (Rotation != 0f)
		{
			// Shrinks the rect for a rotation in radians. For example, at 0.785 (45 degrees),
			// max(|cos|,|sin|) is 0.707, giving a ratio of 0.146, so a 100-wide rect loses 14.6 on
			// each side.
			float insetRatio = (1f - Mathf.Max(Mathf.Abs(Mathf.Cos(Rotation)), Mathf.Abs(Mathf.Sin(Rotation)))) * 0.5f;
			float inset = rect.width * insetRatio;
			rect.x += inset;
			rect.xMax -= inset;
			inset = rect.height * insetRatio;
			rect.y += inset;
			rect.yMax -= inset;
		}
		// Focused rects grow SearchBounds. Other selectable elements are scored as move targets
		// while a move is pending during the current render.
		if ((flags & MenuFlags.AnyFocus) != 0)
		{
			if (HasSearchBounds)
			{
				GameUtils.UnionRect(ref SearchBounds, ref rect);
			}
			else
			{
				SearchBounds = rect;
				HasSearchBounds = true;
			}
		}
		else if (InputAxis.None != PendingAxis && MenuManager.IsCurrentRender && (flags & MenuFlags.Selectable) != 0)
		{
			SeekNeighbor(rect);
		}
		result = ResolveHover(rect, flags);
		if (savedBaseAlpha >= 0f)
		{
			BaseStyle.BackgroundColor.a = savedBaseAlpha;
			GuiHelper.m_Font.BackgroundColor.a = savedFontAlpha;
			GuiHelper.m_Font.TextColor.a = savedTextAlpha;
		}
		// Brings the font and layout back to the base style after a focused or skin-change
		// relayout, so the next frame starts from base measurements.
		if (restoreLayout)
		{
			ActiveStyle.CopyStyle(BaseStyle);
			GuiHelper.SetFont(ActiveStyle);
			UpdateLayout(null, false);
		}
		return (result != 0) ? result : childResult;
	}

	/// <summary>
	/// Builds or reuses the 3D model that NameSource names, replacing the previous one when the
	/// name changes, and aims the menu camera's viewport over the element's Bounds.
	/// </summary>
	public void UpdateModelView(Vector2 position)
	{
		string modelName = NameSource.ToText();
		if (Model3d == null || Model3d.name != modelName)
		{
			if (Model3d != null)
			{
				UnityEngine.Object.Destroy(Model3d.gameObject);
			}
			GameObject model = CGameSys.InstantiateModel(modelName, CGameSys.ModelSet.Menu);
			Model3d = model.AddComponent<CMenuObject3d>();
			Model3d.name = modelName;
			GameUtils.SetLayerRecursive(Model3d.transform, LayerMask.NameToLayer("Menu3D"));
			GameUtils.SetProbeUsageRecursive(Model3d.transform, LightProbeUsage.Off, ReflectionProbeUsage.Off);
		}
		else
		{
			Model3d.EnableVisible();
		}
		Camera menuCamera = CGameSys.m_pCurrent.m_CameraMenu3D;
		if (CGameSys.m_VisibilityCameraMenu3D.EnableVisible())
		{
			GameObject modelObject = Model3d.gameObject;
			Vector3 size = GameUtils.GetBoundsSize(modelObject);
			float extent = Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y));
			float margin = 1.25f;
			// Distance at which the model's larger extent, with a 1.25 margin, fills the field of
			// view. For example, with extent 2 and a 60 degree FOV: 1.25 / tan 30 = 2.17.
			float distance = extent * margin * 0.5f / Mathf.Tan(menuCamera.fieldOfView * 0.5f * ((float)Math.PI / 180f));
			modelObject.transform.localPosition = menuCamera.transform.localPosition + new Vector3(0f, 0f, distance);
			Rect viewport = Bounds;
			viewport.position = position;
			viewport = GuiHelper.ToScreenRect(viewport);
			// GUI rects grow downward, while camera pixel rects start at the bottom of the screen,
			// so the y value is flipped.
			viewport.y = (float)Screen.height - viewport.yMax;
			// Grows the viewport by the same 1.25 margin about its center, then shifts it by half
			// a pixel.
			viewport.position = viewport.center - viewport.size * margin * 0.5f;
			viewport.size *= margin;
			viewport.position = viewport.center - viewport.size * 0.5f;
			viewport.position -= new Vector2(0.5f, 0.5f);
			menuCamera.pixelRect = viewport;
			// The clip planes keep 2 units on each side of the model's distance, with a near plane
			// of at least 0.1.
			menuCamera.nearClipPlane = Mathf.Max(0.1f, distance - 2f);
			menuCamera.farClipPlane = distance + 2f;
		}
	}

	/// <summary>
	/// An override string takes priority over the language entry.
	/// </summary>
	public string GetPrimaryText()
	{
		return TextOverride ?? TextSource.GetText(false);
	}

	/// <summary>
	/// With a bound value, the primary text is a format string whose arguments are the value and
	/// its Next node. Each argument is compared by string value with the cache. The first
	/// difference refreshes the cache from that index onward and reformats; otherwise the cached
	/// result is returned.
	/// </summary>
	public string GetFormattedText()
	{
		if (ValueSource != null)
		{
			if (FormatCache == null)
			{
				FormatCache = new string[4];
			}
			FormatArgs[0] = GetPrimaryText();
			FormatArgs[1] = GetBoundText();
			FormatArgs[2] = GetBoundText(1);
			for (int i = 0; i < 3; i++)
			{
				if (FormatArgs[i] != FormatCache[i])
				{
					for (int j = i; j < 3; j++)
					{
						FormatCache[j] = FormatArgs[j];
					}
					FormatCache[3] = string.Format(FormatArgs[0], FormatArgs[1], FormatArgs[2]);
					break;
				}
			}
			return FormatCache[3];
		}
		return GetPrimaryText();
	}

	/// <summary>
	/// True if there is a language entry or an override. Either way, GetPrimaryText has a source.
	/// </summary>
	public bool HasText()
	{
		if (TextSource == null)
		{
			return TextOverride != null;
		}
		return true;
	}

	public bool HasSecondaryText()
	{
		if (SecondaryTextSource == null)
		{
			return SecondaryTextOverride != null;
		}
		return true;
	}

	public string GetSecondaryFormat()
	{
		return SecondaryTextOverride ?? SecondaryTextSource.GetText(false);
	}

	/// <summary>
	/// Returns 0 when this is not the current render, the rect has no width, or the mouse is not
	/// over it. It returns -2 for hover without a redraw request; otherwise -1 or 1 for the top or
	/// left half versus the bottom or right half.
	/// </summary>
	public int ResolveHover(Rect rect, MenuFlags flags)
	{
		int result = 0;
		if (MenuManager.IsCurrentRender && 0f < rect.width)
		{
			bool hovered = rect.Contains(MenuManager.LastMousePos);
			if (!hovered)
			{
				// A 3D object connected to the current item can report hover when the 2D rect does
				// not. Unity's bool conversion skips missing objects.
				C3dMenuObject connected = MenuItem.CurrentItem.GetConnected3dObject(ItemSlot.None);
				if ((bool)connected)
				{
					hovered = connected.m_MouseIn;
				}
			}
			if (hovered)
			{
				HitRect = rect;
				if (!MenuManager.RedrawRequested)
				{
					result = -2;
					// Without a redraw request, only non-selectable elements flagged
					// ShowIfUnselectable push their secondary text to the editor item.
					if (HasSecondaryText() && MenuManager.EditorItem != null && 0 == (flags & MenuFlags.Selectable) && 0 != (Flags & MenuFlags.ShowIfUnselectable))
					{
						MenuManager.EditorItem.ApplyDisplay(this);
						ActionConsumed = true;
					}
				}
				else
				{
					if (HasSecondaryText() && MenuManager.EditorItem != null && (0 != (flags & MenuFlags.Selectable) || 0 != (Flags & MenuFlags.ShowIfUnselectable)))
					{
						MenuManager.EditorItem.ApplyDisplay(this);
						ActionConsumed = true;
					}
					else if (0 != (flags & MenuFlags.Selectable) && MenuManager.EditorItem != null && !ActionConsumed)
					{
						MenuManager.EditorItem.ClearPending();
					}
					result = ((0 != (Flags & MenuFlags.Vertical)) ? ((!(MenuManager.LastMousePos.y < rect.y + rect.height * 0.5f)) ? 1 : (-1)) : ((!(MenuManager.LastMousePos.x < rect.x + rect.width * 0.5f)) ? 1 : (-1)));
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Sets this element's text to the help or secondary text of source, or of a stepped sibling
	/// item for ImageGi value items, and returns that text.
	/// </summary>
	public string ResolveTarget(MenuElement source, MenuItem item = null)
	{
		MenuManager.PendingItem = null;
		MenuElement target = null;
		if (item != null && MenuItem.TextMode.ImageGi == item.ValueTextMode)
		{
			// The action list holds the current value at -1 and the min, max and step at 0, 1 and
			// 2. A zero step means one step per unit. For example, a range of 0 to 10 with a value
			// of 3 gives ratio 0.3 and index 3.
			float current = (float)item.ActionList.GetDouble(-1);
			float ratio = (current - (float)item.ActionList.GetDouble(0)) / ((float)item.ActionList.GetDouble(1) - (float)item.ActionList.GetDouble(0));
			float steps = (float)item.ActionList.GetDouble(2);
			if (0f == steps)
			{
				steps = Mathf.Abs((float)item.ActionList.GetDouble(1) - (float)item.ActionList.GetDouble(0));
			}
			bool absolute = item.HasAbsoluteDelta();
			int index;
			if (absolute)
			{
				index = (int)((current - (float)item.ActionList.GetDouble(0)) / Mathf.Abs((float)item.ActionList.GetDouble(2)));
			}
			else
			{
				index = Mathf.RoundToInt(steps * ratio);
			}
			// Out-of-range indices end up as -1 and in-range ones are unchanged; only a zero index
			// keeps the source element.
			if (0 > index || (!absolute && (float)index > steps))
			{
				index = 0;
			}
			else
			{
				index++;
			}
			index--;
			if (index != 0 && MenuManager.DisplayedMenu != null)
			{
				// Adds the index to the two-digit number that ends the item's label, carrying the
				// ones into the tens. For example, a label ending "05" with index 7 becomes "12".
				NameBuilder.Length = 0;
				NameBuilder += item.Display.Label;
				int length = NameBuilder.Length;
				NameBuilder.builder[length - 1] += (char)(index % 10);
				if (NameBuilder.builder[length - 1] > '9')
				{
					int last = length - 1;
					NameBuilder.builder[last] -= '\n';
					NameBuilder.builder[length - 2]++;
				}
				int tens = length - 2;
				NameBuilder.builder[tens] += (char)(index / 10);
				item = MenuManager.DisplayedMenu.FindItemByName(NameBuilder.ToString());
				if (item != null)
				{
					target = item.Display;
				}
			}
		}
		MenuElement display = target ?? source;
		// A HelpFormatText display formats its secondary text with the numeric value. A
		// FormatValue display uses it and its Next node as strings. Otherwise the secondary
		// override, and then the secondary language entry, are used.
		if ((display.Flags & MenuFlags.HelpFormatText) != 0)
		{
			TextOverride = string.Format(display.GetSecondaryFormat(), display.FormatValue.AsDouble());
			return TextOverride;
		}
		if (display.FormatValue != null)
		{
			TextOverride = string.Format(display.GetSecondaryFormat(), display.FormatValue.AsString(), (display.FormatValue.Next != null) ? (display.FormatValue.Next as ConfigNode).AsString() : string.Empty);
			return TextOverride;
		}
		if (display.SecondaryTextOverride != null)
		{
			TextOverride = display.SecondaryTextOverride;
			return TextOverride;
		}
		// Clearing the override makes later text reads use the secondary language entry now
		// assigned to TextSource.
		TextOverride = null;
		TextSource = display.SecondaryTextSource;
		return TextSource.GetText(false);
	}

	/// <summary>
	/// Reads config-driven offsets and sizes. Origin moves only by the change since the last call;
	/// for example, going from (10,0) to (15,5) adds (5,5).
	/// </summary>
	public void UpdateAnchors()
	{
		if (OffsetSources != null)
		{
			Vector2 anchor = new Vector2(OffsetSources[0].AsFloat(), OffsetSources[1].AsFloat());
			Origin += anchor - PreviousAnchor;
			PreviousAnchor = anchor;
		}
		if (SizeSources != null)
		{
			Bounds.width = SizeSources[0].AsFloat();
			Bounds.height = SizeSources[1].AsFloat();
			if (BaseStyle.Visible)
			{
				// The content width excludes the left and right layout margins, and is updated
				// only when the base style is visible.
				ContentWidth = Bounds.width - (BaseStyle.Layout.MinX + BaseStyle.Layout.MaxX);
			}
		}
	}

	public MenuFlags Flags;

	/// <summary>
	/// The pending pad or keyboard move, resolved by the directional search while the elements render.
	/// </summary>
	public static InputAxis PendingAxis;

	/// <summary>
	/// Element and render bits. AnyFocus tests either focus bit; HelpFormatText is the help text's FormatText bit (FormatText
	/// shifted by TextTarget.HelpText) and the next bit is the value list's; bit 19 (0x80000) marks a child
	/// link's render; Arrows and Blocks are the masks of the arrows and of the select blocks.
	/// </summary>
	[Flags]
	public enum MenuFlags : long
	{
		Focused = 1L << 0,
		FocusedAlt = 1L << 1,
		AnyFocus = Focused | FocusedAlt,
		Forced = 1L << 2,
		NoFontChange = 1L << 3,
		NoFontSizeChange = 1L << 4,
		OnlyBgChange = 1L << 5,
		Rounded = 1L << 6,
		NoImageSelected = 1L << 7,
		Selectable = 1L << 8,
		WidthPercent = 1L << 9,
		HeightPercent = 1L << 10,
		ShowIfUnselectable = 1L << 11,
		FormatText = 1L << 12,
		HelpFormatText = FormatText << 1,
		TimeAlpha = 1L << 15,
		NoSymbolSelected = 1L << 16,
		Vertical = 1L << 17,
		ImageEx = 1L << 18,
		WordWrap = 1L << 20,
		gpl = 1L << 21,
		NoRenderPosUpdate = 1L << 22,
		ArrowBack = 1L << 23,
		ArrowForward = 1L << 24,
		Arrows = ArrowBack | ArrowForward,
		gpq = 1L << 25,
		gpr = 1L << 26,
		BlockUp = 1L << 27,
		BlockDown = 1L << 28,
		BlockLeft = 1L << 29,
		BlockRight = 1L << 30,
		Blocks = BlockUp | BlockDown | BlockLeft | BlockRight,
		UseOwnSize = 1L << 31,
		SelectableIf = 1L << 32,
		Uppercase = 1L << 33,
	}

	/// <summary>
	/// A separate element drawn around this one's content. UpdateLayout stores the measured content
	/// size here, and Render sizes the element to that size plus Padding on each side.
	/// </summary>
	public class ChildLink
	{
		public MenuElement Element;

		public Vector2 Padding;

		public Vector2 ContentSize;
	}
}
